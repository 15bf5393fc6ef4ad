/*
 * A charge that gains one unit each time HitTaken is called. It adds no settings of its own:
 * config saving, loading and patching go through the base charge fields only, and it shows no
 * duration line in level-up text.
 */
using UnityEngine;

public class AttackedCharge : Charge
{
	public AttackedCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new AttackedChargeConfig();
		}
		base.GetConfig(ref o);
		AttackedChargeConfig config = o as AttackedChargeConfig;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		AttackedChargeConfig data = o as AttackedChargeConfig;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<AttackedChargeConfig>(this, false);
		}
	}

	public void HitTaken()
	{
		// With StartValue 0, EndValue 3 and no speed modifiers, the third hit fills the charge.
		AddCharge(1.0f);
	}

	public override string GetDurationTag()
	{
		return string.Empty;
	}

	class AttackedChargeConfig : Charge.ChargeConfig
	{
		public AttackedChargeConfig() {}
	}
}
