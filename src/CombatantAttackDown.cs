/*
 * Attack debuff effect. On Awake it derives a flat Damage and a multiplier Factor from the
 * inherited AbsoluteValue and PercentageValue, then marks itself as scaling damage that is dealt.
 * Saving, loading and patching the config all go through the HealthModificationScaler base. The
 * private empty config subclass only gives GetConfig and the patch manager a type of their own.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantAttackDown")]
[AdvancedInspector.AdvancedInspectorAttribute(true)]
public class CombatantAttackDown : HealthModificationScaler {

	//================================================================
	// Data
	//================================================================
	private class CombatantAttackDownConfig : HealthModificationScalerConfig {}


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CombatantAttackDownConfig();
		base.GetConfig (ref o);
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackDownConfig>(this);
	}

	protected override void Awake () {
		base.Awake();
		ComputeDamage();
		ComputeFactor();
		Direction = ModifierDirection.Dealing;
	}
	
	public override void ComputeDamage () {
		Damage = AbsoluteValue;
	}
	public override void ComputeFactor () {
		// PercentageValue 25 gives a Factor of 0.75, and values above 100 give a negative factor.
		Factor = 1f - PercentageValue / 100f;
	}
}
