/*
 * Turn speed effect for card targets that sets the base TurnSpeedModifier up as a slowdown once,
 * in Awake; config handling only swaps in its own config type.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Card/Effects/Card Slow Down"), RequireComponent(typeof(CardTargeting))]
public class CardSlowDown : TurnSpeedModifier
{
	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardSlowDown.CardSlowDownConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardSlowDown.CardSlowDownConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// A percentageValue of 20 gives a factor of 0.8, and directedNotches keeps numNotches with
		// its sign unchanged.
		this.factor = 1f - this.percentageValue / 100f;
		this.directedNotches = this.numNotches;
	}

	private class CardSlowDownConfig : TurnSpeedModifier.TurnSpeedModifierConfig
	{
	}
}
