/*
 * Fills a shop card pack. It rolls how many slots should hold equippable action cards, then walks
 * the rarity list from GetRarities and fills each slot with a random equippable shop card or a
 * random feeder card of that rarity. Results are appended to the two lists the caller passes in.
 * The config pair copies the action-card minimum and probability on top of the shared ShopPack
 * fields, and Awake applies any config patches when ConfigPatchManager exists. Description adds a
 * minimum-action-card line only when the minimum is positive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CardPack : ShopPack, IConfigResource
{
	public int minimumActionCards;

	public float actionCardProbability;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardPackConfig();
		}
		// o is made a CardPackConfig before the base call so the cast below has one to fill.
		base.GetConfig(ref o);
		CardPackConfig cardPackConfig = o as CardPackConfig;
		cardPackConfig.actionCardProbability = actionCardProbability;
		cardPackConfig.minimumActionCards = minimumActionCards;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		CardPackConfig cardPackConfig = o as CardPackConfig;
		actionCardProbability = cardPackConfig.actionCardProbability;
		minimumActionCards = cardPackConfig.minimumActionCards;
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardPackConfig>(this);
		}
	}

	public void GetContent(List<Card> result_cards, List<FeederCard> result_feeder_cards)
	{
		// actionCardCount is how many slots take an equippable card. It starts at
		// minimumActionCards, and each remaining slot adds one with probability
		// actionCardProbability. Example: quantity 5, minimum 2 and probability 0.5 give between 2
		// and 5, expected 3.5.
		int actionCardCount = minimumActionCards;
		for (int i = actionCardCount; i < quantity; i++)
		{
			if (UnityEngine.Random.value < actionCardProbability)
			{
				actionCardCount++;
			}
		}
		List<Card.ECardRarity> rarities = GetRarities();
		System.Random rnd = new System.Random();
		// Only shop cards the session player can equip count as action cards.
		List<Card> equippableCards = Singleton<Shop>.Instance.Cards.FindAll((Card x) => Singleton<Session>.Instance.Player.CanEquip(x));
		List<FeederCard> feederCards = new List<FeederCard>(Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard>());
		foreach (Card.ECardRarity rarity in rarities)
		{
			// A rarity slot takes an equippable card while fewer than actionCardCount are chosen and
			// one of that rarity exists. Otherwise it takes a feeder card of that rarity.
			if (result_cards.Count < actionCardCount && equippableCards.Find((Card x) => x.CardRarity == rarity) != null)
			{
				// Shuffling makes Find return a random card of this rarity; cards are not removed,
				// so one card can fill several slots.
				equippableCards = equippableCards.OrderBy((Card x) => rnd.Next()).ToList();
				result_cards.Add(equippableCards.Find((Card x) => x.CardRarity == rarity));
				continue;
			}
			feederCards = feederCards.OrderBy((FeederCard x) => rnd.Next()).ToList();
			FeederCard feederCard = feederCards.Find((FeederCard x) => x.rarity == rarity);
			// A null is appended when no feeder card has this rarity; the error is only logged.
			result_feeder_cards.Add(feederCard);
			if (feederCard == null)
			{
				APPDebug.LogError("Cannot find card of rarity " + rarity + " for pack " + base.name);
			}
		}
	}

	public override string Description
	{
		get
		{
			string text = string.Format("SHOP_X_CARDS".Localise(), quantity);
			text = text + "\n" + GetRaritiesDescription("card");
			if (minimumActionCards == 1)
			{
				text = text + "\n" + "Min 1 action card".Localise("SHOP_MIN_ONE_ACTION_CARD");
			}
			else if (minimumActionCards > 1)
			{
				text = text + "\n" + string.Format("Min {0} action cards".Localise("SHOP_MIN_X_ACTION_CARDS"), minimumActionCards);
			}
			return text;
		}
	}

	private class CardPackConfig : ShopPack.ShopPackConfig
	{
		public float actionCardProbability;

		public int minimumActionCards;
	}
}
