/*
 * Base for effects that change a combatant's health, either at once when applied or in steps as a
 * Charge on the same object advances. OnApply resolves the target combatant, hooks into the Charge
 * and resolves Automatic mode; in one-off mode it also applies BuffedValue straight away.
 * OnChargeAdded and OnDestroy later apply the share of the value matching the charge gained since
 * the last tick. Every change goes through DoHealthModification, which filters by sign, notifies
 * attack responses, calls the target's HealthComponent and informs a linked modifier.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System;

[RequireComponent(typeof(Targeting))]
public abstract class HealthModifier : CardEffectBase, IChargeNotify
{
    protected class HealthModifierConfig : CardEffectBaseConfig
    {
        public HealthModifier.ModificationMode mode;
        public List<string> modifierTypes;
        public LevelUpData levelUpData;
        public bool canCritical;
    }

	public ModificationMode Mode;

    [ReadOnly]
    public List<string> ModifierTypes;
    [HideInInspector]
    public List<string> AdditionalModifiers;
    public LevelUpData levelUpData;

    [ReadOnly]
    public Card.ECardElement Element;

    public bool CanCritical;

	abstract public int Value { get; }

    /// <summary>
    /// Charge already turned into health change. It only advances by the amount actually applied,
    /// so rounding leftovers carry into later ticks.
    /// </summary>
    float _LastChargeValue;

    [HideInInspector]
	public float BuffFactor;
    [HideInInspector]
    public int BuffAbsolute;

    private Charge ChargeComponent;

    Combatant CombatantTarget;

    [HideInInspector]
    public HealthModifier LinkedHealthModifier;
    
    public float ExtendFactor
    {
        get; set;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (null == o)
        {
            o = new HealthModifierConfig();
        }
        base.GetConfig(ref o);
        HealthModifierConfig config = (o as HealthModifierConfig);
        config.mode = Mode;
        // Copied so the saved config does not share the live list.
        config.modifierTypes = new List<string>(ModifierTypes);
        config.levelUpData = levelUpData;
        config.canCritical = CanCritical;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        HealthModifierConfig config = (o as HealthModifierConfig);
        Mode = config.mode;
        ModifierTypes = new List<string>(config.modifierTypes);
        levelUpData = config.levelUpData;
        CanCritical = config.canCritical;
    }


    public enum ModificationMode
    {
        /// <summary>
        /// Automatic becomes OverCharge in OnApply when a Charge is present, and OneOff otherwise.
        /// </summary>
        Automatic,
        /// Do all damage in one go
        OneOff,
        /// Do the damage overtime (with ticks)
        OverCharge
    }  

    /// <summary>
    /// Returns 0 when buffs flip the sign. For example, a Value of -10 with BuffFactor 1 and
    /// BuffAbsolute 15 gives 5, which becomes 0, so damage never turns into healing or the reverse.
    /// </summary>
    public int BuffedValue
    {
        get
        {
            int ret = CalculateBuffedValue(Value);
            if (Value < 0 && ret > 0)
            {
                ret = 0;
            }
            if (Value > 0 && ret < 0)
            {
                ret = 0;
            }
            return ret;
        }
    }

    void Reset()
    {
        ModifierTypes = new List<string>();
    }

    public virtual int GetValue(int level)
    {
        return levelUpData.ComputeLevelValue(level, Value);
    }

    public int GetBuffedValue(int level)
    {
        return CalculateBuffedValue(GetValue(level));
    }

    private int CalculateBuffedValue(int value)
    {
        // For example, a value of -20 with BuffFactor 1.5 and BuffAbsolute -2 gives -30 - 2 = -32.
        int ret = (int)(value * BuffFactor + BuffAbsolute);

		if(CanCritical && Singleton<CardManager>.Instance && Card && Card.PerkActivator && Card.PerkActivator.PerkedUp)
		{
            // The critical bonus is based on the unbuffed value, so -20 at a 50 percent critical
            // adds -10.
            ret += (int)(value * Singleton<CardManager>.Instance.StandardCriticalPercentage * 0.01f);
		}

        if(ExtendFactor > 0f)
        {
            // ExtendFactor scales the total after the critical bonus; 0.5 on -30 adds -15.
            ret += (int)Mathf.Round(ret * ExtendFactor);
        }

        return ret;
    }

    public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
    {
        base.OnCreated(owner, sequencer, cloned_from);

        HealthModifier clone_source = cloned_from as HealthModifier;
        // Clones inherit their source's buffs, while fresh effects start unbuffed.
        if (clone_source)
        {
            BuffFactor = clone_source.BuffFactor;
            BuffAbsolute = clone_source.BuffAbsolute;
        } 
        else
        {
            BuffFactor = 1.0f;
            BuffAbsolute = 0;
        }
    }

    public void OnChargeAdded(Charge charge_component, bool effective)
    {
        // ChargeComponent stays null until OnApply, so charge added before that applies nothing.
        if (Mode == ModificationMode.OverCharge && ChargeComponent != null)
        {
            ApplyDamageOverCharge(effective);
        }
    }

    void ApplyDamageOverCharge(bool effective)
    {
        // Only charge gained since the last applied tick counts. For example, a BuffedValue of -10
        // with charge moving from 0.3 to 0.5 gives -2.
        float health_delta = BuffedValue * (ChargeComponent.Value - _LastChargeValue);

        float damage_over_time_ramp_factor = 1.0f;

        if(StatusEffectType != Card.ECardEffect.None)
        {
            if(StatusEffectType == Card.ECardEffect.Drown)
            {
                // Drown applies nothing until the counter reaches its end and does not advance
                // _LastChargeValue, so the whole accumulated delta lands on the last charge.
                if(ChargeComponent.ChargeCounter.CurrentValue != ChargeComponent.ChargeCounter.EndValue)
                {
                    return;
                }
            }
            else if(Singleton<CardManager>.Instance)
            {
                int ramp = Singleton<CardManager>.Instance.GetDamageOverTimeRampStartPercent(StatusEffectType);                
                if(ramp != 0)
                {
                    // Goes from 0 on the first charge to 1 on the last. With ramp 20, ticks fall
                    // from x1.2 to x0.8. If EndValue is 1 the factor stays 0.
                    float span = ChargeComponent.ChargeCounter.EndValue - 1f;
                    float factor = span != 0f ? (ChargeComponent.ChargeCounter.CurrentValue - 1f) / span : 0f;
                    damage_over_time_ramp_factor = Mathf.Lerp(1f + ramp / 100f, 1f - (ramp / 100f), factor);
                }
            }
        }

        // A change under one point is held back without advancing _LastChargeValue, so it grows
        // with later charge.
        if(Mathf.Abs(health_delta) >= 1f)
        {
            int health_change_amount = (int)Mathf.Round(health_delta);
            int ramped_health_change_amount = (int)Mathf.Round(health_delta * damage_over_time_ramp_factor);
            if(effective)
            {                
                DoHealthModification(ramped_health_change_amount);
                if(ramped_health_change_amount < 0 && CombatantTarget && CombatantTarget.Performer && ChargeComponent as FlurryCharge == null)
                {
                    CombatantTarget.Performer.SetTrigger("Flinch");
                }
            }
            else if(CombatantTarget && CombatantTarget.Performer)
            {
                // A miss only shows a floater, but the charge is still used up below.
                CombatantLog.CreateFloater(Game.FloatyTextType.FlurryMiss, CombatantTarget, "HUD_MISS".Localise());
            }

            // The advance uses the rounded, unramped amount relative to BuffedValue, so the
            // rounding remainder is kept. For example, a delta of -2.4 at -10 per charge rounds to
            // -2 and advances by 0.2.
            float streaked_damage = 1f * health_change_amount / BuffedValue;
            _LastChargeValue += streaked_damage;
        }
    }

    public override void OnApply(GameObject target)
    {
        Card target_card = target.GetComponent<Card>();
        if (target_card)
        {
            CombatantTarget = target_card.Owner;
        }
        else
        {
            CombatantTarget = GetComponentInParent<Combatant>();
        }
        base.OnApply(target);

        // The Charge hook is set up only once, and later applications reuse it.
        if (ChargeComponent == null)
        {
            ChargeComponent = GetComponent<Charge>();
            if (ChargeComponent)
            {
                ChargeComponent.AddItemToNotify(this);
            }
        }

        if (Mode == ModificationMode.Automatic)
        {
            Mode = (ChargeComponent != null) ? ModificationMode.OverCharge : ModificationMode.OneOff;
        }

        if (Mode == ModificationMode.OverCharge && ChargeComponent != null)
        {
            _LastChargeValue = ChargeComponent.Value;
            if (_LastChargeValue < 0)
            {
                // A negative starting charge is clamped to 0, so the first tick measures from
                // zero.
                _LastChargeValue = 0;
            }
        } else if (CombatantTarget != null)
		{
			if(StatusEffectType == Card.ECardEffect.Counter)
			{
				string text = StatusEffectActivate;
				CombatantLog.CreateFloater(Game.FloatyTextType.Generic, CombatantTarget, text);				
			}

	        DoHealthModification(BuffedValue);
		}
    }
	
	void DoHealthModification(int health_delta)
	{
		// See if we need to play a hit reaction
        if (CombatantTarget.gameObject != transform.parent.gameObject)
        {
            CombatantTarget.Performer.SetTrigger("HitReact");
        }

		// Damage effects only pass negative deltas and other modifiers only positive ones, so a
		// delta of zero never passes either way.
		DealDamageBase dmg = this as DealDamageBase;
		if(dmg && health_delta >= 0)
		{
			return;
		}

		if(dmg == null && health_delta <= 0)
		{
			return;
		}

		Combatant source_combatant = null;
        if (Sequencer && Sequencer.Card && Sequencer.Card.Owner)
        {
            source_combatant = Sequencer.Card.Owner;
        }

		int health_change_amount = 0;
        List<string> modifiers = new List<string>();
        modifiers.AddRange(ModifierTypes);
        if (AdditionalModifiers != null && AdditionalModifiers.Count > 0)
        {
            modifiers.AddRange(AdditionalModifiers);
        }

		// Attack responses and HitTaken fire only for one-off damage, not for each over-charge
		// tick.
		if(Mode == ModificationMode.OneOff && dmg)
		{
	        List<CombatantAttackResponse> ca_res = CombatantTarget.GetActiveEffectsOfType<CombatantAttackResponse>(true);
	        foreach (CombatantAttackResponse e in ca_res)
	        {
	            e.OnAttacked(source_combatant, CombatantTarget, modifiers);
	        }
	        CombatantTarget.SendMessageToActiveEffects("HitTaken");
		}

        bool apply_to_current_health = false;
        // Charge-driven ticks from anything other than a flurry set this flag for ModifyHealth.
        if (Mode == ModificationMode.OverCharge && ChargeComponent && ChargeComponent as FlurryCharge == null)
        {
            apply_to_current_health = true;
        }

        health_change_amount = CombatantTarget.GetComponent<HealthComponent>().ModifyHealth(health_delta, modifiers, source_combatant, apply_to_current_health, this);

        FlurryCharge flurry = GetComponent<FlurryCharge>();
        // HealthDamageTaken fires for one-off or flurry damage, and only when the health change
        // returned is negative.
        if(Mode == ModificationMode.OneOff || flurry != null)
        {
            if(dmg && health_change_amount < 0)
            {
                List<CardEffectBase> cas = CombatantTarget.GetActiveEffectsOfType<CardEffectBase>(false);
                foreach(CardEffectBase c in cas)
                {
                    c.OnEvent(EEffectEvent.HealthDamageTaken);
                }
            }            
        }

        if (LinkedHealthModifier)
        {
            // The linked modifier gets the change that ModifyHealth returned, not the requested
            // delta.
            LinkedHealthModifier.OnHealthModified(health_change_amount);
        }

        Singleton<BragManager>.Instance.OnCheckArchetypeHealth();
	}

    protected virtual void OnHealthModified(int delta)
    {
        // do nothing
    }

    /// <summary>
    /// Base tag rebuild: the parent tags plus the upper-cased element. It returns true only when
    /// the list changed.
    /// </summary>
    public virtual bool UpdateModifiers(List<string> parent_modifiers)
    {
        List<string> new_types = new List<string>();
        new_types.AddRange(parent_modifiers);
        new_types.Add(Element.ToString().ToUpper());

        if (!ModifierTypes.SequenceEqual(new_types))
        {
            ModifierTypes = new_types;
            return true;
        }
        return false;
    }

    void OnDestroy()
	{
	    // When an enabled over-charge effect with a target is destroyed, the charge gained since
	    // the last tick is applied once more as effective.
	    if(enabled && Mode == ModificationMode.OverCharge && ChargeComponent != null && CombatantTarget != null)
	    {
	        ApplyDamageOverCharge(true);
	    }
	}

}
