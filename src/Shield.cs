/*
 * Absorbs incoming damage with a pool of shield health sized from level, evolution and buff
 * values. Awake captures the authored Health as BaseHealth, EvolutionHealth folds each evolution
 * step into it, and levelUpData scales the result per level. CalculateBuffedValue then applies
 * BuffFactor, BuffAbsolute and a possible critical bonus. OnApply fills _CurrentHealth and
 * _TotalHealth from that buffed value, Absorb drains _CurrentHealth and destroys the shield once
 * it is used up, and GetEffectInfo formats localised text from the same numbers.
 */
using AdvancedInspector;
using System;
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class Shield : CardEffectBase, ICardLevelUp
{
	private class ShieldConfig : CardEffectBaseConfig
	{
		public int health;

		public List<string> modifierTypes;

		public LevelUpData levelUpData;

		public bool canCritical;

		public Card.ECardElement element;
	}

	public int Health;

	/// <summary>
	/// Copy of Health taken in Awake; EvolutionHealth starts from it, so later writes to Health by
	/// ComputeLevelValues do not feed back into evolution.
	/// </summary>
	[HideInInspector]
	public int BaseHealth;

	public LevelUpData levelUpData;

	public bool CanCritical;

	[ReadOnly]
	public Card.ECardElement Element;

	/// <summary>
	/// Remaining shield health, reduced by Absorb and shown next to _TotalHealth in the active
	/// description.
	/// </summary>
	private int _CurrentHealth;

	private int _TotalHealth;

	[ReadOnly]
	public List<string> ModifierTypes;

	/// <summary>
	/// Multiplier applied to shield health before BuffAbsolute is added; OnCreated sets it to 1
	/// unless it copies from another shield.
	/// </summary>
	[SerializeField]
	private float _BuffFactor;

	[SerializeField]
	private float _BuffAbsolute;

	public float BuffFactor
	{
		get
		{
			return _BuffFactor;
		}
		set
		{
			_BuffFactor = value;
		}
	}

	public float BuffAbsolute
	{
		get
		{
			return _BuffAbsolute;
		}
		set
		{
			_BuffAbsolute = value;
		}
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new ShieldConfig();
		}
		base.GetConfig(ref o);
		ShieldConfig shieldConfig = o as ShieldConfig;
		shieldConfig.health = Health;
		shieldConfig.modifierTypes = new List<string>(ModifierTypes);
		shieldConfig.levelUpData = levelUpData;
		shieldConfig.canCritical = CanCritical;
		shieldConfig.element = Element;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ShieldConfig shieldConfig = o as ShieldConfig;
		Health = shieldConfig.health;
		ModifierTypes = new List<string>(shieldConfig.modifierTypes);
		levelUpData = shieldConfig.levelUpData;
		CanCritical = shieldConfig.canCritical;
		Element = shieldConfig.element;
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ShieldConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		BaseHealth = Health;
	}

	public int GetHealth(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionHealth);
	}

	public int BuffedValue
	{
		get
		{
			return CalculateBuffedValue(Health);
		}
	}

	public int GetBuffedHealth(int level)
	{
		return CalculateBuffedValue(GetHealth(level));
	}

	/// <summary>
	/// Truncates value times BuffFactor plus BuffAbsolute to int, then adds the critical percentage
	/// of the unbuffed value when the card is perked up. For example, 100 with factor 1.2 and
	/// absolute 5 gives 125, and a 25 percent critical adds 25 for 150.
	/// </summary>
	private int CalculateBuffedValue(int value)
	{
		int buffedValue = (int)((float)value * BuffFactor + BuffAbsolute);
		if (CanCritical && (bool)CardManager.Instance && (bool)base.Card && (bool)base.Card.PerkActivator && base.Card.PerkActivator.PerkedUp)
		{
			buffedValue += (int)((float)value * CardManager.Instance.StandardCriticalPercentage * 0.01f);
		}
		return buffedValue;
	}

	public int CurrentHealth
	{
		get
		{
			return _CurrentHealth;
		}
	}

	public int TotalHealth
	{
		get
		{
			return _TotalHealth;
		}
	}

	public override void OnValidate()
	{
		base.OnValidate();
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	public override void OnCreated(Combatant owner, CardSequencer sequencer, CardEffectBase cloned_from)
	{
		base.OnCreated(owner, sequencer, cloned_from);
		// A clone keeps the buffs of its source shield; a fresh shield starts neutral at factor 1
		// and offset 0.
		Shield shield = cloned_from as Shield;
		if ((bool)shield)
		{
			BuffFactor = shield.BuffFactor;
			BuffAbsolute = shield.BuffAbsolute;
		}
		else
		{
			BuffFactor = 1f;
			BuffAbsolute = 0f;
		}
	}

	private void Start()
	{
	}

	/// <summary>
	/// Damage arrives as a negative number and is passed by ref, so the part the shield does not
	/// stop is written back. Weakness to the element that beats Element and the SHIELDSMASH
	/// modifier each multiply the damage. scaledHealth converts the shield's health back into
	/// unscaled damage units. The return value is the shield health spent.
	/// </summary>
	public int Absorb(ref int damage, List<string> modifiers)
	{
		if (damage < 0)
		{
			Onboarding.OnboardingManager.Instance.SendEvent("ShieldHit");
		}
		int scaledHealth = _CurrentHealth;
		int scaledDamage = damage;
		float damageMultiplier = 1f;
		if (Element != 0)
		{
			Card.ECardElement elementWhichBeats = Combatant.GetElementWhichBeats(Element);
			if (modifiers.Contains(elementWhichBeats.ToString().ToUpper()))
			{
				damageMultiplier *= 1f + CardManager.Instance.StandardWeaknessPercentage * 0.01f;
			}
		}
		if (modifiers.Contains("SHIELDSMASH"))
		{
			damageMultiplier *= 1f + CardManager.Instance.StandardShieldBreakPercentage * 0.01f;
		}
		if (damageMultiplier != 1f)
		{
			scaledHealth = (int)Mathf.Round((float)_CurrentHealth / damageMultiplier);
			scaledDamage = (int)Mathf.Round((float)damage * damageMultiplier);
		}
		int currentHealth = _CurrentHealth;
		// Example: health 50, damage -40 and one 50 percent weakness give multiplier 1.5,
		// scaledDamage -60 and scaledHealth 33. Because 50 - 60 is not above 0, damage becomes -40
		// + 33 = -7, the shield is destroyed and 50 is returned. With damage -20 and no modifiers,
		// health drops to 30, damage becomes 0 and 20 is returned.
		if (_CurrentHealth + scaledDamage > 0)
		{
			_CurrentHealth += scaledDamage;
			damage = 0;
			return -(_CurrentHealth - currentHealth);
		}
		damage += scaledHealth;
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		if ((bool)combatant && (bool)combatant.Performer)
		{
			combatant.Performer.UpdateShieldStatus();
		}
		DestroyShield();
		return currentHealth;
	}

	public void DestroyShield()
	{
		// OnFinished runs first so the visible shield explodes before this object is destroyed.
		OnFinished();
		UnityEngine.Object.Destroy(base.gameObject);
	}

	public override void OnFinished()
	{
		base.OnFinished();
		if ((bool)Owner && (bool)Owner.Performer && (bool)Owner.Performer.ActiveShield)
		{
			Owner.Performer.ActiveShield.Explode();
			Owner.Performer.DestroyPhysicalShield(0.3f);
		}
	}

	public override void OnApply(GameObject target)
	{
		_CurrentHealth = BuffedValue;
		_TotalHealth = _CurrentHealth;
		Combatant combatant = base.transform.parent.GetComponent<Combatant>();
		if ((bool)combatant && (bool)combatant.Performer)
		{
			combatant.Performer.Set_HasShieldEffect(true);
		}
		base.OnApply(target);
		// Mission and quest progress count only shields cast by the player team, using the buffed
		// value.
		if (DungeonFlow.Instance.PlayerTeam.IsMember(Owner))
		{
			Combatant targetCombatant = target.GetComponent<Combatant>();
			if ((bool)targetCombatant)
			{
				MissionManager.Instance.OnShield(Owner, BuffedValue, targetCombatant);
				QuestManager.Instance.OnShield(Owner, BuffedValue, targetCombatant);
			}
		}
	}

	/// <summary>
	/// Each evolution level that has a result for this effect's Id replaces health. The new value
	/// is the max-level health of the current value, scaled by a percentage interpolated between
	/// that level's min and max. For example, max-level 200, min 50, max 70 and result 0.5 give 200
	/// * 60 / 100 = 120. Without a parent Card, BaseHealth is returned unchanged.
	/// </summary>
	private int EvolutionHealth
	{
		get
		{
			float health = BaseHealth;
			Card parentCard = GetComponentInParent<Card>();
			if ((bool)parentCard)
			{
				for (int i = 0; i < parentCard.EvolutionLevel; i++)
				{
					float result;
					if (parentCard.GetEvolutionResult(Id, i, out result))
					{
						float maxLevelHealth = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health);
						int min_pct;
						int max_pct;
						parentCard.GetEvolutionMinMax(i, Id, out min_pct, out max_pct);
						health = maxLevelHealth * ((float)min_pct + (float)(max_pct - min_pct) * result) / 100f;
					}
				}
			}
			return (int)health;
		}
	}

	public override int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		int levelHealth = levelUpData.ComputeLevelValue(level, EvolutionHealth);
		return (int)(intermediate_result / 100f * (float)levelHealth);
	}

	public void ComputeLevelValues(int level)
	{
		Health = levelUpData.ComputeLevelValue(level, EvolutionHealth);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		return levelUpData.ComputeLevelValue(level, EvolutionHealth).ToString();
	}

	public override string GetEffectName()
	{
		if (StatusEffectType == Card.ECardEffect.None)
		{
			return "SHIELD";
		}
		return base.GetEffectName();
	}

	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		CombatantTargeting combatantTargeting = targeting as CombatantTargeting;
		if ((bool)combatantTargeting)
		{
			// Maxed-out descriptions use the unbuffed level health; the others include buffs.
			int health = ((!maxed_out) ? GetBuffedHealth(level) : GetHealth(level));
			TurnCharge turnCharge = GetComponent<TurnCharge>();
			NotchCharge notchCharge = GetComponent<NotchCharge>();
			if ((bool)turnCharge || (bool)notchCharge)
			{
				int chargeEnd = 0;
				int chargesLeft = 0;
				// The key suffix is TURNS when a NotchCharge exists and ACTIONS otherwise; when
				// both components are present, the notch values overwrite the turn values.
				string chargeKind = ((notchCharge != null) ? "TURNS" : "ACTIONS");
				if ((bool)turnCharge)
				{
					chargeEnd = (int)turnCharge.EndValue;
					float turnChargeValue = turnCharge.ChargeCounter.CurrentValue;
					if (turnChargeValue < 0f)
					{
						turnChargeValue = 0f;
					}
					// Charges left are the end value minus the counter clamped at zero, so end 3
					// with counter 1 gives 2.
					chargesLeft = (int)(turnCharge.EndValue - turnChargeValue);
				}
				if ((bool)notchCharge)
				{
					chargeEnd = (int)notchCharge.EndValue;
					float notchChargeValue = notchCharge.ChargeCounter.CurrentValue;
					if (notchChargeValue < 0f)
					{
						notchChargeValue = 0f;
					}
					chargesLeft = (int)(notchCharge.EndValue - notchChargeValue);
				}
				if (active)
				{
					// Keys are built from the element and charge kind, localised, then filled with
					// current and total health plus charges left.
					return string.Format(string.Format("EFFECT_SHIELD_ACTIVE_{0}_{1}", Element.ToString().ToUpper(), chargeKind).Localise(), _CurrentHealth, _TotalHealth, chargesLeft);
				}
				switch (combatantTargeting.TargetMode)
				{
				case Targeting.ETargetMode.Self:
					return string.Format(string.Format("EFFECT_SHIELD_SELF_{0}_{1}", Element.ToString().ToUpper(), chargeKind).Localise(), health, chargesLeft);
				case Targeting.ETargetMode.Single:
					return string.Format(string.Format("EFFECT_SHIELD_SINGLE_{0}_{1}", Element.ToString().ToUpper(), chargeKind).Localise(), health, chargesLeft);
				case Targeting.ETargetMode.Multi:
					return string.Format(string.Format("EFFECT_SHIELD_MULTI_{0}_{1}", Element.ToString().ToUpper(), chargeKind).Localise(), health, chargesLeft);
				}
			}
			else
			{
				if (active)
				{
					return string.Format(("EFFECT_SHIELD_ACTIVE_" + Element.ToString().ToUpper()).Localise(), _CurrentHealth, _TotalHealth);
				}
				switch (combatantTargeting.TargetMode)
				{
				case Targeting.ETargetMode.Self:
					return string.Format(("EFFECT_SHIELD_SELF_" + Element.ToString().ToUpper()).Localise(), health);
				case Targeting.ETargetMode.Single:
					return string.Format(("EFFECT_SHIELD_SINGLE_" + Element.ToString().ToUpper()).Localise(), health);
				case Targeting.ETargetMode.Multi:
					return string.Format(("EFFECT_SHIELD_MULTI_" + Element.ToString().ToUpper()).Localise(), health);
				}
			}
		}
		// Reached for non-combatant targeting, or when the target mode is none of Self, Single or
		// Multi.
		return base.GetEffectInfo(targeting, level, active, false);
	}

	/// <summary>
	/// min_pct and max_pct come in as percentages of the max-level health and go out as percentage
	/// gains over it. The evolution walk mirrors EvolutionHealth but starts from Health rather than
	/// BaseHealth. With no parent Card, both values are left as passed in.
	/// </summary>
	public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
		float evolutionHealth = EvolutionHealth;
		float maxHealth = evolutionHealth;
		float minHealth = evolutionHealth;
		float maxLevelHealth = 1f;
		float health = Health;
		Card parentCard = GetComponentInParent<Card>();
		if ((bool)parentCard)
		{
			for (int i = 0; i < parentCard.EvolutionLevel; i++)
			{
				float result;
				if (parentCard.GetEvolutionResult(Id, i, out result))
				{
					maxLevelHealth = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health);
					int step_min_pct;
					int step_max_pct;
					parentCard.GetEvolutionMinMax(i, Id, out step_min_pct, out step_max_pct);
					health = maxLevelHealth * ((float)step_min_pct + (float)(step_max_pct - step_min_pct) * result) / 100f;
				}
			}
			health = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health);
			minHealth = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health * ((float)min_pct * 0.01f));
			maxHealth = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health * ((float)max_pct * 0.01f));
			maxLevelHealth = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(parentCard.CardRarity) - 1, health);
			// The bounds are reported as percentage gains over the max-level health; for example, 240
			// against 200 gives 20.
			min_pct = (int)(100f * (minHealth / health - 1f));
			max_pct = (int)(100f * (maxHealth / health - 1f));
		}
	}
}
