/*
 * Holds the shared tuning for bounties: bonus-loot limits and level ranges, the refresh cost,
 * reward pools, onboarding steps and bounty, refresh value and bounty count limit. Like Bounty, it
 * converts to and from a config object, with GetConfig turning referenced assets into ids through
 * ConfigBase.Save and LoadConfig resolving them with ConfigBase.Load, while plain numbers and the
 * range list are copied across directly. Awake runs the Singleton base setup and then applies any
 * config patches.
 */
using System.Collections.Generic;
using UnityEngine;

public class BountyLoot : Singleton<BountyLoot>, IConfigResource
{
	public float MaximumBonusLootPercentage;
	public int RefreshBountiesCost;
	public List<BonusLootPercentageRange> BonusLootPercentageRanges;
	public List<BountyRewardPool> BonusLootRewardPools;
	public Onboarding.OnboardingStep BountyOnboardingStep;
	public Onboarding.OnboardingStep BountyCollectOnboardingStep;
	public Bounty OnboardingBounty;
	public float BonusLootVideoPercentage;
	public long BountyRefresh;
	public int MaximumNumberOfBounties;

	[SerializeField]
	private ConfigId configId;

	public string Id => configId == null ? null : configId.Value;

	protected override bool Persistent => true;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Creates a BountyLootConfig when passed null, otherwise overwrites the given one; every field
	/// is written, so nothing from a previous save survives.
	/// </summary>
	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BountyLootConfig();
		}

		BountyLootConfig config = configBase as BountyLootConfig;

		config.maximumBonusLootPercentage = MaximumBonusLootPercentage;
		config.refreshBountiesCost = RefreshBountiesCost;
		// Shares the component's list, which replaces the config's default empty list and leaves
		// the field null if the component's list is null.
		config.bonusLootPercentageRanges = BonusLootPercentageRanges;
		// Saves the pool references as a list of id strings, which LoadConfig turns back into
		// pools with ConfigBase.Load.
		config.bonusLootRewardPoolIds = ConfigBase.Save(BonusLootRewardPools);
		config.bountyOnboardingStepId = ConfigBase.Save(BountyOnboardingStep);
		config.bountyCollectOnboardingStepId = ConfigBase.Save(BountyCollectOnboardingStep);
		config.onboardingBountyId = ConfigBase.Save(OnboardingBounty);
		config.bonusLootVideoPercentage = BonusLootVideoPercentage;
		config.bountyRefresh = BountyRefresh;
		config.maximumNumberOfBounties = MaximumNumberOfBounties;
	}

	public void LoadConfig(object configBase)
	{
		// A config that is not a BountyLootConfig makes the cast yield null, and the first field
		// read then throws.
		BountyLootConfig config = configBase as BountyLootConfig;

		MaximumBonusLootPercentage = config.maximumBonusLootPercentage;
		RefreshBountiesCost = config.refreshBountiesCost;
		BonusLootPercentageRanges = config.bonusLootPercentageRanges;
		BonusLootRewardPools = ConfigBase.Load<BountyRewardPool>(config.bonusLootRewardPoolIds);
		BountyOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.bountyOnboardingStepId);
		BountyCollectOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.bountyCollectOnboardingStepId);
		OnboardingBounty = ConfigBase.Load<Bounty>(config.onboardingBountyId);
		BonusLootVideoPercentage = config.bonusLootVideoPercentage;
		BountyRefresh = config.bountyRefresh;
		MaximumNumberOfBounties = config.maximumNumberOfBounties;
	}

	private void Reset()
	{
		ResetId();
	}

	protected override void Awake()
	{
		base.Awake();

		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<BountyLootConfig>(this, false);
		}
	}

	/// <summary>
	/// Serializable lets Unity store and edit the BonusLootPercentageRanges list on the component.
	/// </summary>
	[System.Serializable]
	public class BonusLootPercentageRange
	{
		public int minimumLevel;
		public int maximumLevel;
		public int bonusLootPercentage;
	}

	public class BountyLootConfig : ConfigBase
	{
		public float maximumBonusLootPercentage;
		public int refreshBountiesCost;
		public List<BonusLootPercentageRange> bonusLootPercentageRanges = new List<BonusLootPercentageRange>();
		public List<string> bonusLootRewardPoolIds = new List<string>();
		public string bountyOnboardingStepId;
		public string bountyCollectOnboardingStepId;
		public string onboardingBountyId;
		public float bonusLootVideoPercentage;
		public long bountyRefresh;
		public int maximumNumberOfBounties;
	}
}
