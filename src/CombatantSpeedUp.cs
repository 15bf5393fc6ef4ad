/*
 * Turn-hastening counterpart of CombatantSlowDown. On Awake it sets the TurnSpeedModifier base's
 * factor above 1 and makes its notch shift negative. Its config handling only swaps in its own
 * private config type.
 */
using UnityEngine;

/// <summary>
/// Combatantのターンを早めます
/// </summary>
[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Combatant Speed Up")]
public class CombatantSpeedUp : TurnSpeedModifier {

	//================================================================
	// Data
	//================================================================
	private class CombatantSpeedUpConfig : TurnSpeedModifierConfig {}


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CombatantSpeedUpConfig();
		base.GetConfig (ref o);
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CombatantSpeedUpConfig>(this);
	}
	
	protected override void Awake () {
		base.Awake();
		// percentageValue 20 gives a factor of 1.2.
		factor = 1f + percentageValue / 100f;
		// The count is negated so the notch shift runs opposite to the one CombatantSlowDown sets.
		directedNotches = -numNotches;
	}
}
