/*
 * Mirror of the slowdown effect for card targets: Awake sets the base TurnSpeedModifier to speed a
 * card up, and config handling only swaps in its own config type.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Card/Effects/Card Speed Up"), RequireComponent(typeof(CardTargeting))]
public class CardSpeedUp : TurnSpeedModifier
{
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardSpeedUp.CardSpeedUpConfig();
		}
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardSpeedUp.CardSpeedUpConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// A percentageValue of 20 gives a factor of 1.2, and directedNotches is numNotches
		// negated.
		this.factor = 1f + this.percentageValue / 100f;
		this.directedNotches = -this.numNotches;
	}

	private class CardSpeedUpConfig : TurnSpeedModifier.TurnSpeedModifierConfig
	{
	}
}
