/*
 * A charge that moves forward one notch per Advance call, or per AdvanceNotches, which does the
 * same. ResetValue empties it. It adds no config fields of its own.
 */
using UnityEngine;

public class NotchCharge : Charge
{
	public NotchCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new NotchChargeConfig();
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
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<NotchChargeConfig>(this, false);
		}
	}

	public void AdvanceNotches()
	{
		Advance();
	}

	public void Advance()
	{
		// Each notch adds 1, scaled by any modifiers that do not use notches. With EndValue 5,
		// five notches fill it.
		AddCharge(1.0f);
	}

	public void ResetValue()
	{
		// Setting the normalized value to 0 sets CurrentValue to 0.
		Value = 0.0f;
	}

	public override string GetDurationTag()
	{
		return "NOTCHES_DURATION";
	}

	class NotchChargeConfig : Charge.ChargeConfig
	{
	}
}
