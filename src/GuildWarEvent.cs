/*
 * Holds the tunable settings of one guild war event and maps leaderboard ranks to reward tiers.
 * GetConfig copies the settings into a GuildWarEventConfig snapshot, and LoadConfig copies them
 * back. Awake applies any config patches and then starts with an empty live tier list.
 * InstantiateRewards must run before the rank and tier lookups return anything. Percentage tiers
 * are sized from GuildWarController's NumSignedUpGuilds at the moment of each call, so their rank
 * ranges shift as guilds sign up.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using UnityEngine;

public class GuildWarEvent : TimedResource
        ,IConfigResource
{
    public string eventName;
    public int minPlayersGuild;
    public GuildWarController.Intensity intensity;
    public long warDurationSeconds;
    public long cooldownSeconds;
    public long cooldownAfterEndSeconds;
    public Card.ECardElement eventElement;
    public int elementBuff;
    public BragBase eventBrag;
    public Card bragCard;
    public int bragCardBonusPointsPercentage;
    public int pointsForBragCompletion;
    public int maximumPurchasableBattleKeys;
    public int maximumBragBattleKeysAwardable;
    public int battleKeyRefillCount;

    /// <summary>
    /// Prefab tiers set in the Inspector; lookups never read them, InstantiateRewards only clones
    /// them.
    /// </summary>
    [SerializeField] private List<GuildWarEventRewardsTier> rewardTiers;
    /// <summary>
    /// Live tier instances in the same order as rewardTiers; every tier index used below is a
    /// position in this list.
    /// </summary>
    public List<GuildWarEventRewardsTier> RewardTiers {get; set;}

    // A point-in-time snapshot of everything that can be patched.
    protected class GuildWarEventConfig : TimedResource.TimedResourceConfig{

        /// <summary>
        /// References are held as id strings (eventBragId), converted by ConfigBase.Save in
        /// GetConfig and ConfigBase.Load in LoadConfig.
        /// </summary>
        public string id;
        public string eventName;
        public int minPlayersGuild;
        public GuildWarController.Intensity intensity;

        public long warDurationSeconds;
        public long cooldownSeconds;
        public long cooldownAfterEndSeconds;
        public Card.ECardElement eventElement;
        public int elementBuff;
        public int bragCardBonusPointsPercentage;

        public string eventBragId;
        public int pointsForBragCompletion;

        public List<string> rewardTierIds;
        public string bragCard;
        public int maximumPurchasableBattleKeys;
        public int maximumBragBattleKeysAwardable;
        public int battleKeyRefillCount;
    };

    public override void GetConfig(ref ConfigBase o)
    {
        // A non-null target must already be a GuildWarEventConfig, otherwise the cast below yields
        // null and the field copies throw.
        if (o == null)
        {
            o = new GuildWarEventConfig();
        }
        // Base fills the TimedResource fields on the same object before the fields here are added.
        base.GetConfig(ref o);
        GuildWarEventConfig data = o as GuildWarEventConfig;

        data.id = Id;
        data.eventName = eventName;
        data.minPlayersGuild = minPlayersGuild;
        data.intensity = intensity;

        data.warDurationSeconds = warDurationSeconds;
        data.cooldownSeconds = cooldownSeconds;
        data.cooldownAfterEndSeconds = cooldownAfterEndSeconds;
        data.eventElement = eventElement;
        data.elementBuff = elementBuff;
        data.bragCardBonusPointsPercentage = bragCardBonusPointsPercentage;

        data.eventBragId = ConfigBase.Save(eventBrag);
        data.pointsForBragCompletion = pointsForBragCompletion;

        data.maximumPurchasableBattleKeys = maximumPurchasableBattleKeys;
        data.maximumBragBattleKeysAwardable = maximumBragBattleKeysAwardable;
        data.battleKeyRefillCount = battleKeyRefillCount;

    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        GuildWarEventConfig data = o as GuildWarEventConfig;
        eventName = data.eventName;
        minPlayersGuild = data.minPlayersGuild;
        intensity = data.intensity;
        warDurationSeconds = data.warDurationSeconds;
        cooldownSeconds = data.cooldownSeconds;
        cooldownAfterEndSeconds = data.cooldownAfterEndSeconds;
        eventElement = data.eventElement;
        elementBuff = data.elementBuff;
        bragCardBonusPointsPercentage = data.bragCardBonusPointsPercentage;
        eventBrag = ConfigBase.Load<BragBase>(data.eventBragId);
        pointsForBragCompletion = data.pointsForBragCompletion;
        maximumPurchasableBattleKeys = data.maximumPurchasableBattleKeys;
        maximumBragBattleKeysAwardable = data.maximumBragBattleKeysAwardable;
        battleKeyRefillCount = data.battleKeyRefillCount;
    }
    
    protected override void Awake()
    {
        // Patching runs first, and RewardTiers is then reset to empty, so tier lookups return null
        // or 0 until InstantiateRewards is called.
        ApplyConfigPatches();
        RewardTiers = new List<GuildWarEventRewardsTier>();
    }
    
    public override void ApplyConfigPatches()
    {
        // Without a ConfigPatchManager the serialized values stay as they are.
        if (Singleton<ConfigPatchManager>.Instance != null) 
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<GuildWarEventConfig>(this, false);
        }
    }

    public void InstantiateRewards()
    {
        // Built anew on each call, so the list holds only the clones from this call.
        RewardTiers = new List<GuildWarEventRewardsTier>();
        foreach (GuildWarEventRewardsTier prefabTier in rewardTiers)
        {
            // create an object for the prefab...
            GameObject go = UnityEngine.Object.Instantiate(prefabTier.gameObject);

            // parent it to us
            go.transform.SetParent(transform, false);

            // Added in prefab order, so clone a is tier a.
            RewardTiers.Add(go.GetComponent<GuildWarEventRewardsTier>());

        }
    }
    
    public RewardContainer GetBestReward()
    {
        if (RewardTiers.Count == 0)
        {
            return null;
        }
        // Tier 0 holds rank 1, because GetTierForRank walks tiers from index 0 with ranges
        // starting at 1.
        return RewardTiers[0].GetBestReward();
    }
    
    public GuildWarEventRewardsTier GetRelevantRewardsTier(int tier)
    {
        if (RewardTiers.Count == 0 || tier < 0 || tier >= RewardTiers.Count)
        {
            return null;
        }
        return RewardTiers[tier];
    }
    
    public int GetNumberOfRanksForTier(int tier)
    {
        // invalid tier?
        if (tier >= RewardTiers.Count || tier < 0)
            return 0;

        GuildWarEventRewardsTier rewardTier = RewardTiers[tier];

        if (rewardTier.IsPercentage())
        {
            // The count is read at call time, so the result can change between calls.
            int total = Singleton<GuildWarController>.Instance.NumSignedUpGuilds;

            // Uses the same cumulative, rounded ranges as GetTierForRank. Example: 0%..10% of 25
            // gives ranks 1..3, so 3 ranks.
            int firstRank = GetRankForTier(tier);
            // A result of -1 means the tier's rounded maximum did not pass the previous tier's, so
            // the tier covers no ranks.
            if (firstRank < 0)
                return 0;
            // firstRank is zero-based, so subtracting it counts the range inclusively. Example:
            // tiers of 10% and 20% with 25 guilds; tier 1 starts at 3, ends at round(5.0)=5,
            // giving ranks 4 and 5, so 2.
            int lastRank = (int)Math.Round((rewardTier.maxPercentage * total / 100f), MidpointRounding.AwayFromZero);
            return lastRank - firstRank;
        }
        else
        {
            // Fixed bounds are inclusive, e.g. 4..10 gives 7 ranks.
            return rewardTier.maxRank - rewardTier.minRank + 1;
        }
    }
    
    public int GetTierForRank(int rank)
    {
        // Callers pass a zero-based rank, while the ranges below are one-based.
        rank += 1;
        int minRank = 0;
        int maxRank = 0;
        
        for (int a = 0; a < RewardTiers.Count; a++)
        {
            GuildWarEventRewardsTier rewardTier = RewardTiers[a];
            int uniqueMax;
            // Percentage ranges chain: each starts one past the previous tier's maximum. Example
            // with 25 guilds: 10% gives round(2.5)=3, so ranks 1..3; then 20% gives ranks 4..5.
            if (rewardTier.isPercentage == true)
            {
                double playersInRank = Math.Round((rewardTier.maxPercentage * Singleton<GuildWarController>.Instance.NumSignedUpGuilds / 100f), MidpointRounding.AwayFromZero);
                uniqueMax = (int)playersInRank;
                // If the rounded maximum does not grow, the range stays the previous tier's, which
                // already failed to match, so this tier is skipped. Example: 10% and 12% of 25
                // both round to 3.
                if (uniqueMax > maxRank)
                {
                    minRank = maxRank + 1;
                    maxRank = uniqueMax;
                }
            }
            else
            {
                // Fixed tiers use their own bounds, and a following percentage tier continues
                // after this maxRank.
                minRank = rewardTier.minRank;
                maxRank = rewardTier.maxRank;
            }
            
            if (minRank <= rank && rank <= maxRank)
            {
                return a;
            }
        }
        
        // Ranks past every range fall into the last tier; with no tiers this returns -1.
        return RewardTiers.Count-1;
    }
    
    /// <summary>
    /// Returns the tier's first rank as a zero-based value, matching the rank passed to
    /// GetTierForRank, or -1 for an index out of range or an empty percentage tier.
    /// </summary>
    public int GetRankForTier(int tierIndex)
    {
        int minRank = 0;
        int maxRank = 0;

        for (int a = 0; a < RewardTiers.Count; a++)
        {
            GuildWarEventRewardsTier rewardTier = RewardTiers[a];
            int uniqueMax;
            if (rewardTier.isPercentage == true)
            {
                double playersInRank = Math.Round((rewardTier.maxPercentage * Singleton<GuildWarController>.Instance.NumSignedUpGuilds / 100f), MidpointRounding.AwayFromZero);
                uniqueMax = (int)playersInRank;
                if (uniqueMax > maxRank)
                {
                    minRank = maxRank + 1;
                    maxRank = uniqueMax;
                }
                else
                {
                    // Same empty-tier case as in GetTierForRank.
                    if (tierIndex == a)
                        return -1;
                }
            }
            else
            {
                minRank = rewardTier.minRank;
                maxRank = rewardTier.maxRank;
            }
            
            // Converts back to zero-based: with 10% then 20% of 25, tier 1 has minRank 4 and
            // returns 3.
            if (tierIndex == a)
                return minRank - 1;
        }
        
        return -1;
    }
    
    public int GetNumberOfTiers()
    {
        // Counts live tiers, so this is 0 until InstantiateRewards runs.
        return RewardTiers.Count;
    }

    public double EventDurationSeconds
    {
        get
        {
            // Derived from the start and end dates, independent of warDurationSeconds.
            return (this.endDate - this.startDate).TotalSeconds;
        }
    }
}
