/*
 * Defines the abstract base for shop pack components that copy their inspector fields into a
 * BaseShopPackConfig and back. GetConfig fills a config, creating one when given null. LoadConfig
 * restores the fields, rebuilding each extra reward and saving or loading its crafting material or
 * premium time item through ConfigBase according to the reward's type. A serialized ConfigId
 * supplies Id and is regenerated when Unity resets the component. Awake runs the subclass's
 * ApplyConfigPatches, and subclasses also supply GetContent and Description.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

using AdvancedInspector;

public abstract class BaseShopPack : MonoBehaviour, IConfigResource
{
	public string PackName;
	public int Price;
	public int FragmentsPrice;
	public EPackType SpriteType;
	public int RequiredShopTier;
	public List<ExtraReward> extraRewards;

	public float order;

	// layout information:
	public OnDemandSprite sprite;

	/// <summary>
	/// Is the pack free
	/// </summary>
	public bool isFreePack;

	/// <summary>
	/// The attribute names IsFreePack, which returns isFreePack, to govern how this field appears
	/// in the inspector.
	/// </summary>
	[Inspect ("IsFreePack")]
	public int packFrequencyInSeconds;

	public class BaseShopPackConfig : ConfigBase
	{
		public string packName;
		public int price;
		public int fragmentsPrice;
		public EPackType spriteType;
		public int requiredShopTier;
		public List<ExtraRewardConfig> extraRewards = new List<ExtraRewardConfig> ();
		public string playerRequirements = string.Empty;
		public string recurrenceAvailability = string.Empty;
		public string timeIntervalLimit = string.Empty;
		public float order;
		public bool isFreePack;
		public int packFrequencyInSeconds;
	}

	/// <summary>
	/// Holds one extra reward in saved form: only the reference matching type is filled, as a
	/// string from ConfigBase.Save, and the other stays null.
	/// </summary>
	public class ExtraRewardConfig
	{
		public Reward.RewardType type;
		public int percentageChance;
		public string craftingMaterial;
		public string premiumTimeItem;
		public int min;
		public int max;
	}

	[Serializable]
	public class ExtraReward
	{
		public Reward.RewardType type;
		public int percentageChance;

		[Inspect ("IsCraftingMaterial")]
		public CraftingMaterial craftingMaterial;

		[Inspect ("IsPremiumTimeItem")]
		public PremiumTimeItem premiumTimeItem;
		public int min;
		public int max;

		public bool IsCraftingMaterial()
		{
			return (type == Reward.RewardType.CraftingMaterial);
		}

		public bool IsPremiumTimeItem()
		{
			return (type == Reward.RewardType.PremiumTimeItem);
		}
	}

	public bool IsFreePack()
	{
		return this.isFreePack;
	}

	/// <summary>
	/// Passing null creates a new BaseShopPackConfig through the ref parameter, so the caller
	/// receives the config that was filled.
	/// </summary>
	public virtual void GetConfig (ref ConfigBase configBase)
	{
		if (configBase == null)
			configBase = new BaseShopPackConfig ();
		BaseShopPackConfig config = configBase as BaseShopPackConfig;
		config.packName = PackName;
		config.price = Price;
		config.fragmentsPrice = FragmentsPrice;
		config.spriteType = SpriteType;
		config.requiredShopTier = RequiredShopTier;
		// Appends one entry per extra reward to the config's list; a reward whose type is neither
		// crafting material nor premium time item keeps only type, chance and range.
		foreach (ExtraReward extra in extraRewards) {
			ExtraRewardConfig rewardConfig = new ExtraRewardConfig ();
			if (extra.type == Reward.RewardType.CraftingMaterial)
				rewardConfig.craftingMaterial = ConfigBase.Save (extra.craftingMaterial);
			else if (extra.type == Reward.RewardType.PremiumTimeItem)
				rewardConfig.premiumTimeItem = ConfigBase.Save (extra.premiumTimeItem);
			// Extra rewards are copied field by field into the config.
			rewardConfig.type = extra.type;
			rewardConfig.percentageChance = extra.percentageChance;
			rewardConfig.min = extra.min;
			rewardConfig.max = extra.max;
			config.extraRewards.Add (rewardConfig);
		}
		config.order = order;
		config.isFreePack = isFreePack;
		config.packFrequencyInSeconds = this.packFrequencyInSeconds;
	}

	/// <summary>
	/// Replaces extraRewards with a fresh list rather than merging, so rewards set in the inspector
	/// are discarded on load.
	/// </summary>
	public virtual void LoadConfig (object configBase)
	{
		BaseShopPackConfig config = configBase as BaseShopPackConfig;
		PackName = config.packName;
		Price = config.price;
		FragmentsPrice = config.fragmentsPrice;
		extraRewards = new List<ExtraReward> ();
		foreach (ExtraRewardConfig extra in config.extraRewards) {
			ExtraReward reward = new ExtraReward ();
			reward.type = extra.type;
			if (reward.type == Reward.RewardType.CraftingMaterial)
				reward.craftingMaterial = ConfigBase.Load<CraftingMaterial> (extra.craftingMaterial);
			else if (reward.type == Reward.RewardType.PremiumTimeItem)
				reward.premiumTimeItem = ConfigBase.Load<PremiumTimeItem> (extra.premiumTimeItem);
			reward.percentageChance = extra.percentageChance;
			reward.min = extra.min;
			reward.max = extra.max;
			extraRewards.Add (reward);
		}
		SpriteType = config.spriteType;
		RequiredShopTier = config.requiredShopTier;
		order = config.order;
		isFreePack = config.isFreePack;
		this.packFrequencyInSeconds = config.packFrequencyInSeconds;
	}

	// config id handling
	[SerializeField]
	ConfigId
		configId;

	/// <summary>
	/// Null until ResetId has created a ConfigId, for example on a component that was never reset.
	/// </summary>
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

	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor, so each such component
	/// gets a new id.
	/// </summary>
	void Reset ()
	{
		ResetId ();
	}

	public abstract void GetContent (ref List<Card> cards, ref List<KeyValuePair<FeederCard, int>> boosterCards, ref List<Wildcard> wildcards );

	/// <summary>
	/// Members are numbered from 0 in declared order, so inserting one shifts the values of every
	/// member after it.
	/// </summary>
	public enum EPackType
	{
		CardPackBronze = 0,
		CardPackSilver,
		CardPackGold,
		MaterialPackBronze,
		MaterialPackSilver,
		MaterialPackGold,
		ApothercaryPack,
		BoosterPack,
		FreeCardPack,
		FreeBoosterPack,
		None
	}

	protected List<Card.ECardRarity> GetRarities ()
	{
		return null;
	}

	protected string GetRaritiesDescription (string pack_type)
	{
		return null;
	}

	public abstract string Description { get ; }

	/// <summary>
	/// Runs ApplyConfigPatches as the object loads; subclasses overriding Awake must call this base
	/// version to keep patching.
	/// </summary>
	protected virtual void Awake()
	{
		ApplyConfigPatches();
	}
	
	public abstract void ApplyConfigPatches();
}
