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

	// J19: in the deck screen, dropping a spare card on a deck card puts it in the hero's deck and sends the deck to the server.
	[Fact]
	public void DroppingASpareCardOnTheDeckEquipsIt()
	{
		Player player = Boot();
		Card spare = player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>();
		CardManagement screen = CardManagement.Instance;

		screen.Open();
		Frames(3);
		screen.editDeckButton.onClick.Invoke();
		Frames(3);
		CardButton deckButton = screen.deckList.GetComponentsInChildren<CardButton>()[0];
		Card replaced = deckButton.Card;
		CardButton spareButton = screen.deckScreenCollectionList.GetComponentsInChildren<CardButton>().First(b => b.Card == spare);
		spareButton.GetComponent<CardButtonDragAndDrop>().DropAction(spareButton.gameObject, deckButton.gameObject);
		Frames(45);

		Assert.Equal("Deck", screen.SM.CurrentState);
		Assert.Contains(spare, player.Archetypes[0].Deck);
		Assert.DoesNotContain(replaced, player.Archetypes[0].Deck);
		Assert.Contains(spare.PersistenceId, Record().Data["archetypes"][0]["deck"].Select(x => (string)x));
	}

	// J13: the tavern hires the hero on offer for its price once confirmed, then trains it a level for gold.
	[Fact]
	public void TheTavernHiresAndTrainsAHero()
	{
		Player player = Boot();
		player.Gold = 1000;
		TavernUI tavern = TavernUI.Instance;

		tavern.OpenHireScreen();
		Frames(3);
		tavern.content.GetComponentInChildren<TrainArchetypeDialog>().trainButton.onClick.Invoke();
		Frames(3);
		MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>(); // "hire this hero?": yes
		box.OnAction(box.BoxData.buttonsAndMessages[0]);
		Frames(45);

		Archetype hired = player.Archetypes.Single(a => a.Id == Example.HireHero.Id);
		Assert.Equal(500, player.Gold);
		Assert.Equal(2, Record().Data["archetypes"].Count());

		tavern.OpenUpgradeScreen(hired);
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

		team.Show(DungeonFlow.EGameMode.Challenge, 1, player.Archetypes, null, new GameObject("Layout").AddComponent<RectTransform>());
		Frames(3);
		team.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>(true).OnPointerClick(null);
		team.SaveTeamOrder();
		Frames(45);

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

		screen.Open();
		Frames(3);
		screen.SelectCard(card);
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

	// J16: a spare card sold from its details, once the sale is confirmed, leaves the collection and pays its gems and fragments.
	[Fact]
	public void ASoldCardPaysItsResale()
	{
		Player player = Boot();
		lock (Server.World) Server.World.Costs["sell_card"] = new JObject { ["lunge"] = new JObject { ["gems"] = 5, ["fragments"] = 10 } };
		Card spare = player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>();
		int gems = player.Gems, fragments = player.Fragments;
		CardManagement screen = CardManagement.Instance;

		screen.Open();
		Frames(3);
		screen.SelectCard(spare);
		Frames(3);
		CardDetails details = screen.cardDetails.GetComponentInChildren<CardDetails>();
		details.Sell(); // the sell button
		Frames(3);
		details.confirmSellButton.onClick.Invoke();
		Until(() => player.Gems == gems + 5);

		Assert.Equal(fragments + 10, player.Fragments);
		Assert.DoesNotContain(spare, player.Collection);
		Assert.DoesNotContain(Record().Data["cards"], c => (string)c["id"] == spare.PersistenceId);
	}

	// J17: crafting a common wildcard from two cards uses them up, charges its gold and adds the wildcard, here and on the server.
	[Fact]
	public void TwoCardsAreCraftedIntoAWildcard()
	{
		Player player = Boot();
		lock (Server.World) Server.World.Costs["craft_wildcard"] = new JObject { ["common_wildcard"] = new JObject { ["gold"] = 100 } };
		player.Gold = 500;
		var used = new System.Collections.Generic.List<Card> { player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>(), player.AddCardToCollection(Example.MetaCards[0], true).GetComponent<Card>() };
		Frames(30);

		Crafting.Instance.CraftWildcard(Example.CommonWildcard, used, new System.Collections.Generic.List<Wildcard>()); // the crafting screen's craft button
		Until(() => player.Wildcards.Any(w => w.Id == "common_wildcard"));

		Assert.Equal(400, player.Gold);
		Assert.DoesNotContain(used[0], player.Collection);
		Assert.DoesNotContain(used[1], player.Collection);
		Assert.Equal(1, (int)Record().Data["wildcards"]["common_wildcard"]);
		Assert.DoesNotContain(Record().Data["cards"], c => (string)c["configId"] == "lunge");
	}

	// J14: in the tavern's hero screen, the locked ability's unlock button spends its gold and unlocks it, here and on the server.
	[Fact]
	public void AnAbilityIsUnlockedForGold()
	{
		Player player = Boot();
		lock (Server.World) Server.World.Costs["unlock_ability"] = new JObject { ["shield_wall"] = new JObject { ["gold_cost"] = 150 } };
		player.Gold = 1000;
		Archetype hero = player.Archetypes[0];

		TavernUI.Instance.OpenUpgradeScreen(hero);
		Frames(3);
		TavernUI.Instance.content.GetComponentInChildren<AbilityUIElement>().action.onClick.Invoke();
		Frames(45);

		Assert.Equal(850, player.Gold);
		Assert.Equal(0, hero.Abilities.Single(a => a.Id == "shield_wall").Level);
		Assert.Equal(0, (int)Record().Data["archetypes"][0]["abilityLevels"]["shield_wall"]);
	}

	// The new device's boot to the front end; gives the loaded player.
	Player Boot()
	{
		StartHelpers.Boot(prefs);
		return Session.Instance.Player;
	}

	static void Frames(int n) { Example.Run(n); }

	public void Dispose()
	{
		Prime31.GoogleIAB.PurchasesSucceedForTest = false;
		Stop(prefs);
	}
}
