/*
 * Adds damage-specific behaviour on top of HealthModifier: a serialized damage type, the tag list
 * handed to health code, the status effects to end when damage lands, and the localisation key and
 * numbers for tooltips. DealDamage supplies a concrete Value from its Damage field, negated so
 * damage is a negative health delta. It scales that Value by card level and evolution through
 * levelUpData, and it tells registered DealBaseDamagePercentage listeners when damage changes by a
 * factor. GetConfig and LoadConfig chain through the base classes, and each level creates or reads
 * only its own fields.
 */
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Linq;

public abstract class DealDamageBase : HealthModifier
{
    protected class DealDamageBaseConfig : HealthModifierConfig
    {
        /// <summary>
        /// StringEnumConverter writes the damage type as its enum name rather than as a number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public Card.ECardDamageType damageType;
    }

	/// <summary>
	/// Only damageType goes into the config, so AttackType is not saved or restored by GetConfig
	/// and LoadConfig.
	/// </summary>
	[ReadOnly]
	public Card.ECardAttackType AttackType;
    public Card.ECardDamageType damageType;

    public override void GetConfig(ref ConfigBase o)
    {
        if (null == o)
        {
            o = new DealDamageBaseConfig();
        }
        base.GetConfig(ref o);
        // The cast relies on o being either created above or supplied by a subclass whose config
        // derives from DealDamageBaseConfig; any other config type makes config null and the next
        // line throws.
        DealDamageBaseConfig config = (o as DealDamageBaseConfig);
        config.damageType = damageType;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DealDamageBaseConfig config = (o as DealDamageBaseConfig);
        this.damageType = config.damageType;
    }

    /// <summary>
    /// Rebuilds the tags as the parent tags plus upper-cased element, attack type, status effect
    /// and any non-normal damage type. It replaces ModifierTypes and returns true only when the new
    /// list differs in content or order.
    /// </summary>
    public override bool UpdateModifiers(List<string> parent_modifiers)
    {
        List<string> new_types = new List<string>();
        new_types.AddRange(parent_modifiers);
        new_types.Add(Element.ToString().ToUpper());
        new_types.Add(AttackType.ToString().ToUpper());

        if(StatusEffectType != Card.ECardEffect.None)
        {
            new_types.Add(StatusEffectType.ToString().ToUpper());
        }
        // Counters don't count as shields as they only do damage to the card not cards attached to the card
        if(StatusEffectType == Card.ECardEffect.Counter)
        {
            // List.Remove drops only the first SHIELD entry, which can only have come from the
            // parent tags.
            new_types.Remove("SHIELD");
        }
        // remove defense as damage always increases the modifier types count
        new_types.Remove("DEFENSE");
        // Normal damage adds no tag, so plain damage is identified by element and attack type
        // alone.
        if (damageType != Card.ECardDamageType.Normal)
        {
            new_types.Add(damageType.ToString().ToUpper());
        }

        if (!ModifierTypes.SequenceEqual(new_types))
        {
            ModifierTypes = new_types;
            return true;
        }
        return false;
    }

    public override List<CardManager.StatusEffectTerminateData.Item> GetEffectsToTerminate()
    {
        List<CardManager.StatusEffectTerminateData.Item> ret = base.GetEffectsToTerminate();
        Charge charge = GetComponent<Charge>();
		// Element-based status effects are added only when no Charge sits on this object; charged
		// damage returns just the base list.
		if(charge == null)
        {
            ret.AddRange(Singleton<CardManager>.Instance.GetStatusEffectsToTerminate(Element));
        }

        return ret;
    }

	public override string GetEffectName()
	{
		// Counter damage gets its own effect name so it can be shown apart from ordinary damage.
		if(StatusEffectType == Card.ECardEffect.Counter)
		{
			return "COUNTER_DAMAGE";
		}
		return "DAMAGE";
	}

    /// <summary>
    /// Builds localised tooltip text for combatant targeting, where {0} is the damage as a positive
    /// number and {1} is the flurry end value. Other targeting types, and any status effect or
    /// charge combination not handled below, fall through to the base text.
    /// </summary>
    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        Charge charge = GetComponent<Charge>();
        CombatantTargeting ct = targeting as CombatantTargeting;
        if(ct)
        {
            int dmg = 0;
            DealBaseDamagePercentage pct = this as DealBaseDamagePercentage;
            if(pct && pct.BaseDamage)
            {
                // BaseDamage's buffed value is negative for damage, so the outer minus flips it. A
                // buffed value of -200 at Percentage 25 gives dmg = -round(-50) = 50.
                dmg = -(int)Mathf.Round(pct.BaseDamage.GetBuffedValue(level) * pct.Percentage * 0.01f);
            } else
            {
                // The negation turns a buffed value of -30 into a displayed 30.
                dmg = -GetBuffedValue(level);
            }
            FlurryCharge fc = charge as FlurryCharge;
            // Uncharged and flurry damage use the deal-damage keys. Other charge types only get
            // their own text for sap under a notch charge.
            if(charge == null || fc != null)
            {
                if(StatusEffectType == Card.ECardEffect.None ||
		           StatusEffectType == Card.ECardEffect.Splash ||
                   StatusEffectType == Card.ECardEffect.Recoil ||
                   StatusEffectType == Card.ECardEffect.Counter ||
                   StatusEffectType == Card.ECardEffect.ShieldPierce ||
                   StatusEffectType == Card.ECardEffect.ShieldBreak ||
				   StatusEffectType == Card.ECardEffect.PerfectShot
				)
                {
                    string text = string.Empty;
                    int seq = 0;
                    if (InfoOverride == string.Empty)
                    {
                        // The key is built as EFFECT_DEAL_, then the attack type unless the mode
                        // is Splash or the type is None, then the element unless it is Neutral,
                        // then DAMAGE_ and the target mode, with _FLURRY and a counter tag
                        // appended when they apply.
                        text += "EFFECT_DEAL_";
                        if (ct.TargetMode != Targeting.ETargetMode.Splash && AttackType != Card.ECardAttackType.None)
                        {
                            text += AttackType.ToString().ToUpper() + "_";
                        }
                        if (Element != Card.ECardElement.Neutral)
                        {
                            text += Element.ToString().ToUpper() + "_";
                        }
                        text += "DAMAGE_";
                        text += ct.TargetMode.ToString().ToUpper();
                        if (fc)
                        {
                            text += "_FLURRY";
                            // The flurry's end value is truncated to an int and fills the {1}
                            // placeholder.
                            seq = (int)fc.EndValue;
                        }
                        if (StatusEffectType == Card.ECardEffect.Counter)
                        {
                            string id = string.Empty;
                            // The counter's attack tag comes from the CombatantAttackResponse
                            // whose TriggeredEffect is this effect. The sequencer's target effects
                            // are searched first, then the owning card's children.
                            if(Sequencer)
                            {
                                foreach (CardSequenceElement ce in Sequencer.Sequencer)
                                {
                                    foreach (Targeting t in ce.TargetEffects)
                                    {
                                        if (t != null)
                                        {
                                            CombatantAttackResponse car = t.GetComponent<CombatantAttackResponse>();
                                            if (car && car.TriggeredEffect == this)
                                            {
                                                id = car.GetAttackTypeTag();
                                                // This break only leaves the inner loop; the id
                                                // check below ends the outer loop.
                                                break;
                                            }
                                        }
                                    }
                                    if (id != string.Empty)
                                    {
                                        break;
                                    }
                                }
                            }

                            if(id != string.Empty)
                            {
                                text += id;
                            } 
                            else
                            {
                                Card c = Card;
                                // When Card is unset, the Card on the parent object is used
                                // instead.
                                if(c == null && transform.parent)
                                {
                                    c = transform.parent.GetComponent<Card>();
                                }
                                if(c)
                                {
                                    // Passing true includes inactive children in the search.
                                    CombatantAttackResponse[] cars = c.GetComponentsInChildren<CombatantAttackResponse>(true);
                                    foreach(CombatantAttackResponse res in cars)
                                    {
                                        if (res.TriggeredEffect == this)
                                        {
                                            text += res.GetAttackTypeTag();
                                            break;
                                        }
                                    }
                                }
                            }                        
                        }
                    }
                    else
                    {
                        text = InfoOverride;
                    }

                    // Localise runs before formatting, so the localised string must carry the {0}
                    // and {1} placeholders it uses.
                    return string.Format(text.Localise(), dmg, seq);
                }
                else if (StatusEffectType == Card.ECardEffect.Leech)
                {
                    string text = string.Empty;
                    if (InfoOverride == string.Empty)
                    {
                        text += "EFFECT_LEECH_INFO";
                    }
                    else
                    {
                        text = InfoOverride;
                    }

                    // Leech text only receives the damage as {0}.
                    return string.Format(text.Localise(), dmg);
                }
            }
            else
            {
                NotchCharge nc = charge as NotchCharge;
                if (nc)
                {
                    if (StatusEffectType == Card.ECardEffect.Sap)
                    {
                        // Sap text shows only while the effect is inactive; when it is active, the
                        // code falls through to the base text.
                        if(!active)
                        {
                            string text = "EFFECT_SAP_" + ct.TargetMode.ToString().ToUpper();
                            return string.Format(text.Localise(), dmg, nc.EndValue);
                        }
                    }
                }
            }
        }

        return base.GetEffectInfo(targeting, level, active);
    }
}

/// <summary>
/// Concrete damage effect. Its Value is the negated Damage field, and level and evolution scaling
/// are rebuilt from BaseDamage each time.
/// </summary>
public class DealDamage : DealDamageBase, ICardLevelUp
{
    public int Damage;
    [HideInInspector]
    public int BaseDamage;

    /// <summary>
    /// Created lazily on the first registration; null means no listener has been added.
    /// </summary>
    private List<DealBaseDamagePercentage> damageChangeNotifies;
    private class DealDamageConfig : DealDamageBaseConfig
    {
        public int damage;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (null == o)
        {
            o = new DealDamageConfig();
        }
        base.GetConfig(ref o);
        DealDamageConfig config = o as DealDamageConfig;
        config.damage = Damage;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        DealDamageConfig config = o as DealDamageConfig;
        Damage = config.damage;
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DealDamageConfig>(this, false);
    }


    protected override void Awake()
    {
        base.Awake();
        // Damage is captured after base.Awake. Later level scaling rewrites Damage but keeps
        // starting from this snapshot, so repeated level-ups do not compound.
        BaseDamage = Damage;
    }

    public override int Value
    {
        get
        {
            // Negated so damage is a negative health delta. This matches DoHealthModification,
            // which only lets a DealDamageBase pass negative deltas.
            return -Damage;
        }
    }

    /// <summary>
    /// Replays each evolution step below the card's EvolutionLevel that has a recorded result. The
    /// running value is scaled to the card's top level, then multiplied by a percentage
    /// interpolated between that step's min and max. For example, a top-level value of 400 with min
    /// 50, max 70 and factor 0.5 gives 400*(50+10)/100 = 240. Steps without a result leave the
    /// value unchanged.
    /// </summary>
    int EvolutionDamage
    {
        get
        {
            float ret = BaseDamage;
            Card card = GetComponentInParent<Card>();

            if(card == null)
            {
                // The Card property is the fallback when no Card is found among the parents.
                card = Card;
            }

            if (card)
            {
                for (int i = 0; i < card.EvolutionLevel; i++)
                {
                    float factor;
                    if (card.GetEvolutionResult(Id, i, out factor))
                    {
                        float max_current = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, ret);
                        int min, max;
                        card.GetEvolutionMinMax(i, Id, out min, out max);
                        ret = (max_current * (min + (max - min) * factor)) / 100;
                    }
                }
            }

            // The result is truncated, so 240.9 becomes 240.
            return (int)ret;
        }
    }

    // Use this for initialization
    void Start()
    {

    }

    //-------------------------------
    // Evolution up
    public override int GetEvolutionFinalResult(float intermediate_result, int level)
    {
        // intermediate_result is a percentage of the level-scaled evolution damage. For example,
        // 60 with a maximum of 250 gives 150.
        int max_damage = levelUpData.ComputeLevelValue(level, EvolutionDamage);
        return (int)((intermediate_result / 100) * max_damage);
    }

    //-------------------------------
    // ICardLevelUp functions
    public override int GetValue(int level)
    {
        // Negated to follow the same sign rule as Value.
        return -levelUpData.ComputeLevelValue(level, EvolutionDamage);
    }

    public void ComputeLevelValues(int level)
    {
        // Damage follows the requested level from the evolution-adjusted base, so Value and
        // everything derived from it change with it.
        Damage = levelUpData.ComputeLevelValue(level, EvolutionDamage);
    }
    public string GetLevelValueDescription(int level)
    {
        return levelUpData.ComputeLevelValue(level, EvolutionDamage).ToString();
    }
    public LevelUpData GetData()
    {
        return levelUpData;
    }
    public override string GetNameAndValue(int level)
    {
        // The minus shows the buffed damage as a positive number in the label.
        return base.GetNameAndValue(level) + " (" + -GetBuffedValue(level) + ")";
    }

    /// <summary>
    /// Takes min_pct and max_pct as the next evolution roll range and overwrites them with the
    /// resulting percentage increase of the top-level damage. Without a Card in the parents, both
    /// are left unchanged. The loop repeats EvolutionDamage's replay, but it only looks for the
    /// card among the parents.
    /// </summary>
    public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
    {
        float max_base = EvolutionDamage;
        float evolve_min = max_base;
        float evolve_max = max_base;
        float max_value = 1;
        float current_base = BaseDamage;
        Card card = GetComponentInParent<Card>();
        
        if (card)
        {
            for (int i = 0; i < card.EvolutionLevel; i++)
            {
                float factor;
                if (card.GetEvolutionResult(Id, i, out factor))
                {
                    max_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, current_base);
                    int min, max;
                    card.GetEvolutionMinMax(i, Id, out min, out max);                
                    current_base = (max_value * (min + (max - min) * factor)) / 100;
                }
            }
            current_base = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, current_base);
            evolve_min = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, (current_base * min_pct / 100));
            evolve_max = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, (current_base * max_pct / 100));

            max_value = levelUpData.ComputeLevelValue(Singleton<CardManager>.Instance.GetTotalLevels(card.CardRarity) - 1, current_base);
            min_pct = (int)(100 * ((evolve_min / current_base)-1));
            max_pct = (int)(100 * ((evolve_max / current_base)-1));
        }
    }
	
    public override string GetEvolveUpDescription(int min_pct, int max_pct)
	{
        GetMinAndMaxEvoIncrease(ref min_pct, ref max_pct);
		const int min = 0;
		// min is fixed at 0 and max is the spread between the two increases, so the text shows the
		// bonus relative to the lowest roll.
		int max = max_pct - min_pct;

		return string.Format("EVO_DUPES_BONUS_DAMAGE_INCREASE".Localise(), min, max);
	}

    //-------------------------------
    // Damage changing notification
    public void AddItemToNotifyOfDamageChange(DealBaseDamagePercentage pct)
    {
        if (damageChangeNotifies == null)
        {
            damageChangeNotifies = new List<DealBaseDamagePercentage>();
        }
        // Duplicates are not checked, so a listener registered twice is notified twice.
        damageChangeNotifies.Add(pct);
    }

    public void NotifyOfDamageChange(float factor)
    {
        if (damageChangeNotifies != null)
        {
            foreach (DealBaseDamagePercentage item in damageChangeNotifies)
            {
                // Every listener receives the same factor, in registration order.
                item.NotifyOfDamageChange(factor);
            }
        }
    }
}
