/*
 * Turn-delay effect. On Awake, after the TurnSpeedModifier base has initialised, it sets the
 * base's factor and directedNotches from percentageValue and numNotches. Its config handling only
 * swaps in its own private config type.
 */
using UnityEngine;

/// <summary>
/// Combatantのターンを遅らせます
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Combatant Slow Down")]
public class CombatantSlowDown : TurnSpeedModifier {

	//================================================================
	// Data
	//================================================================
	private class CombatantSlowDownConfig : TurnSpeedModifierConfig {}

	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CombatantSlowDownConfig();
		base.GetConfig (ref o);
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantSlowDownConfig>(this);
	}
	
	protected override void Awake () {
		base.Awake();
		// percentageValue 20 gives a factor of 0.8, and the 100f literal keeps the division in
		// floating point.
		factor = 1f - percentageValue / 100f;
		// The notch count stays positive here, while CombatantSpeedUp stores it negated.
		directedNotches = numNotches;
	}
}
