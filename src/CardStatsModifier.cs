/*
 * A card effect that scales card stats either by an additive percentage factor or by a flat
 * integer amount, with levelled amounts computed through LevelUpData. Settings round-trip through
 * a nested config class via GetConfig and LoadConfig, and patches apply through ConfigPatchManager
 * when one exists. Awake seeds Factor and Value from the base values, ComputeLevelValues replaces
 * them for a level, and the static combiners then total them across a list of modifiers. A list of
 * tag strings, rebuilt by UpdateModifiers and tested by Match, limits which targets the modifier
 * applies to.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Card/Effects/DeckEffectors/CardStatsModifier")]
[AdvancedInspector(InspectDefaultItems = true)]
public class CardStatsModifier : CardEffectBase, IDataChanged, ICardLevelUp
{
    /// <summary>
    /// Snapshot of this modifier's settings; GetConfig copies fields into it and LoadConfig copies
    /// them back out.
    /// </summary>
    protected class CardStatsModifierConfig : CardEffectBaseConfig
    {
        public float percentageValue;
        public int absoluteValue;
        public bool useAbsoluteValue;
        public List<string> modifierTypes;
        public LevelUpData levelUpData;
    }

    #region Member Variables

    /// <summary>
    /// _Factor holds the fraction form of the percentage and _Value the flat amount;
    /// UseAbsoluteValue decides which one the static combiners read.
    /// </summary>
    private float _Factor;
    private int _Value;
    public bool UseAbsoluteValue;

    /// <summary>
    /// The Inspect attribute names the visibility checker above, so the inspector shows only the
    /// base value that matches UseAbsoluteValue.
    /// </summary>
    [Inspect("IsPercentage")]
    public float PercentageValue;
    [Inspect("IsAbsolute")]
    public int AbsoluteValue;
    public event GenericEventHandler OnDataChanged;
    public LevelUpData levelUpData;
    public List<BuffType> BuffTypes;
    //Counter Target Type Modifiers
    [ReadOnly]
    public List<string> ModifierTypes;
    #endregion

    #region Properties
    public float Factor { get { return _Factor; } set { _Factor = value; } }
    public int Value { get { return _Value; } set { _Value = value; } }
    #endregion

    #region VisibilityCheckers
    bool IsAbsolute()
    {
        return this.UseAbsoluteValue;
    }

    bool IsPercentage()
    {
        return !this.UseAbsoluteValue;
    }
    #endregion

    public override void GetConfig(ref ConfigBase o)
    {

        // A fresh config of this subclass is created on null, so the cast below succeeds; a
        // non-null config must already be a CardStatsModifierConfig.
        if (o == null)
        {
            o = new CardStatsModifierConfig();
        }
        base.GetConfig(ref o);
        CardStatsModifierConfig config = o as CardStatsModifierConfig;
        config.percentageValue = PercentageValue;
        config.absoluteValue = AbsoluteValue;
        config.useAbsoluteValue = UseAbsoluteValue;
        // Copies the list, so later edits to ModifierTypes leave the saved config unchanged.
        config.modifierTypes = new List<string>(ModifierTypes);
        config.levelUpData = levelUpData;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        CardStatsModifierConfig config = o as CardStatsModifierConfig;
        //default card effect stats
        PercentageValue = config.percentageValue;
        AbsoluteValue = config.absoluteValue;
        UseAbsoluteValue = config.useAbsoluteValue;
        // Copies again, so this component and the config object never share one list.
        ModifierTypes = new List<string>(config.modifierTypes);
        levelUpData = config.levelUpData;
    }

    public override void ApplyConfigPatches()
    {
        // Patching is skipped when no manager instance exists.
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<CardStatsModifierConfig>(this);
        }
    }

    public void DataChanged()
    {

    }
    /// <summary>
    /// Overrides current modifier types with the new types. 
    /// </summary>
    /// <param name="buff_types">Buff types.</param>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        // The snapshot is taken before clearing so the rebuilt list can be compared with it.
        List<string> previous_types = new List<string>();
        previous_types.AddRange(ModifierTypes);
        ModifierTypes.Clear();

        // Tags from the argument come first, then tags from BuffTypes, and empty tags are dropped.
        foreach (var item in buff_types)
        {
            string val = item.GetTag();
            if (val != string.Empty)
            {
                ModifierTypes.Add(val);
            }
        }

        foreach (var item in BuffTypes)
        {
            string val = item.GetTag();
            if (val != string.Empty)
            {
                ModifierTypes.Add(val);
            }
        }
        bool updated = false;
        // Order counts: previous [A, B] and rebuilt [B, A] report a change.
        if (!Enumerable.SequenceEqual(ModifierTypes, previous_types))
        {
            updated = true;
        }
        return updated;
    }

    public float GetPercentageValue(int level)
    {
        // Returns the levelled amount without storing it, unlike ComputeLevelValues.
        return levelUpData.ComputeLevelValue(level, PercentageValue);
    }

    public int GetAbsoluteValue(int level)
    {
        return levelUpData.ComputeLevelValue(level, AbsoluteValue);
    }

    protected override void Reset()
    {
        base.Reset();
        // Neutral values: a Factor of 1 and a Value of 0.
        this._Factor = 1f;
        this._Value = 0;
    }

    public static int GetCombinedAbsoluteValue(List<CardStatsModifier> scalers)
    {
        // Sums Value over absolute-mode modifiers only; percentage-mode entries add nothing here.
        int value = 0;
        foreach (var item in scalers)
        {
            if(item.UseAbsoluteValue)
                value += item.Value;
        }

        return value;
    }

    public static float GetCombinedFactor(List<CardStatsModifier> scalers)
    {
        // Starts at 1 and adds each percentage-mode Factor, so 0.25 and -0.5 give 0.75; a total of
        // -0.5 is clamped to 0.
        float factor = 1f;
        foreach (var item in scalers)
        {
            if(!item.UseAbsoluteValue)
                factor += item.Factor;
        }
        return Mathf.Max(0, factor);
    }

    /// <summary>
    /// This computes the levelled amount from the stored base amount, then derives Factor or
    /// Value from it. For example, a percentage of 25 gives a Factor of 0.25.
    /// </summary>
    public void ComputeLevelValues(int level)
    {
        // Only the field for the active mode is updated; the other keeps its previous value.
        if (UseAbsoluteValue)
        {
            Value = levelUpData.ComputeLevelValue(level, AbsoluteValue);
        }
        else
        {
            Factor = levelUpData.ComputeLevelValue(level, PercentageValue) / 100;
        }
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int level)
    {
        if (UseAbsoluteValue)
        {
            return (levelUpData.ComputeLevelValue(level, AbsoluteValue)).ToString();
        }
        else
        {
            // Text form of the levelled amount, so a levelled 25 shows as "25%".
            return (levelUpData.ComputeLevelValue(level, PercentageValue)).ToString() + "%";
        }
    }

    protected override void Awake()
    {
        base.Awake();

        // Unlevelled values until ComputeLevelValues is called.
        Factor = PercentageValue / 100;
        Value = AbsoluteValue;
    }

    public bool Match(List<string> modifiers)
    {
        // If target has no constraint then it is considered to match
        if (ModifierTypes.Count == 0)
        {
            return true;
        }


        // True when any tag in modifiers equals any entry of ModifierTypes, so [X] against [X, Y]
        // matches, while an empty modifiers list fails whenever ModifierTypes has entries.
        return (from mod in modifiers
                from val in ModifierTypes
                where val == mod
                select mod).Count() > 0;
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {


        // The override is localised and formatted with the base value, not the amount levelled for
        // the level argument.
        if (this.InfoOverride != null && this.InfoOverride != string.Empty)
        {
            string value = string.Empty;
            if (IsAbsolute())
            {
                value = string.Format(StringExtension.Localise(this.InfoOverride), this.AbsoluteValue);
            }
            else
            {
                value = string.Format(StringExtension.Localise(this.InfoOverride), (this.PercentageValue + "%"));
            }

            TurnCharge turn_charge = this.GetComponent<TurnCharge>();
            NotchCharge notch_charge = this.GetComponent<NotchCharge>();

            if (turn_charge || notch_charge)
            {
                int end_value = 0;
                int value_left = 0;
                string localisation_key = "TURNS";

                // When both charge components exist, the notch values overwrite the turn values.
                // EndValue 5 with a counter of 2 gives 3, formatted into TURNS_REMAINING.
                if (turn_charge)
                {
                    end_value = (int)turn_charge.EndValue;
                    value_left = (int)(turn_charge.EndValue - turn_charge.ChargeCounter.CurrentValue);
                }
                if (notch_charge)
                {
                    end_value = (int)notch_charge.EndValue;
                    value_left = (int)(notch_charge.EndValue - notch_charge.Value);
                    localisation_key = "NOTCHES";
                }

                return value + ": " + string.Format(StringExtension.Localise(localisation_key + "_REMAINING"), value_left);
            }
            else
            {
                return value;
            }
        }
        else
        {
            // Without an override the base class builds the text.
            return base.GetEffectInfo(targeting, level, active);
        }
    }
}
