/*
 * Holds the editable definition of one bounty on a game object and converts it to and from a
 * serializable BountyConfig. GetConfig turns asset references into ids with ConfigBase.Save and
 * durations into seconds, and LoadConfig reverses both with ConfigBase.Load and
 * TimeSpan.FromSeconds. On Awake the component asks ConfigPatchManager, when one exists, to patch
 * its values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class Bounty : MonoBehaviour, IConfigResource
{
	public string Title;
	public string Subtitle;
	public List<Card.ECardElement> Elements;
	public int NumberOfHeroesRequired;
	public int Rarity;
	public RewardContainer GuaranteedReward;
	public Duration Duration;
	public Duration Cooldown;
	public BountyRewardPool BonusLootRewardPool;

	[SerializeField]
	private ConfigId configId;

	public string Id => configId == null ? null : configId.Value;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Fills the caller's config in place, or creates a new BountyConfig when given null so the
	/// caller receives it through the ref.
	/// </summary>
	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyConfig();
		}

		BountyConfig config = configBase as BountyConfig;

		config.title = Title;
		config.subtitle = Subtitle;
		// The list itself is shared, not copied, so later edits on either side show up in both.
		config.elements = Elements;
		config.numberOfHeroesRequired = NumberOfHeroesRequired;
		config.rarity = Rarity;
		config.guaranteedRewardId = ConfigBase.Save(GuaranteedReward);
		// Durations are stored as seconds in long fields; LoadConfig turns them back with
		// TimeSpan.FromSeconds, so 3600 reloads as a one-hour Timeframe.
		config.duration = Duration.TimeInSeconds;
		config.cooldown = Cooldown.TimeInSeconds;
		config.bonusLootRewardPoolId = ConfigBase.Save(BonusLootRewardPool);
	}

	public void LoadConfig(object configBase)
	{
		// A config that is not a BountyConfig makes the cast yield null, and the first field read
		// then throws.
		BountyConfig config = configBase as BountyConfig;

		Title = config.title;
		Subtitle = config.subtitle;
		Elements = config.elements;
		NumberOfHeroesRequired = config.numberOfHeroesRequired;
		Rarity = config.rarity;
		GuaranteedReward = ConfigBase.Load<RewardContainer>(config.guaranteedRewardId);
		Duration.Timeframe = TimeSpan.FromSeconds(config.duration);
		Cooldown.Timeframe = TimeSpan.FromSeconds(config.cooldown);
		BonusLootRewardPool = ConfigBase.Load<BountyRewardPool>(config.bonusLootRewardPoolId);
	}

	private void Reset()
	{
		ResetId();
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyConfig>(this, false);
		}
	}

	public class BountyConfig : ConfigBase
	{
		public string title;
		public string subtitle;
		public List<Card.ECardElement> elements;
		public int numberOfHeroesRequired;
		public int rarity;
		public string guaranteedRewardId;
		public long duration;
		public long cooldown;
		public string bonusLootRewardPoolId;
	}

	public class ActiveBountyData
	{
		public string bountyId;
		public long startTime;
		public List<string> archetypeIds;
		public int bonusLootPercentage;
	}

	public class BountyArchetypeCooldown
	{
		public string archetypeId;
		public long cooldownStartTime;
		public long cooldownDuration;
	}

	public class BeginBountyData
	{
		public string bountyId;
		public List<string> archetypeIds;
	}
}
