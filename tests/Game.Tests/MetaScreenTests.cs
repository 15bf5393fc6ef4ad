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

	// J19: in the deck screen, a spare card dropped on a deck card takes its place, and the deck card dragged back onto the spare one
	// takes it back; each deck is sent to the server.
	[Fact]
	public void ADeckCardIsSwappedWithASpareOneBothWays()
	{
		Player player = Boot();
		Card spare = player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>();
		CardManagement screen = CardManagement.Instance;
		Func<string[]> serverDeck = () => { lock (Server.World) return Record().Data["archetypes"][0]["deck"].Select(x => (string)x).ToArray(); };

		screen.Open();
		Frames(3);
		screen.editDeckButton.onClick.Invoke();
		Frames(3);
		CardButton deckButton = screen.deckList.GetComponentsInChildren<CardButton>()[0];
		Card replaced = deckButton.Card;
		CardButton spareButton = screen.deckScreenCollectionList.GetComponentsInChildren<CardButton>().First(b => b.Card == spare);
		spareButton.GetComponent<CardButtonDragAndDrop>().DropAction(spareButton.gameObject, deckButton.gameObject);
		Until(() => serverDeck().Contains(spare.PersistenceId));

		Assert.Equal("Deck", screen.SM.CurrentState);
		Assert.Equal(spare, player.Archetypes[0].Deck[0]);
		Assert.Equal(replaced, spareButton.Card);

		deckButton.GetComponent<CardButtonDragAndDrop>().DropAction(deckButton.gameObject, spareButton.gameObject);
		Until(() => serverDeck().Contains(replaced.PersistenceId));

		Assert.Equal(replaced, player.Archetypes[0].Deck[0]);
		Assert.Equal(spare, spareButton.Card);
		Assert.Equal(replaced.PersistenceId, serverDeck()[0]);
	}

	// J13: the tavern hires the hero on offer for its price once confirmed, then trains it a level for gold.
	[Fact]
	public void TheTavernHiresAndTrainsAHero()
	{
		Player player = Boot();
		player.Gold = 1000;
		TavernUI tavern = TavernUI.Instance;

		OpenTavernPlace(FrontEnd.MapLocation.HeroHire);
		Frames(3);
		tavern.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton.onClick.Invoke();
		Frames(3);
		MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>(); // "hire this hero?": yes
		box.buttons.GetComponentsInChildren<UnityEngine.UI.Button>().Last().onClick.Invoke(); // after the cancel
		Frames(45);

		Archetype hired = player.Archetypes.Single(a => a.Id == Example.HireHero.Id);
		Assert.Equal(500, player.Gold);
		Assert.Equal(2, Record().Data["archetypes"].Count());

		tavern.archetypesList.GetComponentsInChildren<HeroCollectionItem>().Single(h => h.Archetype.Id == hired.Id).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		Frames(3);
		tavern.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton.onClick.Invoke();
		Frames(45);

		Assert.Equal(1, hired.Level);
		Assert.Equal(400, player.Gold);
	}

	// J20: the team window, shown as a dungeon shows it, takes the tapped hero into the team and saves the order to the server.
	[Fact]
	public void ATappedHeroJoinsTheTeamAndTheOrderIsSaved()
	{
		Player player = Boot();
		TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;

		team.Show(DungeonFlow.EGameMode.Challenge, 1, player.Archetypes, null, FrontEnd.Instance.dungeonsUI.TeamOrderLayout);
		Frames(3);
		team.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>(true).OnPointerClick(null);
		team.SaveTeamOrder();
		Until(() => { lock (Server.World) return Record().Data["teamOrders"]["Challenge"] != null; });

		Assert.Equal(player.Archetypes[0], team.SelectedTeam[0].Archetype);
		Assert.Equal(player.Archetypes[0], player.TeamOrders[DungeonFlow.EGameMode.Challenge][0]);
		Assert.Equal(player.Archetypes[0].Id, (string)Record().Data["teamOrders"]["Challenge"][0]);
	}

	// J15: in the upgrade screen, feeding a duplicate to a card and confirming spends its gold, adds its experience and sends upgrade_card.
	[Fact]
	public void FeedingADuplicateUpgradesTheCard()
	{
		Player player = Boot();
		lock (Server.World) Server.World.Costs["upgrade_card"] = new JObject { ["lunge"] = 50 };
		player.Gold = 1000;
		Card card = player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>();
		Card duplicate = player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>();
		CardManagement screen = CardManagement.Instance;

		Tap(FrontEnd.Instance.cardManagementButton.GetComponent<UnityEngine.UI.Button>());
		Frames(3);
		Tap(screen.collectionButton);
		Frames(3);
		Tap(screen.collectionScreenCollectionList.GetComponentsInChildren<CardButton>().First(b => b.Card == card));
		Frames(3);
		screen.cardDetails.GetComponentInChildren<CardDetails>().upgradeButton.onClick.Invoke();
		Frames(3);
		screen.upgradeUI.collection.GetComponentsInChildren<CardButton>().Single(b => b.Card == duplicate).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
		screen.upgradeUI.confirmButton.onClick.Invoke();
		Frames(45);

		Assert.Equal(950, player.Gold);
		Assert.Equal(40, card.Experience);
		Assert.DoesNotContain(duplicate, player.Collection);
		Assert.Equal(duplicate.PersistenceId, (string)Sent("upgrade_card")["input_cards"][0]["id"]);
	}

	// J16: of four spare copies, one sold from its details' sell button, and then the two duplicates of the three left (from the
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
		Tap(details.sellDupesButton);
		Frames(3);
		Tap(details.confirmSellButton);
		Until(() => player.Gems == gems + 15);

		Assert.Equal(fragments + 30, player.Fragments);
		Assert.Single(player.Collection, c => c.Id == "lunge");
		Assert.Single(Record().Data["cards"], c => (string)c["configId"] == "lunge");
	}

	// J17: from a card's details, "evolve more" opens the duplicates panel, whose wildcards button opens the crafting screen: the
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

	// J14: in the tavern's hero screen, the locked ability's unlock button spends its gold and unlocks it, here and on the server.
	[Fact]
	public void AnAbilityIsUnlockedForGold()
	{
		Player player = Boot();
		lock (Server.World) Server.World.Costs["unlock_ability"] = new JObject { ["shield_wall"] = new JObject { ["gold_cost"] = 150 } };
		player.Gold = 1000;
		Archetype hero = player.Archetypes[0];

		Tap(FrontEnd.Instance.heroesSideButton.GetComponent<UnityEngine.UI.Button>()); // the first hero's
		Frames(3);
		TavernUI.Instance.content.GetComponentInChildren<AbilityUIElement>().action.onClick.Invoke();
		Frames(45);

		Assert.Equal(850, player.Gold);
		Assert.Equal(0, hero.Abilities.Single(a => a.Id == "shield_wall").Level);
		Assert.Equal(0, (int)Record().Data["archetypes"][0]["abilityLevels"]["shield_wall"]);
	}

	// J20: the team sequence's window offers two places; with the tavern's second hero hired, both heroes fill them, taps take them
	// out and put them back in the other order, the battle button saves the order, and a second start shows it again.
	[Fact]
	public void ATeamOfTwoIsReorderedSavedAndShownOnASecondStart()
	{
		Player player = Boot();
		player.Gold = 1000;
		TavernUI.Instance.OpenHireScreen();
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

	// The team sequence's pin tapped on the map, and its dungeon's battle button: the team window.
	static TeamOrderWindow OpenTeamWindow()
	{
		WorldMap.Instance.dungeonSequenceLocations.Single(l => l.dungeonSequence == Example.TeamSequence).SendMessage("OnMouseUp");
		Frames(2);
		FrontEnd.Instance.dungeonsUI.battleButton.onClick.Invoke();
		Frames(3);
		return FrontEnd.Instance.teamOrderWindow;
	}

	// The heroes the team window's places show, in order.
	static string[] Team(TeamOrderWindow team)
	{
		return team.TeamList.GetComponentsInChildren<NewHeroTeamItem>().Select(t => t.Archetype?.Id).ToArray();
	}

	// J18: a player holding the legendary card and its super rare evolved twice: the legendary's details' merge button opens the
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
