/*
 * Limits played attack cards to the allowed TargetingModes. Each non-ability card whose attack
 * type isn't None is reduced to one effective target mode, and a mode missing from the list fails
 * the objective. The texts recognise only two setups: Splash with Multi, or Single.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class UseOnlyTargetModeCardsBrag : BragBase
{
	public List<Targeting.ETargetMode> TargetingModes = new List<Targeting.ETargetMode>();

	public override string TextTag
	{
		get
		{
			string result = "MISSING VALID TARGETING MODES";
			// Splash and Multi together take priority. A list holding only one of them falls
			// through to the Single check, then to the placeholder.
			if (TargetingModes.Contains(Targeting.ETargetMode.Splash) && TargetingModes.Contains(Targeting.ETargetMode.Multi))
			{
				result = "BRAG_MULTI_OR_SPLASH";
			}
			else if (TargetingModes.Contains(Targeting.ETargetMode.Single))
			{
				result = "BRAG_SINGLE_TARGET";
			}
			return result;
		}
	}

	public override string Description
	{
		get
		{
			string result = "MISSING VALID TARGETING MODES";
			if (TargetingModes.Contains(Targeting.ETargetMode.Splash) && TargetingModes.Contains(Targeting.ETargetMode.Multi))
			{
				result = "BRAG_OBJECTIVE_MULTI_OR_SPLASH";
			}
			else if (TargetingModes.Contains(Targeting.ETargetMode.Single))
			{
				result = "BRAG_OBJECTIVE_SINGLE_TARGET";
			}
			// The placeholder also passes through Localise here, unlike in TextTag.
			return result.Localise();
		}
	}

	/// <summary>
	/// A splash effect among the effects to cast overrides the primary effect's mode. Random counts
	/// as Single, and a card with no primary effect defaults to Single. For example, a Multi card
	/// carrying a splash effect reports Splash.
	/// </summary>
	private Targeting.ETargetMode GetAugmentedTargetingModes(Card card)
	{
		if (card.GetEffectsToCast<CardEffectBase>().Any(x => x.StatusEffectType == Card.ECardEffect.Splash))
		{
			return Targeting.ETargetMode.Splash;
		}

		Targeting target = card.GetPrimaryEffect();
		if (target != null)
		{
			if (target.TargetMode == Targeting.ETargetMode.Random)
			{
				return Targeting.ETargetMode.Single;
			}
			return target.TargetMode;
		}

		return Targeting.ETargetMode.Single;
	}

	public override void OnCardUsed(Card card)
	{
		if (!Failed && !card.AbilityCard && card.AttackType != Card.ECardAttackType.None)
		{
			Targeting.ETargetMode targetMode = GetAugmentedTargetingModes(card);

			if (!TargetingModes.Contains(targetMode))
			{
				Failed = true;
			}
		}
	}
}
