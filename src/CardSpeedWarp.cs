/*
 * Turn speed effect for card targets that picks speed-up or slowdown at random on each
 * application. Awake starts it in the speed-up state, and OnApply rerolls the direction and
 * recomputes factor and directedNotches before handing the target to the base.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("Card/Effects/Card Speed Warp"), RequireComponent(typeof(CardTargeting))]
public class CardSpeedWarp : TurnSpeedModifier
{
	public bool SpeedUp;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CardSpeedWarp.CardSpeedWarpConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardSpeedWarp.CardSpeedWarpConfig>(this, false);
		}
	}

	protected override void Awake()
	{
		base.Awake();
		this.SpeedUp = true;
		this.factor = 1f + this.percentageValue / 100f;
		this.directedNotches = -this.numNotches;
	}

	public override void OnApply(GameObject target)
	{
		// Random.value lies in [0,1], so the two directions have about even odds; with
		// percentageValue 30, speed-up gives factor 1.3 and slowdown 0.7.
		this.SpeedUp = (UnityEngine.Random.value > 0.5f);
		if (this.SpeedUp)
		{
			this.factor = 1f + this.percentageValue / 100f;
			this.directedNotches = -this.numNotches;
		}
		else
		{
			this.factor = 1f - this.percentageValue / 100f;
			this.directedNotches = this.numNotches;
		}
		// The base call comes last so it works with the factor and notches just chosen.
		base.OnApply(target);
	}

	private class CardSpeedWarpConfig : TurnSpeedModifier.TurnSpeedModifierConfig
	{
	}
}
