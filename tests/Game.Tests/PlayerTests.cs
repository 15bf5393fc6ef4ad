using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

public class PlayerTests
{
	Card cardPrefab;
	Archetype archetypePrefab;
	CraftingMaterial material;
	FeederCard booster;

	// The scene's managers that Player calls, and a config with one hero, whose starting card is the one card.
	Player NewWorld()
	{
		Engine.Reset();
		new GameObject("QuestManager").AddComponent<QuestManager>();
		new GameObject("CardManager").AddComponent<CardManager>().totalLevels.AddRange(new[] { 1, 1, 1, 1, 1 });
		new GameObject("CommandManager").AddComponent<CommandManager>().enabled = false; // packets stay queued: no server here

		GameObject card = new GameObject("Card");
		card.SetActive(false); // as in a prefab, its CardSequencer wakes with the Card beside it
		cardPrefab = card.AddComponent<Card>();
		card.SetActive(true);
		cardPrefab.ResetId();
		archetypePrefab = new GameObject("Hero").AddComponent<Archetype>();
		archetypePrefab.ResetId();
		archetypePrefab.archetypeClass = Archetype.Class.Ranged;
		archetypePrefab.initialCards.Add(cardPrefab);
		material = new GameObject("Iron").AddComponent<CraftingMaterial>();
		material.ResetId();
		booster = new GameObject("Booster").AddComponent<FeederCard>();
		booster.ResetId();

		ConfigResourceManager config = new GameObject("Config").AddComponent<ConfigResourceManager>();
		config.resources.AddRange(new MonoBehaviour[] { cardPrefab, archetypePrefab, material, booster });
		return new GameObject("Player").AddComponent<Player>();
	}

	// SpendGold takes the gold and runs the caller's command only when there is enough; otherwise nothing is taken
	// and the gold conversion is offered.
	[Fact]
	public void SpendGoldTakesGoldOnlyWhenThereIsEnough()
	{
		Player player = NewWorld();
		MessageBoxManager boxes = new GameObject("MessageBoxManager").AddComponent<MessageBoxManager>();
		boxes.ui = new GameObject("BoxPrefab");
		boxes.ui.AddComponent<MessageBox>();
		boxes.ui.SetActive(false);
		new GameObject("Canvas").AddComponent<Canvas>();
		player.Gold = 100;
		int spent = 0;

		player.SpendGold(60, () => spent++);
		Assert.Equal(1, spent);
		Assert.Equal(40, player.Gold);
		Assert.Equal(60, player.TotalGoldSpent);

		player.SpendGold(41, () => spent++);
		Assert.Equal(1, spent);
		Assert.Equal(40, player.Gold);
		Assert.Equal(60, player.TotalGoldSpent);
		Engine.Step(0.1f);
		MessageBox box = Object.FindObjectOfType<MessageBox>();
		Assert.Equal("NOT_ENOUGH_GOLD_USE_CONVERSION", box.BoxData.message());

		player.SpendGold(40, () => spent++);
		Assert.Equal(2, spent);
		Assert.Equal(0, player.Gold);
	}

	// Materials are counted per material; a negative amount spends them. Boosters are held one entry per booster.
	[Fact]
	public void MaterialsAndBoostersAreCountedAndSpent()
	{
		Player player = NewWorld();
		CraftingMaterial other = new GameObject("Silk").AddComponent<CraftingMaterial>();
		other.ResetId();

		player.AddCraftingMaterials(material, 5);
		player.AddCraftingMaterials(material, -3);
		player.AddCraftingMaterials(other, 1);
		Assert.Equal(2, player.GetCraftingMaterial(material));
		Assert.Equal(1, player.GetCraftingMaterial(other));

		player.AddFeederCard(booster, false, 3);
		player.RemoveFeederCard(booster);
		Assert.Equal(2, player.FeederCards.Count(x => x == booster));
	}

	// A hired hero gets a copy of its starting card in its deck; the player written out and read back into another
	// Player object (as opponents arrive) has the same currencies, hero, deck and collection.
	[Fact]
	public void PlayerSurvivesSerializeAndDeserialize()
	{
		Player player = NewWorld();
		player.PlayerName = "Ada";
		player.Gold = 120;
		player.Gems = 7;
		player.AddArchetype(archetypePrefab);
		player.Archetypes[0].Level = 3;
		GameObject spare = player.AddCardToCollection(cardPrefab, false);
		player.AddCraftingMaterials(material, 4);
		player.AddFeederCard(booster, false, 2);
		player.SetTeamOrder(DungeonFlow.EGameMode.Pit, new List<Archetype> { player.Archetypes[0] });
		Card dealt = player.Archetypes[0].Deck.Single();
		Assert.Equal(cardPrefab.Id, dealt.Id);
		Assert.Equal(2, player.Collection.Count);

		string json = player.Serialize();
		Player copy = new GameObject("Opponent").AddComponent<Player>();
		copy.StartCoroutine(copy.Deserialize(json));
		Engine.Run(5, 0.1f);

		Assert.Equal("Ada", copy.PlayerName);
		Assert.Equal(120, copy.Gold);
		Assert.Equal(7, copy.Gems);
		Archetype hero = copy.Archetypes.Single();
		Assert.Equal(archetypePrefab.Id, hero.Id);
		Assert.Equal(3, hero.Level);
		Assert.Same(copy.transform, hero.transform.parent);
		Assert.Equal(2, copy.Collection.Count);
		Assert.Equal(new[] { dealt.PersistenceId, spare.GetComponent<Card>().PersistenceId }.OrderBy(x => x), copy.Collection.Select(x => x.PersistenceId).OrderBy(x => x));
		Card card = hero.Deck.Single();
		Assert.Equal(dealt.PersistenceId, card.PersistenceId);
		Assert.Contains(card, copy.Collection);
		Assert.Equal(4, copy.GetCraftingMaterial(material));
		Assert.Equal(2, copy.FeederCards.Count);
		Assert.Same(hero, copy.TeamOrders[DungeonFlow.EGameMode.Pit].Single());
	}
}
