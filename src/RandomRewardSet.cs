/*
 * Holds a reward set definition made of a set type, a rarity and a quantity. It copies these to
 * and from a public config class and applies config patches on Awake.
 */
using UnityEngine;

public class RandomRewardSet : MonoBehaviour, IConfigResource
{
	public enum RewardSetType
	{
		EvolutionMaterial,
		HeroRune,
		HeroCrystal,
		BoosterCard,
		BattleCard
	}

	public RewardSetType RewardSet;
	public Card.ECardRarity Rarity;
	public int Quantity;

	public class RandomRewardSetConfig : ConfigBase
	{
		/// <summary>
		/// The set type is serialised by its enum name, while rarity has no converter and uses
		/// Json.NET's default numeric form.
		/// </summary>
		[Newtonsoft.Json.JsonConverter(typeof (Newtonsoft.Json.Converters.StringEnumConverter))]
		public RewardSetType rewardSet;
		public Card.ECardRarity rarity;
		public int quantity;
	}

	[SerializeField]
	private ConfigId configId;
	public string Id { get { return configId == null ? null : configId.Value; } }
	public void ResetId() { configId = new ConfigId(); configId.ResetValue(); }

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
			ConfigPatchManager.Instance.ApplyConfigPatches<RandomRewardSetConfig>(this);
		}
	}

	public void GetConfig(ref ConfigBase configBase)
	{
		// A config object passed in is filled in place; a new one is made only when given null.
		if (configBase == null)
		{
			configBase = new RandomRewardSetConfig();
		}

		var config = configBase as RandomRewardSetConfig;

		config.rewardSet = this.RewardSet;
		config.rarity = this.Rarity;
		config.quantity = this.Quantity;
	}

	public void LoadConfig(object configBase)
	{
		var config = configBase as RandomRewardSetConfig;

		this.RewardSet = config.rewardSet;
		this.Rarity = config.rarity;
		this.Quantity = config.quantity;
	}
}
