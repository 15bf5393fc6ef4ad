/*
 * Lengthens damage-over-time effects already on a combatant. When it is applied, it walks the
 * combatant's active DealDamageBase effects. Each one that carries a NotchCharge and whose status
 * type pairs with this effect's Extend_ type has its charge extended by one and its extension
 * counted.
 */
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Extend Status Effect")]
[AdvancedInspector(true)]
public class ExtendStatusEffect : CardEffectLevelUpBase
{
	#region Card Methods

    public override string GetLevelValueDescription(int level)
    {
        // The description is the level value from the one-argument overload, with no base amount
        // passed in.
        return this.LevelUpData.ComputeLevelValue(level).ToString();
    }

    public override void OnApply(GameObject target)
	{
		base.OnApply(target);

		Combatant combatant = target.GetComponent<Combatant>();

		if (combatant)
		{
			List<DealDamageBase> damage_over_time = combatant.GetActiveEffectsOfType<DealDamageBase>(false);

			foreach (DealDamageBase dot in damage_over_time)
			{
				NotchCharge charge = dot.GetComponent<NotchCharge>();

				// Effects without a NotchCharge are skipped, since there is no charge to extend.
				if (charge)
				{
					if (Match(dot))
					{
						charge.Extend(1f);
						// ExtendFactor grows by one on every application, so two applications on
						// the same burn add two.
						dot.ExtendFactor += 1;
					}
                }
			}
		}
	}

	/// <summary>
	/// Pairs Burn, Poison, Bleed, Shock and Chill with their Extend_ counterparts. An Extend_Poison
	/// effect matches only Poison, and every other combination returns false.
	/// </summary>
	private bool Match(DealDamageBase dot)
	{
		if (dot.StatusEffectType == global::Card.ECardEffect.Burn && StatusEffectType == global::Card.ECardEffect.Extend_Burn)
		{
			return true;
		}
		else if (dot.StatusEffectType == global::Card.ECardEffect.Poison && StatusEffectType == global::Card.ECardEffect.Extend_Poison)
		{
			return true;
		}
		else if (dot.StatusEffectType == global::Card.ECardEffect.Bleed && StatusEffectType == global::Card.ECardEffect.Extend_Bleed)
		{
			return true;
		}
		else if (dot.StatusEffectType == global::Card.ECardEffect.Shock && StatusEffectType == global::Card.ECardEffect.Extend_Shock)
		{
			return true;
		}
		else if (dot.StatusEffectType == global::Card.ECardEffect.Chill && StatusEffectType == global::Card.ECardEffect.Extend_Chill)
		{
			return true;
		}

		return false;
	}
	#endregion
}
