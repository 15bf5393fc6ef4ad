/*
 * Card effect with no behaviour of its own: each override defers to the base class, and the empty
 * TauntConfig only selects which config patches apply.
 */
using UnityEngine;
using AdvancedInspector;

public class Taunt : CardEffectBase
{
	private class TauntConfig : CardEffectBaseConfig
	{
	}

	public Taunt()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TauntConfig();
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
			ConfigPatchManager.Instance.ApplyConfigPatches<TauntConfig>(this, false);
		}
	}

	public override void OnApply(GameObject target)
	{
		base.OnApply(target);
	}
}
