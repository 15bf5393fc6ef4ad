using UnityEngine;

/// <summary>
/// Base class for healing effects
/// </summary>
/// <remarks>
/// Creating a new HealBase derivative:
/// <para></para>
/// 1. Inherit from HealBase
/// <para></para>
/// 2. Optionally implement ICardLevelUp
/// <para></para>
/// 3. Define a constructor and implement Value
/// </remarks>
public abstract class HealBase : HealthModifier
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new HealBaseConfig();
        }
        base.GetConfig(ref o);
        // The cast result is not used, since HealBaseConfig holds no fields.
        var o2 = o as HealBaseConfig;

    }

    /// <inheritdoc />
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        var o2 = o as HealBaseConfig;

    }

    protected class HealBaseConfig : HealthModifierConfig
    {
    }
    public override string GetEffectName()
	{
		return "HEAL";
	}

	/// <summary>
	/// Gets the effect information
	/// </summary>
	/// <remarks>
	/// Information is created based on the type of the target. For combatants, the value will be reported as "heal # ...".
	/// </remarks>
	/// <param name="targeting"> Targeting object to get information from </param>
	/// <param name="level"> Level </param>
	/// <param name="active"> True if the effect is active </param>
	/// <returns> The effect information string </returns>
	public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
	{
		// Targets that are not combatants fall through to the base description.
		CombatantTargeting combatant_targeting = targeting as CombatantTargeting;

		if (combatant_targeting)
		{
			int amount = 0;
			HealBasePercentage heal_percentage = this as HealBasePercentage;

			if (heal_percentage && heal_percentage.BaseHeal)
			{
				// A percentage heal shows its share of the base heal, for example a base of 200 at
				// 25 percent gives 50.
				amount = (int)Mathf.Round(heal_percentage.BaseHeal.GetBuffedValue(level) * heal_percentage.Percentage * 0.01f);
			}
			else
			{
				amount = (maxed_out) ? GetValue(level) : GetBuffedValue(level);
			}

			NotchCharge notch_charge = GetComponent<NotchCharge>();

			if (notch_charge && StatusEffectType == global::Card.ECardEffect.Regen)
			{
				// When inactive, the notch charge end value is shown as the remaining count.
				int remaining = (int)Mathf.Round(notch_charge.EndValue);

				if (active)
				{
					// When active, the amount left is scaled by the unused charge, for example 40
					// with a charge value of 0.25 gives 30.
					amount = (int)Mathf.Round(amount * (1f - notch_charge.Value));
						remaining = (int)Mathf.Round(notch_charge.ChargeCounter.EndValue - notch_charge.ChargeCounter.CurrentValue);
				}

				// An active regen has no text case here and falls through to the base description.
				if (!active)
				{
					switch (combatant_targeting.TargetMode)
					{
						case Targeting.ETargetMode.Self:
							return string.Format("EFFECT_REGEN_SELF".Localise(), amount, remaining);
						case Targeting.ETargetMode.Single:
							return string.Format("EFFECT_REGEN_SINGLE".Localise(), amount, remaining);
						case Targeting.ETargetMode.Multi:
							return string.Format("EFFECT_REGEN_MULTI".Localise(), amount, remaining);
						case Targeting.ETargetMode.Splash:
							return string.Format("EFFECT_REGEN_SPLASH".Localise(), amount, remaining);
					}
				}
			}
			else
			{
				FlurryCharge flurry_charge = GetComponent<FlurryCharge>();

				if (flurry_charge)
				{
					int remaining = (int)Mathf.Round(flurry_charge.EndValue);

					switch (combatant_targeting.TargetMode)
					{
						case Targeting.ETargetMode.Self:
							return string.Format("EFFECT_FLURRY_HEAL_SELF".Localise(), amount, remaining);
						case Targeting.ETargetMode.Single:
							return string.Format("EFFECT_FLURRY_HEAL_SINGLE".Localise(), amount, remaining);
						case Targeting.ETargetMode.Multi:
							return string.Format("EFFECT_FLURRY_HEAL_MULTI".Localise(), amount, remaining);
						case Targeting.ETargetMode.Splash:
							// The splash text is given only the amount, with no remaining count.
							return string.Format("EFFECT_FLURRY_HEAL_SPLASH".Localise(), amount);
					}
				}
				
				// A flurry heal with a target mode not listed above also lands here, on the plain
				// heal text.
				switch (combatant_targeting.TargetMode)
				{
					case Targeting.ETargetMode.Self:
						return string.Format("EFFECT_HEAL_SELF".Localise(), amount);
					case Targeting.ETargetMode.Single:
						return string.Format("EFFECT_HEAL_SINGLE".Localise(), amount);
					case Targeting.ETargetMode.Multi:
						return string.Format("EFFECT_HEAL_MULTI".Localise(), amount);
					case Targeting.ETargetMode.Splash:
						return string.Format("EFFECT_HEAL_SPLASH".Localise(), amount);
				}
			}
		}

		// Also reached for any target mode not handled in the switches above.
		return base.GetEffectInfo(targeting, level, active, false);
	}
}
