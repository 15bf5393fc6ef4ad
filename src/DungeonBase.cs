/*
 * Describes a dungeon as a Unity component: its level and per-difficulty offsets, challenge
 * limits, reward lists and, in Dungeon, the rooms of enemies it holds. DungeonBase answers reward
 * questions by gathering components from the DungeonRewards objects listed for a difficulty plus
 * those on the dungeon's own GameObject, and RewardIcons and the Contains methods all build on
 * that GetRewards call. Dungeon adds the room list and extends GetConfig and LoadConfig so rooms
 * travel with the base fields in one config object. On a Dungeon, Awake applies config patches
 * before Start replaces each reward list entry with an instantiated child copy, so reward queries
 * made after Start read those copies.
 */
using UnityEngine;
using System;
using System.Linq;
using System.Collections.Generic;
using AdvancedInspector;

/// <summary>
/// Subclasses supply the room layout and enemy queries through the abstract members, while
/// per-difficulty data here is looked up by casting EDungeonDifficulty to int.
/// </summary>
public abstract class DungeonBase : MonoBehaviour, IConfigResource
{
    public enum AttackOrder
    {
        Default,
        CreaturesBeforeHero,
    }

    /// <summary>
    /// The values 0, 1 and 2 are used directly as indexes into difficultyOffsets, rewardOffsets and
    /// challengeValues, so adding or reordering members shifts every one of those lookups.
    /// </summary>
    public enum EDungeonDifficulty
    {
        NORMAL,
        ELITE,
        EPIC
    }

    //For the little guy that should appear before the boss, use one of the rooms
    [Serializable]
    public class CombatantData
    {
        public Combatant combatant;
        public int levelOffset;
        [HideInInspector]
        public Archetype archetype;
        public int maxInRoom;

        /// <summary>
        /// Builds a debug label such as "[Orc] Offset=2 Max=3"; a missing combatant prints [NULL]
        /// instead of throwing, and the Max part is left off when maxInRoom is 0 or less.
        /// </summary>
        public override string ToString()
        {
            string s = "";
            if (combatant != null)
            {
                s = string.Format("[{0}] Offset={1}", combatant.name, levelOffset);
            }
            else
            {
                s = string.Format("[NULL] LevelOffset {0}", levelOffset);
            }

            if (maxInRoom > 0)
            {
                s += " Max=" + maxInRoom;
            }
            return s;
        }
    }

    //A room is all the combatants that should be on the map at the same time.
    [Serializable]
    public class Room
    {
        public List<CombatantData> combatants;
    }

    /// <summary>
    /// One instance per difficulty, stored in challengeValues at that difficulty's int value.
    /// </summary>
    [Serializable]
    public class ChallengeValues
    {
        public int maxTurns;
        public int requiredHealthPercent;

        public ChallengeValues() { }
        public ChallengeValues(int max_turns, int required_health)
        {
            this.maxTurns = max_turns;
            this.requiredHealthPercent = required_health;
        }
    }

    public enum MultiplayerMode
    {
        Default,
        SinglePlayer,
        Multiplayer,
    }

    #region Value Accessors

    [Inspect(Priority = -1)]
    public string dungeonName;

    /// <summary>
    /// Base level of the dungeon; difficulty and reward levels, GetRewardAmount and the default
    /// EnemiesLevelRange all start from it.
    /// </summary>
    [Inspect(Priority = -1)]
    [SerializeField]
    private int level;

    [ReadOnly]
    [Inspect(Priority = -1)]
    public int eliteLevelOffset;

    [ReadOnly]
    [Inspect(Priority = -1)]
    public int epicLevelOffset;

    /// <summary>
    /// Read as difficultyOffsets[(int)difficulty], so it needs one entry per difficulty; with level
    /// 20 and offsets [0, 5, 10], ELITE gives 25.
    /// </summary>
    [Collection(typeof(EDungeonDifficulty))]
    [Inspect(Priority = -1)]
    public List<int> difficultyOffsets;

    /// <summary>
    /// Same indexing as difficultyOffsets but feeds GetRewardLevel, so the enemy level and the
    /// reward level of one difficulty can differ.
    /// </summary>
    [Collection(typeof(EDungeonDifficulty))]
    [Inspect(Priority = -1)]
    public List<int> rewardOffsets;

    [Inspect(Priority = -1)]
    public MultiplayerMode multiplayerMode = MultiplayerMode.Default;

    [Inspect(Priority = -1)]
    public AttackOrder attackOrder = AttackOrder.Default;

    [Inspect(Priority = -1)]
    public bool overrideScene = false;

    /// <summary>
    /// The attribute names the private OverrideScene method, which returns the overrideScene flag.
    /// </summary>
    [Inspect("OverrideScene", Priority = -1)]
    public string sceneName;

    [Inspect(Priority = -1)]
    public bool overrideEnvironmentTheme = false;

    [Inspect("OverrideEnvironmentTheme", Priority = -1)]
    public EnvironmentTheme environmentTheme;

    /// <summary>
    /// One list per difficulty, picked by GetDifficultyRewards; Start replaces every entry with an
    /// instantiated child copy.
    /// </summary>
    public List<DungeonRewards> normalRewards;
    public List<DungeonRewards> eliteRewards;
    public List<DungeonRewards> epicRewards;

    public bool overrideStaminaCost;

    [Inspect("OverrideStaminaCost")]
    public int staminaCost;

    #endregion

    /// <summary>
    /// Indexed by difficulty like the offset lists; GetConfig flattens it into two parallel lists
    /// and LoadConfig rebuilds it from them.
    /// </summary>
    [Collection(typeof(EDungeonDifficulty))]
    public ChallengeValues[] challengeValues;

    /// <summary>
    /// Source of Id; ResetId replaces it with a fresh ConfigId.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    public abstract int GetRoomCount();

    public abstract Room GetRoom(int i);

    public abstract List<Card.ECardElement> EnemyWeaknesses { get; }

    public abstract List<Card.ECardElement> EnemyElements { get; }

    public abstract List<Combatant> GetCombatantPrefabs();

    /// <summary>
    /// Always appends the elite label; DungeonNameWithDifficulty covers every difficulty.
    /// </summary>
    public string DungeonNameElite
    {
        get
        {
            return dungeonName.Localise() + " (" + "QS_ELITE".Localise() + ")";
        }
    }

    public string DungeonNameWithDifficulty(EDungeonDifficulty difficulty)
    {
        if (difficulty == EDungeonDifficulty.NORMAL)
            return dungeonName.Localise();

        // The key comes from the enum name, so ELITE looks up "QS_ELITE" and EPIC "QS_EPIC"; a new
        // difficulty needs a matching localisation key.
        string difficultyStr = string.Format("QS_{0}", difficulty.ToString().ToUpperInvariant());
        return dungeonName.Localise() + " (" + difficultyStr.Localise() + ")";
    }

    public bool OverrideStaminaCost()
    {
        return overrideStaminaCost;
    }

    public int GetMaxTurns(EDungeonDifficulty difficulty)
    {
        // Throws if challengeValues is shorter than the difficulty's index plus one, so EPIC needs
        // three entries.
        return challengeValues[(int)difficulty].maxTurns;
    }

    public int GetRequiredHealthPercent(EDungeonDifficulty difficulty)
    {
        return challengeValues[(int)difficulty].requiredHealthPercent;
    }

    public int GetDifficultyLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL)
    {
        return level + difficultyOffsets[(int)difficulty];
    }

    public int GetRewardLevel(EDungeonDifficulty difficulty = EDungeonDifficulty.NORMAL)
    {
        return level + rewardOffsets[(int)difficulty];
    }

    /// <summary>
    /// Private; the Inspect attribute on sceneName names it.
    /// </summary>
    private bool OverrideScene()
    {
        return overrideScene;
    }

    private bool OverrideEnvironmentTheme()
    {
        return overrideEnvironmentTheme;
    }

    /// <summary>
    /// Collects small icons for the reward preview at the current DungeonFlow difficulty, with
    /// plain sprites in Key and on-demand sprites in Value.
    /// </summary>
    public KeyValuePair<List<Sprite>, List<OnDemandSprite>> RewardIcons
    {
        get
        {
            List<Sprite> result = new List<Sprite>();
            List<OnDemandSprite> onDemandResult = new List<OnDemandSprite>();

            Reward[] rewards = GetComponents<Reward>();

            var cards = GetRewards<FeederCardReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            foreach (var c in cards)
            {
                foreach (var q in c.Rewards)
                {
                    // Indexes the global icon array by element and skips elements whose slot has
                    // no icon set.
                    if (Singleton<Globals>.Instance.feederCardSmallIcons[(int)q.Element])
                    {
                        result.Add(Singleton<Globals>.Instance.feederCardSmallIcons[(int)q.Element]);
                    }
                }
            }

            List<CraftingMaterialReward> materials = GetRewards<CraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            List<string> collectedMaterials = new List<string>();
            foreach (CraftingMaterialReward rew in materials)
            {
                // A reward flagged this way shows one summary sprite instead of one icon per
                // material.
                if (rew.dontShowIndividualMaterials)
                {
                    result.Add(rew.SmallSprite);
                }
                else
                {
                    foreach (CraftingMaterial mat in rew.Rewards)
                    {
                        // Skips null materials and keeps one on-demand sprite per material Id,
                        // since the Distinct call below only covers the plain sprites.
                        if (mat && !collectedMaterials.Contains(mat.Id))
                        {
                            collectedMaterials.Add(mat.Id);
                            onDemandResult.Add(mat.onDemandUISprite);
                        }
                    }
                }
            }

            var categoricalMaterials = GetRewards<PreviewableCraftingMaterialReward>(Singleton<DungeonFlow>.Instance.Difficulty);
            foreach (var mat in categoricalMaterials)
            {
                result.Add(mat.SmallSprite);
            }

            // Removes repeated sprites, such as the same element icon added by two feeder card
            // rewards.
            result = result.Distinct().ToList();

            return new KeyValuePair<List<Sprite>, List<OnDemandSprite>>(result, onDemandResult);
        }
    }

    /// <summary>
    /// Maps a difficulty to its reward list; an unknown value logs an error and returns null.
    /// </summary>
    List<DungeonRewards> GetDifficultyRewards(DungeonBase.EDungeonDifficulty difficulty)
    {
        switch (difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                return normalRewards;
            case DungeonBase.EDungeonDifficulty.ELITE:
                return eliteRewards;
            case DungeonBase.EDungeonDifficulty.EPIC:
                return epicRewards;
            default:
                APPDebug.LogError("The code hasn't been updated to handle difficulty you're looking for (" + difficulty + ")", this);
                return null;
        }
    }


    public List<Reward> GetSortedRewards(EDungeonDifficulty difficulty)
    {
        var rewards = GetRewards<Reward>(difficulty);
        // Moves every Fame reward ahead of the rest; two rewards in the same group compare as
        // equal.
        rewards.Sort((x, y) =>
        {
            if(x.rewardType == Reward.RewardType.Fame && y.rewardType != Reward.RewardType.Fame)
            {
                return -1;
            }
            else if(x.rewardType != Reward.RewardType.Fame && y.rewardType == Reward.RewardType.Fame)
            {
                return 1;
            }
            return 0;
        });

        return rewards;
    }

    /// <summary>
    /// Each reward type can have multiple reward components and multiple sources. 
    /// eg feeder card - regular cards / elite cards, crafting material - feeder cards / crafting materials & copies / unreleased copies
    /// </summary>
    public List<T> GetRewards<T>(EDungeonDifficulty difficulty)
    {
        // The result holds components from each DungeonRewards in list order, then those on the
        // dungeon itself; two DungeonRewards with one FeederCardReward each plus one on the
        // dungeon give three.
        List<T> rewards = new List<T>();

        List<DungeonRewards> rewards_to_use = GetDifficultyRewards(difficulty);

        //Get all of the rewards for the difficulty
        foreach (var reward in rewards_to_use)
        {
            // Null entries in the difficulty list are skipped.
            if (reward)
            {
                rewards.AddRange(reward.GetComponents<T>());
            }
        }

        //Add the weapon bonus (or any other rewards that should concern all enemies)
        rewards.AddRange(GetComponents<T>());

        return rewards;
    }

    #region Config stuff

    public string Id
    {
        // Null when no ConfigId has been created yet.
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new dungeon
    /// gets a fresh Id.
    /// </summary>
    protected virtual void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Config form of CombatantData: the combatant is stored by Id and resolved again on load.
    /// </summary>
    protected class CombatantDataConfig
    {
        public string combatant;
        public int levelOffset;
        public int maxInRoom;
    }

    protected class DungeonBaseConfig : ConfigBase
    {
        public string dungeonName;
        public int level;
        public AttackOrder attackOrder;
        public MultiplayerMode multiplayerMode;
        public string sceneName;
        public bool overrideScene;
        public string environmentThemeId;
        public bool overrideEnvironmentTheme;
        public List<int> maxTurns;
        public List<int> requiredHealthPercent;
        public bool overrideStaminaCost;
        public int staminaCost;
        public List<int> rewardOffsets;
        public List<int> difficultyOffsets;
        public List<string> normalRewards;
        public List<string> eliteRewards;
        public List<string> epicRewards;
    }

    /// <summary>
    /// Creates a DungeonBaseConfig only when the caller passes null; Dungeon passes its own
    /// DungeonConfig, so this fills the base fields of that object.
    /// </summary>
    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new DungeonBaseConfig();
        var c = o as DungeonBaseConfig;
        c.dungeonName = dungeonName;
        c.attackOrder = attackOrder;
        c.level = level;
        c.multiplayerMode = multiplayerMode;
        c.sceneName = sceneName;
        c.overrideScene = overrideScene;
        // No theme is written as an empty string, which LoadConfig turns back into null.
        c.environmentThemeId = environmentTheme != null ? environmentTheme.Id : string.Empty;
        c.overrideEnvironmentTheme = overrideEnvironmentTheme;
        c.maxTurns = new List<int>();
        c.requiredHealthPercent = new List<int>();
        // Splits each ChallengeValues into two lists kept at the same index, e.g. [(30, 50), (25,
        // 70)] becomes maxTurns [30, 25] and requiredHealthPercent [50, 70].
        foreach (var data in challengeValues)
        {
            c.maxTurns.Add(data.maxTurns);
            c.requiredHealthPercent.Add(data.requiredHealthPercent);
        }
        c.rewardOffsets = rewardOffsets;
        c.difficultyOffsets = difficultyOffsets;
        c.overrideStaminaCost = overrideStaminaCost;
        c.staminaCost = staminaCost;
        c.normalRewards = ConfigBase.Save(normalRewards);
        c.eliteRewards = ConfigBase.Save(eliteRewards);
        c.epicRewards = ConfigBase.Save(epicRewards); 
    }

    public virtual void LoadConfig(object o)
    {
        var c = o as DungeonBaseConfig;
        dungeonName = c.dungeonName;
        attackOrder = c.attackOrder;
        level = c.level;
        multiplayerMode = c.multiplayerMode;
        sceneName = c.sceneName;
        overrideScene = c.overrideScene;
        // An empty id means no theme; otherwise the theme is loaded by its Id.
        environmentTheme = c.environmentThemeId == string.Empty ? null : ConfigBase.Load<EnvironmentTheme>(c.environmentThemeId);
        overrideEnvironmentTheme = c.overrideEnvironmentTheme;
        // Sized by maxTurns, so requiredHealthPercent needs at least as many entries because entry
        // i of each list is paired back together.
        challengeValues = new ChallengeValues[c.maxTurns.Count];
        for (int i = 0; i < c.maxTurns.Count; ++i)
        {
            challengeValues[i] = new ChallengeValues(c.maxTurns[i], c.requiredHealthPercent[i]);
        }
        rewardOffsets = c.rewardOffsets;
        difficultyOffsets = c.difficultyOffsets;
        overrideStaminaCost = c.overrideStaminaCost;
        staminaCost = c.staminaCost;            
        // Reward lists are stored as ids and resolved back to DungeonRewards objects here.
        normalRewards = ConfigBase.Load<DungeonRewards>(c.normalRewards);
        eliteRewards = ConfigBase.Load<DungeonRewards>(c.eliteRewards);
        epicRewards = ConfigBase.Load<DungeonRewards>(c.epicRewards);
    }

#endregion

    /// <summary>
    /// The lists are edited in place, so afterwards each entry is an instantiated child of this
    /// dungeon rather than the object first assigned, and every later GetRewards call reads those
    /// children.
    /// </summary>
    public void Start()
    {
        //Spawn in into the child space
        foreach (EDungeonDifficulty difficulty in System.Enum.GetValues(typeof(EDungeonDifficulty)).Cast<EDungeonDifficulty>())
        {
            var rewards = GetDifficultyRewards(difficulty);

            for (int i = 0; i < rewards.Count; ++i)
            {
                var obj = Instantiate(rewards[i].gameObject);
                obj.transform.SetParent(transform);
                rewards[i] = obj.GetComponent<DungeonRewards>();
            }
        }
    }

    /// <summary>
    /// Sums only Reward components on the dungeon's own GameObject, not the difficulty lists,
    /// passing the base level; two Fame rewards returning 10 and 15 for that level give 25.
    /// </summary>
    public int GetRewardAmount(Reward.RewardType rewardType)
    {
        var rewards = GetComponents<Reward>();

        return rewards.Where(x => x.rewardType == rewardType).Sum(x => x.GetReward(level));
    }

    //min, max
    public virtual KeyValuePair<int, int> EnemiesLevelRange
    {
        // Key is the minimum and Value the maximum; the base version uses level for both, and
        // subclasses may widen it.
        get
        {
            return new KeyValuePair<int, int>(level, level);
        }
    }

    /// <summary>
    /// Base dungeons report no monsters; Dungeon overrides this by checking its rooms.
    /// </summary>
    public virtual bool ContainsMonster(MonsterInfo.MonsterInfoData data)
    {
        return false;
    }

    /// <summary>
    /// Appends, without removing duplicates, every combatant that the given combatant's cards or
    /// limit break card can summon or swap in; the true argument includes inactive children of each
    /// card prefab.
    /// </summary>
    public static void AddPrefabsFromCards(ref List<Combatant> result, Combatant combatant)
    {
        //Add the summon creatures
        foreach(var card_prefab in combatant.CardPrefabs)
        {
            var summons = card_prefab.GetComponentsInChildren<SummonCombatant>(true);
            foreach(var summon in summons)
            {
                if(summon.Combatant)
                {
                    result.Add(summon.Combatant);
                }
            }

            var swaps = card_prefab.GetComponentsInChildren<SwapCombatant>(true);
            foreach (var swap in swaps)
            {
                if (swap.Combatant)
                {
                    result.Add(swap.Combatant);
                }
            }
        }

        //Add LB Search
        if (combatant.LimitBreakCardPrefab)
        {
            var summons = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SummonCombatant>(true);
            foreach (var summon in summons)
            {
                if (summon.Combatant)
                {
                    result.Add(summon.Combatant);
                }
            }

            var swaps = combatant.LimitBreakCardPrefab.GetComponentsInChildren<SwapCombatant>(true);
            foreach (var swap in swaps)
            {
                if (swap.Combatant)
                {
                    result.Add(swap.Combatant);
                }
            }
        }
    }

    /// <summary>
    /// Broadest material check: true for a fixed CraftingMaterial reward with the same Id, for any
    /// drop rate with that Id whether or not its materials are shown individually, or for any
    /// category reward of the same rarity.
    /// </summary>
    public bool ContainsMaterial(CraftingMaterial material, EDungeonDifficulty difficulty)
	{
        List<Reward> rewards = GetSortedRewards(difficulty);
        foreach (var reward in rewards)
        {
            if (reward.rewardType == Reward.RewardType.CraftingMaterial && reward.craftingMaterial.Id == material.Id)
            {
                return true;
            }
        }
        List<CraftingMaterialReward> matRewards = GetRewards<CraftingMaterialReward>(difficulty);
        foreach (CraftingMaterialReward matReward in matRewards)
        {
            foreach (var rate in matReward.dropRates)
            {
                if (rate.reward.Id == material.Id)
                {
                    return true;
                }
            }
        }
        var categoricalMaterials = GetRewards<PreviewableCraftingMaterialReward>(difficulty);
        return categoricalMaterials.Any(x => x.rarity == material.rarity);
    }

    public bool ContainsWildcard(Wildcard wildcard, EDungeonDifficulty difficulty)
    {
        return false;
    }
    
    /// <summary>
    /// Unlike ContainsMaterial, ignores fixed rewards and CraftingMaterialRewards flagged
    /// dontShowIndividualMaterials, but still matches category rewards by rarity.
    /// </summary>
    public bool ContainsRandomDropMaterial(CraftingMaterial m, EDungeonDifficulty difficulty)
    {
        var rewards = GetRewards<CraftingMaterialReward>(difficulty);
        foreach (var reward in rewards)
        {
            if (!reward.dontShowIndividualMaterials && reward.dropRates.Any(x => x.reward.Id == m.Id))
            {
                return true;
            }
        }

        var categoricalMaterials = GetRewards<PreviewableCraftingMaterialReward>(difficulty);
        return categoricalMaterials.Any(x => x.rarity == m.rarity);
    }

    /// <summary>
    /// Matches by Id only: fixed CraftingMaterial rewards and individually shown drop rates count,
    /// while category rewards of the same rarity do not.
    /// </summary>
    public bool ContainsTargetedMaterial(CraftingMaterial m, EDungeonDifficulty difficulty)
    {
        var directMaterials = GetSortedRewards(difficulty);
        if(directMaterials.Where(x => x.rewardType == Reward.RewardType.CraftingMaterial).Any(x => x.craftingMaterial.Id == m.Id))
        {
            return true;
        }

        List<CraftingMaterialReward> matRewards = GetRewards<CraftingMaterialReward>(difficulty);
        foreach (CraftingMaterialReward matReward in matRewards)
        {
            if (!matReward.dontShowIndividualMaterials)
            {
                if (matReward.dropRates.Any(x => x.reward.Id == m.Id))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Without a specific rarity, any feeder card reward with at least one drop rate is enough;
    /// with one, some drop rate must have exactly that rarity.
    /// </summary>
    public bool ContainsFeederCard(GoToRelevantDungeonUI.FeederCardRequirements requirements, EDungeonDifficulty difficulty)
    {
        List<FeederCardReward> cardRewards = GetRewards<FeederCardReward>(difficulty);
        foreach (var cardReward in cardRewards)
        {
            foreach (var rates in cardReward.dropRates)
            {
                if (requirements.SpecificRarity)
                {
                    if (rates.reward.rarity == requirements.Rarity)
                    {
                        return true;
                    }
                }
                else
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// True only when DungeonManager returns a sequence for this dungeon and that sequence is
    /// marked as a challenge sequence.
    /// </summary>
    public bool IsChallengeDungeon
    {
        get
        {
            DungeonSequence sequence = Singleton<DungeonManager>.Instance.GetSequence(this);
            return (sequence != null && sequence.IsChallengeDungeonSequence);
        }
    }
}

/// <summary>
/// Concrete dungeon whose rooms come from the inspector or from config; Awake applies config
/// patches to it.
/// </summary>
public class Dungeon : DungeonBase
{
    protected class RoomConfig
    {
        public List<DungeonBase.CombatantDataConfig> combatants = new List<DungeonBase.CombatantDataConfig>();
    }

    /// <summary>
    /// Extends the base config with rooms so one object carries both, and GetConfig relies on this
    /// type surviving the base call.
    /// </summary>
    protected class DungeonConfig : DungeonBaseConfig
    {
        public List<RoomConfig> rooms = new List<RoomConfig>();
    }

    [SerializeField]
    private List<Room> rooms;

    public override int GetRoomCount()
    {
        return rooms.Count;
    }

    /// <summary>
    /// Valid indexes run from 0 to GetRoomCount() - 1; others make the list indexer throw.
    /// </summary>
    public override Room GetRoom(int i)
    {
        return rooms[i];
    }

    public override List<Card.ECardElement> EnemyWeaknesses
    {
        get
        { 
            List<Card.ECardElement> result = new List<Card.ECardElement>();
                        
            foreach (Room room in rooms)
            {
                foreach (CombatantData dat in room.combatants)
                {
                    result.AddRange(dat.combatant.WeakAgainstElements);
                }
            }

            // Gathers weaknesses of every combatant in every room and drops repeats, so [Fire,
            // Water] and [Fire] give Fire and Water once each.
            return result.Distinct().ToList();
        }
    }

    /// <summary>
    /// Same walk as EnemyWeaknesses, over each combatant's own elements.
    /// </summary>
    public override List<Card.ECardElement> EnemyElements
    {
        get
        {
            List<Card.ECardElement> result = new List<Card.ECardElement>();

            foreach (Room room in rooms)
            {
                foreach (CombatantData dat in room.combatants)
                {
                    result.AddRange(dat.combatant.Elements);
                }
            }

            return result.Distinct().ToList();
        }
    }

    /// <summary>
    /// True if any combatant in any room carries a MonsterInfo whose data matches; combatants
    /// without one are skipped.
    /// </summary>
    public override bool ContainsMonster(MonsterInfo.MonsterInfoData data)
    {
        return rooms.SelectMany(x => x.combatants).Any(y =>
        {
            var comp = y.combatant.GetComponent<MonsterInfo>();
            return (comp != null && data.Match(comp.Data));
        });
    }

    public override void GetConfig(ref ConfigBase o)
    {
        // Always replaces o with a DungeonConfig, so the base call fills it instead of creating a
        // plain DungeonBaseConfig; any object passed in is discarded.
        o = new DungeonConfig();
        base.GetConfig(ref o);
        var c = o as DungeonConfig;
        // Each room becomes a RoomConfig with its combatants in the same order, which LoadConfig
        // restores.
        for (int i = 0; i < rooms.Count; ++i)
        {
            var r = new RoomConfig();
            for (int j = 0; j < rooms[i].combatants.Count; ++j)
            {
                if (rooms[i].combatants[j].combatant == null)
                {
                    APPDebug.LogError("Invalid Dungeon setup - null combatant: " + name);
                }
                var d = new CombatantDataConfig();
                // maxInRoom is written to the config, so it is kept after a save and load.
                d.combatant = rooms[i].combatants[j].combatant.Id;
                d.levelOffset = rooms[i].combatants[j].levelOffset;
                d.maxInRoom = rooms[i].combatants[j].maxInRoom;
                r.combatants.Add(d);
            }
            c.rooms.Add(r);
        }
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var c = o as DungeonConfig;
        // Replaces the room list entirely rather than merging, after the base fields have been
        // loaded.
        rooms = new List<Room>();
        for (int i = 0; i < c.rooms.Count; ++i)
        {
            var r = new Room();
            r.combatants = new List<CombatantData>();
            for (int j = 0; j < c.rooms[i].combatants.Count; ++j)
            {
                var d = new CombatantData();
                // Resolves the stored Id back to a Combatant through ConfigResourceManager.
                d.combatant = Singleton<ConfigResourceManager>.Instance.GetResource<Combatant>(c.rooms[i].combatants[j].combatant);
                d.levelOffset = c.rooms[i].combatants[j].levelOffset;
                d.maxInRoom = c.rooms[i].combatants[j].maxInRoom;
                r.combatants.Add(d);
            }
            rooms.Add(r);
        }
    }

    public void ApplyConfigPatches()
    {
        // Patching is skipped when no ConfigPatchManager instance exists.
        if (Singleton<ConfigPatchManager>.Instance != null)
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DungeonConfig>(this, false);
    }

    /// <summary>
    /// Unity runs Awake before Start, so patches land before the reward lists are instanced.
    /// </summary>
    void Awake()
    {
        ApplyConfigPatches();
    }
    
    /// <summary>
    /// Lists each room combatant followed by what its cards can summon or swap in; a combatant used
    /// in several rooms appears once per use.
    /// </summary>
    public override List<Combatant> GetCombatantPrefabs()
    {
        List<Combatant> combatants = new List<Combatant>();
        foreach(var room in rooms)
        {
            foreach(var comb in room.combatants)
            {
                combatants.Add(comb.combatant);
                AddPrefabsFromCards(ref combatants, comb.combatant);
            }
        }
        return combatants;
    }
}
