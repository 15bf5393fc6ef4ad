//-------------------------------------------------------------------
// Reward.cs
// A class containing all the details of a reward
//-------------------------------------------------------------------

using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using AdvancedInspector;
using UnityEngine;

/// <summary>
/// A component describing one reward that can be saved to and loaded from config. It computes its
/// amount from globals and level, and applies itself to the player's session, team or pit.
/// </summary>
public class Reward : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// Config JSON stores these members by name through the StringEnumConverter on RewardConfig.
    /// Renaming a member changes what saved configs must contain, while reordering members does
    /// not.
    /// </summary>
    public enum RewardType
    {
        Gold,
        Gems,
        ArchetypeExperience,
        CardExperience,
        Fame,
        CraftingMaterial,
        PitKey,
        DungeonKey,
        RaidKey,
        Fragments,
        PremiumTimeItem,
    }

    public RewardType rewardType;

    /// <summary>
    /// When null or empty, GetReward returns baseAmountOffset as a flat amount; otherwise this
    /// names a base value looked up in Globals.
    /// </summary>
    public string baseAmountCategory;

    public int baseAmountOffset;

    /// <summary>
    /// The Inspect attribute refers to IsCraftingMaterialReward by its name as a string, so
    /// renaming that method means updating this string too.
    /// </summary>
    [Inspect("IsCraftingMaterialReward")]
    public CraftingMaterial craftingMaterial;

    [Inspect("IsPremiumTimeItem")]
    public PremiumTimeItem premiumTimeItem;

    public LevelUpData levelUpData;

    public bool useDropRate;

    [Inspect("UseDropRate")]
    public float dropRate;

    [SerializeField]
    private ConfigId configId = null;

    public bool IsCraftingMaterialReward()
    {
        return (rewardType == RewardType.CraftingMaterial);
    }

    public bool IsPremiumTimeItem()
    {
        return (rewardType == RewardType.PremiumTimeItem);
    }

    /// <summary>
    /// Raid key rewards report true whatever useDropRate holds. In this code the method is
    /// referenced only by the Inspect attribute on dropRate.
    /// </summary>
    private bool UseDropRate()
    {
        return rewardType == RewardType.RaidKey || useDropRate;
    }

    /// <summary>
    /// Replaces o with a new RewardConfig and copies the plain fields. The crafting material is
    /// stored as its Id string and the premium time item as the string returned by ConfigBase.Save.
    /// If the matching object is missing, an error is logged and that config field keeps its
    /// default.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new RewardConfig();
        RewardConfig config = o as RewardConfig;
        config.rewardType = this.rewardType;
        config.baseAmountCategory = this.baseAmountCategory;
        config.baseAmountOffset = this.baseAmountOffset;
        config.levelUpData = this.levelUpData;
        config.dropRate = this.dropRate;
        config.useDropRate = this.useDropRate;

        if (rewardType == RewardType.CraftingMaterial)
        {
            if (craftingMaterial == null)
            {
                APPDebug.LogError("Null material in " + name);
            }
            else
            {
                config.craftingMaterial = this.craftingMaterial.Id;
            }
        }
        else if (rewardType == RewardType.PremiumTimeItem)
        {
            if (premiumTimeItem == null)
            {
                APPDebug.LogError("Null premium time item in " + name);
            }
            else
            {
                config.premiumTimeItem = ConfigBase.Save(premiumTimeItem);
            }
        }
    }

    public void LoadConfig(object o)
    {
        // The cast yields null for anything but a RewardConfig, so callers must pass an object
        // built for this type.
        RewardConfig config = o as RewardConfig;
        this.rewardType = config.rewardType;
        this.baseAmountOffset = config.baseAmountOffset;
        this.baseAmountCategory = config.baseAmountCategory;
        this.levelUpData = config.levelUpData;
        this.dropRate = config.dropRate;
        this.useDropRate = config.useDropRate;

        // The crafting material is resolved by id through ConfigResourceManager and cleared for
        // every other reward type. By contrast, premiumTimeItem below is only assigned for premium
        // time rewards and otherwise keeps its previous value.
        if (rewardType == RewardType.CraftingMaterial)
        {
            craftingMaterial = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(config.craftingMaterial);
            if (craftingMaterial == null)
            {
                APPDebug.LogError("Cannot find crafting material with id " + config.craftingMaterial);
            }
        }
        else
        {
            craftingMaterial = null;
        }

        if (rewardType == RewardType.PremiumTimeItem)
        {
            premiumTimeItem = ConfigBase.Load<PremiumTimeItem>(config.premiumTimeItem);
        }
    }

    /// <summary>
    /// Serialized form of a Reward; being private and nested, it is only built and read by Reward's
    /// own code.
    /// </summary>
    private class RewardConfig : ConfigBase
    {
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public RewardType rewardType;

        public string baseAmountCategory;

        public int baseAmountOffset;

        public LevelUpData levelUpData;

        public string craftingMaterial;

        public string premiumTimeItem;

        public float dropRate;

        public bool useDropRate;
    }

    /// <summary>
    /// Null when no ConfigId has been assigned yet.
    /// </summary>
    public string Id
    {
        get
        {
            if (configId == null)
            {
                return null;
            }
            else
            {
                return configId.Value;
            }
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new Reward
    /// component gets a fresh id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    void Awake()
    {
        ApplyConfigPatches();
    }

    public override string ToString()
    {
        // Produces strings such as "Gold (50)". The number is always baseAmountOffset, not the
        // computed amount from GetReward.
        if (rewardType == RewardType.PremiumTimeItem && premiumTimeItem != null)
        {
            return string.Format("{0} ({1})", premiumTimeItem.ToString(), baseAmountOffset);
        }
        else
        {
            return string.Format("{0} ({1})", rewardType.ToString(), baseAmountOffset);
        }
    }

    public void ApplyConfigPatches()
    {
        // Skipped when no ConfigPatchManager instance exists, leaving the serialized values as
        // they are.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<RewardConfig>(this, false);
        }
    }

    public int GetReward()
    {
        return GetReward(0);
    }

    /// <summary>
    /// With a category set, the Globals base value plus the offset is passed to
    /// levelUpData.ComputeLevelValue along with the level; a base of 100 and an offset of 20 hand
    /// it 120. Without a category the level is ignored and the offset alone is returned.
    /// </summary>
    public int GetReward(int level)
    {
        if (baseAmountCategory == null || baseAmountCategory == string.Empty)
        {
            return baseAmountOffset;
        }
        else
        {
            int base_amount = 0;
            Singleton<Globals>.Instance.GetBaseIntValue(baseAmountCategory, ref base_amount);
            return levelUpData.ComputeLevelValue(level, base_amount + baseAmountOffset);
        }
    }

    /// <summary>
    /// Gives a reward to the player, and sends analytics
    /// </summary>
    public void GiveReward(string giver, bool is_purchase = false, bool analytics = true)
    {
        GiveReward(giver, 0, is_purchase, analytics);
    }

    /// <summary>
    /// Gives a reward to the player, and sends analytics
    /// </summary>
    public void GiveReward(string giver, int level, bool is_purchase = false, bool analytics = true)
    {
        // Computed once here and reused by most cases below. The same value is recorded with
        // ReceivedRewardsManager at the end, after the Gold case has replaced it with the scaled
        // value.
        int amount = GetReward(level);

        switch (rewardType)
        {
            case RewardType.ArchetypeExperience:
                {
                    List<Archetype> archetypes = new List<Archetype>();

                    // If we're in game, give exp to the active team. If we're in the front end, give exp to the deployed team
                    if (Game.Instance)
                    {
                        List<CombatTeamMember> team = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
                        team.ForEach(x => x.Archetype.Experience += amount);
                        team.ForEach(x => archetypes.Add(x.Archetype));
                    }
                    else if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
                    {
                        foreach (TeamOrderWindow.TeamMember member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
                        {
                            member.Archetype.Experience += amount;
                            archetypes.Add(member.Archetype);
                        }
                    }

                    // When neither branch above applied, archetypes is empty here, but the
                    // analytics call and the recording at the end of the method still run.
                    if (analytics)
                    {
                        Analytics.OnGiveExperienceReward(archetypes, amount, giver);
                    }
                }
                break;

            case RewardType.CardExperience:
                {
                    // Unlike archetype experience, this always reads the dungeon team, with no
                    // front-end branch. It adds the amount to every card in each active member's
                    // deck.
                    List<CombatTeamMember> team = Singleton<DungeonFlow>.Instance.PlayerTeam.GetActiveMembers();
                    foreach (CombatTeamMember member in team)
                    {
                        foreach (Card card in member.Archetype.Deck)
                        {
                            card.Experience += amount;
                        }
                    }
                }
                break;

            case RewardType.Gems:
                Singleton<Session>.Instance.Player.Gems += amount;

                // Purchases count toward TotalGemsBought and skip analytics; earned gems count
                // toward TotalGemsEarned.
                if (is_purchase)
                {
                    Singleton<Session>.Instance.Player.TotalGemsBought += amount;
                }
                else
                {
                    if (analytics)
                    {
                        Analytics.OnGiveGemReward(amount, giver);
                    }

                    Singleton<Session>.Instance.Player.TotalGemsEarned += amount;
                }
                break;

            case RewardType.Gold:
                {
                    // Coin spray
                    if (Game.Instance)
                    {
                        // The coin spray only shows an effect. It needs this GameObject to carry a
                        // Combatant whose performer has a projectile target attachment, and any
                        // missing piece just skips the spray without changing the gold granted.
                        Combatant combatant = GetComponent<Combatant>();
                        if (combatant && combatant.Performer)
                        {
                            Transform follow_target = combatant.Performer.GetAttachment(AttachmentPoint.ProjectileTarget);
                            if (follow_target)
                            {
                                GameObject go = Instantiate(Singleton<Globals>.Instance.coinSprayPrefab);
                                CoinSpray spray = go.GetComponent<CoinSpray>();
                                if (spray)
                                {
                                    spray.Spray(follow_target, amount);
                                }
                            }
                        }
                    }

                    // Multiplies together the Factor of every relative ModifyLootValue effect
                    // active on the allies returned for 0. Effects with UseAbsoluteValue set are
                    // ignored here, and outside a game the factor stays 1.
                    float factor = 1.0f;
                    if (Game.Instance)
                    {
                        List<Combatant> allies = Game.Instance.GetAllies(0);
                        foreach (Combatant ally in allies)
                        {
                            List<ModifyLootValue> mods = ally.GetActiveEffectsOfType<ModifyLootValue>(false);
                            foreach (ModifyLootValue mod in mods)
                            {
                                if (!mod.UseAbsoluteValue)
                                {
                                    factor *= mod.Factor;
                                }
                            }
                        }
                    }

                    // Rounds up. For example, 10 gold with factors 1.5 and 1.2 gives 18, and 10
                    // with a single factor of 1.25 gives 12.5, which becomes 13.
                    int final_amount = (int) Mathf.Ceil(amount * factor);
                    Singleton<Session>.Instance.Player.Gold += final_amount;
                    // Missions, quests, the bought or earned totals and analytics all receive the
                    // scaled amount rather than the base one.
                    Singleton<MissionManager>.Instance.OnCollectGold(final_amount);
                    Singleton<QuestManager>.Instance.OnCollectGold(final_amount);
                    if (is_purchase)
                    {
                        Singleton<Session>.Instance.Player.TotalGoldBought += final_amount;
                    }
                    else
                    {
                        Singleton<Session>.Instance.Player.TotalGoldEarned += final_amount;
                        if (analytics)
                        {
                            Analytics.OnGiveGoldReward(final_amount, giver);
                        }
                    }
                    amount = final_amount;
                }
                break;

            case RewardType.CraftingMaterial:
                Singleton<Session>.Instance.Player.AddCraftingMaterials(craftingMaterial, amount);
                Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(craftingMaterial, amount);

                if (analytics)
                {
                    Analytics.OnGiveMaterialReward(craftingMaterial, amount, giver);
                }
                break;

            case RewardType.Fame:
                Singleton<Session>.Instance.Player.Fame += amount;
                if (analytics)
                {
                    Analytics.OnGiveFameReward(amount, giver);
                }
                break;

            case RewardType.PitKey:
                // Pit key rewards use the level-0 amount whatever level was passed in.
                Singleton<Pit>.Instance.Stamina += GetReward(0);

                // Update the server
                CommandManager.Command give_pit_key_reward = new CommandManager.Command();
                give_pit_key_reward.cmd = "give_pit_key_reward";
                give_pit_key_reward.args.Add("reward", Id);
                CommandManager.Packet give_pit_key_packet = new CommandManager.Packet();
                give_pit_key_packet.commands.Add(give_pit_key_reward);
                // The validate callback returns true for every response it is given, so no
                // response content is checked.
                give_pit_key_packet.validate = (object response) => { return true; };
                Singleton<CommandManager>.Instance.AddPacket(give_pit_key_packet);

                if (analytics)
                {
                    Analytics.OnGivePitKeyReward(GetReward(0), giver);
                }
                break;

            case RewardType.DungeonKey:
                // Same flow as the pit key case, except that the level-0 amount goes to the
                // player's stamina and the server command names the dungeon key reward.
                Singleton<Session>.Instance.Player.Stamina += GetReward(0);

                // Update the server
                CommandManager.Command give_dungeon_key_reward = new CommandManager.Command();
                give_dungeon_key_reward.cmd = "give_dungeon_key_reward";
                give_dungeon_key_reward.args.Add("reward", Id);
                CommandManager.Packet give_dungeon_key_packet = new CommandManager.Packet();
                give_dungeon_key_packet.commands.Add(give_dungeon_key_reward);
                give_dungeon_key_packet.validate = (object response) => { return true; };
                Singleton<CommandManager>.Instance.AddPacket(give_dungeon_key_packet);

                if (analytics)
                {
                    Analytics.OnGiveDungeonKeyReward(GetReward(0), giver);
                }
                break;

            case RewardType.RaidKey:
                // Raid keys use the level-scaled amount and make no distinction for purchases.
                Singleton<Session>.Instance.Player.RaidKeys += amount;
                Singleton<Session>.Instance.Player.TotalRaidKeysEarned += amount;

                if (analytics)
                {
                    Analytics.OnGiveRaidTicketReward(amount, giver);
                }
                break;

            case RewardType.Fragments:
                Singleton<Session>.Instance.Player.Fragments += amount;

                // Fragments keep no bought or earned total; a purchase only suppresses analytics.
                if (!is_purchase && analytics)
                {
                    Analytics.OnGiveFragmentReward(amount, giver);
                }
                break;
        }

        // Premium time items have no case in the switch above, so this branch is all the work done
        // for them: the two quest hooks fire and the item is recorded with the computed amount.
        if (rewardType == RewardType.CraftingMaterial)
        {
            Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(giver, craftingMaterial, amount);
        }
        else if (rewardType == RewardType.PremiumTimeItem)
        {
            Singleton<QuestManager>.Instance.OnBonusLootActivated();
            Singleton<QuestManager>.Instance.OnDoubleLootActivated();
            Singleton<ReceivedRewardsManager>.Instance.AddPremiumTimeReward(giver, premiumTimeItem, amount);
        }
        else
        {
            // Every other type, including the keys and both kinds of experience, is recorded under
            // its RewardType.
            Singleton<ReceivedRewardsManager>.Instance.AddReward(giver, rewardType, amount);
        }
    }

    /// <summary>
    /// Gives a reward to the player, and does NOT send it to the server.
    /// Use ONLY if you are batching this reward with another call to the server.
    /// </summary>
    public void GiveRewardWithoutNotifyingServer(string giver, bool is_purchase = false, bool analytics = true)
    {
        // Key rewards repeat GiveReward's local updates, recording and analytics but send no
        // server packet, so the caller must send the change in its own batch. Every other type
        // goes through GiveReward at level 0 unchanged.
        int amount = GetReward(0);

        if (rewardType == RewardType.PitKey)
        {
            Singleton<Pit>.Instance.Stamina += amount;
            Singleton<ReceivedRewardsManager>.Instance.AddReward(giver, rewardType, amount);
            if (analytics)
            {
                Analytics.OnGivePitKeyReward(amount, giver);
            }
        }
        else if (rewardType == RewardType.DungeonKey)
        {
            Singleton<Session>.Instance.Player.Stamina += amount;
            Singleton<ReceivedRewardsManager>.Instance.AddReward(giver, rewardType, amount);
            if (analytics)
            {
                Analytics.OnGiveDungeonKeyReward(amount, giver);
            }
        }
        else
        {
            GiveReward(giver, 0, is_purchase, analytics);
        }
    }

    public static List<Reward> GetSortedRewards(MonoBehaviour m)
    {
        return GetSortedRewards(m.gameObject);
    }

    public static List<Reward> GetSortedRewards(GameObject go)
    {
        List<Reward> rewards = go.GetComponents<Reward>().ToList();
        // Fame rewards move ahead of all others, and every other pair compares equal. List.Sort is
        // not stable, so the order among the remaining rewards may differ from their component
        // order.
        rewards.Sort(delegate(Reward x, Reward y) {

            // Fame rewards come first
            if (x.rewardType == Reward.RewardType.Fame && y.rewardType != Reward.RewardType.Fame)
            {
                return -1;
            }
            else if (x.rewardType != Reward.RewardType.Fame && y.rewardType == Reward.RewardType.Fame)
            {
                return 1;
            }
            else
            {
                return 0;
            }

        });

        return rewards;
    }
}
