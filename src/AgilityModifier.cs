/*
 * Card effect, required beside CombatantTargeting, that turns the inherited Value into a signed
 * fraction picked by Mode. Its config round-trip adds Mode on top of the base fields, and patches
 * apply only when a ConfigPatchManager exists.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class AgilityModifier : CardEffectLevelUpBase
{
	public AgilityModifier.EMode Mode;

	public enum EMode
	{
		Increase,
		Descrease
	}

	public override void GetConfig(ref ConfigBase o)
	{
		// The derived config is created before the base call so the base fills its fields into an
		// object that can also hold mode.
		if (o == null)
		{
			o = new AgilityModifier.AgilityModifierConfig();
		}
		base.GetConfig(ref o);
		AgilityModifier.AgilityModifierConfig agilityModifierConfig = o as AgilityModifier.AgilityModifierConfig;
		agilityModifierConfig.mode = this.Mode;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		AgilityModifier.AgilityModifierConfig agilityModifierConfig = o as AgilityModifier.AgilityModifierConfig;
		this.Mode = agilityModifierConfig.mode;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<AgilityModifier.AgilityModifierConfig>(this, false);
		}
	}

	public float DirectedValue
	{
		get
		{
			// Value is read as a percentage: a Value of 25 gives 0.25 in Increase mode and -0.25
			// in Descrease.
			if (this.Mode == AgilityModifier.EMode.Increase)
			{
				return base.Value * 0.01f;
			}
			return base.Value * -0.01f;
		}
	}

	public override string GetEffectInfoValue(int level)
	{
		return this.LevelUpData.ComputeLevelValue(level).ToString();
	}

	protected class AgilityModifierConfig : CardEffectLevelUpBase.CardEffectLevelUpBaseConfig
	{
		public AgilityModifier.EMode mode;
	}
}
