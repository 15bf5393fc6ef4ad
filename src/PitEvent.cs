/*
 * A timed event resource that adds an event name to the inherited config and makes per-event
 * copies of its reward prefabs. InstantiateRewards clones the milestone prefabs and an optional
 * ranked-rewards prefab with its tier prefabs, parenting all of them under this object. Cards and
 * the ranked-reward lookups then read those clones rather than the prefab fields, while MaxScore
 * reads the prefab milestone list directly.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using AdvancedInspector;
using TMPro;

public class PitEvent : TimedResource
{
    private class PitEventConfig : TimedResourceConfig
    {
        public List<string> milestones = new List<string>();
        public string rankedRewards;
        public string eventName;
    }

    public List<MilestoneReward> milestones;

    [Inspect]
    [SerializeField]
    PitRankedRewards rankedRewards;

    [HideInInspector]
    public PitRankedRewards RankedRewards;
    public string eventName;
    public Color backgroundColor;
    public Color bannerColor;

    [HideInInspector]
    public List<MilestoneReward> Milestones;

    public double EventEnd
    {
        get
        {
            return end;
        }
    }

    /// <summary>
    /// A null o is replaced by a new PitEventConfig before the base fills it, so the cast below
    /// succeeds; of this class's own config fields only eventName is written here.
    /// </summary>
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new PitEventConfig();
        }

        base.GetConfig(ref o);
        PitEventConfig config = o as PitEventConfig;
        config.eventName = this.eventName;
    }

    /// <summary>
    /// The base loads first; a config that is not a PitEventConfig makes the cast yield null and
    /// the next line throw.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        PitEventConfig config = o as PitEventConfig;
        this.eventName = config.eventName;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<PitEventConfig>(this, false);
    }

    /// <summary>
    /// Each call replaces Milestones with a fresh list of new clones.
    /// </summary>
    public void InstantiateRewards()
    {
        Milestones = new List<MilestoneReward>();

        foreach (var milestone in milestones)
        {
            var go = GameObject.Instantiate(milestone.gameObject);
            go.transform.SetParent(this.transform);
            Milestones.Add(go.GetComponent<MilestoneReward>());
        }

        // Unity's object test is false for a missing or destroyed prefab, and RankedRewards then
        // becomes null so Cards skips ranked rewards.
        if (rankedRewards)
        {
            var go = GameObject.Instantiate(rankedRewards.gameObject);
            go.transform.SetParent(this.transform);
            RankedRewards = go.GetComponent<PitRankedRewards>();
            RankedRewards.RankedRewards = new List<RankedReward>();

            if (rankedRewards)
            {
                // Tier prefabs are read from the source prefab, not its clone, and their clones
                // are parented under this event rather than under the ranked-rewards clone.
                var rank_rewards = rankedRewards.GetPrefabRankedRewards();

                foreach (var rank_reward in rank_rewards)
                {
                    var go_r = GameObject.Instantiate(rank_reward.gameObject);
                    go_r.transform.SetParent(this.transform);
                    RankedRewards.RankedRewards.Add(go_r.GetComponent<RankedReward>());
                }
            }
        }
        else
        {
            RankedRewards = null;
        }
    }

    public int MaxScore
    {
        get
        {
            int result = 0;

            // Highest score among the prefab milestones, or 0 when the list is empty; scores 10,
            // 40 and 25 give 40.
            milestones.ForEach(x => result = x.score > result ? x.score : result);

            return result;
        }
    }

    public List<Card> Cards
    {
        get
        {
            List<Card> cards = new List<Card>();

            // Walks the clones made by InstantiateRewards; only card rewards flagged
            // giveSpecificCard contribute.
            foreach (var milestone in Milestones)
            {
                foreach (var card_reward in milestone.GetComponents<PreviewableCardReward>())
                {
                    if (card_reward.giveSpecificCard)
                        cards.Add(card_reward.card);
                }
            }

            if (RankedRewards != null)
            {
                foreach (var ranked_reward in RankedRewards.RankedRewards)
                {
                    foreach (var card_reward in ranked_reward.GetComponents<PreviewableCardReward>())
                    {
                        if (card_reward.giveSpecificCard)
                            cards.Add(card_reward.card);
                    }
                }
            }

            // Distinct keeps the first occurrence of each card under Card's equality, so a card
            // offered by several rewards is listed once.
            return cards.Distinct().ToList();
        }
    }
}
