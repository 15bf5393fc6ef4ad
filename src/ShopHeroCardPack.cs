/*
 * Builds a hero card pack where each loot table yields at most one card or one wildcard. The card
 * pool is the shop's cards, narrowed to those the player can equip unless the player owns five or
 * more archetypes. Each table makes one weighted roll that runs first through its hero card items
 * and then, with the same running total, through its wildcard items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Prime31;
using UnityEngine;
using Random = UnityEngine.Random;

[Serializable]
public class ShopHeroCardPack : BaseShopPack, IConfigResource
{
	public List<HeroCardLootTable> LootTables;
	/// <summary>
	/// When set, this is the localisation key returned by Description, and GetConfig and LoadConfig
	/// copy it to and from the config.
	/// </summary>
	public string description;

	public override void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
			configBase = new ShopHeroCardPackConfig();
		base.GetConfig(ref configBase);

		ShopHeroCardPackConfig shopHeroCardPackConfig = configBase as ShopHeroCardPackConfig;

		shopHeroCardPackConfig.description = description;
	}

	public override void LoadConfig(object configBase)
	{
		base.LoadConfig(configBase);

		ShopHeroCardPackConfig o = configBase as ShopHeroCardPackConfig;

		description = o.description;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ShopHeroCardPackConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			if (string.IsNullOrEmpty(description))
			{
				// An empty description falls back to a generic text showing the table count, which
				// is the most cards the pack can give.
				return string.Format("CARD_PACK_CONTENT".Localise(), LootTables.Count);
			}
			else
			{
				return description.Localise();;
			}
		}
	}

	public class ShopHeroCardPackConfig : ShopHeroCardPack.BaseShopPackConfig
	{
		public List<string> lootTables;
		public string description;
	}

	public override void GetContent(ref List<Card> cards, ref List<KeyValuePair<FeederCard, int>> boosterCards, ref List<Wildcard> wildcards)
	{
		List<Card> cardsToCreateFrom = null;
		if (Session.Instance.Player.Archetypes.Count >= 5)
		{
			cardsToCreateFrom = Shop.Instance.Cards;
		}
		else
		{
			// - players can't equip cards if they don't own the archetype

			cardsToCreateFrom = Shop.Instance.Cards.FindAll(x => Session.Instance.Player.CanEquip(x));
		}

		foreach (var lootTable in LootTables)
		{
			var weightingsTotal = lootTable.CalculateTotalWeighting();

			/* calculate the rarity of the card */
			var number = UnityEngine.Random.Range(0, weightingsTotal);

			var weightingsCounter = 0;
			HeroCardLootTableItem rewardTable = null;
			WildcardLootTableItem wildcardTableItem = null;
			foreach (var tableItem in lootTable.LootTableItems)
			{
				weightingsCounter += tableItem.Weight;
				if (weightingsCounter > number)
				{
					rewardTable = tableItem;
					break;
				}
			}


			if (rewardTable == null)
			{
				// The counter still holds the hero items' sum, so wildcard items cover the part of
				// the roll above it. With hero weights totalling 60, a roll of 75 falls through to
				// here and picks the first wildcard whose weight lifts the total above 75.
				foreach (var tableItem in lootTable.WildcardTableItems)
				{
					weightingsCounter += tableItem.Weight;
					if (weightingsCounter > number)
					{
						wildcardTableItem = tableItem;
						break;
					}
				}

				if (wildcardTableItem != null)
				{
					var wildcards_list = new List<Wildcard>(ConfigResourceManager.Instance.GetResources<Wildcard>());

					// Grants the first wildcard resource whose rarity matches the roll.
					var wildcardToReturn = wildcards_list.Find(x => x.rarity == wildcardTableItem.Rarity);

					// - we need a wildcard with the chosen rarity
					wildcards.Add(wildcardToReturn);
				}
			}
			else
			{
				// Rarity and card type must always match, but the element only filters when the
				// item sets specificElement. With no match the table contributes nothing.
				var matchingCards = 
					cardsToCreateFrom.Where(x => 
					                                  x.CardRarity == rewardTable.Rarity &&
					                                  x.CardType == rewardTable.CardType && (!rewardTable.specificElement || rewardTable.element == x.CardElement)).ToList();

				if (matchingCards != null && matchingCards.Count() > 0)
				{
					int index = UnityEngine.Random.Range(0, matchingCards.Count());
					cards.Add(matchingCards[index]);
				}
			}
		}
	}
}
