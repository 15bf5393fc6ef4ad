/*
 * Attack buff counterpart of CombatantAttackDown. On Awake it derives Damage and Factor from
 * AbsoluteValue and PercentageValue and marks the scaler as affecting damage that is dealt.
 * Saving, loading and patching the config go through the HealthModificationScaler base, using a
 * private config type of its own.
 */
using UnityEngine;

[AddComponentMenu("Card/Effects/CombatantAttackUp")]
[RequireComponent(typeof(CombatantTargeting))]
[AdvancedInspector.AdvancedInspectorAttribute(true)]
public class CombatantAttackUp : HealthModificationScaler {

	//================================================================
	// Data
	//================================================================
	private class CombatantAttackUpConfig : HealthModificationScalerConfig {}


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CombatantAttackUpConfig();
		base.GetConfig (ref o);
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantAttackUpConfig>(this);
	}

	protected override void Awake () {
		base.Awake();
		ComputeDamage();
		ComputeFactor();
		Direction = ModifierDirection.Dealing;
	}
	
	public override void ComputeDamage () {
		// The value is negated, so the flat part has the opposite sign to the one
		// CombatantAttackDown sets.
		Damage = -AbsoluteValue;
	}
	public override void ComputeFactor () {
		// PercentageValue 25 gives a Factor of 1.25.
		Factor = 1f + PercentageValue / 100f;
	}
}
