/*
 * Defines one reward bracket of a guild war event, which is either a rank range or a percentage
 * range, as chosen by isPercentage. GetConfig and LoadConfig copy the bracket fields to and from
 * the nested config class. On Awake the component applies config patches through the patch manager
 * singleton, but only when that singleton exists. The display helpers format the bracket and the
 * title as localised text and take the first listed reward as the best one.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

public class GuildWarEventRewardsTier : MonoBehaviour, IConfigResource
{
	public class GuildWarEventRewardsTierConfig : ConfigBase
	{
		public string tierName;
		public int minRank;
		public int maxRank;
		public int minPercentage;
		public int maxPercentage;
		public bool isPercentage;
		public List<string> rewardIds;
	}

	public string tierName;
	/// <summary>
	/// The Inspect attribute names the method that decides whether the field is shown, so the rank
	/// pair shows only when IsRank is true and the percentage pair only when IsPercentage is true.
	/// </summary>
	[Inspect("IsRank")]
	public int minRank;
	[Inspect("IsRank")]
	public int maxRank;
	[Inspect("IsPercentage")]
	public int minPercentage;
	[Inspect("IsPercentage")]
	public int maxPercentage;
	public bool isPercentage = false;

	public List<RewardContainer> rewards;

	[SerializeField] private ConfigId configId;
	/// <summary>
	/// Returns null when no ConfigId has been assigned, which is the case until ResetId runs.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }

	public bool IsRank() { return (!isPercentage); }
	public bool IsPercentage() { return isPercentage; }

	/// <summary>
	/// A fresh ConfigId is created and reset here, and Reset calls this method when the component
	/// is reset.
	/// </summary>
	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// A null reference gets a new config object; otherwise it must already be a
	/// GuildWarEventRewardsTierConfig, because only these bracket fields are written and rewardIds
	/// is left as it was.
	/// </summary>
	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
			configBase = new GuildWarEventRewardsTierConfig();

		GuildWarEventRewardsTierConfig rewardsConfig = configBase as GuildWarEventRewardsTierConfig;
		rewardsConfig.tierName = tierName;
		rewardsConfig.minRank = minRank;
		rewardsConfig.maxRank = maxRank;
		rewardsConfig.minPercentage = minPercentage;
		rewardsConfig.maxPercentage = maxPercentage;
		rewardsConfig.isPercentage = isPercentage;
	}

	public void LoadConfig(object configBase)
	{
		GuildWarEventRewardsTierConfig rewardsConfig = configBase as GuildWarEventRewardsTierConfig;
		tierName = rewardsConfig.tierName;
		minRank = rewardsConfig.minRank;
		maxRank = rewardsConfig.maxRank;
		minPercentage = rewardsConfig.minPercentage;
		maxPercentage = rewardsConfig.maxPercentage;
		isPercentage = rewardsConfig.isPercentage;
	}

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
		// if ConfigPatchManager doesn't exist, it's because the game is booting
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildWarEventRewardsTierConfig>(this, false);
	}

	/// <summary>
	/// A percentage bracket that starts at 0 fills only the maximum into its format, for example
	/// 0..5 gives the single-value form with 5; rank brackets print "3" when min equals max and "4
	/// - 10" otherwise.
	/// </summary>
	public string GetTierSizeString()
	{
		if (isPercentage)
		{
			if (minPercentage == 0)
				return string.Format(StringExtension.Localise("GW_REWARD_TIER_BRACKET_01"), maxPercentage);

			return string.Format(StringExtension.Localise("GW_REWARD_TIER_BRACKET_02"), minPercentage, maxPercentage);
		}

		if (minRank == maxRank)
			return string.Format("{0}", minRank);

		return string.Format("{0} - {1}", minRank, maxRank);
	}

	public string GetTierTitle()
	{
		return StringExtension.Localise(tierName);
	}

	/// <summary>
	/// The order of the rewards list decides which reward counts as best, because index 0 is always
	/// returned.
	/// </summary>
	public RewardContainer GetBestReward()
	{
		if ((rewards == null) || (rewards.Count == 0))
			return null;

		return rewards[0];
	}
}
