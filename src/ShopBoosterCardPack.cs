/*
 * Builds a booster pack of feeder cards, one card per stack, where each entry in LootTables is a
 * stack. CalculateStackAssignment picks which two stacks share an element. GetContent then draws
 * three distinct elements, gives one of them to that pair and a different one to each remaining
 * stack. Finally it rolls each stack's rarity and adds one random matching feeder card, carrying
 * the stack's quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prime31;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class ShopBoosterCardPack : BaseShopPack, IConfigResource
{
	/// <summary>
	/// Stacks are addressed by their position in this list, so the order must line up with the
	/// stack ids 0–3 used in CalculateStackAssignment.
	/// </summary>
	public List<BoosterCardLootTable> LootTables;

	class StackAssignment
	{
		public int FirstStackId;
		public int SecondStackId;
		public int Weight;
	}

	/// <summary>
	/// Makes a weighted pick from a fixed table whose weights sum to 100, so the roll is 0–99 and
	/// the first entry whose running total exceeds it wins. For a roll of 45 the totals go 30, 50,
	/// so the pair (0,2) is chosen.
	/// </summary>
	StackAssignment CalculateStackAssignment()
	{
		var stackAssignments = new List<StackAssignment>
		{
			new StackAssignment
			{
				FirstStackId = 0,
				SecondStackId = 1,
				Weight = 30
			},
			new StackAssignment
			{
				FirstStackId = 0,
				SecondStackId = 2,
				Weight = 20
			},
			new StackAssignment
			{
				FirstStackId = 0,
				SecondStackId = 3,
				Weight = 20
			},
			new StackAssignment
			{
				FirstStackId = 1,
				SecondStackId = 2,
				Weight = 10
			},
			new StackAssignment
			{
				FirstStackId = 1,
				SecondStackId = 3,
				Weight = 10
			},
			new StackAssignment
			{
				FirstStackId = 2,
				SecondStackId = 3,
				Weight = 10
			}
		};

		var weightingsTotal = stackAssignments.Sum(x => x.Weight);
		var number = UnityEngine.Random.Range(0, weightingsTotal);

		var weightingsCounter = 0;
		StackAssignment stackAssignment = null;
		foreach (var tableItem in stackAssignments)
		{
			weightingsCounter += tableItem.Weight;
			if (weightingsCounter > number)
			{
				stackAssignment = tableItem;
				break;
			}
		}

		if (stackAssignment == null)
			stackAssignment = stackAssignments[0];

		return stackAssignment;
	}

	public override void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
			configBase = new ShopBoosterCardPackConfig();
		base.GetConfig(ref configBase);

		ShopBoosterCardPackConfig shopBoosterCardPackConfig = configBase as ShopBoosterCardPackConfig;
	}

	public override void LoadConfig(object configBase)
	{
		base.LoadConfig(configBase);

		ShopBoosterCardPackConfig o = configBase as ShopBoosterCardPackConfig;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ShopBoosterCardPackConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			// Shows the stack count and the first stack's quantity, so a pack needs at least one
			// loot table.
			return string.Format("BOOSTER_CARD_PACK_CONTENT".Localise(), LootTables.Count, LootTables[0].Quantity);
		}
	}

	public class ShopBoosterCardPackConfig : ShopBoosterCardPack.BaseShopPackConfig
	{
		public List<string> lootTables;
	}

	public override void GetContent(ref List<Card> cards, ref List<KeyValuePair<FeederCard, int>> boosterCards, ref List<Wildcard> wildcards)
	{
		StackAssignment stackAssignment = CalculateStackAssignment();

		var elementsList = new List<Card.ECardElement>();

		// Takes three distinct elements from all ECardElement values, removing each pick so none
		// repeats. element1 is then one of those three, and the other two stay in elementsList for
		// the unpaired stacks.
		var elementsToSelectFrom = Enum.GetValues(typeof(Card.ECardElement)).Cast<Card.ECardElement>().ToList();
		for (int i = 0; i < 3; i++)
		{
			var element = elementsToSelectFrom[UnityEngine.Random.Range(0, elementsToSelectFrom.Count)];
			elementsList.Add(element);
			elementsToSelectFrom.Remove(element);
		}

		var element1 = elementsList[UnityEngine.Random.Range(0, elementsList.Count)];
		elementsList.Remove(element1);

		List<FeederCard> feederCards = new List<FeederCard>(ConfigResourceManager.Instance.GetResources<FeederCard>());
		feederCards.RemoveAll(x => Shop.Instance.feederCardsToExclude.Contains(x));

		for (int stackIndex = 0; stackIndex < LootTables.Count; stackIndex++) /* iterate over the stacks */ 
		{
			BoosterCardLootTable boosterCardLootTable = LootTables[stackIndex]; /* for each stack */

			var weightingsTotal = boosterCardLootTable.CalculateTotalWeighting();
			// Rolls the rarity with the same running-total pick as CalculateStackAssignment. If no
			// item's total passes the roll, rewardTable stays null and the stack adds nothing.
			var number = UnityEngine.Random.Range(0, weightingsTotal);

			var weightingsCounter = 0;
			BoosterCardLootTableItem rewardTable = null;
			foreach (var tableItem in boosterCardLootTable.LootTableItems)
			{
				weightingsCounter += tableItem.Weight;
				if (weightingsCounter > number)
				{
					rewardTable = tableItem;
					break;
				}
			}

			Card.ECardElement element = Card.ECardElement.Neutral;
			/* decide the element for this rarity depending on the stack */
			if (stackIndex == stackAssignment.FirstStackId || stackIndex == stackAssignment.SecondStackId)
			{
				element = element1;
			}
			else /* other element */
			{
				// Each unpaired stack uses up one of the two leftover elements, so with four
				// stacks the two unpaired ones get different elements. This draw happens even when
				// the stack's rarity roll found nothing.
				var element2 = elementsList[UnityEngine.Random.Range(0, elementsList.Count)];
				element = element2;
				elementsList.Remove(element2);
			}

			if (rewardTable != null)
			{
				// A candidate must match both the rolled rarity and this stack's element. With no
				// candidates the stack is skipped, and otherwise the one chosen card is paired
				// with the table's Quantity.
				var matchingFeederCard =
					feederCards.Where(x => x.rarity == rewardTable.Rarity &&
										   x.Element == element).ToList();

				if (matchingFeederCard != null && matchingFeederCard.Count() > 0)
				{
					int index = UnityEngine.Random.Range(0, matchingFeederCard.Count());
					var feederCardToAdd = new KeyValuePair<FeederCard, int>(matchingFeederCard[index], boosterCardLootTable.Quantity);
					boosterCards.Add(feederCardToAdd);
				}
			}
		}
	}
}
