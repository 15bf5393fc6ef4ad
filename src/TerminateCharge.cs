/*
 * Completes a target's charge at once by adding whatever remains between its counter and its end
 * value.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Effects/TerminateCharge", 0)]
[RequireComponent(typeof(EffectTargeting))]
public class TerminateCharge : CardEffectBase
{
	private class TerminateChargeConfig : CardEffectBaseConfig
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TerminateChargeConfig();
		}
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<TerminateChargeConfig>(this, false);
		}
	}

	/// <summary>
	/// Empty override, so the base Awake does not run for this effect.
	/// </summary>
	protected override void Awake()
	{
	}

	public override void OnApply(GameObject target)
	{
		Charge charge = target.GetComponent<Charge>();
		if ((bool)charge)
		{
			// For example, end 5 and current 2 adds 3, which brings the counter to its end.
			charge.AddCharge(charge.ChargeCounter.EndValue - charge.ChargeCounter.CurrentValue);
		}
	}
}
