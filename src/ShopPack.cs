/*
 * Defines the abstract base for shop packs described by a card count, per-rarity probabilities and
 * minimums, and chances with ranges for raid tickets, dungeon keys and pit keys. GetConfig and
 * LoadConfig copy these values to and from ShopPackConfig, cloning both lists. A serialized
 * ConfigId supplies Id and is regenerated on component reset. GetRarities turns the rarity lists
 * into a shuffled rarity per card, and GetRaritiesDescription builds localized text from them.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;

using AdvancedInspector;

public abstract class ShopPack : MonoBehaviour, IConfigResource
{
	[Inspect (Priority = -1)]
	public string packName;
	[Inspect (Priority = -1)]
	public int price;
	[Inspect (Priority = -1)]
	public int requiredShopTier;
	[Inspect (Priority = -1)]
	public EPackType spriteType;
	[Inspect (Priority = -1)]
	public int quantity;
	/// <summary>
	/// Indexed by the integer value of Card.ECardRarity. GetRaritiesDescription reads indices up to
	/// 4, so the list needs at least five entries.
	/// </summary>
	[Collection(typeof(Card.ECardRarity))]
	[Inspect (Priority = -1)]
	public List<float> probabilities;
		
	/// <summary>
	/// Guaranteed card count per rarity index, added by GetRarities before any random draw.
	/// </summary>
	[Inspect (Priority = -1)]
	[Collection(typeof(Card.ECardRarity))]
	public List<int> minimumOfRarity;
	
	public int raidTicketsPercentageChance;
	public int minRaidTickets;
	public int maxRaidTickets;
	
	public int dungeonKeysPercentageChance;
	public int minDungeonKeys;
	public int maxDungeonKeys;

	public int pitKeysPercentageChance;
	public int minPitKeys;
	public int maxPitKeys;

	public abstract string Description { get ; }
		
	public enum EPackType
	{
		CardPackBronze = 0,
		CardPackSilver,
		CardPackGold,
		MaterialPackBronze,
		MaterialPackSilver,
		MaterialPackGold,
		ApothercaryPack
	}
    
	protected class ShopPackConfig : ConfigBase
	{
		public string packName;
		public int price;
		public int quantity;
		public List<float> probabilities;		
		public List<int> minimumOfRarity;
		
		public int raidTicketsPercentageChance;
		public int minRaidTickets;
		public int maxRaidTickets;
		
		public int dungeonKeysPercentageChance;
		public int minDungeonKeys;
		public int maxDungeonKeys;

		public int pitKeysPercentageChance;
		public int minPitKeys;
		public int maxPitKeys;

	};

	protected ShopPack ()
	{

	}

	/// <summary>
	/// Both lists are copied into new lists, so later edits on the component leave the config
	/// unchanged; the List copy constructor throws if either list is null.
	/// </summary>
	public virtual void GetConfig (ref ConfigBase o)
	{
		if (o == null)
			o = new ShopPackConfig ();
		ShopPackConfig config = o as ShopPackConfig;
		config.packName = packName;
		config.price = price;
		config.probabilities = new List<float> (probabilities);
		config.quantity = quantity;
		config.minimumOfRarity = new List<int>(minimumOfRarity);
		
		config.raidTicketsPercentageChance = raidTicketsPercentageChance;
		config.minRaidTickets = minRaidTickets;
		config.maxRaidTickets = maxRaidTickets;
		
		config.dungeonKeysPercentageChance = dungeonKeysPercentageChance;
		config.minDungeonKeys = minDungeonKeys;
		config.maxDungeonKeys = maxDungeonKeys;	

		config.pitKeysPercentageChance = pitKeysPercentageChance;
		config.minPitKeys = minPitKeys;
		config.maxPitKeys = maxPitKeys;	

	}

	/// <summary>
	/// requiredShopTier and spriteType are not in ShopPackConfig, so loading leaves their inspector
	/// values in place.
	/// </summary>
	public virtual void LoadConfig (object o)
	{
		ShopPackConfig config = o as ShopPackConfig;
		packName = config.packName;
		price = config.price;
		probabilities = new List<float> (config.probabilities);
		minimumOfRarity = new List<int> (config.minimumOfRarity);
		
		quantity = config.quantity;
		
		raidTicketsPercentageChance = config.raidTicketsPercentageChance;
		minRaidTickets = config.minRaidTickets;
		maxRaidTickets = config.maxRaidTickets;
		
		dungeonKeysPercentageChance = config.dungeonKeysPercentageChance;
		minDungeonKeys = config.minDungeonKeys;
		maxDungeonKeys = config.maxDungeonKeys;

		pitKeysPercentageChance = config.pitKeysPercentageChance;
		minPitKeys = config.minPitKeys;
		maxPitKeys = config.maxPitKeys;
	
	}

	// config id handling
	[SerializeField]
	ConfigId
		configId;

	public string Id {
		get {
			return configId == null ? null : configId.Value;
		}
	}

	public void ResetId ()
	{
		configId = new ConfigId ();
		configId.ResetValue ();
	}

	void Reset ()
	{
		ResetId ();
	}

    


	/// <summary>
	/// Builds one rarity per card: guaranteed minimums first, random draws for the remaining slots
	/// up to quantity, then a random reordering.
	/// </summary>
	protected List<Card.ECardRarity> GetRarities ()
	{
		List<Card.ECardRarity> rarity = new List<Card.ECardRarity> ();
		for (int i=minimumOfRarity.Count-1; i >= 0; i--) {
			for (int j=0; j < minimumOfRarity[i]; j++) {
					rarity.Add ((Card.ECardRarity)(i));
			}
		}
		// If the minimums already reach quantity, no draws happen and the list keeps every
		// guaranteed entry. Each draw tries indices from the highest down with a fresh
		// Random.value; with probabilities[4]=0.1 and [3]=0.3, index 4 wins 10% and index 3 wins
		// 0.9*0.3=27%.
		for (int i = rarity.Count; i < quantity; i++) {
			bool ok = false;
			for (int j = probabilities.Count-1; j >= 0; j--) {
				if (UnityEngine.Random.value < probabilities [j]) {
					rarity.Add ((Card.ECardRarity)(j));
					ok = true;
					break;
				}
			}
			// A draw where no index passed falls back to Uncommon.
			if (!ok)
				rarity.Add (Card.ECardRarity.Uncommon);
		}
		List<Card.ECardRarity> shuffledRarities = new List<Card.ECardRarity> ();
		// Random.Range with int bounds excludes the upper bound, so index always hits an existing
		// element; removing each pick gives a uniformly random order.
		while (rarity.Count > 0) {
			int index = UnityEngine.Random.Range (0, rarity.Count);
			shuffledRarities.Add (rarity [index]);
			rarity.RemoveAt (index);
		}
		return shuffledRarities;
	}

	protected string GetRaritiesDescription (string pack_type)
	{
		string packDescription = string.Empty;
		bool mustHaveWritten = false;
		bool hasWrote = true;
		for (int i=4; i > 0 ; i--) {
			if (probabilities[i] > 0 && !hasWrote) {
				packDescription += string.Format (("SHOP_CHANCE_OF_" + ((Card.ECardRarity)i).ToString ().ToUpper ()).Localise (), (int)(probabilities [i] * 100));
				packDescription += "\n";
				hasWrote = true;
			}

			// mustHaveWritten limits this to the highest index with a positive minimum. For
			// minimumOfRarity[3]=2 and pack_type "gold", the key is SHOP_MIN_X_, the upper-case
			// rarity name for index 3 and _GOLD, localized and formatted with 2; a minimum of
			// exactly 1 uses the SHOP_MIN_ONE_ key without a number.
			if (minimumOfRarity[i] > 0 && !mustHaveWritten) {
				if (minimumOfRarity[i] == 1)
					packDescription += ("SHOP_MIN_ONE_" + ((Card.ECardRarity)i).ToString ().ToUpper () + "_" + pack_type.ToUpper ()).Localise ();
				else
					packDescription += string.Format (("SHOP_MIN_X_" + ((Card.ECardRarity)i).ToString ().ToUpper () + "_" + pack_type.ToUpper ()).Localise (), minimumOfRarity[i]);
				mustHaveWritten = true;
			}
		}
		return packDescription;
	}

}
