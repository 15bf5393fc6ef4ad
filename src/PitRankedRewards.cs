/*
 * Rank-based reward tiers held in two lists: the serialized prefab tiers, which config save and
 * load work on, and the public RankedRewards list, which PitEvent fills with clones and which
 * every rank and tier lookup reads. Tiers count from the last index, which holds the top ranks,
 * down to index 0, which takes the rest. GiveReward maps a rank to a tier, grants it under a fixed
 * key and shows a popup if anything was recorded.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class PitRankedRewards : MonoBehaviour, IConfigResource
{
    private class PitRankedRewardsConfig : ConfigBase
    {
        public List<string> rankedRewards = new List<string>();
    }

    [SerializeField]
    [AdvancedInspector.Inspect]
    private List<RankedReward> rankedRewards;

    public List<RankedReward> RankedRewards;

    [SerializeField]
    private ConfigId configId;

    public List<RankedReward> GetPrefabRankedRewards()
    {
        return rankedRewards;
    }

    /// <summary>
    /// Only the prefab tier list is written, with no base call.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new PitRankedRewardsConfig();
        }

        PitRankedRewardsConfig config = o as PitRankedRewardsConfig;
        config.rankedRewards = ConfigBase.Save(rankedRewards);
    }

    public void LoadConfig(object o)
    {
        PitRankedRewardsConfig config = o as PitRankedRewardsConfig;
        this.rankedRewards = ConfigBase.Load<RankedReward>(config.rankedRewards);
    }

    public string Id
    {
        get
        {
            // Null until an id is assigned, as ResetId does.
            return configId == null ? null : configId.Value;
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives it a new
    /// id.
    /// </summary>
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
            ConfigPatchManager.Instance.ApplyConfigPatches<PitRankedRewardsConfig>(this, false);
    }

    /// <summary>
    /// rank is zero-based. Tiers are filled from the last index down, each taking tierSize ranks.
    /// With sizes [_, 5, 3]: ranks 0-2 give tier 2, ranks 3-7 give tier 1, and higher ranks give
    /// tier 0, the open-ended last tier. A negative rank gives -1.
    /// </summary>
    public int GetTierForRank(int rank)
    {
        int level = (rank+1);

        if (level > 0)
        {
            // The loop stops above index 0, so tier 0's tierSize is never read and that tier
            // absorbs every remaining rank.
            for (int i = (RankedRewards.Count - 1); i > 0; --i)
            {
                var r = RankedRewards[i];
                level -= r.tierSize;

                if (level <= 0)
                    return i;
            }

            return 0;
        }

        return -1;
    }

    /// <summary>
    /// Zero-based first rank of a tier, summing the sizes of all tiers after it. With sizes [_, 5,
    /// 3], tier 2 gives 0, tier 1 gives 3 and tier 0 gives 8; a tier past the end is clamped to the
    /// last index.
    /// </summary>
    public int GetRankForTier(int tier)
    {
        int rank = 0;

        if (tier > RankedRewards.Count - 1)
        {
            tier = RankedRewards.Count - 1;
        }

        for (int i = (RankedRewards.Count - 1); i > tier; --i)
        {
            rank += RankedRewards[i].tierSize;
        }
        
        return rank;
    }

    public string GetRankTitle(int rank)
    {
        var tier = GetTierForRank(rank);

        // A negative rank gives tier -1 and so an empty title.
        if (tier >= 0 && tier < RankedRewards.Count)
            return RankedRewards[tier].title.Localise();
        else
            return string.Empty;
    }

    /// <summary>
    /// Builds the one-based rank range label for a tier. A negative tierSize before the tier is
    /// reached marks an open-ended range, shown as "start+". With sizes [_, 5, 3] and r at index 1:
    /// start is 4 and end is 9, giving "4 - 8".
    /// </summary>
    public string GetTierSizeString(RankedReward r)
    {
        int start = 1;
        int end = 1;

        for (int i = RankedRewards.Count - 1; i >= 0; i--)
        {
            // Tested before the match, so r's own negative size also gives the open-ended form.
            if (RankedRewards[i].tierSize < 0)
            {
                end = -1;
                break;
            }
            else if (RankedRewards[i] == r)
            {
                end += RankedRewards[i].tierSize;
                break;
            }
            else
            {
                start += RankedRewards[i].tierSize;
                end += RankedRewards[i].tierSize;
            }
        }

        if (end == -1)
            return string.Format("{0}+", start);
        else if ((end - start) == 1)
            return string.Format("{0}", start);
        else
            return string.Format("{0} - {1}", start, end - 1);
    }

    /// <summary>
    /// The callback runs after granting and before the popup check, even when the rank maps to no
    /// tier.
    /// </summary>
    public void GiveReward(int rank, System.Action on_give_rewards)
    {
        var key = "pit_ranked_rewards";

        var tier = GetTierForRank(rank);

        if (tier >= 0 && tier < RankedRewards.Count)
        {
            RankedRewards[tier].GiveRewards(key);
        }

        on_give_rewards();

        // The popup sits on the front-end canvas and destroys itself when dismissed; the key is
        // cleared only after GenerateUI has read it.
        if (ReceivedRewardsManager.Instance.HasRewards(key))
        {
            Analytics.OnPitRewards(key);

            GameObject go = GameObject.Instantiate(Pit.Instance.milestoneRewardsController.rewardsReceivedPrefab);
            go.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);

            var rr_ui = go.GetComponent<RewardsReceivedUI>();
            rr_ui.GenerateUI(key);
            rr_ui.SetupDismissButtons(() =>
            {
                GameObject.Destroy(rr_ui.gameObject);
            });

            ReceivedRewardsManager.Instance.Clear(key);
        }
    }
}
