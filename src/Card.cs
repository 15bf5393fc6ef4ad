/*
 * Unity component that holds a card's design data, one player's progress with it, and how it
 * behaves in combat. Player progress (level, experience, evolution results, persistence id) moves
 * through CardPersistence. Design data moves through the private CardConfig via GetConfig and
 * LoadConfig, which turn object references inside evolution levels into ids and back again. Awake
 * collects the GameObjects of the effects the card can cast from its CardSequencer, and most later
 * queries read that list: preview values, buffs, icons, info text and the primary target. In
 * combat, OnCast, PerformCardAction and OnActionFinished move CurrentState forward in that order
 * and fire sequencer triggers.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;

using System.Linq;

//! [ref] Extends RequireComponent: http://docs.unity3d.com/ScriptReference/RequireComponent.html
[RequireComponent(typeof(Tags))]
[RequireComponent(typeof(CardSequencer))]
[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Card")]
/// <summary>
/// A component to represent a card in Monster Brawl
/// </summary>
public class Card : EffectTarget, ICardFeeder, IConfigResource
{
    #region Persistent Data

    /// <summary>
    /// Stat increases earned by evolving toward one target, keyed by evolution level. The target
    /// string is matched against config ids in AddEvolutionResult and GetEvolutionResult.
    /// </summary>
    [System.Serializable]
    public class EvolutionResult
    {
        [System.Serializable]
        public class Levels : UDictionary<int, float>
        {
        }
        public string target;
        public Levels statIncreases = new Levels();
    }

    /// <summary>
    /// Plain record of one player's copy of a card, sent in server commands such as the one IsNew
    /// queues. The nested dictionary mirrors evolutionResults: keyed by target id first, then by
    /// evolution level.
    /// </summary>
    public class CardPersistence
    {
        public string configId;
        public int level;
        public int experience;
        public string id;
        public int evolutionLevel;
        public Dictionary<string, Dictionary<int, float>> evolutionResults = new Dictionary<string, Dictionary<int,float>>();
        public long addedTime;
        public bool isNew;
    }

    // use the converter for converting to json rather than this function as versionmanagertest uses the serializer and this is old school
    public CardPersistence GetPersistentData()
    {
        // The level copied here is the Level getter's value, which is clamped for hero deck cards,
        // not the raw field.
        CardPersistence persistence = new CardPersistence();

        persistence.configId = this.Id;
        persistence.level = this.Level;
        persistence.experience = this.Experience;
        persistence.evolutionLevel = this.EvolutionLevel;
        persistence.addedTime = this.AddedTime;
        persistence.isNew = this.IsNew;
        // A card without a persistence id gets a fresh GUID here. The GUID is also kept on the
        // card, so later calls reuse it instead of making a new one each time.
        if (id == null || id == string.Empty)
        {
            id = System.Guid.NewGuid().ToString();
        }
        persistence.id = id;

        // If two results share a target, the later one replaces the earlier dictionary entry.
        foreach (EvolutionResult evoResult in evolutionResults)
        {
            persistence.evolutionResults[evoResult.target] = new Dictionary<int,float>();
            foreach (int level in evoResult.statIncreases.Keys)
            {
                persistence.evolutionResults[evoResult.target][level] = evoResult.statIncreases[level];
            }
        }
        return persistence;
    }

    /// <summary>
    /// Restores player progress from a record; the record's configId is not applied here.
    /// </summary>
    public void CopyFromPersistence(CardPersistence persistence)
    {
        // The raw level field is written before Experience because the Experience setter levels up
        // or down starting from the level already set. With the opposite order, the carry-over
        // would be measured against the old level.
        this.level = persistence.level;
        this.id = persistence.id;
        this.Experience = persistence.experience;
        this.EvolutionLevel = persistence.evolutionLevel;
        this.AddedTime = persistence.addedTime;
        // Going through the IsNew property matters: a change from true to false queues a
        // set_card_as_viewed packet to the server, while any other assignment sends nothing.
        this.IsNew = persistence.isNew;
        // Existing results are discarded, so the persisted ones replace the current ones instead
        // of merging with them.
        this.evolutionResults.Clear();

        foreach (string target in persistence.evolutionResults.Keys)
        {
            EvolutionResult evolutionResult = new EvolutionResult();
            this.evolutionResults.Add(evolutionResult);
            evolutionResult.target = target;
            foreach (int evoLevel in persistence.evolutionResults[target].Keys)
            {
                evolutionResult.statIncreases[evoLevel] = persistence.evolutionResults[target][evoLevel];
            }
        }
    }
    #endregion

    #region Config

    /// <summary>
    /// GetElementString builds localisation keys from the member names (Fire gives ELEMENT_FIRE),
    /// and CardConfig writes this enum by name. Renaming a member therefore changes both the key
    /// and the stored text.
    /// </summary>
    [System.Serializable]
    public enum ECardElement
    {
        Neutral = 0,
        Fire = 1,
        Water = 2,
        Earth = 3,
        Air = 4,
        Spirit = 5
    }

    public enum EBuffDirection
    {
        Up = 0,
        Down,
        None
    }

    /// <summary>
    /// Combat lifecycle of a card. OnCast moves Inactive to Charging, PerformCardAction moves
    /// Charging to PerformingAction, and OnActionFinished moves PerformingAction to
    /// WaitingToFinish. IsActive counts only the middle two states as active.
    /// </summary>
    public enum ECardState
    {
        Inactive,
        Charging,
        PerformingAction,
        WaitingToFinish
    }

    public enum ECardType
    {
        Attack = 0,
        Defense,
        Buff,
        DeBuff
    }

    /// <summary>
    /// Chooses which icon CardManager.GetCardTypeIcon returns for a card in GetCardTypeIcon.
    /// </summary>
    public enum ECardTypeIcon
    {
        Attack = 0,
        Defend,
        Heal
    }

    /// <summary>
    /// The integer value of each member indexes CardManager.PerkIcons throughout this class, so
    /// inserting or reordering members shifts which sprite an effect shows. Uppercased member names
    /// also form localisation keys, such as EFFECT_SHIELDPIERCE_INFO and the EFFECT_{name}_PERK
    /// family used by GetInfoItemPerk.
    /// </summary>
    public enum ECardEffect
    {
        None=0,
        AttackDown,
        AttackUp,
        Bleed,
        Burn,
        Confuse,
        DefenceDown,
        DefenceUp,
        Freeze,
        Haste,
        Poison,
        Shock,
        Sleep,
        Stun,
        Interrupt,
        CriticalHit,
        Splash,
        Slow,
        Leech,
        Oil,
        Storm,
        Terra,
        Darken,
        Wet,
        Chill,
        Reset,
        Regen,
        Sap,
        Taunt,
        AccuracyDown,
        AccuracyUp,
        CardStatsDown,
        Agility,
        CardStatsUp,
        MaxHPUp,
        MaxHPDown,
        Flurry,
        Charm,
        SplashHeal,
        Counter,
        ShieldBreak,
        ShieldPierce,
        Warped,
        Recoil,
        Break,
        Awaken,
        Cure_All,
        CurePoison,
        CureShock,
        CureBurn,
        CureConfuse,
        CureChill,
        LuckUp,
        LuckDown,
        Immune_To_Stun,
        Immune_To_Confuse,
        Immune_To_Burn,
        Drown,
        Bamboozle,
        Crescendo,
        Immune_To_Bleed,
        Immune_To_Shock,
        Immune_To_Poison,
        Immune_To_Chill,
        DamageMultiplier,
        Extend_Burn,
        Extend_Bleed,
        Extend_Shock,
        Extend_Poison,
        Extend_Chill,
        TraitUp,
        TraitDown,
        Backstab,
        Immune_To_Accuracydown,
        AddShieldValue,
        PerfectShot
    }

    /// <summary>
    /// This class passes rarity to CardManager.GetTotalLevels, so it sets the level cap.
    /// GetRarityString turns the member name into a key, and SuperRare and SSRare drive the
    /// IsSuperRare and IsLegendary inspector conditions.
    /// </summary>
    public enum ECardRarity
    {
        Common = 0,
        Uncommon,
        Rare,
        SuperRare,
        SSRare,
    }

    public enum ECardAttackType
    {
        None = 0,
        Melee,
        Ranged,
        Magic
    }

    public enum ECardDefenseType
    {
        None = 0,
        Heal,
        Shield
    }

    public enum ECardDamageType
    {
        Normal = 0,
        ShieldSmash,
        Pierce,
        PerfectShot
    }

    /// <summary>
    /// Holds either the literal "Custom", in which case ChargeTurns is the number of charge
    /// notches, or a speed that CardSpeeds resolves for this card (see GetChargeNotches).
    /// </summary>
    public string CardSpeed;

    /// <summary>
    /// The Inspect attribute shows this field in the inspector only while the named method returns
    /// true. The same pattern below ties fields to IsLegendary, IsSuperRare, IsAttack, IsDefense
    /// and IsBuff.
    /// </summary>
    [AdvancedInspector.Inspect("IsCustomSpeed", null, false)]
    public int ChargeTurns;
    
    /// <summary>
    /// Limit break cards are announced through Game.Instance.LimitBreakAnnounce when performed, and
    /// GetColouredTitle wraps their title in asterisks.
    /// </summary>
    public bool LimitBreak;
    public bool Brag;

    public string Title;
    public string description;
    public ECardType CardType;
    public ECardRarity CardRarity;

    /// <summary>
    /// Shown only for SSRare cards, since IsLegendary tests for that rarity.
    /// </summary>
    [AdvancedInspector.Inspect("IsLegendary", null, false)]
    public RuntimeGameObjectReference relevantSR;

    [AdvancedInspector.Inspect("IsLegendary", null, false)]
    public string RelevantSRConfigId;

    [AdvancedInspector.Inspect("IsSuperRare", null, false)]
    public RuntimeGameObjectReference relevantSSR;

    [AdvancedInspector.Inspect("IsSuperRare", null, false)]
    public string RelevantSSRConfigId;
    
    public Archetype.Class archetypeClass;
    public bool MonsterCard;
    public bool AbilityCard;
    
    public ECardElement CardElement;

    [AdvancedInspector.Inspect("IsAttack", null, false)]
    public ECardAttackType AttackType;

    [AdvancedInspector.Inspect("IsDefense", null, false)]
    public ECardDefenseType DefenseType;

    [AdvancedInspector.Inspect("IsBuff", null, false)]
    public EBuffDirection BuffDirection;

    [AdvancedInspector.Inspect("IsBuff", null, false)]
    public string BuffText;

    /// <summary>
    /// The Background attribute colours this inspector row with whatever ValidateOnDemandIcon
    /// returns, which is the on-demand sprite's own inspector colour.
    /// </summary>
    [AdvancedInspector.Background("ValidateOnDemandIcon")]
    public OnDemandSprite OnDemandIconImage;

    [AdvancedInspector.Background("ValidateOnDemandWeapon")]
    public OnDemandGameObject onDemandWeaponPrefab;
    
    [HideInInspector]
    public GameObject Prefab;

    /// <summary>
    /// Per-level tables read with ComputeLevelValue and a level index. They give, in order: the
    /// experience needed to leave a level, the experience a card is worth when fed, the gold cost
    /// of feeding, and the gold from resale.
    /// </summary>
    public LevelUpDataWithBaseIntValue experienceLevels;
    public LevelUpDataWithBaseIntValue experienceFeedLevels;
    public LevelUpDataWithBaseIntValue goldFeedingCostLevels;
    public LevelUpDataWithBaseIntValue goldResaleLevels;

    /// <summary>
    /// Backing field for AddedTime. Awake overwrites it with long.MaxValue, so a stored time
    /// survives only if it is set again after Awake, as CopyFromPersistence does.
    /// </summary>
    [SerializeField]
    [HideInInspector]
    private long addedTime;
    [SerializeField]
    [HideInInspector]
    private bool isNew;

    public bool heroDeckCard;
    public bool availableInShop;
    #endregion

    #region Runtime Data
    /// <summary>
    /// Combatant holding the card in combat. Many methods check it first, but OnActionFinished,
    /// WillExpireBeforeCast and GetPreviewHealthDelta dereference it directly, so it must be set
    /// before they run.
    /// </summary>
    [HideInInspector]
    public Combatant Owner;

    [HideInInspector]
    public CardButton CardButton;

    [HideInInspector]
    public ActionBase ActionInstance;

    [HideInInspector]
    public ECardState CurrentState;

    /// <summary>
    /// GameObjects of the effects the card can cast, filled once in Awake in sequencer order with
    /// no duplicates. This order decides which effect GetPrimaryEffect picks and which effect's
    /// text appears first in info lists.
    /// </summary>
    List<GameObject> EffectsToCast = new List<GameObject>();

    /// <summary>
    /// Cached in Awake from the CardSequencer that RequireComponent places on the same GameObject.
    /// </summary>
    private CardSequencer _Sequencer;

    #endregion
    public CardSequencer Sequencer
    {
        get { return _Sequencer; }
    }

    public long AddedTime
    {
        get
        {
            return addedTime;
        }
        set
        {
            addedTime = value;
        }
    }

    public bool IsNew
    {
        get
        {
            return isNew;
        }
        set
        {
            // Only a real change does anything, so assigning the same value again sends no packet.
            if (value != isNew)
            {
                isNew = value;

                if (isNew == false)
                {
                    // The command carries a full record from GetPersistentData, which may also
                    // give the card a new persistence id as a side effect.
                    CommandManager.Command command = new CommandManager.Command();
                    command.cmd = "set_card_as_viewed";
                    command.args.Add("card", GetPersistentData());
                    CommandManager.Packet packet = new CommandManager.Packet();
                    packet.commands.Add(command);


                    // The validator only logs the server's reply and returns true whatever the
                    // reply contains.
                    packet.validate = (response => {
                        APPDebug.Log(APPDebug.Category.Server, "Server  response: " + response);
                        return true;
                    });


                    Singleton<CommandManager>.Instance.AddPacket(packet);
                }
            }
        }
    }

    [SerializeField]
    [HideInInspector]
    private int evolutionLevel = 0;

    public int EvolutionLevel
    {
        get
        {
            return this.evolutionLevel;
        }
        set
        {
            this.evolutionLevel = value;
        }
    }

    public bool IsMaxEvolutionLevel
    {
        get
        {
            // Evolution levels are indexed from 0, so with 3 entries the card is maxed once
            // EvolutionLevel reaches 3.
            return evolutionLevels.Count <= this.EvolutionLevel;
        }
    }

    public bool IsReadyToEvolve
    {
        get
        {
            // True when evolution levels remain and the card's raw level has reached the cap for
            // its rarity.
            return !IsMaxEvolutionLevel && !CanLevelUp;
        }
    }

    [HideInInspector]
    [SerializeField]
    public List<EvolutionResult> evolutionResults;

    public List<EvolutionLevel> evolutionLevels;

    [AdvancedInspector.InspectAttribute]
    [AdvancedInspector.Group("EvoRecipe")]
    public List<CardEffectBase> evolutionRecipeTargets;

    /// <summary>
    /// Can be written from outside but read only inside the class; IsDisabled combines it with
    /// active effects.
    /// </summary>
    public bool Disabled { private get; set; }

    public bool IsDisabled()
    {
        if (Disabled)
        {
            return true;
        }

        // A DisableCard effect currently active on the card also disables it.
        return GetActiveEffectsOfType<DisableCard>(false).Count > 0;
    }

    /// <summary>
    /// Results are kept one per target id. Calling again with the same id and level overwrites the
    /// earlier value, while a new level adds an entry.
    /// </summary>
    public void AddEvolutionResult(string id, int level, float value)
    {
        EvolutionResult result = evolutionResults.Find(x => x.target == id);
        if (result == null)
        {
            result = new EvolutionResult();
            result.target = id;
            evolutionResults.Add(result);
        }
        result.statIncreases[level] = value;
    }

    /// <summary>
    /// Reports whether a value is stored for this target and evolution level. The value comes back
    /// clamped to 0..1 (a stored 1.4 returns 1), and result is 0 whenever false is returned.
    /// </summary>
    public bool GetEvolutionResult(string id, int level, out float result)
    {
        EvolutionResult evolutionResult = evolutionResults.Find(x => x.target == id);

        result = 0;
        if (evolutionResult != null)
        {
            if (evolutionResult.statIncreases.ContainsKey(level))
            {
                result = Mathf.Clamp01(evolutionResult.statIncreases[level]);
                return true;
            }
            else
            {
                return false;
            }
        }
        else
        {
            return false;
        }
    }

    /// <summary>
    /// Gives the stat-increase range for one target at one evolution level: the target's own min
    /// and max, plus a bonus from EvoDupesRequirement looked up by rarity and the target's
    /// category. With a bonus of 2 and a range of 5 to 10, the result is 7 to 12. A level beyond
    /// the list, or an unknown target id, leaves both outputs at 0.
    /// </summary>
    public void GetEvolutionMinMax(int evo_level, string target_id, out int min, out int max)
    {
        int additionalStatIncrease = 0;

        min = 0;
        max = 0;

        if (evo_level < evolutionLevels.Count)
        {
            EvolutionLevel level = evolutionLevels[evo_level];
            EvolutionLevel.TargetData target = level.targets.Find(x => (x.target as IConfigResource).Id == target_id);

            if (target != null && Singleton<EvoDupesRequirement>.Instance != null)
            {
                var dupesRequirement = Singleton<EvoDupesRequirement>.Instance.getDupes(this.CardRarity, target.evolutionStatIncreaseCategory);
                if (dupesRequirement != null)
                {
                    additionalStatIncrease = dupesRequirement.statIncrease;
                }
            }

            if (target != null)
            {
                min = additionalStatIncrease + target.MinStatIncrease;
                max = additionalStatIncrease + target.MaxStatIncrease;
            }
        }
    }

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Returns the value of the serialized ConfigId, or null while none exists. Configs, evolution
    /// targets and the guild war brag check compare against this id.
    /// </summary>
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new card gets
    /// a fresh config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Identifier of one player's copy, separate from the config Id. It comes from
    /// CopyFromPersistence, the PersistenceId setter, or the lazy GUID in GetPersistentData.
    /// </summary>
    private string id;
    public string PersistenceId
    {
        get { return id; }
        set
        {
            id = value;
        }
    }

    /// <summary>
    /// Serialization shape of the design data, used by GetConfig, LoadConfig and config patches.
    /// Fields without StringEnumConverter, such as cardType, cardRarity and buffDirection, are
    /// written by Json.NET as numbers, so their enum order matters to stored configs. The converted
    /// fields are written by name.
    /// </summary>
    private class CardConfig : ConfigBase
    {
        public string cardSpeed;
        public int chargeTurns;
        public bool limitBreak;
        public bool brag;
        public string title;
        public ECardType cardType;
        public ECardRarity cardRarity;
        public string relevantSRConfigId;
        public string relevantSSRConfigId;

        public EBuffDirection buffDirection;
        public string buffText;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Archetype.Class archetypeClass;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ECardElement cardElement;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ECardAttackType attackType;

        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public ECardDefenseType defenseType;

        public string description;

        public LevelUpDataWithBaseIntValue experienceLevels;
        public LevelUpDataWithBaseIntValue experienceFeedLevels;
        public LevelUpDataWithBaseIntValue goldFeedingCostLevels;
        public LevelUpDataWithBaseIntValue goldResaleLevels;

        public List<EvolutionLevel> evolutionLevels;

        public bool heroDeckCard;
        public bool availableInShop;
    }

    /// <summary>
    /// Replaces o with a new CardConfig filled from the card. The evolution list is assigned by
    /// reference, so the ids written below also land in the card's own evolutionLevels.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new CardConfig();
        CardConfig config = o as CardConfig;

        config.cardSpeed = CardSpeed;
        config.chargeTurns = ChargeTurns;
        config.limitBreak = LimitBreak;
        config.brag = Brag;
        config.title = Title;
        config.cardType = CardType;
        config.cardRarity = CardRarity;
        config.relevantSRConfigId = RelevantSRConfigId;
        config.relevantSSRConfigId = RelevantSSRConfigId;
        config.buffDirection = BuffDirection;
        config.buffText = BuffText;
        config.archetypeClass = archetypeClass;
        config.cardElement = CardElement;
        config.attackType = AttackType;
        config.defenseType = DefenseType;
        config.description = description;
        config.experienceLevels = experienceLevels;
        config.experienceFeedLevels = experienceFeedLevels;
        config.goldFeedingCostLevels = goldFeedingCostLevels;
        config.goldResaleLevels = goldResaleLevels;
        config.heroDeckCard = heroDeckCard;
        config.availableInShop = availableInShop;

        // Object references cannot be stored in JSON, so each evolution target and crafting
        // material is reduced to its id here, and LoadConfig resolves the ids back. A missing or
        // wrong-typed reference is logged and keeps whatever id it had before.
        foreach (EvolutionLevel evoLevel in this.evolutionLevels)
        {
            foreach (EvolutionLevel.TargetData targetData in evoLevel.targets)
            {
                if (!(targetData.target is IConfigResource)){ 
                    APPDebug.LogError("Missing or invalid evolution target in " + this.gameObject);
                } 
                else 
                {
                    targetData.targetId = (targetData.target as IConfigResource).Id;
                }

                foreach (EvolutionLevel.MaterialRequirement materialRequirement in targetData.materialRequirements)
                {
                    if (materialRequirement.material == null)
                    {
                        APPDebug.LogError("Missing or invalid material in " + this.gameObject);
                    }
                    else
                    {
                        materialRequirement.materialId = materialRequirement.material.Id;
                    }
                }
            }
        }
        config.evolutionLevels = evolutionLevels;
    }

    /// <summary>
    /// Mirror of GetConfig; o must be a CardConfig. The plain fields are copied first, then the
    /// evolution targets and materials named in the config's levels are resolved from their ids.
    /// </summary>
    public void LoadConfig(object o)
    {
        CardConfig config = o as CardConfig;

        this.CardSpeed = config.cardSpeed;
        this.ChargeTurns = config.chargeTurns;
        this.LimitBreak = config.limitBreak;
        this.Brag = config.brag;
        this.Title = config.title;
        this.CardType = config.cardType;
        this.CardRarity = config.cardRarity;
        this.RelevantSRConfigId = config.relevantSRConfigId;
        this.RelevantSSRConfigId = config.relevantSSRConfigId;
        this.BuffDirection = config.buffDirection;
        this.BuffText = config.buffText;
        this.archetypeClass = config.archetypeClass;
        this.CardElement = config.cardElement;
        this.AttackType = config.attackType;
        this.DefenseType = config.defenseType;
        this.description = config.description;
        this.experienceLevels = config.experienceLevels;
        this.experienceFeedLevels = config.experienceFeedLevels;
        this.goldFeedingCostLevels = config.goldFeedingCostLevels;
        this.goldResaleLevels = config.goldResaleLevels;
        this.evolutionLevels = config.evolutionLevels;
        this.heroDeckCard = config.heroDeckCard;
        this.availableInShop = config.availableInShop;

        foreach (EvolutionLevel evoLevel in evolutionLevels)
        {
            foreach (EvolutionLevel.TargetData targetData in evoLevel.targets)
            {
                EvolutionLevel.TargetData capturedTargetData = targetData;
                // Targets are searched among this card's children, inactive ones included. An id
                // that matches nothing is logged and leaves the target null, which later breaks
                // code that casts targets to IConfigResource, such as SetAllMaxedOut.
                List<EvolutionTarget> targets = GetComponentsInChildren<EvolutionTarget>(true).ToList();
                targetData.target = targets.Find(x => x is IConfigResource && (x as IConfigResource).Id == capturedTargetData.targetId);
                if (targetData.target == null)
                {
                    APPDebug.LogError("Cannot find evolution target with id " + targetData.targetId);
                }

                foreach (EvolutionLevel.MaterialRequirement materialRequirement in targetData.materialRequirements)
                {
                    // Materials are resolved from the global ConfigResourceManager, not from the
                    // card's hierarchy; an unknown id is logged and leaves the material null.
                    materialRequirement.material = Singleton<ConfigResourceManager>.Instance.GetResource<CraftingMaterial>(materialRequirement.materialId);
                    if (materialRequirement.material == null)
                    {
                        APPDebug.LogError("Cannot find crafting material with id " + materialRequirement.materialId);
                    }
                }
            }
        }
    }
    #region local fields

    /// <summary>
    /// Raw level. The Level property may report a lower, clamped value for hero deck cards, and
    /// some calculations below read this field instead of the property.
    /// </summary>
    [SerializeField]
    private int level;

    [SerializeField]
    private int experience;

    #endregion

    #region local methods

    /// <summary>
    /// The "Custom" speed uses ChargeTurns directly; any other speed string is resolved by
    /// CardSpeeds for this card.
    /// </summary>
    public int GetChargeNotches()
    {
        if (CardSpeed == "Custom")
        {
            return ChargeTurns;
        }
        else
        {
            return Singleton<CardSpeeds>.Instance.GetNotches(this);
        }
    }

    public static string GetRarityString(ECardRarity r)
    {
        // SuperRare gives the key CARD_RARITY_SUPERRARE, which is then localised.
        return ("CARD_RARITY_" + r.ToString().ToUpper()).Localise();
    }

    public static string GetElementString(ECardElement e)
    {
        return ("ELEMENT_" + e.ToString().ToUpper()).Localise();
    }

    public bool IsLegendary()
    {
        return this.CardRarity == ECardRarity.SSRare;
    }

    public bool IsSuperRare()
    {
        return this.CardRarity == ECardRarity.SuperRare;
    }

    private bool IsBuff()
    {
        // Both buff and debuff cards count, so both show the buff direction and buff text fields.
        return this.CardType == ECardType.Buff || this.CardType == ECardType.DeBuff;
    }

    public bool IsAttack()
    {
        return this.CardType == ECardType.Attack;
    }

    private bool IsDefense()
    {
        return this.CardType == ECardType.Defense;
    }

    /// <summary>
    /// Supplies the row colour for the Background attribute on OnDemandIconImage;
    /// ValidateOnDemandWeapon does the same for the weapon prefab.
    /// </summary>
    private Color ValidateOnDemandIcon()
    {
        return this.OnDemandIconImage.GetInspectorColor();
    }

    private Color ValidateOnDemandWeapon()
    {
        return this.onDemandWeaponPrefab.GetInspectorColor();
    }

    public string FeederName
    {
        get
        {
            return this.Title;
        }
    }

    public ECardElement FeederElement
    {
        get
        {
            return this.CardElement;
        }
    }

    public ECardRarity FeederRarity
    {
        get
        {
            return this.CardRarity;
        }
    }

    /// <summary>
    /// The highest level index is GetTotalLevels minus 1. With 30 levels, the card can level up
    /// while the raw level is below 29. This reads the raw field, not the clamped Level.
    /// </summary>
    public bool CanLevelUp
    {
        get
        {
            //! REVIEW: This was changed to use the CardManager
            return Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1 > level;
        }
    }

    /// <summary>
    /// Warns only once onboarding holds the HighLevelCardFeed string.
    /// </summary>
    public bool WarnHighLevel
    {
        get
        {
            //! REVIEW: This was changed to use the CardManager
            if (Singleton<Onboarding.OnboardingManager>.Instance.HasString("HighLevelCardFeed"))
            {
                // Counts levels from 1: level 14 of 30 gives 15/30 = 0.5, which warns.
                float percentage = (Level + 1) / (float)Singleton<CardManager>.Instance.GetTotalLevels(CardRarity);
                return percentage >= 0.5f;
            }
            return false;
        }
    }

    public bool WarnRarity
    {
        get
        {
            // Warns for Rare, SuperRare and SSRare cards once onboarding holds RareCardFeed.
            if (Singleton<Onboarding.OnboardingManager>.Instance.HasString("RareCardFeed") && this.CardRarity != ECardRarity.Common && this.CardRarity != ECardRarity.Uncommon)
                return true;
            return false;
        }
    }

    public string Description
    {
        get
        {
            // A null or empty description shows a fixed placeholder instead of a blank.
            if (description == null || description == System.String.Empty)
                return "This card's description needs to be setup";
            return description;
        }
    }

    /// <summary>
    /// Hero deck cards report at most the rarity cap; other cards report the raw level even above
    /// it. Without a CardManager instance, no clamp is applied.
    /// </summary>
    public int Level
    {
        get
        {
            int clampedLevel = this.level;
            if (Singleton<CardManager>.Instance && heroDeckCard)
            {
                //! REVIEW: This was changed to use the CardManager
                int maxTotalLevels = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;
                if (clampedLevel > maxTotalLevels)
                {
                    clampedLevel = maxTotalLevels;
                }
            }
            return clampedLevel;
        }
        set
        {
            this.level = value;
        }
    }

    /// <summary>
    /// Setting experience carries any overflow across levels. At level 2, with costs of 100 at
    /// level 2 and 120 at level 3, setting 250 gives level 3 with 150, then level 4 with 30.
    /// </summary>
    public int Experience
    {
        get
        {
            return experience;
        }
        set
        {
            experience = value;

            // Stops at the cap, leaving any surplus in experience.
            while (CanLevelUp && experience >= GetExperienceToNextLevel())
            {
                APPDebug.Log(string.Format("Card {0} levelling up from level {1} to level {2}", Title, level, level + 1));
                experience -= GetExperienceToNextLevel();
                level += 1;
            }

            // Negative experience borrows from lower levels. At level 4 with -20, and a level 3
            // cost of 120, the card drops to level 3 with 100. At level 0, a negative value stays
            // as it is.
            while (level > 0 && experience < 0)
            {
                level -= 1;
                experience += GetExperienceToNextLevel();
            }
        }
    }

    /// <summary>
    /// Experience this card is worth when fed, with the argument's element compared against this
    /// card's. The total is the feed value at this card's level, plus the max-level feed value once
    /// per evolution level, times the element scalar when both cards share a non-neutral element.
    /// Max-level value 500, evolution 2, level value 100 and scalar 1.5 give (1000 + 100) x 1.5 =
    /// 1650, truncated to int.
    /// </summary>
    public int GetExperienceFeedValue(Card card)
    {
        float matchingElementMultiplier = 1.0f;
        if (this.CardElement != ECardElement.Neutral && this.CardElement == card.CardElement)
        {
            matchingElementMultiplier = Singleton<CardManager>.Instance.MatchingCardElementFeederScalar;
        }

        int extraExpForEvolutions = experienceFeedLevels.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1) * this.EvolutionLevel;

        return (int)((extraExpForEvolutions + experienceFeedLevels.ComputeLevelValue(this.Level)) * matchingElementMultiplier);
    }

    public int GetResaleValue()
    {
        return goldResaleLevels.ComputeLevelValue(this.Level);
    }

    /// <summary>
    /// Interpolates between CardManager's minimum and maximum material resale percentages by how
    /// far the raw level is toward the cap. Min 20, max 60 and level 10 with 21 total levels give
    /// 20 + 40 x 10/20 = 40.
    /// </summary>
    public int GetMaterialResalePercentage()
    {
        return (int)(Singleton<CardManager>.Instance.minResaleMaterialsPercentage + (Singleton<CardManager>.Instance.maxResaleMaterialsPercentage - Singleton<CardManager>.Instance.minResaleMaterialsPercentage) * ((float)this.level / (Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1)));
    }

    /// <summary>
    /// Total experience put into the card: current experience, plus the cost of each level below
    /// Level, plus a full pass over all level costs for each evolution level. Costs 10, 20 and 30
    /// (3 levels), Level 2, experience 5 and evolution 1 give 5 + 30 + 60 = 95.
    /// </summary>
    public int GetTotalExperience()
    {
        int exp = 0;
        exp += this.experience;
        for (int i = 0; i < this.Level; i++)
            exp += this.experienceLevels.ComputeLevelValue(i);

        int totalEvoLevels = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity);
        for (int i = 0; i < this.EvolutionLevel; i++)
        {
            for (int j = 0; j < totalEvoLevels; j++ )
            {
                exp += this.experienceLevels.ComputeLevelValue(j);
            }
        }

        return exp;
    }

    /// <summary>
    /// Reads the clamped Level; the overload below takes any level index directly.
    /// </summary>
    public int GetExperienceToNextLevel()
    {
        return experienceLevels.ComputeLevelValue(Level);
    }

    public int GetExperienceToNextLevel(int l)
    {
        return experienceLevels.ComputeLevelValue(l);
    }

    public int GetFeedingCost()
    {
        return goldFeedingCostLevels.ComputeLevelValue(this.Level);
    }

    /// <summary>
    /// Experience gap between this card's current (Level, Experience) and the point (l, e),
    /// positive when this card is ahead. Level 3 with 40 experience, l = 1 and e = 10, with costs
    /// of 100 at level 1 and 110 at level 2, give 100 - 10 + 110 + 40 = 240.
    /// </summary>
    public int GetExperienceDelta(int l, int e)
    {
        if (l == this.Level)
        {
            return this.Experience - e;
        }
        else
        {
            int xp = 0;
            // The lower point contributes what remains to finish its level, each level strictly
            // between the two adds its full cost, and the higher point adds its progress into its
            // own level.
            int start = Mathf.Min(this.Level, l);
            int end = Mathf.Max(this.Level, l);
            int startExtraExp = this.Level > l ? e : this.Experience;
            int endExtraExp = this.Level < l ? e : this.Experience;

            xp = experienceLevels.ComputeLevelValue(start) - startExtraExp;
            for (int i = start + 1; i < end; ++i)
            {
                xp += experienceLevels.ComputeLevelValue(i);
            }
            xp += endExtraExp;

            return this.Level > l ? xp : -xp;
        }
    }

    /// <summary>
    /// Patches are applied only when a ConfigPatchManager exists; Awake calls this after
    /// base.Awake.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardConfig>(this, false);
        }
    }

    /// <summary>
    /// Filled in Awake from the same GameObject; null when the card has no PerkActivator.
    /// </summary>
    public PerkActivator PerkActivator
    {
        get;
        set;
    }

    protected override void Awake()
    {
        // Protect against loading from bad prefabs which don't call this.Reset
        if (null == EffectsToCast)
        {
            EffectsToCast = new List<GameObject>();
        }

        CurrentState = ECardState.Inactive;

        base.Awake();

        // needs to be called after base.Awake to ensure ownership assignment is complete
        this.ApplyConfigPatches();

        // _Sequencer must be assigned before the loop below reads its elements, and
        // RequireComponent guarantees the component exists.
        _Sequencer = this.GetComponent<CardSequencer>();
        this.CardButton = this.GetComponentInChildren<CardButton>();

        // populate our effect list - this must happen for all cards regardless of them having names, which they have to have now in order to build buffs
        foreach (CardSequenceElement element in _Sequencer.Sequencer)
        {
            // Each targeting effect, and the effect its attack response triggers, is added once in
            // sequencer order. Later lookups therefore see each GameObject only once.
            foreach (Targeting t in element.targetEffects)
            {
                if (t && !EffectsToCast.Contains(t.gameObject))
                {
                    EffectsToCast.Add(t.gameObject);
                }

                // An empty targeting slot has no attack response to look up.
                CombatantAttackResponse attackResponse = t ? t.gameObject.GetComponent<CombatantAttackResponse>() : null;
                if (attackResponse)
                {
                    if (attackResponse.TriggeredEffect && !EffectsToCast.Contains(attackResponse.TriggeredEffect.gameObject))
                    {
                        EffectsToCast.Add(attackResponse.TriggeredEffect.gameObject);
                    }
                }
            }
        }
        
        // we set up our sync effects here - currently only attack cards can sync multi target effects
        if (CardType == ECardType.Attack)
        {
            // Syncing is set up only when the primary effect is a single-target, enemy-faction
            // CombatantTargeting. Other single-target enemy combatant effects then follow it
            // through SyncWith.
            Targeting t = GetPrimaryEffect();

            // effects must be single combatant targets
            CombatantTargeting combatant = t as CombatantTargeting;

            // now that we have our prefab loaded, lets loop over all of our synced effects
            if (combatant && combatant.TargetFaction == Targeting.ETargetFaction.Enemy && combatant.TargetMode == Targeting.ETargetMode.Single)
            {
                List<CombatantTargeting> effects = GetEffectsToCast<CombatantTargeting>();
                for (int i = 0; i < effects.Count; i++)
                {
                    // don't self reference, and only allow single target / enemy faction effects to be synced
                    if (effects[i] != combatant && effects[i].TargetFaction == Targeting.ETargetFaction.Enemy && effects[i].TargetMode == Targeting.ETargetMode.Single)
                    {
                        effects[i].SyncWith = combatant;
                    }
                }
            }
        }

        this.PerkActivator = this.GetComponent<PerkActivator>();

        // setting the addedTime to long.MaxValue so it gets moved to the end
        this.addedTime = long.MaxValue;
    }

    /// <summary>
    /// Returns the first T on each listed GameObject, in EffectsToCast order. Destroyed entries and
    /// objects without a T are skipped, so the list may be empty but is never null.
    /// </summary>
    public List<T> GetEffectsToCast<T>() where T : MonoBehaviour
    {
        List<T> result = new List<T>();
        foreach (GameObject effect in EffectsToCast)
        {
            if (effect)
            {
                T a = effect.GetComponent<T>();
                if (a)
                {
                    result.Add(a);
                }
            }
        }
        return result;
    }

    public void OnCast()
    {
        // A wrong state is only logged; the cast still goes ahead.
        if (this.CurrentState == ECardState.Inactive)
        {
            CurrentState = ECardState.Charging;
        }
        else
        {
            APPDebug.LogError(APPDebug.Category.Gameplay, "Trying to charge a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
        }

        // Perk feedback plays only when the activator is perked up and still needs to announce it.
        PerkActivator activator = this.GetComponent<PerkActivator>();
        if (activator && activator.PerkedUp && activator.NeedsToInformOfPerk)
        {
            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.PERK_ACTIVATED);
            CombatantLog.CreateFloater(Game.FloatyTextType.Generic, Owner, "EFFECT_PERK_ACTIVATE".Localise() );
        }

        if (_Sequencer)
        {
            // The sequencer chooses the targets. Performer targeting then happens only when an
            // action instance, an owner and the owner's performer all exist.
            List<GameObject> targets = _Sequencer.OnCardPlayed(Owner);            

            if (ActionInstance && Owner && Owner.Performer)
            {
                // Targets that are combatants map to their performers. If none are combatants,
                // targeted cards map to their owners' performers instead.
                List<Performer> targeted_performers = new List<Performer>();

                foreach (GameObject t in targets)
                {
                    if (t)
                    {
                        Combatant target_combatant = t.GetComponent<Combatant>();
                        if (target_combatant && target_combatant.Performer)
                        {
                            targeted_performers.Add(target_combatant.Performer);
                        }
                    }
                }

                // self-targeting card effect (which prioritises combatants)
                if (targeted_performers.Count == 0)
                {
                    foreach (GameObject t in targets)
                    {
                        if (t)
                        {
                            Card target_card = t.GetComponent<Card>();
                            if (target_card && target_card.Owner && target_card.Owner.Performer)
                            {
                                targeted_performers.Add(target_card.Owner.Performer);
                            }
                        }
                    }
                }

                Owner.Performer.BeginChargingAction(ActionInstance, targeted_performers);
            }
            
            // The OnCast trigger fires after the owner's performer has begun charging.
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCast);
        }
    }

    public void PerformCardAction()
    {
        // As in OnCast, a wrong state is only logged and the action still runs.
        if (this.CurrentState == ECardState.Charging)
        {
            CurrentState = ECardState.PerformingAction;
        }
        else
        {
            APPDebug.LogError(APPDebug.Category.Gameplay, "Trying to cast a card that isn't in the correct state (" + CurrentState + ") [" + Title + "]");
        }

        if (LimitBreak && Game.Instance.LimitBreakAnnounce)
        {
            bool showChampion = false;

            // The announcement's champion variant is requested when the owner has an archetype.
            if (Owner && Owner.Archetype != null)
            {
                showChampion = true;
            }

            Game.Instance.LimitBreakAnnounce.Show(showChampion, Title.Localise());
        }
                
        if (_Sequencer)
        {
            // The OnCharged trigger fires once the card has moved to performing its action.
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnCharged);
        }
    }

    public void OnActionFinished()
    {
        if (CurrentState == ECardState.PerformingAction)
        {
            CurrentState = ECardState.WaitingToFinish;
        }
        else
        {
            APPDebug.LogError(APPDebug.Category.Gameplay, "Trying to finish a card from the wrong state (" + CurrentState + ") [" + Title + "]");
        }

        // The owner is told to wait for this card, and then the card is detached from its button.
        this.Owner.WaitForCardToFinish(this);

        if (this.CardButton)
        {
            this.CardButton.Card = null;
        }
    }

    /// <summary>
    /// Fires the sequencer's OnOwnerDeath trigger when a sequencer is present.
    /// </summary>
    public void OnOwnerDestroyed()
    {
        if (_Sequencer)
        {
            _Sequencer.FireCardTrigger(CardSequencer.TriggerType.OnOwnerDeath);
        }
    }

    public bool IsActive()
    {
        return CurrentState != ECardState.Inactive && CurrentState != ECardState.WaitingToFinish;
    }
    /// <summary>
    /// Preview values at the card's current Level.
    /// </summary>
    public void GetValue(ref int base_value, ref int buffed_value, ref bool percentage_buff)
    {
        GetValue(this.Level, ref base_value, ref buffed_value, ref percentage_buff);
    }

    /// <summary>
    /// Fills base and buffed preview values at card_level, according to the card type. Damage is
    /// summed as negative numbers, heals and shields as positive ones, and buff effects as plain
    /// totals. percentage_buff is written only for buff cards with a HealthModificationScaler, and
    /// then reflects the last one found.
    /// </summary>
    public void GetValue(int card_level, ref int base_value, ref int buffed_value, ref bool percentage_buff)
    {
        base_value = buffed_value = 0;

        if (this.CardType == ECardType.Attack)
        {   
            // calculate damage
            List<DealDamage> effects = GetEffectsToCast<DealDamage>();
            foreach (DealDamage damage in effects)
            {
                Charge timer = damage.GetComponent<Charge>();
                // Charged damage effects are left out except flurry charges, and perk damage is
                // skipped too. Two qualifying effects of 30 and 20 give a base value of -50.
                if (timer == null || timer as FlurryCharge != null) //! NOTE: Flurry enemies count their damage. ONLY
                {
                    if (damage.GetComponent<Perk>() != null)
                    {
                        continue;
                    }

                    // add to our total
                    base_value -= damage.GetValue(card_level);
                    buffed_value -= damage.GetBuffedValue(card_level);
                }
            }
            // calculate shield charge
            List<CombatantAttackUp> attackEffects = GetEffectsToCast<CombatantAttackUp>();
            for (int i = 0; i < attackEffects.Count; i++)
            {
                // Attack-up effects that use the current shield value add to the buffed value
                // only. Perk versions count only while the card's activator is perked up.
                if (attackEffects[i].UseCurrentShieldValue)
                {
                    Perk perk = attackEffects[i].GetComponent<Perk>();
                    PerkActivator activator = this.GetComponent<PerkActivator>();

                    if (perk && (activator == null || !activator.PerkedUp))
                    {
                        continue;
                    }

                    buffed_value += attackEffects[i].GetAbsoluteOrShieldValue(card_level);
                }
            }

        }

        if (this.CardType == ECardType.Defense)
        {   
            // we need to factor charge all of the Heal and Shield used on a card together
            List<Shield> shields = GetEffectsToCast<Shield>();
            List<Heal> heals = GetEffectsToCast<Heal>();

            // do magic! if this card has shield AND heal, we need to only use one of these effects to show preview
            if (heals.Count > 0 && shields.Count > 0)
            {
                // With both kinds present, the primary effect decides. A Heal primary counts only
                // uncharged, non-perk heals; a Shield primary counts all shields; any other
                // primary leaves both values at 0.
                Targeting t = GetPrimaryEffect();
                if (t)
                {
                    CardEffectBase effect = t.GetComponent<CardEffectBase>();
                    if (effect)
                    {
                        if (effect as Heal)
                        {
                            foreach (Heal heal in heals)
                            {
                                // if the charge component is active, then lets exclude ourselves
                                if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
                                {
                                    // add to our total
                                    base_value += heal.GetValue(card_level);
                                    buffed_value += heal.GetBuffedValue(card_level);
                                }
                            }
                        }
                        else if (effect as Shield)
                        {
                            foreach (Shield shield in shields)
                            {
                                base_value += shield.GetHealth(card_level);
                                buffed_value += shield.GetBuffedHealth(card_level);
                            }
                        }
                    }
                }

            }

            // overwise calc both
            else
            {
                // Shields count in full here, whether charged or not.
                foreach (Shield shield in shields)
                {
                    base_value += shield.GetHealth(card_level);
                    buffed_value += shield.GetBuffedHealth(card_level);
                }

                // for our heal charge, we need to see if there is any charge first and use that instead
                bool atLeastOneCharge = false;
                foreach (Heal heal in heals)
                {
                    if (heal.GetComponent<Charge>() == null && heal.GetComponent<Perk>() == null)
                    {
                        atLeastOneCharge = true;
                        // add to our total
                        base_value += heal.GetValue(card_level);
                        buffed_value += heal.GetBuffedValue(card_level);
                    }
                }

                // if there was no charge, we need to exclude the perk healing effect
                if (atLeastOneCharge == false)
                {
                    // Fallback when no uncharged heal exists: charged heals then count, but perk
                    // heals are still skipped.
                    foreach (Heal heal in heals)
                    {
                        if (heal.GetComponent<Perk>() == null)
                        {
                            // add to our total
                            base_value += heal.GetValue(card_level);
                            buffed_value += heal.GetBuffedValue(card_level);
                        }
                    }
                }
            }
        }
        else if (this.CardType == ECardType.Buff || this.CardType == ECardType.DeBuff)
        {
            //! BUFF: Buffs
            List<HealthModificationScaler> healthModifications = GetEffectsToCast<HealthModificationScaler>();
            foreach (HealthModificationScaler healthMod in healthModifications)
            {
                // Absolute or shield-based modifiers add rounded absolute values and clear
                // percentage_buff; the others add rounded percentages and set it.
                if (healthMod.UseAbsoluteOrShieldValue())
                {
                    base_value += (int)Mathf.Round((float)healthMod.GetAbsoluteOrShieldValue(card_level));
                    buffed_value += (int)Mathf.Round((float)healthMod.GetAbsoluteOrShieldValue(card_level));

                    percentage_buff = false;
                }
                else
                {
                    base_value += (int)Mathf.Round(healthMod.GetPercentageValue(card_level));
                    buffed_value += (int)Mathf.Round(healthMod.GetPercentageValue(card_level));

                    percentage_buff = true;
                }
            }

            // Turn speed modifiers add their rounded value to both totals without touching
            // percentage_buff.
            List<TurnSpeedModifier> turnModifications = GetEffectsToCast<TurnSpeedModifier>();
            foreach (TurnSpeedModifier turnMod in turnModifications)
            {
                base_value += (int)Mathf.Round(turnMod.GetValue(card_level));
                buffed_value += (int)Mathf.Round(turnMod.GetValue(card_level));
            }
        }
    }

    #region info items

    /// <summary>
    /// Convert a colour to a hex string.
    /// Result can be combined directly into a rich text string for unity tagged color.
    /// eg: "Found <color=#ff0000>your </color> foot"
    /// </summary>
    /// <param name="color"></param>
    /// <returns></returns>
    public static string ColorToHex(Color32 color)
    {
        // Alpha is dropped, and the hex is uppercase with no leading '#': red 255, green 128 and
        // blue 0 give "FF8000".
        string hex = color.r.ToString("X2") + color.g.ToString("X2") + color.b.ToString("X2");
        return hex;
    }

    public string GetColouredTitle()
    {
        if (this.LimitBreak)
        {
            // Limit break titles are wrapped in asterisks after localisation.
            return string.Format("* {0} *", this.Title.Localise());
        }

        return this.Title.Localise();
    }

    /// <summary>
    /// Attack cards get the attack icon. Defence cards get the defend icon if any Shield exists
    /// among their children, inactive ones included, and otherwise the heal icon if a Heal does.
    /// Every other case returns null.
    /// </summary>
    public Sprite GetCardTypeIcon()
    {
        if (CardType == ECardType.Attack)
        {
            return Singleton<CardManager>.Instance.GetCardTypeIcon(ECardTypeIcon.Attack);
        }
        else if (CardType == ECardType.Defense)
        {
            Shield[] shields = GetComponentsInChildren<Shield>(true);
            if  (shields.Length > 0)
            {
                return Singleton<CardManager>.Instance.GetCardTypeIcon(ECardTypeIcon.Defend);
            }
            else
            {
                Heal[] heals = GetComponentsInChildren<Heal>(true);
                if (heals.Length > 0)
                {
                    return Singleton<CardManager>.Instance.GetCardTypeIcon(ECardTypeIcon.Heal);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// One line of card info: an optional icon and its text.
    /// </summary>
    public class InfoItem
    {
        public Sprite Icon;
        public string Description;

        public InfoItem(Sprite icon, string desc)
        {
            Icon = icon;
            Description = desc;
        }
    }

    /// <summary>
    /// Two items are equal when their descriptions match, whatever their icons. GetInfoItems uses
    /// this so that the first item with a given text is the one kept.
    /// </summary>
    public class InfoItemCompare : IEqualityComparer<InfoItem>
    {
        public bool Equals(InfoItem x, InfoItem y)
        {
            if (x.Description == y.Description)
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(InfoItem obj)
        {
            return obj.Description.GetHashCode();
        }
    }

    /// <summary>
    /// Any effect change flags the owner to recompute card values.
    /// </summary>
    public override void OnEffectAdded(GameObject effect)
    {
        base.OnEffectAdded(effect);

        if (Owner)
        {
            Owner.RefreshCardValues = true;
        }
    }

    public override void OnEffectRemoved(CardEffectBase effect)
    {
        base.OnEffectRemoved(effect);

        if (Owner)
        {
            Owner.RefreshCardValues = true;
        }
    }

    /// <summary>
    /// True when a notch-charged effect will run out before this card, while inactive or charging,
    /// is cast. With a counter at 1 of 3 the effect has 2 notches left, so if the owner's modified
    /// charge notches are 4, it expires first. A negative counter counts as 0; other states, and
    /// effects without NotchCharge, return false.
    /// </summary>
    private bool WillExpireBeforeCast(CardEffectBase effect)
    {
        NotchCharge notchCharge = effect.GetComponent<NotchCharge>();
        if (notchCharge)
        {
            if (this.CurrentState == ECardState.Inactive || this.CurrentState == ECardState.Charging)
            {
                int waitingNotches = (int)notchCharge.ChargeCounter.CurrentValue;
                if (waitingNotches < 0)
                {
                    waitingNotches = 0;
                }
                int notchesUntilExpire = (int)(notchCharge.ChargeCounter.EndValue - waitingNotches);
                int notchesUntilCast = Owner.GetModifiedNotches(GetChargeNotches(), this);
                if (notchesUntilCast > notchesUntilExpire)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Recomputes the buff factors and absolute bonuses on this card's damage, heal and shield
    /// effects from the effects active on the card.
    /// </summary>
    public void UpdateBuffs()
    {
        // Each HealthModifier in the cast list is reset first, so values from an earlier call do
        // not accumulate. AdditionalModifiers gets a new list before modifiers are appended below.
        foreach (HealthModifier healthModifier in GetEffectsToCast<HealthModifier>())
        {
            healthModifier.BuffFactor = 1.0f;
            healthModifier.BuffAbsolute = 0;
            healthModifier.AdditionalModifiers = new List<string>();
        }

        List<CardStatsModifier> cardStatModifiers = GetActiveEffectsOfType<CardStatsModifier>(true);       
        List<AddModifiers> addModifiers = GetActiveEffectsOfType<AddModifiers>(true);

        foreach (DealDamage dd in GetEffectsToCast<DealDamage>())
        {
            List<HealthModificationScaler> modifiers = new List<HealthModificationScaler>();
            List<CardStatsModifier> cardModifiers = new List<CardStatsModifier>();
            // Without an owner, damage effects keep neutral buff values from combining empty
            // lists.
            if (Owner)
            {
                List<HealthModificationScaler> healthModifiers = GetActiveEffectsOfType<HealthModificationScaler>(true);
                foreach (HealthModificationScaler healthModifier in healthModifiers)
                {
                    if (WillExpireBeforeCast(healthModifier))
                    {
                        continue;
                    }
                    // we do not apply "debuff" effects to damage
                    if (healthModifier.Direction == HealthModificationScaler.ModifierDirection.Dealing)
                    {
                        // A dealing scaler applies when it matches the damage effect or, failing
                        // that, the owner.
                        if (healthModifier.Match(dd))
                        {
                            modifiers.Add(healthModifier);
                        }
                        else if (Owner && healthModifier.Match(Owner))
                        {
                            modifiers.Add(healthModifier);
                        }
                    }
                }
                
                // Card stat modifiers on damage are matched by modifier type only, without the
                // expiry check used below for heals and shields.
                foreach (CardStatsModifier mod in cardStatModifiers)
                {
                    if (mod.Match(dd.ModifierTypes))
                    {
                        cardModifiers.Add(mod);
                    }
                }
            }

            // Factors are multiplied and absolute values added across the two kinds of modifier.
            dd.BuffFactor = HealthModificationScaler.GetCombinedFactor(modifiers) * CardStatsModifier.GetCombinedFactor(cardModifiers);
            dd.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) + CardStatsModifier.GetCombinedAbsoluteValue(cardModifiers);

            // AddModifiers entries are appended to damage effects only.
            foreach (AddModifiers mod in addModifiers)
            {
                dd.AdditionalModifiers.AddRange(mod.Modifiers);
            }
        }

        foreach (Heal heal in GetEffectsToCast<Heal>())
        {
            // No HealthModificationScaler is gathered for heals, so the combiners receive an empty
            // list for that kind.
            List<HealthModificationScaler> modifiers = new List<HealthModificationScaler>();
            List<CardStatsModifier> cardModifiers = new List<CardStatsModifier>();

            foreach (CardStatsModifier mod in cardStatModifiers)
            {
                if (WillExpireBeforeCast(mod))
                {
                    continue;
                }
                if (mod.Match(heal.ModifierTypes))
                {
                    cardModifiers.Add(mod);
                }
            }

            heal.BuffFactor = HealthModificationScaler.GetCombinedFactor(modifiers) * CardStatsModifier.GetCombinedFactor(cardModifiers);
            heal.BuffAbsolute = HealthModificationScaler.GetCombinedAbsoluteValue(modifiers) + CardStatsModifier.GetCombinedAbsoluteValue(cardModifiers);
        }

        // Shields take only card stat modifiers that stay active until the cast.
        foreach (Shield shield in GetEffectsToCast<Shield>())
        {
            List<CardStatsModifier> cardModifiers = new List<CardStatsModifier>();

            foreach (CardStatsModifier mod in cardStatModifiers)
            {
                if (WillExpireBeforeCast(mod))
                {
                    continue;
                }
                if (mod.Match(shield.ModifierTypes))
                {
                    cardModifiers.Add(mod);
                }
            }

            shield.BuffFactor = CardStatsModifier.GetCombinedFactor(cardModifiers);
            shield.BuffAbsolute = CardStatsModifier.GetCombinedAbsoluteValue(cardModifiers);
        }
    }

    /// <summary>
    /// Return a list of status effect sprites for helpful UI display
    /// </summary>
    /// <returns></returns>
    public List<Sprite> GetStatusIcons( )
    {
        List<Sprite> icons = new List<Sprite>( );

        // Targeting icon indicator
        Targeting targeting = GetPrimaryEffect( );
        // The targeting icon comes first: friendly for defence and buff cards, enemy for attack
        // and debuff cards. Multi-target takes precedence over random.
        if (targeting)
        {
            if (targeting.TargetMode == Targeting.ETargetMode.Multi)
            {
                if (CardType == ECardType.Defense || CardType == ECardType.Buff)
                {
                    icons.Add(Singleton<CardManager>.Instance.MultiTargetFriendlyIcon);
                }
                else if (CardType == ECardType.Attack || CardType == ECardType.DeBuff )
                {
                    icons.Add(Singleton<CardManager>.Instance.MultiTargetEnemyIcon);
                }
            }
            else if (targeting.IsRandom())
            {
                if (CardType == ECardType.Defense || CardType == ECardType.Buff)
                {
                    icons.Add(Singleton<CardManager>.Instance.RandomTargetFriendlyIcon);
                }
                else if (CardType == ECardType.Attack || CardType == ECardType.DeBuff)
                {
                    icons.Add(Singleton<CardManager>.Instance.RandomTargetEnemyIcon);
                }
            }
        }

        // Status effects being applied indicator
        List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();
        // Each effect may add a flurry icon and the icon for its status effect. Perk effects, and
        // statuses past the end of the icon table, add no status icon. The Distinct below compares
        // sprite references and keeps the first of each, in order.
        foreach (CardEffectBase effect in effects)
        {
            if (effect.GetComponent<FlurryCharge>() != null)
            {
                Sprite icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.Flurry)];
                if (icon)
                {
                    icons.Add(icon);
                }
            }

            if ( effect.GetComponent<Perk>( ) == null && effect.StatusEffectType != ECardEffect.None && effect.GetComponent<Perk>( ) == null && (int)effect.StatusEffectType < Singleton<CardManager>.Instance.PerkIcons.Length )
            {
                Sprite icon = Singleton<CardManager>.Instance.PerkIcons[ (int)effect.StatusEffectType ];
                if ( icon )
                {
                    icons.Add( icon );
                }
            }
        }

        // Filter out any dupes, such as multiple poison effects on the cards
        return icons.Distinct( ).ToList( );
    }

    /// <summary>
    /// The perk icon shows when the activator is perked up, or whenever the card has no owner. An
    /// activator whose perkType is None gives null.
    /// </summary>
    public Sprite GetPerkIcon()
    {
        PerkActivator activator = GetComponent<PerkActivator>();
        if (activator)
        {
            if (activator.PerkedUp || Owner == null)
            {
                if (activator.perkType != ECardEffect.None)
                {
                    return Singleton<CardManager>.Instance.PerkIcons[(int)activator.perkType];
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Fills card_effects with the card's own effect and perk lines, and status_effects with
    /// effects active on the card and its owner that apply to it. maxed_out makes the card lines
    /// use the rarity's top level.
    /// </summary>
    public void GetInfoItems(ref List<InfoItem> card_effects, ref List<InfoItem> status_effects, bool card_in_play, bool maxed_out = false)
    {
        int level_to_use = 0;
        if(maxed_out)
        {
            level_to_use = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;
        }
        else
        {
            level_to_use = this.Level;
        }
        List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();

        Targeting primary_effect = GetPrimaryEffect();
        if (primary_effect)
        {
            CardEffectBase primary_card_effect = primary_effect.GetComponent<CardEffectBase>();

            // Attempt to sort the primary effect to the front
            if (primary_card_effect && effects.Count > 0)
            {
                // Only an index above 0 is moved, so a primary that is already first, or is not in
                // the list, stays where it is.
                int primary_effect_index = -1;
                for (int e = 0; e < effects.Count; e++)
                {
                    if (effects[e] == primary_card_effect)
                    {
                        primary_effect_index = e;
                    }
                }

                if (primary_effect_index > 0)
                {
                    effects.RemoveAt(primary_effect_index);
                    effects.Insert(0, primary_card_effect);
                }
            }
        }

        foreach (CardEffectBase effect in effects)
        {
            GetInfoItemCardEffect_Internal(ref card_effects, effect, level_to_use);
        }

        // Perk lines: with an owner, only a perked-up activator adds anything; without an owner,
        // the text from GetInfoItemPerk is used.
        PerkActivator activator = GetComponent<PerkActivator>();
        if (activator)
        {
            if (Owner)
            {
                if (activator.PerkedUp)
                {
                    card_effects.Add(new InfoItem(null, "EFFECT_PERK_INFO".Localise()));

                    string perk_info = string.Empty;
                    Sprite icon = null;
                    // The first effect with a status and a Perk gives the perk line and ends the
                    // loop. Crit-capable effects before it add a crit line to status_effects and
                    // leave the crit text in perk_info, so that text can also reach card_effects.
                    foreach (CardEffectBase effect in effects)
                    {
                        if (effect.StatusEffectType != ECardEffect.None && Singleton<CardManager>.Instance && effect.GetComponent<Perk>())
                        {
                            Targeting t = effect.GetComponent<Targeting>();
                            perk_info = effect.GetEffectInfo(t, level_to_use, false, maxed_out);

                            if (effect.StatusEffectType != ECardEffect.None && Singleton<CardManager>.Instance)
                            {
                                icon = Singleton<CardManager>.Instance.PerkIcons[(int)(effect.StatusEffectType)];
                            }
                            break;
                        }
                        else
                        {
                            HealthModifier healthModifier = effect as HealthModifier;
                            if (healthModifier && healthModifier.CanCritical)
                            {
                                perk_info = "EFFECT_CRITICALHIT_INFO".Localise();
                                if (Singleton<CardManager>.Instance)
                                {
                                    icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.CriticalHit)];
                                }

                                if (perk_info != string.Empty)
                                {
                                    status_effects.Add(new InfoItem(icon, perk_info));
                                }
                            }


                            //! ADDED: Separated out critical chance for shields to cleanly view its crit chance
                            Shield shieldChance = effect as Shield;
                            if (shieldChance && shieldChance.CanCritical)
                            {
                                perk_info = "EFFECT_CRITICALHIT_INFO".Localise();
                                if (Singleton<CardManager>.Instance)
                                {
                                    icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.CriticalHit)];
                                }

                                if (perk_info != string.Empty)
                                {
                                    status_effects.Add(new InfoItem(icon, perk_info));
                                }
                            }
                            // end ADDED


                        }
                    }

                    if (perk_info != string.Empty)
                    {
                        card_effects.Add(new InfoItem(icon, perk_info));
                    }                
                    else if (activator.perkType == ECardEffect.Leech)
                    {
                        // The leech text is the fallback when no perk line was found and the perk
                        // type is Leech.
                        perk_info = "EFFECT_LEECH_PERK_ACTIVE".Localise();
                        if (Singleton<CardManager>.Instance)
                        {
                            icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.Leech)];
                        }

                        card_effects.Add(new InfoItem( icon, perk_info));      
                    }
                }
            }
            else
            {
                InfoItem perkItem = GetInfoItemPerk(maxed_out);
                if (perkItem != null) card_effects.Add(perkItem);
            }
        }

        //
        // Status
        //
        string status_info = string.Empty;

        // Effects active on the card itself are described at level 0 and tagged with the title of
        // the card that applied them, as "info (Title)".
        List<CardEffectBase> cardEffects = GetActiveEffectsOfType<CardEffectBase>(false);
        foreach (CardEffectBase e in cardEffects)
        {
            if (e)
            {
                Targeting t = e.GetComponent<Targeting>();
                status_info = e.GetEffectInfo(t, 0, true, false);
                if (status_info != string.Empty)
                {
                    if (e.Card)
                    {
                        status_info = string.Format("{1} ({0})", e.Card.Title.Localise(), status_info);
                    }
                    if ((int)e.StatusEffectType != 0 && Singleton<CardManager>.Instance)
                    {
                        status_effects.Add(new InfoItem(Singleton<CardManager>.Instance.PerkIcons[(int)e.StatusEffectType], status_info));
                    }
                    else
                    {
                        status_effects.Add(new InfoItem(null, status_info));
                    }
                }
            }
        }

        Tags tags = GetComponent<Tags>();

        // An owner effect applies when a card stat modifier matches this card's tags, or when a
        // health scaler matches those tags or the owner. Dealing scalers apply only to attack
        // cards.
        if (this.Owner)
        {
            List<CardEffectBase> combatantEffects = Owner.GetActiveEffectsOfType<CardEffectBase>(false);

            foreach (CardEffectBase effect in combatantEffects)
            {
                if (effect)
                {
                    bool useEffect = false;
                    CardStatsModifier cardStatsModifier = effect as CardStatsModifier;
                    if (cardStatsModifier && tags && cardStatsModifier.Match(tags.Names))
                    {
                        useEffect = true;
                    }
                    HealthModificationScaler healthModificationScaler = effect as HealthModificationScaler;
                    if (healthModificationScaler)
                    {
                        bool applyToCardDamage = true;
                        if (healthModificationScaler.Direction == HealthModificationScaler.ModifierDirection.Dealing && this.CardType != ECardType.Attack)
                        {
                            applyToCardDamage = false;
                        }
                        if (applyToCardDamage && tags && healthModificationScaler.Match(tags.Names))
                        {
                            useEffect = true;
                        }
                        if (Owner && applyToCardDamage && healthModificationScaler.Match(Owner))
                        {
                            useEffect = true;
                        }
                    }

                    if (useEffect)
                    {
                        // The description level comes from the ability or card that applied the
                        // effect, and is 0 when neither is set.
                        int effectLevel = 0;
                        if (effect.Ability)
                        {
                            effectLevel = effect.Ability.Level;
                        }
                        else if (effect.Card)
                        {
                            effectLevel = effect.Card.Level;
                        }
                        Targeting t = effect.GetComponent<Targeting>();
                        status_info = effect.GetEffectInfo(t, effectLevel, true, false);
                        if (status_info != string.Empty)
                        {
                            if (effect.Card)
                            {
                                status_info = string.Format("{1} ({0})", effect.Card.Title.Localise(), status_info);
                            }
                            else if (effect.Ability)
                            {
                                status_info = string.Format("{1} ({0})", effect.Ability.abilityName.Localise(), status_info);
                            }
                            if ((int)effect.StatusEffectType != 0 && Singleton<CardManager>.Instance)
                            {
                                status_effects.Add(new InfoItem(Singleton<CardManager>.Instance.PerkIcons[(int)effect.StatusEffectType], status_info));
                            }
                            else
                            {
                                status_effects.Add(new InfoItem(null, status_info));
                            }
                        }
                    }
                }
            }
        }

        // Adds a line when this card is the brag card of the active guild war event.
        if (Singleton<GuildWarController>.Instance != null && Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null && Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.bragCard.Id == this.Id)
        {
            card_effects.Add(new InfoItem(null, string.Format("GW_BRAG_CARD_INFO".Localise(), Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage, Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.eventName.Localise())));
        }

        // Duplicate descriptions are removed from card_effects only; status_effects may still hold
        // repeats.
        card_effects = card_effects.Distinct(new InfoItemCompare()).ToList();
    }

    /// <summary>
    /// Adds the lines for one effect. Perk effects add no main line. Shield pierce, shield break
    /// and perfect shot lose the icon on their main line and get a separate line with the icon and
    /// the key EFFECT_{name}_INFO. A FlurryCharge adds a miss-chance line.
    /// </summary>
    private void GetInfoItemCardEffect_Internal(ref List<InfoItem> card_effects, CardEffectBase card_effect, int level_to_use, bool maxed_out = false)
    {
        InfoItem item = null;
        if (card_effect)
        {
            string card_info = string.Empty;
            Sprite effect_icon = null;

            Perk perk = card_effect.GetComponent<Perk>();

            if (perk == null)
            {
                Targeting t = card_effect.GetComponent<Targeting>();
                card_info = card_effect.GetEffectInfo(t, level_to_use, false, maxed_out);
                if (card_effect.StatusEffectType != ECardEffect.None && Singleton<CardManager>.Instance)
                {
                    effect_icon = Singleton<CardManager>.Instance.PerkIcons[(int)(card_effect.StatusEffectType)];
                }
                if (card_effect.StatusEffectType == Card.ECardEffect.ShieldPierce ||
                    card_effect.StatusEffectType == Card.ECardEffect.ShieldBreak ||
                    card_effect.StatusEffectType == Card.ECardEffect.PerfectShot)
                {
                    effect_icon = null;
                }
            }

            if (card_info != string.Empty)
            {
                item = new InfoItem(effect_icon, card_info);
                card_effects.Add(item);
            }

            FlurryCharge flurryChance = card_effect.GetComponent<FlurryCharge>();
            if(flurryChance)
            {
                // A chance to hit of 75 shows as a 25 percent miss chance.
                int missChance = 100 - (int)flurryChance.chanceToHit;
                card_info = string.Format("CARD_EFFECT_FLURRY_MISS".Localise(), missChance);

                if (Singleton<CardManager>.Instance)
                {
                    effect_icon = Singleton<CardManager>.Instance.PerkIcons[(int)ECardEffect.Flurry];
                }

                item = new InfoItem(effect_icon, card_info);
                card_effects.Add(item);
            }

            if (card_effect.StatusEffectType == Card.ECardEffect.ShieldPierce ||
                card_effect.StatusEffectType == Card.ECardEffect.ShieldBreak ||
                card_effect.StatusEffectType == Card.ECardEffect.PerfectShot)
            {  
                effect_icon = null;
                if (Singleton<CardManager>.Instance)
                {
                    effect_icon = Singleton<CardManager>.Instance.PerkIcons[(int)card_effect.StatusEffectType];
                }

                item = new InfoItem(effect_icon, string.Format("EFFECT_{0}_INFO", card_effect.StatusEffectType.ToString().ToUpper()).Localise( ) );
                card_effects.Add(item);
            }
        }
    }

    /// <summary>
    /// Adds lines only when card_effect is one of this card's effects to cast, using the rarity's
    /// top level when maxed_out is set.
    /// </summary>
    public void GetInfoItemCardEffect(ref List<InfoItem> card_effects, CardEffectBase card_effect, bool maxed_out = false)
    {
        int level_to_use = 0;
        if (maxed_out)
        {
            level_to_use = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;
        }
        else
        {
            level_to_use = this.Level;
        }
        List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();

        foreach(CardEffectBase effect in effects) {
            if(effect && effect == card_effect) {
                GetInfoItemCardEffect_Internal(ref card_effects, card_effect, level_to_use, maxed_out);
            }
        }
    }

    /// <summary>
    /// Builds the perk description for this card's activator. Returns null when there is no
    /// activator or no text results.
    /// </summary>
    public InfoItem GetInfoItemPerk(bool maxed_out = false)
    {
        InfoItem item = null;
        int level_to_use = 0;

        if (maxed_out)
        {
            level_to_use = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;
        }
        else
        {
            level_to_use = this.Level;
        }

        PerkActivator activator = GetComponent<PerkActivator>();

        if (activator)
        {
            List<CardEffectBase> effects = GetEffectsToCast<CardEffectBase>();
            string perk_info = string.Empty;
            Sprite icon = null;
            CardEffectBase activated_effect = null;
            foreach (CardEffectBase effect in effects)
            {
                // The first effect with a status and a Perk becomes the activated one. Crit text
                // left by crit-capable shields and health modifiers before it is kept only when
                // neither perk branch below runs.
                if (effect.StatusEffectType != ECardEffect.None && effect.GetComponent<Perk>())
                {
                    activated_effect = effect;
                    if (Singleton<CardManager>.Instance)
                    {
                        icon = Singleton<CardManager>.Instance.PerkIcons[(int)(effect.StatusEffectType)];
                    }
                    break;
                }
                else
                {
                    Shield shieldChance = effect as Shield;
                    if (shieldChance && shieldChance.CanCritical)
                    {
                        perk_info = "EFFECT_CRITICALHIT_INFO".Localise();
                        if (Singleton<CardManager>.Instance)
                        {
                            icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.CriticalHit)];
                        }
                    }

                    HealthModifier healthModifier = effect as HealthModifier;
                    if (healthModifier && healthModifier.CanCritical)
                    {
                        perk_info = "EFFECT_CRITICALHIT_INFO".Localise();
                        if (Singleton<CardManager>.Instance)
                        {
                            icon = Singleton<CardManager>.Instance.PerkIcons[(int)(ECardEffect.CriticalHit)];
                        }
                    }
                }
            }

            if (activated_effect)
            {
                // The key is built from the perk type. DefenceUp with exactly one element buff
                // gets the element added, as in EFFECT_DEFENCEUP_FIRE_PERK. A Charge then appends
                // _ACTIONS for a TurnCharge and _TURNS for anything else.
                string perk_key = activator.perkType.ToString().ToUpper();
                HealthModificationScaler hm = activated_effect as HealthModificationScaler;
                if (hm != null && activator.perkType == ECardEffect.DefenceUp)
                {
                    List<ECardElement> elements = new List<ECardElement>();
                    foreach (BuffType b in hm.BuffTypes)
                    {
                        if (b.IsElement())
                        {
                            elements.Add(b.Element);
                        }
                    }
                    if (elements.Count == 1)
                    {
                        perk_key += "_" + (elements[0].ToString().ToUpper());
                    }
                }

                string key = string.Format("EFFECT_{0}_PERK", perk_key);
                string effect_value = activated_effect.GetEffectInfoValue(level_to_use);
                Charge c = activated_effect.GetComponent<Charge>();
                if (c)
                {
                    if (c as TurnCharge != null)
                    {
                        key += "_ACTIONS";
                    }
                    else
                    {
                        key += "_TURNS";
                    }
                    // With a charge, the format arguments are the probability, the charge end
                    // value and the effect value; without one, they are the probability and the
                    // effect value.
                    perk_info = string.Format(key.Localise(), activator.GetProbability(level_to_use), c.EndValue, effect_value);
                }
                else
                {
                    perk_info = string.Format(key.Localise(), activator.GetProbability(level_to_use), effect_value);
                }
            }
            else if (activator.perkType != ECardEffect.None)
            {
                // Without an activated effect, a perk type other than None uses its key with the
                // probability alone, and also supplies the icon when none was set.
                string key = string.Format("EFFECT_{0}_PERK", activator.perkType.ToString().ToUpper());
                perk_info = string.Format(key.Localise(), activator.GetProbability(level_to_use));

                if (icon == null && Singleton<CardManager>.Instance)
                {
                    icon = Singleton<CardManager>.Instance.PerkIcons[(int)(activator.perkType)];
                }
            }

            if (perk_info != string.Empty)
            {
                item = new InfoItem(icon, perk_info);
            }
        }

        return item;
    }

    /// <summary>
    /// Previews the health change this card would cause on target_combatant at its level, using the
    /// HealthModifiers among its children rather than the cast list; Owner must be set. Charged
    /// modifiers are skipped. Enemy-targeting modifiers against an enemy go through the target's
    /// damage buffs, ally-targeting ones on an ally add their buffed value directly, and any other
    /// pairing adds nothing.
    /// </summary>
    public int GetPreviewHealthDelta(Combatant target_combatant)
    {
        int result = 0;

        bool enemy = target_combatant.Faction != Owner.Faction;

        HealthModifier[] modifiers = GetComponentsInChildren<HealthModifier>(true);
        foreach (HealthModifier mod in modifiers)
        {
            if (mod.GetComponent<Charge>() == null)
            {
                CombatantTargeting combatantTargeting = mod.GetComponent<CombatantTargeting>();
                if (combatantTargeting)
                {
                    if (enemy && combatantTargeting.TargetFaction == Targeting.ETargetFaction.Enemy)
                    {
                        result += target_combatant.GetDamageWithBuffs(mod.GetBuffedValue(Level), mod.ModifierTypes, null, false);
                    }
                    else if (!enemy && combatantTargeting.TargetFaction == Targeting.ETargetFaction.Ally)
                    {
                        result += mod.GetBuffedValue(Level);
                    }
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Unknown types fall back to the generic MISSION_CARDS text.
    /// </summary>
    public static string GetCardTypeNameForMission(ECardType card_type)
    {
        switch (card_type)
        {
            case ECardType.Attack:
                return "MISSION_ATTACK_CARDS".Localise();
            case ECardType.Defense:
                return "MISSION_DEFENSE_CARDS".Localise();
            case ECardType.Buff:
                return "MISSION_BUFF_CARDS".Localise();
            case ECardType.DeBuff:
                return "MISSION_DEBUFF_CARDS".Localise();
        }
        return "MISSION_CARDS".Localise();
    }

    /// <summary>
    /// This function hacks the card to its max level values.
    /// </summary>
    public void SetAllMaxedOut()
    {
        // Setting EvolutionLevel to the count makes IsMaxEvolutionLevel true. Each target of each
        // evolution level is then recorded at the full value 1.0, and the level is raised to the
        // rarity cap. Experience is left as it is, and each target must be an IConfigResource.
        this.EvolutionLevel = evolutionLevels.Count;
        for (int i = 0; i < this.EvolutionLevel; i++)
        {
            foreach (EvolutionLevel.TargetData targetData in evolutionLevels[i].targets)
            {
                AddEvolutionResult((targetData.target as IConfigResource).Id, i, 1.0f);
            }
        }
        this.Level = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;   //! REVIEW: This was changed to use the CardManager
    }

    /// <summary>
    /// EvolutionLevel must be below the number of evolution levels, since it indexes that list. The
    /// current level's targets are recorded at 1.0, the card is raised to its cap, and then
    /// EvolutionLevel goes up by one.
    /// </summary>
    public void SetAllMaxedOutForNextEvoLevel()
    {
        //Super Evolution check
        foreach (EvolutionLevel.TargetData targetData in evolutionLevels[EvolutionLevel].targets)
        {
            AddEvolutionResult((targetData.target as IConfigResource).Id, EvolutionLevel, 1.0f);
        }

        this.Level = Singleton<CardManager>.Instance.GetTotalLevels(CardRarity) - 1;
        this.EvolutionLevel++;
    }

    #endregion

    public Targeting GetPrimaryEffect()
    {
        // The result depends on the EffectsToCast order built in Awake, and is null when the card
        // has no targeting effects at all.
        Targeting result = null;
        List<Targeting> effects = GetEffectsToCast<Targeting>();
        if (effects.Count > 0)
        {
            // An attack card's primary effect is the first enemy-targeting effect that is not a
            // Self one; it may be null. Other card types use the first effect.
            if (this.CardType == ECardType.Attack)
            {
                for (int i = 0; i < effects.Count; ++i)
                {
                    if (effects[i].TargetMode != Targeting.ETargetMode.Self && 
                        effects[i].TargetFaction == Targeting.ETargetFaction.Enemy)
                    {
                        result = effects[i];
                        break;
                    }
                }
                //! NOTE: If no targeting effect is found - then no damage should be shown for this card?
            }
            else
            {
                result = effects[0];
            }
        }
        return result;
    }

    #endregion
}
