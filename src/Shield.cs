using AdvancedInspector;
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shield absorbs incoming damage until its own health is used up, then destroys itself and passes
/// the overflow on.
/// </summary>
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

	[HideInInspector]
	public int BaseHealth;

	public LevelUpData levelUpData;

	public bool CanCritical;

	[ReadOnly]
	public Card.ECardElement Element;

	private int _CurrentHealth;

	private int _TotalHealth;

	[ReadOnly]
	public List<string> ModifierTypes;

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
		// BaseHealth keeps the authored value so level-ups and evolution always scale from the
		// original, not from an already scaled Health.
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

	private int CalculateBuffedValue(int value)
	{
		// Example: value 100, BuffFactor 1.2, BuffAbsolute 10 gives 130; the cast to int
		// truncates.
		int num = (int)((float)value * BuffFactor + BuffAbsolute);
		if (CanCritical && (bool)CardManager.Instance && (bool)base.Card && (bool)base.Card.PerkActivator && base.Card.PerkActivator.PerkedUp)
		{
			num += (int)((float)value * CardManager.Instance.StandardCriticalPercentage * 0.01f);
		}
		return num;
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
	/// Damage is negative here, so a hit is damage below zero and adding it lowers shield health.
	/// The return value is the amount absorbed.
	/// </summary>
	public int Absorb(ref int damage, List<string> modifiers)
	{
		if (damage < 0)
		{
			Onboarding.OnboardingManager.Instance.SendEvent("ShieldHit");
		}
		int num = _CurrentHealth;
		int num2 = damage;
		float num3 = 1f;
		// Element 0 skips the weakness check, so an element-less shield is never weak to an
		// element.
		if (Element != 0)
		{
			Card.ECardElement elementWhichBeats = Combatant.GetElementWhichBeats(Element);
			if (modifiers.Contains(elementWhichBeats.ToString().ToUpper()))
			{
				// Weakness and shield smash multiply together; 50% and 100% give a multiplier of
				// 1.5 × 2 = 3.
				num3 *= 1f + CardManager.Instance.StandardWeaknessPercentage * 0.01f;
			}
		}
		if (modifiers.Contains("SHIELDSMASH"))
		{
			num3 *= 1f + CardManager.Instance.StandardShieldBreakPercentage * 0.01f;
		}
		if (num3 != 1f)
		{
			// With a multiplier above 1, the hit counts for more against the shield and the
			// remaining health is worth less raw damage. Example: 30 health and multiplier 3 means
			// it soaks only 10 raw damage.
			num = (int)Mathf.Round((float)_CurrentHealth / num3);
			num2 = (int)Mathf.Round((float)damage * num3);
		}
		int currentHealth = _CurrentHealth;
		// The shield survives only while health stays above zero; reaching exactly zero breaks it.
		if (_CurrentHealth + num2 > 0)
		{
			_CurrentHealth += num2;
			damage = 0;
			return -(_CurrentHealth - currentHealth);
		}
		// On break, the scaled remaining health is added back, so only the overflow continues to
		// the combatant.
		damage += num;
		Combatant component = base.transform.parent.GetComponent<Combatant>();
		if ((bool)component && (bool)component.Performer)
		{
			component.Performer.UpdateShieldStatus();
		}
		DestroyShield();
		// A broken shield reports its full pre-hit health as absorbed.
		return currentHealth;
	}

	public void DestroyShield()
	{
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
		// The current and total health are fixed when the shield is applied, so later buff changes
		// don't alter a live shield.
		_CurrentHealth = BuffedValue;
		_TotalHealth = _CurrentHealth;
		Combatant component = base.transform.parent.GetComponent<Combatant>();
		if ((bool)component && (bool)component.Performer)
		{
			component.Performer.Set_HasShieldEffect(true);
		}
		base.OnApply(target);
		// Missions and quests count only shields cast by player-team members.
		if (DungeonFlow.Instance.PlayerTeam.IsMember(Owner))
		{
			Combatant component2 = target.GetComponent<Combatant>();
			if ((bool)component2)
			{
				MissionManager.Instance.OnShield(Owner, BuffedValue, component2);
				QuestManager.Instance.OnShield(Owner, BuffedValue, component2);
			}
		}
	}

	private int EvolutionHealth
	{
		get
		{
			// Each evolution step scales the max-level value by min_pct plus result times the gap.
			// Example: max-level value 200, pct range 100–120 and result 0.5 gives 200 × 110 / 100
			// = 220.
			float num = BaseHealth;
			Card componentInParent = GetComponentInParent<Card>();
			if ((bool)componentInParent)
			{
				for (int i = 0; i < componentInParent.EvolutionLevel; i++)
				{
					float result;
					if (componentInParent.GetEvolutionResult(Id, i, out result))
					{
						float num2 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num);
						int min_pct;
						int max_pct;
						componentInParent.GetEvolutionMinMax(i, Id, out min_pct, out max_pct);
						// Each step feeds the next, so evolutions compound.
						num = num2 * (float)((float)min_pct + (float)(max_pct - min_pct) * result) / 100f;
					}
				}
			}
			return (int)num;
		}
	}

	public override int GetEvolutionFinalResult(float intermediate_result, int level)
	{
		int num = levelUpData.ComputeLevelValue(level, EvolutionHealth);
		return (int)(intermediate_result / 100f * (float)num);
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
			// A maxed-out card shows the unbuffed health, so the crit and buff bonuses don't
			// appear.
			int num = ((!maxed_out) ? GetBuffedHealth(level) : GetHealth(level));
			TurnCharge component = GetComponent<TurnCharge>();
			NotchCharge component2 = GetComponent<NotchCharge>();
			if ((bool)component || (bool)component2)
			{
				int num2 = 0;
				int num3 = 0;
				// When both charge kinds are present, "TURNS" and the NotchCharge figures take
				// precedence.
				string arg = ((component2 != null) ? "TURNS" : "ACTIONS");
				if ((bool)component)
				{
					num2 = (int)component.EndValue;
					float num4 = component.ChargeCounter.CurrentValue;
					// Negative counter values are clamped so the remaining count never goes above
					// EndValue.
					if (num4 < 0f)
					{
						num4 = 0f;
					}
					num3 = (int)(component.EndValue - num4);
				}
				if ((bool)component2)
				{
					num2 = (int)component2.EndValue;
					float num5 = component2.ChargeCounter.CurrentValue;
					if (num5 < 0f)
					{
						num5 = 0f;
					}
					num3 = (int)(component2.EndValue - num5);
				}
				if (active)
				{
					// Localisation keys are built from the element and charge kind, so each
					// combination needs a matching entry.
					return string.Format(string.Format("EFFECT_SHIELD_ACTIVE_{0}_{1}", Element.ToString().ToUpper(), arg).Localise(), _CurrentHealth, _TotalHealth, num3);
				}
				switch (combatantTargeting.TargetMode)
				{
				case Targeting.ETargetMode.Self:
					return string.Format(string.Format("EFFECT_SHIELD_SELF_{0}_{1}", Element.ToString().ToUpper(), arg).Localise(), num, num3);
				case Targeting.ETargetMode.Single:
					return string.Format(string.Format("EFFECT_SHIELD_SINGLE_{0}_{1}", Element.ToString().ToUpper(), arg).Localise(), num, num3);
				case Targeting.ETargetMode.Multi:
					return string.Format(string.Format("EFFECT_SHIELD_MULTI_{0}_{1}", Element.ToString().ToUpper(), arg).Localise(), num, num3);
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
					return string.Format(("EFFECT_SHIELD_SELF_" + Element.ToString().ToUpper()).Localise(), num);
				case Targeting.ETargetMode.Single:
					return string.Format(("EFFECT_SHIELD_SINGLE_" + Element.ToString().ToUpper()).Localise(), num);
				case Targeting.ETargetMode.Multi:
					return string.Format(("EFFECT_SHIELD_MULTI_" + Element.ToString().ToUpper()).Localise(), num);
				}
			}
		}
		return base.GetEffectInfo(targeting, level, active, false);
	}

	public override void GetMinAndMaxEvoIncrease(ref int min_pct, ref int max_pct)
	{
		float num = EvolutionHealth;
		float num2 = num;
		float num3 = num;
		float num4 = 1f;
		float num5 = Health;
		Card componentInParent = GetComponentInParent<Card>();
		if ((bool)componentInParent)
		{
			for (int i = 0; i < componentInParent.EvolutionLevel; i++)
			{
				float result;
				if (componentInParent.GetEvolutionResult(Id, i, out result))
				{
					num4 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num5);
					int min_pct2;
					int max_pct2;
					componentInParent.GetEvolutionMinMax(i, Id, out min_pct2, out max_pct2);
					num5 = num4 * (float)((float)min_pct2 + (float)(max_pct2 - min_pct2) * result) / 100f;
				}
			}
			num5 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num5);
			num3 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num5 * ((float)min_pct * 0.01f));
			num2 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num5 * ((float)max_pct * 0.01f));
			num4 = levelUpData.ComputeLevelValue(CardManager.Instance.GetTotalLevels(componentInParent.CardRarity) - 1, num5);
			// The bounds are reported as percentage gains over num5; for example, 240 against 200
			// gives 20.
			min_pct = (int)(100f * (num3 / num5 - 1f));
			max_pct = (int)(100f * (num2 / num5 - 1f));
		}
	}
}
