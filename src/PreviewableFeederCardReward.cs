/*
 * Describes a feeder card reward and grants it. The card is either a fixed one or a random card of
 * the configured rarity, drawn from all feeder cards minus the shop's exclusion list. GetConfig
 * stores the card by its Id, and LoadConfig resolves that Id back through ConfigResourceManager;
 * patches are applied on Awake. GiveReward adds one copy per unit of quantity, then reports the
 * total once to analytics.
 */
using System.Linq;
using UnityEngine;
using System;
using Newtonsoft.Json.Converters;

public class PreviewableFeederCardReward : MonoBehaviour, IConfigResource
{
	public bool			giveSpecificCard;
	[AdvancedInspector.Inspect("IsNotSpecific")]
	public Card.ECardRarity	rarity;
	[AdvancedInspector.Inspect("IsSpecific")]
	public FeederCard		card;
	public int				quantity;

	bool IsNotSpecific()
	{
		return giveSpecificCard == false;
	}

	bool IsSpecific()
	{
		return giveSpecificCard;
	}

	private class PreviewableFeederCardRewardConfig : ConfigBase
	{
		public Card.ECardRarity rarity;
		/// <summary>
		/// Defaults to empty so that a config saved without a card can be recognised, and
		/// LoadConfig then skips the lookup.
		/// </summary>
		public string card = string.Empty;
		public int quantity;
		public bool giveSpecificCard;
	}

	public void GetConfig (ref ConfigBase o)
	{
		o = new PreviewableFeederCardRewardConfig ();

		var config = o as PreviewableFeederCardRewardConfig;
		config.rarity = rarity;
		if (card != null)
		{
			config.card = card.Id;
		}
		config.quantity = quantity;
		config.giveSpecificCard = giveSpecificCard;
	}

	public void LoadConfig(object o)
	{
		var config = o as PreviewableFeederCardRewardConfig;

		rarity = config.rarity;
		quantity = config.quantity;
		giveSpecificCard = config.giveSpecificCard;

		// With an empty id, the card field keeps whatever it held before loading.
		if (config.card != string.Empty)
		{
			card = ConfigResourceManager.Instance.GetResource<FeederCard>(config.card);
			if (card == null)
			{
				APPDebug.LogError("Unable to find feeder card with id " + config.card);
			}
		}

	}

	[SerializeField]
	private ConfigId configId;
	public string Id { get { return configId == null ? null : configId.Value; } }
	public void ResetId() { configId = new ConfigId (); configId.ResetValue (); }

	void Reset()
	{
		ResetId();
	}
	
	void Awake()
	{
		ApplyConfigPatches();
	}
	
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<PreviewableFeederCardRewardConfig>(this);
		}
	}

	public void GiveReward(string giver)
	{
		FeederCard card_to_give = null;
		if (giveSpecificCard)
		{
			card_to_give = card;
		}
		else
		{
			var feeder_cards = ConfigResourceManager.Instance.GetResources<FeederCard>();
			feeder_cards.RemoveAll(x => Shop.Instance.feederCardsToExclude.Contains(x));

			var rndZero = new System.Random();
			feeder_cards = feeder_cards.OrderBy(x => rndZero.Next()).ToList();


			// Shuffling first makes Find return a random card of the rarity; with none left,
			// card_to_give is null and nothing is handed out.
			card_to_give = feeder_cards.Find(x => x.rarity == rarity);
			if (card_to_give == null)
			{
				APPDebug.LogError("Unable to find feeder card with rarity " + rarity);
				return;
			}
		}

		// Each copy is recorded and added with its own pair of calls. A quantity of zero or less
		// gives nothing but is still reported to analytics.
		for (int i = 0; i < quantity; ++i)
		{
			ReceivedRewardsManager.Instance.AddFeederCardReward(giver, card_to_give);

			Session.Instance.Player.AddFeederCard(card_to_give);
		}

		Analytics.OnGiveFeederCardReward(card_to_give, quantity, giver);

	}

	public string GetInfoString()
	{
		if (IsSpecific())
		{
			// The specific case shows the card's localised name; otherwise the rarity enum name is
			// shown.
			return string.Format("{1} = {0}", quantity, card.cardName.Localise());
		}
		return string.Format("{1} Feeder Cards = {0}", quantity, rarity.ToString());
	}
}
