using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static StartHelpers;

// Meta jobs run from the start's screens, as a tap would call them.
public class MetaScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("MetaScreenTests");

	// In the deck screen (its button, then edit deck; a spare card on the server), the spare card dragged through the
	// EventSystem and dropped on a deck card takes its place, and the deck card dragged back onto the spare one takes it back; each
	// deck is sent to the server.
	[Fact]
	public void ADeckCardIsSwappedWithASpareOneBothWays()
	{
		Boot();
		Player player = Start(d => ((JArray)d["cards"]).Add(new JObject { ["configId"] = "lunge", ["id"] = "lunge-1", ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = 0, ["evolutionResults"] = new JObject() }));
		Card spare = player.Collection.Single(c => c.PersistenceId == "lunge-1");
		CardManagement screen = CardManagement.Instance;
		Func<string[]> serverDeck = () => { lock (Server.World) return Record().Data["archetypes"][0]["deck"].Select(x => (string)x).ToArray(); };

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.editDeckButton);
		Frames(3);
		CardButton deckButton = screen.deckList.GetComponentsInChildren<CardButton>()[0];
		Card replaced = deckButton.Card;
		CardButton spareButton = screen.deckScreenCollectionList.GetComponentsInChildren<CardButton>().First(b => b.Card == spare);
		Func<CardButton, Vector2> at = b => b.Front.transform.position;
		Drag(at(spareButton), at(deckButton));
		Until(() => serverDeck().Contains(spare.PersistenceId));

		Assert.Equal("Deck", screen.SM.CurrentState);
		Assert.Equal(spare, player.Archetypes[0].Deck[0]);
		Assert.Equal(replaced, spareButton.Card);

		Drag(at(deckButton), at(spareButton));
		Until(() => serverDeck().Contains(replaced.PersistenceId));

		Assert.Equal(replaced, player.Archetypes[0].Deck[0]);
		Assert.Equal(spare, spareButton.Card);
		Assert.Equal(replaced.PersistenceId, serverDeck()[0]);
	}

	// With 1000 gold on the server, the tavern hires the hero on offer for its price once confirmed, then trains it a level;
	// each is charged the same here and on the server, and a second start shows them.
	[Fact]
	public void TheTavernHiresAndTrainsAHero()
	{
		Boot();
		Player player = Start(d => d["gold"] = 1000);
		TavernUI tavern = TavernUI.Instance;

		OpenTavernPlace(FrontEnd.MapLocation.HeroHire);
		Frames(3);
		Tap(tavern.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton);
		Frames(3);
		Tap(UnityEngine.Object.FindObjectOfType<MessageBox>().buttons.GetComponentsInChildren<UnityEngine.UI.Button>().Last()); // "hire this hero?": yes, after the cancel
		Until(() => player.Archetypes.Count == 2 && ServerHero(Example.HireHero.Id) != null);

		Archetype hired = player.Archetypes.Single(a => a.Id == Example.HireHero.Id);
		Assert.Equal(500, player.Gold);
		Assert.Equal(500, ServerGold());

		Tap(FrontEnd.Instance.heroesSideButton.GetComponent<UnityEngine.UI.Button>()); // the heroes, and the hired one in their list
		Frames(3);
		Tap(tavern.archetypesList.GetComponentsInChildren<HeroCollectionItem>().Single(h => h.Archetype.Id == hired.Id));
		Frames(3);
		Tap(tavern.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton);
		Until(() => hired.Level == 1 && (int)ServerHero(hired.Id)["level"] == 1);

		Assert.Equal(1, hired.Level);
		Assert.Equal(400, player.Gold);
		Assert.Equal(400, ServerGold());

		player = Start(d => { });
		Assert.Equal(400, player.Gold);
		Assert.Equal(1, player.Archetypes.Single(a => a.Id == Example.HireHero.Id).Level);
	}

	// With 1000 gold and three copies of a card on the server, in the upgrade screen, feeding two copies (its duplicates'
	// button tapped twice) to the first and confirming spends their gold and adds their experience, the same here and on the
	// server, and a second start shows it.
	[Fact]
	public void FeedingADuplicateUpgradesTheCard()
	{
		Boot();
		Player player = Start(d =>
		{
			d["gold"] = 1000;
			foreach (string id in new[] { "lunge-1", "lunge-2", "lunge-3" })
				((JArray)d["cards"]).Add(new JObject { ["configId"] = "lunge", ["id"] = id, ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = 0, ["evolutionResults"] = new JObject() });
		});
		Card card = player.Collection.Single(c => c.PersistenceId == "lunge-1");
		CardManagement screen = CardManagement.Instance;

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.collectionButton);
		Frames(3);
		Tap(screen.collectionScreenCollectionList.GetComponentsInChildren<CardButton>().First(b => b.Card == card));
		Frames(3);
		Tap(screen.cardDetails.GetComponentInChildren<CardDetails>().upgradeButton);
		Frames(3);
		CardButton duplicates = screen.upgradeUI.collection.GetComponentsInChildren<CardButton>().Single();
		Tap(duplicates);
		Tap(duplicates);
		Frames(1);
		Tap(screen.upgradeUI.confirmButton);
		Until(() => ServerGold() != 1000);

		Assert.Equal(900, player.Gold);
		Assert.Equal(900, ServerGold());
		Assert.Equal(80, card.Experience);
		Assert.Equal(new[] { card }, player.Collection.Where(c => c.Id == "lunge"));
		lock (Server.World) Assert.Equal(80, (int)Record().Data["cards"].Single(c => (string)c["configId"] == "lunge")["experience"]);

		player = Start(d => { });
		Assert.Equal(900, player.Gold);
		Assert.Equal(80, player.Collection.Single(c => c.Id == "lunge").Experience);
	}

	// Of four spare copies, one sold from its details' sell button, and then the two duplicates of the three left (from the
	// collection's duplicates, with the sell-duplicates button), each once the sale is confirmed, leave the collection and pay their
	// gems and fragments.
	[Fact]
	public void ACardAndItsDuplicatesAreSoldFromTheirDetails()
	{
		Player player = Boot();
		for (int i = 0; i < 4; i++) player.AddCardToCollection(Example.MetaCards[0], true);
		int gems = player.Gems, fragments = player.Fragments;
		CardManagement screen = CardManagement.Instance;
		CardDetails details = screen.cardDetails.GetComponentInChildren<CardDetails>(true);
		Action<Transform, Func<Card, bool>> tap = (list, which) => Tap(list.GetComponentsInChildren<CardButton>().First(b => which(b.Card)));

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.editDeckButton);
		Frames(3);
		tap(screen.deckScreenCollectionList, c => c.Id == "lunge"); // the one spare shown: the others are its duplicates
		Frames(3);
		Card sold = details.Card;
		Tap(details.sellButton);
		Frames(3);
		Tap(details.confirmSellButton);
		Until(() => player.Gems == gems + 5);

		Assert.Equal(fragments + 10, player.Fragments);
		Assert.DoesNotContain(sold, player.Collection);

		Tap(FrontEnd.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>().tapToContinue);
		Frames(3);
		Assert.Equal("Deck", screen.SM.CurrentState);
		Tap(screen.backButton);
		Tap(screen.collectionButton);
		screen.duplicatesToggle.isOn = true;
		Frames(3);
		tap(screen.collectionScreenCollectionList, c => c.Id == "lunge" && c != sold);
		Frames(3);
		details.dupesSlider.value = 1; // the slider moved to one and back: the button's label follows it
		Assert.Equal("CM_SELL_DUPE", details.sellDupesButton.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
		details.dupesSlider.value = 2;
		Tap(details.sellDupesButton);
		Frames(3);
		Tap(details.confirmSellButton);
		Until(() => player.Gems == gems + 15);

		Assert.Equal(fragments + 30, player.Fragments);
		Assert.Single(player.Collection, c => c.Id == "lunge");
		Assert.Single(Record().Data["cards"], c => (string)c["configId"] == "lunge");
	}

	// A deck card's details (tapped in the deck screen) show its info rows and its sell button; its tap is refused with "this card is in a
	// deck" and nothing is sold.
	[Fact]
	public void SellingADeckCardIsRefused()
	{
		Player player = Boot();
		CardManagement screen = CardManagement.Instance;
		CardDetails details = screen.cardDetails.GetComponentInChildren<CardDetails>(true);
		Card card = player.Archetypes[0].Deck[0];

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.editDeckButton);
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>()?.body.text.Length > 0);
		MessageBox noSpares = UnityEngine.Object.FindObjectOfType<MessageBox>(); // a new player has no spare cards: its OK
		Assert.Equal("CM_NO_SPARE_ACTION_CARDS_EDIT_DECK", noSpares.body.text);
		Tap(noSpares.buttons.GetComponentInChildren<UnityEngine.UI.Button>());
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>() == null);
		Tap(screen.deckList.GetComponentsInChildren<CardButton>().First(b => b.Card == card));
		Frames(3);
		Assert.Same(card, details.Card);
		Assert.NotEmpty(details.detailsElements.infoContainer.GetComponentsInChildren<TMPro.TextMeshProUGUI>()); // its info rows
		Assert.True(details.sellButton.gameObject.activeInHierarchy);
		Tap(details.sellButton);
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>()?.body.text.Length > 0);

		Assert.Equal("CM_CARD_IN_DECK", UnityEngine.Object.FindObjectOfType<MessageBox>().body.text);
		Frames(10);
		Assert.Contains(card, player.Collection);
		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "sell_card");
	}

	// From a card's details, "evolve more" opens the duplicates panel, whose wildcards button opens the crafting screen: the
	// uncommon wildcard needs two common cards, so with one the ready and craft buttons refuse; with two, crafting uses them up,
	// charges its gold and adds the wildcard, here and on the server.
	[Fact]
	public void TwoCardsAreCraftedIntoAWildcardFromTheScreen()
	{
		Player player = Boot();
		player.Gold = 500;
		player.AddCardToCollection(Example.MetaCards[0], true);
		CardManagement screen = CardManagement.Instance;
		CraftingUI crafting = CraftingUI.Instance;
		Action chooseCards = () =>
		{
			Frames(3);
			Tap(crafting.OwnedWCList.GetComponentsInChildren<OwnedWC>().Single(w => w.GetComponentInChildren<WildcardButton>().Card == Example.UncommonWildcard));
			Tap(crafting.SelectCardsButton);
			Frames(3);
			foreach (CardButton card in crafting.CardsList.GetComponentsInChildren<CardButton>()) { Tap(card); Tap(card); }
			Tap(crafting.ReadyButton);
		};

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.editDeckButton);
		Frames(3);
		Tap(screen.deckScreenCollectionList.GetComponentsInChildren<CardButton>().Single());
		Frames(3);
		Tap(screen.cardDetails.GetComponentInChildren<CardDetails>().evolveMoreButton);
		Frames(3);
		Tap(UnityEngine.Object.FindObjectOfType<DuplicateEvolutionUI>().ButtonContainer.GetComponentsInChildren<UnityEngine.UI.Button>()[0]); // wildcards
		chooseCards();
		Assert.Equal("CardsSelection", crafting.SM.CurrentState);
		Tap(crafting.backButton);
		Tap(crafting.CraftingButton);
		Frames(10);

		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "craft_wildcard");
		Assert.Single(player.Collection, c => c.Id == "lunge");

		player.AddCardToCollection(Example.MetaCards[0], true);
		Tap(crafting.backButton);
		chooseCards();
		Tap(crafting.CraftingButton);
		Until(() => player.Wildcards.Any(w => w.Id == "uncommon_wildcard"));

		Assert.Equal(400, player.Gold);
		Assert.NotNull(crafting.ui.GetComponentInChildren<RewardsReceivedUI>()); // the rewards popup
		Assert.DoesNotContain(player.Collection, c => c.Id == "lunge");
		Assert.Equal(1, (int)Record().Data["wildcards"]["uncommon_wildcard"]);
		Until(() => { lock (Server.World) return !Record().Data["cards"].Any(c => (string)c["configId"] == "lunge"); });
	}

	// With 1000 gold and the first hero at level 1 on the server, in its hero screen, the locked ability's button unlocks it
	// for its gold, and then upgrades it for more; each is charged the same here and on the server, and a second start shows it
	// upgraded and the limit break still locked.
	[Fact]
	public void AnAbilityIsUnlockedAndUpgradedForGold()
	{
		Boot();
		Player player = Start(d => { d["gold"] = 1000; d["archetypes"][0]["level"] = 1; });
		Func<ArchetypeAbility> shieldWall = () => player.Archetypes[0].Abilities.Single(a => a.Id == "shield_wall");
		Func<JToken> serverLevel = () => { lock (Server.World) return Record().Data["archetypes"][0]["abilityLevels"]?["shield_wall"]; };
		Action tap = () => Tap(TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>().Single(t => t.Ability.Id == "shield_wall").action);

		Assert.Equal(-1, shieldWall().Level);
		Tap(FrontEnd.Instance.heroesSideButton.GetComponent<UnityEngine.UI.Button>()); // the first hero's
		Frames(3);
		tap();
		Until(() => shieldWall().Level == 0 && serverLevel() != null);

		Assert.Equal(0, shieldWall().Level);
		Assert.Equal(0, (int)serverLevel());
		Assert.Equal(850, player.Gold);
		Assert.Equal(850, ServerGold());

		tap();
		Until(() => shieldWall().Level == 1 && (int)serverLevel() == 1);

		Assert.Equal(1, shieldWall().Level);
		Assert.Equal(650, player.Gold);
		Assert.Equal(650, ServerGold());

		player = Start(d => { });
		Assert.Equal(1, shieldWall().Level);
		Assert.Equal(-1, player.Archetypes[0].Abilities.Single(a => a.Id == "limit_break").Level);
		Assert.Equal(650, player.Gold);
	}

	// The team sequence's window offers two places; with the tavern's second hero hired (1000 gold on the server), both heroes
	// fill them, taps take them out and put them back in the other order, the battle button saves the order, and a second start
	// shows it again.
	[Fact]
	public void ATeamOfTwoIsReorderedSavedAndShownOnASecondStart()
	{
		Boot();
		Player player = Start(d => d["gold"] = 1000);
		OpenTavernPlace(FrontEnd.MapLocation.HeroHire);
		Frames(3);
		Tap(TavernUI.Instance.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton);
		Frames(3);
		MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>(); // "hire this hero?": yes
		box.buttons.GetComponentsInChildren<UnityEngine.UI.Button>().Last().onClick.Invoke(); // after the cancel
		Until(() => player.Archetypes.Count == 2);
		string[] heroes = player.Archetypes.Select(a => a.Id).ToArray();
		TeamOrderWindow team = OpenTeamWindow();

		Assert.Equal(heroes, Team(team));
		foreach (int i in new[] { 0, 1, 1, 0 })
			Tap(team.CollectionList.GetComponentsInChildren<HeroCollectionItem>().Single(h => h.Archetype.Id == heroes[i]));
		Assert.Equal(heroes.Reverse(), Team(team));
		Tap(FrontEnd.Instance.dungeonsUI.battleButton);
		Until(() => { lock (Server.World) return Record().Data["teamOrders"]["Campaign"]?.Select(x => (string)x).SequenceEqual(heroes.Reverse()) == true; });

		Setup(prefs);
		ToFrontEnd();
		Assert.Equal(heroes.Reverse(), Team(OpenTeamWindow()));
	}

	// The team sequence's pin tapped on the map, and its dungeon's node: the team window.
	static TeamOrderWindow OpenTeamWindow()
	{
		WorldMap.Instance.dungeonSequenceLocations.Single(l => l.dungeonSequence == Example.TeamSequence).SendMessage("OnMouseUp");
		Frames(2);
		StartHelpers.TapNode("team_dungeon");
		Frames(3);
		return FrontEnd.Instance.teamOrderWindow;
	}

	// The heroes the team window's places show, in order.
	static string[] Team(TeamOrderWindow team)
	{
		return team.TeamList.GetComponentsInChildren<NewHeroTeamItem>().Select(t => t.Archetype?.Id).ToArray();
	}

	// A player holding the legendary card and its super rare evolved twice: the legendary's details' merge button opens the
	// merge screen with that super rare, and its merge button gives the legendary the evolution one below it and uses the super rare
	// up, here and on the server.
	[Fact]
	public void ALegendaryIsMergedFromItsDetails()
	{
		Boot();
		lock (Server.World)
			foreach (var (id, evolution) in new[] { ("legend", 0), ("legend_sr", 2) })
				((JArray)Record().Data["cards"]).Add(new JObject { ["configId"] = id, ["id"] = id + "-1", ["level"] = 0, ["experience"] = 0, ["evolutionLevel"] = evolution, ["evolutionResults"] = new JObject() });
		Setup(prefs); // a second start loads them
		ToFrontEnd();
		Player player = Session.Instance.Player;
		Card legend = player.Collection.Single(c => c.Id == "legend");
		CardManagement screen = CardManagement.Instance;

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.collectionButton);
		Frames(3);
		Tap(screen.collectionScreenCollectionList.GetComponentsInChildren<CardButton>().Single(b => b.Card == legend));
		Frames(3);
		Tap(screen.cardDetails.GetComponentInChildren<CardDetails>().mergeButton);
		Frames(3);
		Tap(MergeLegendaryUI.Instance.mergeButton);
		Until(() => MergeLegendaryUI.Instance.SM.CurrentState == "Result");

		Assert.Equal(1, legend.EvolutionLevel);
		Assert.DoesNotContain(player.Collection, c => c.Id == "legend_sr");
		lock (Server.World)
		{
			Assert.Equal(1, (int)Record().Data["cards"].Single(c => (string)c["id"] == "legend-1")["evolutionLevel"]);
			Assert.DoesNotContain(Record().Data["cards"], c => (string)c["configId"] == "legend_sr");
		}
	}

	// The player's state set on the server's record, and a next start of the device, which loads it; gives the loaded player.
	Player Start(Action<JObject> state)
	{
		lock (Server.World) state(Record().Data);
		Setup(prefs);
		ToFrontEnd();
		return Session.Instance.Player;
	}

	static int ServerGold() { lock (Server.World) return (int)Record().Data["gold"]; }

	static JToken ServerHero(string id) { lock (Server.World) return Record().Data["archetypes"].FirstOrDefault(a => (string)a["id"] == id); }

	// The new device's boot to the front end; gives the loaded player.
	Player Boot()
	{
		StartHelpers.Boot(prefs);
		DismissPopups(); // the map's introductions, which hide the side buttons
		Until(() => FrontEnd.Instance.cardManagementButton.activeInHierarchy);
		return Session.Instance.Player;
	}

	static void Frames(int n) { Example.Run(n); }

	// A tap on the object's button: a click event, which a hidden, disabled or greyed button ignores.
	static void Tap(Component c)
	{
		UnityEngine.EventSystems.ExecuteEvents.Execute(c.gameObject, new UnityEngine.EventSystems.PointerEventData(null), UnityEngine.EventSystems.ExecuteEvents.pointerClickHandler);
	}

	public void Dispose()
	{
		Prime31.GoogleIAB.PurchasesSucceedForTest = false;
		Stop(prefs);
	}
}
