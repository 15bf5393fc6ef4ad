/*
 * Accuracy modifier needing CombatantTargeting that adds no behaviour of its own, only its own
 * config type, so saving, loading and patching use BamboozleConfig.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class Bamboozle : AccuracyModifier
{
	public override void GetConfig(ref ConfigBase o)
	{
		// A BamboozleConfig is made here only when no caller supplied a config first.
		if (o == null)
		{
			o = new Bamboozle.BamboozleConfig();
		}
		base.GetConfig(ref o);
		Bamboozle.BamboozleConfig bamboozleConfig = o as Bamboozle.BamboozleConfig;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		Bamboozle.BamboozleConfig bamboozleConfig = o as Bamboozle.BamboozleConfig;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<Bamboozle.BamboozleConfig>(this, false);
		}
	}

	protected class BamboozleConfig : AccuracyModifier.AccuracyModifierConfig
	{
		public int numNotches;
	}
}
