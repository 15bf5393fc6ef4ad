/*
 * Stands for a milestone reached at a given score and grants every reward component on the same
 * GameObject. GiveRewards goes through the basic Reward, card, feeder card, crafting material and
 * RewardContainer components in turn and gives each one locally. It then queues one
 * "give_milestone_rewards" command for the server, listing the basic reward ids and the wildcard
 * container ids. The Contains methods let callers ask whether the milestone offers a given
 * material, feeder card rarity, wildcard rarity or fragments. score goes through the config system
 * and is patched in Awake.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class MilestoneReward : MonoBehaviour, IConfigResource {
	
	public int score;

    [SerializeField]
    private ConfigId configId;

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new MilestoneRewardConfig();
        MilestoneRewardConfig cfg = o as MilestoneRewardConfig;
        cfg.score = score;
    }

    public virtual void LoadConfig(object o)
    {
        MilestoneRewardConfig cfg = o as MilestoneRewardConfig;
        score = cfg.score;
    }

    public string Id { get { return configId == null ? null : configId.Value; } }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public virtual void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<MilestoneRewardConfig>(this, false);
        }
    }

    protected class MilestoneRewardConfig : ConfigBase
    {
        public int score;
    }

    /// <summary>
    /// reward_category is passed unchanged to every reward component as its giver or category.
    /// </summary>
    public void GiveRewards(string reward_category)
    {
        List<string> milestoneRewards = new List<string>();

        //collect basic rewards
        foreach (Reward r in Reward.GetSortedRewards(gameObject))
        {
            // The ids are gathered because basic rewards are given here without notifying the
            // server; the command queued below reports them all together.
            milestoneRewards.Add(r.Id);
            r.GiveRewardWithoutNotifyingServer(reward_category, false, true);
        }

        //collect card rewards
        foreach (PreviewableCardReward r in GetComponents<PreviewableCardReward>())
        {
            r.GiveReward(reward_category);
        }

        //collect feeder card rewards
        foreach (PreviewableFeederCardReward r in GetComponents<PreviewableFeederCardReward>())
        {
            r.GiveReward(reward_category);
        }

        //collect material rewards
        foreach (CraftingMaterialReward r in GetComponents<CraftingMaterialReward>())
        {
            r.GiveReward(reward_category);
        }

        //collect material rewards
        foreach (PreviewableCraftingMaterialReward r in GetComponents<PreviewableCraftingMaterialReward>())
        {
            r.GiveReward(reward_category);
        }
        // Only wildcard container ids are sent to the server; other containers are still given but
        // are not listed in the command.
        List<string> MilestoneWildcards = new List<string>();
        //collect wildcard rewards
        foreach (RewardContainer r in GetComponents<RewardContainer>())
        {
            //accumulate wildcards
            if (r.IsWildcard())
            {
                MilestoneWildcards.Add(r.Id);
            }
            
            r.GiveReward(reward_category, false, null, null);
        }

        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "give_milestone_rewards";
        command.args.Add("rewards", milestoneRewards);
        command.args.Add("wildcards", MilestoneWildcards);
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        // The validate callback only logs the response and returns true, so it accepts any reply.
        packet.validate = (object command_response) =>
        {
            APPDebug.Log(APPDebug.Category.Network, "Server  response: " + command_response);
            return true;
        };
        CommandManager.Instance.AddPacket(packet);
    }

    //check if any of the rewards contain this material
    public bool ContainsMaterial(CraftingMaterial m)
    {
        foreach (Reward r in Reward.GetSortedRewards(gameObject))
        {
            if (r.rewardType == Reward.RewardType.CraftingMaterial && r.craftingMaterial.Id == m.Id)
            {
                return true;
            }
        }
        return false;
    }

	/// <summary>
	/// With no specific rarity requested, the first attached PreviewableFeederCardReward matches.
	/// Otherwise the requested rarity must equal that reward's rarity. The method returns false
	/// when there are no such components.
	/// </summary>
	public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements fcr)
	{
		foreach (PreviewableFeederCardReward r in GetComponents<PreviewableFeederCardReward>())
		{
            if (fcr.SpecificRarity)
            {
                if (fcr.Rarity == r.rarity)
                {
                    return true;
                }
            }else
            {
                return true;
            }
            
		}
		return false;
	}

    public bool ContainsWildcard(Wildcard wildcard)
    {
        foreach (RewardContainer r in GetComponents<RewardContainer>())
        {
            if (r.IsWildcard())
            {
                // Two wildcards match when their rarity is equal, not only when they are the same
                // wildcard.
                if(r.wildcard.rarity == wildcard.rarity)
                {
                    return true;
                }
            }
        }
        return false;
    }

	public bool ContainsFragments()
    {
        foreach (Reward r in Reward.GetSortedRewards(gameObject))
        {
            if (r.rewardType.Equals(Reward.RewardType.Fragments))
            {
                return true;
            }
        }

        // Fragments can also sit in a RewardContainer that wraps a basic reward, so containers are
        // checked after the plain rewards.
        foreach (RewardContainer rr in GetComponents<RewardContainer>())
        {
            if (rr.IsBasicReward())
            {
                if (rr.basicReward.rewardType.Equals(Reward.RewardType.Fragments))
                {
                    return true;
                }
            }
        }

		return false;
    }

	
}
