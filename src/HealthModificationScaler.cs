/*
 * Abstract card effect that scales health changes in one of three ways: a percentage multiplier
 * (Factor), a flat amount (Damage), or a share of the largest active shield on the owning
 * combatant. ComputeLevelValues picks the mode from the two flags, rewrites PercentageValue or
 * AbsoluteValue from the level-up data, and calls the subclass's ComputeFactor or ComputeDamage.
 * UpdateModifiers builds the ModifierTypes tags from BuffTypes and the caller's buffs, and the
 * Match overloads test modifiers, tag lists or combatants against them. The static combiners fold
 * many scalers into one flat total and one clamped multiplier.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems=true)]
public abstract class HealthModificationScaler : CardEffectBase, IDataChanged, ICardLevelUp
{
    public enum ModifierDirection
    {
        Dealing,
        Receiving
    }
    
    /// <summary>
    /// Wherever a mode is chosen, this flag is checked before UseAbsoluteValue, so it wins when
    /// both are set.
    /// </summary>
    public bool UseCurrentShieldValue;
	private bool DoesNotUseCurrentShieldValue()
	{
		return !UseCurrentShieldValue;
	}
	
	private bool UsesCurrentShieldValue()
	{
		return UseCurrentShieldValue;
	}
	
	[Inspect("DoesNotUseCurrentShieldValue")]
	public bool UseAbsoluteValue = false;
	public bool UseAbsoluteOrShieldValue()
	{
		return UseAbsoluteValue || UseCurrentShieldValue;
	}

    /// <summary>
    /// Serves as an inspector condition and as GetEffectInfo's test for the flat-number format.
    /// </summary>
    private bool IsAbsolute()
    {
        return UseAbsoluteValue && !UseCurrentShieldValue;
    }

    /// <summary>
    /// Ignores the shield flag, so PercentageValue stays visible in shield mode while
    /// UseAbsoluteValue is false, and GetMaxShieldValue uses it there as the shield share.
    /// </summary>
    private bool IsPercentage()
    {
        return !UseAbsoluteValue;
    }

    [Inspect("IsPercentage")]
    public float PercentageValue = 0.0f;

    public float Factor
    {
        get { return _Factor; }
        set { _Factor = value; }
    }
    /// <summary>
    /// Reset sets this to 1, the neutral multiplier. GetCombinedFactor adds Factor - 1, so a scaler
    /// at 1 contributes nothing.
    /// </summary>
    private float _Factor = 0.0f;

    [Inspect("IsAbsolute")]
    public int AbsoluteValue = 0;

    public int Damage
    {
        get { return _Damage; }
        set { _Damage = value; }
    }
    private int _Damage = 0;

    public List<BuffType> BuffTypes;
    /// <summary>
    /// Rebuilt by UpdateModifiers. An empty list makes the tag-based Match overloads accept
    /// everything.
    /// </summary>
    [ReadOnly]
    public List<string>     ModifierTypes;


    public LevelUpData levelUpData;

    public event GenericEventHandler OnDataChanged;
    
    protected class HealthModificationScalerConfig : CardEffectBaseConfig
    {
        public float percentageValue;
	    public int absoluteValue;
        public bool useAbsoluteValue;
		public bool useCurrentShieldValue;
	    public List<string> modifierTypes;
	    public LevelUpData levelUpData;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new HealthModificationScalerConfig();
		
		base.GetConfig(ref o);
		
		var c = o as HealthModificationScalerConfig;	    
	    
        c.percentageValue = PercentageValue;
        c.absoluteValue = AbsoluteValue;
        c.useAbsoluteValue = UseAbsoluteValue;
		c.useCurrentShieldValue = UseCurrentShieldValue;
        // Stored as a new list so later edits to ModifierTypes do not alter the captured config,
        // and null is stored as empty.
        c.modifierTypes = ModifierTypes == null ? new List<string>() : new List<string>(ModifierTypes);
        c.levelUpData = levelUpData;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as HealthModificationScalerConfig);

        PercentageValue = c.percentageValue;
        AbsoluteValue = c.absoluteValue;
        UseAbsoluteValue = c.useAbsoluteValue;
		UseCurrentShieldValue = c.useCurrentShieldValue;
        levelUpData = c.levelUpData;
        // Copied so the component and config do not share one list. A config produced by GetConfig
        // always has a non-null list here.
        ModifierTypes = new List<string>(c.modifierTypes);
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<HealthModificationScalerConfig>(this);
    }

    public abstract void ComputeFactor();
    public abstract void ComputeDamage();

    public float GetPercentageValue(int level)
    {
        // Returns the level-scaled percentage without storing it, unlike ComputeLevelValues.
        return levelUpData.ComputeLevelValue(level, PercentageValue);
    }

    private int GetMaxShieldValue()
    {
        // Takes the largest CurrentHealth among active Shield effects on the nearest Combatant at
        // or above this object, or 0 when there is none.
        int maxShieldValue = 0;
        var combatant = GetComponentInParent<Combatant>();
        if (combatant != null)
        {
            var shields = combatant.GetActiveEffectsOfType<Shield>(false);
            for (int i = 0; i < shields.Count; i++)
            {
                var shld = shields[i];
                int shieldValue = shld.CurrentHealth;
                if (shieldValue > maxShieldValue)
                    maxShieldValue = shieldValue;
            }
        }

        // Keeps PercentageValue percent of that shield, truncated: a 45-point shield at 50 gives
        // 22.
        return (int)(maxShieldValue * PercentageValue * 0.01);
    }

    public int GetAbsoluteOrShieldValue(int level)
    {
		// Shield mode ignores the level entirely.
		if(UseCurrentShieldValue)
			return GetMaxShieldValue();
			
        return levelUpData.ComputeLevelValue(level, AbsoluteValue);
    }

    public void DataChanged()
    {
    }

    /// <summary>
    /// Rebuilds ModifierTypes as the caller's tags followed by this scaler's own BuffTypes tags,
    /// skipping empty tags. It returns true when the new list differs from the old one in content
    /// or order.
    /// </summary>
    public bool UpdateModifiers(List<BuffType> buff_types)
    {
        var previous = new List<string>();
        // The snapshot must be taken before Clear, because the final comparison needs the old
        // tags.
        previous.AddRange(ModifierTypes);

        ModifierTypes.Clear();

        if (buff_types != null)
        {
            foreach (var buff in buff_types)
            {
                var tag = buff.GetTag();
                if (tag != string.Empty)
                    ModifierTypes.Add(tag);
            }
        }
        // Unlike buff_types, BuffTypes is not null-checked and must be set.
        foreach (var buff in BuffTypes)
        {
            var tag = buff.GetTag();
            if (tag != string.Empty)
                ModifierTypes.Add(tag);
        }

        bool changed = false;
        if (!ModifierTypes.SequenceEqual(previous))
            changed = true;

        return changed;
    }

    public bool Match(HealthModifier hm)
    {
        // An empty tag list matches any modifier; otherwise a single shared tag is enough.
        return (ModifierTypes.Count == 0 || hm.ModifierTypes.Intersect(ModifierTypes).Count() > 0);
    }

    /// <summary>
    /// True when a BuffTypes entry of the status-effect kind finds an active effect on c with that
    /// status type. Other buff kinds never match.
    /// </summary>
    public bool Match(Combatant c)
    {
        for (int i = 0; i < BuffTypes.Count; i++)
        {
            if (BuffTypes[i].TargetType == BuffType.EBuffType.HasStatusEffectApplied)
            {
                List<CardEffectBase> current_effects = c.GetActiveEffectsOfType<CardEffectBase>(false);
                for (int j = 0; j < current_effects.Count; j++)
                {
                    if (current_effects[j].StatusEffectType == BuffTypes[i].StatusEffect)
                        return true;
                }
            }
        }
        return false;
    }

    public bool Match(List<string> modifiers)
    {
        return (ModifierTypes.Count == 0 || modifiers.Intersect(ModifierTypes).Count() > 0);
    }

    /// <summary>
    /// Unity calls this when the component is added or reset in the editor. It restores the neutral
    /// factor and gives UpdateModifiers and Match a list to work on.
    /// </summary>
    protected override void Reset()
    {
        base.Reset();
        _Factor = 1.0f;
        ModifierTypes = new List<string>();
    }

    public ModifierDirection Direction
    {
        get { return _Direction; }
        set { _Direction = value; }
    }
    private ModifierDirection _Direction = ModifierDirection.Dealing;

    public override void Update()
    {
        base.Update();
    }

    /// <summary>
    /// Shield-mode scalers subtract their shield share, absolute ones add their computed Damage,
    /// and percentage ones are skipped. Damage 5 plus a shield share of 22 gives -17.
    /// </summary>
    public static int GetCombinedAbsoluteValue(List<HealthModificationScaler> scalers)
    {
        int result = 0;

        foreach (var s in scalers)
            if (s.UseCurrentShieldValue)
                result -= s.GetMaxShieldValue();
            else if (s.UseAbsoluteValue)
                result += s.Damage;

        return result;
    }

    /// <summary>
    /// Percentages combine additively: factors 1.2 and 1.3 give 1.5, while 0.4 and 0.5 give -0.1,
    /// which is clamped to 0.
    /// </summary>
    public static float GetCombinedFactor(List<HealthModificationScaler> scalers)
    {
        float result = 1.0f;

        foreach (var s in scalers)
            if (!s.UseAbsoluteValue && !s.UseCurrentShieldValue)
                result += s.Factor - 1.0f;

        return Mathf.Max(0f, result);
    }

    /// <summary>
    /// The current field is the base for the level computation and also receives the result, so a
    /// later call starts from the already computed value.
    /// </summary>
    public void ComputeLevelValues(int level)
    {
		if(UseCurrentShieldValue)
		{
    		AbsoluteValue = GetMaxShieldValue();
    		ComputeDamage();
		}
		else if(UseAbsoluteValue)
		{
    		AbsoluteValue = levelUpData.ComputeLevelValue(level, AbsoluteValue);
    		ComputeDamage();
		}
		else
		{
    		PercentageValue = levelUpData.ComputeLevelValue(level, PercentageValue);
    		ComputeFactor();
		}
    }

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    /// <summary>
    /// Unlike GetEffectInfo, this passes the shield share through the level-up data. Percentages
    /// show at most one decimal, for example 12.5%.
    /// </summary>
    public string GetLevelValueDescription(int level)
    {
		if(UseCurrentShieldValue)
			return levelUpData.ComputeLevelValue(level, GetMaxShieldValue()).ToString();
		else if(UseAbsoluteValue)
			return levelUpData.ComputeLevelValue(level, AbsoluteValue).ToString();
        return levelUpData.ComputeLevelValue(level, PercentageValue).ToString("0.#") + "%";
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        // The override is a localisation key whose {0} receives the shield share, the flat value,
        // or the percentage with a % sign.
        if (InfoOverride != null && InfoOverride != string.Empty)
        {
			if(UseCurrentShieldValue)
				return string.Format(InfoOverride.Localise(), GetMaxShieldValue());
			if (IsAbsolute())
                return string.Format(InfoOverride.Localise(), AbsoluteValue);

            string pv = PercentageValue.ToString("0.#");
            return string.Format(InfoOverride.Localise(), pv + "%");
        }

        string extra_info = string.Empty;

        // A permanent effect with buffs is described by the first buff's element key instead of
        // the base text.
        if (permanent && BuffTypes.Count > 0)
        {
            extra_info = ("EFFECT_ATTACK_UP_" + BuffTypes[0].Element.ToString().ToUpper()).Localise();
        }
        else
        {
            extra_info = base.GetEffectInfo(targeting, level, active);
        }

        if (extra_info != string.Empty)
        {
			if(UseCurrentShieldValue)
				return string.Format("{0} +{1}", extra_info, GetMaxShieldValue() );
            if (IsAbsolute())
            {
                // Negative values already carry a minus sign, so a plus is written only for
                // positive values, and zero prints bare.
                if (AbsoluteValue > 0)
                    return string.Format("{0} +{1}", extra_info, AbsoluteValue);
                else
                    return string.Format("{0} {1}", extra_info, AbsoluteValue);
            }

            string pv = PercentageValue.ToString("0.#");
            if (PercentageValue > 0f)
                return string.Format("{0} +{1}%", extra_info, pv);
            else
                return string.Format("{0} {1}%", extra_info, pv);
        }

        // An empty base text yields empty info with no value appended.
        return extra_info;
    }
}
