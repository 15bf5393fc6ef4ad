/*
 * Critical bonus damage sized from a linked DealDamage. When the card is used, it stores in Amount
 * a fraction of BaseDamage.Value set by CardManager's StandardCriticalPercentage. Value then
 * reports Amount truncated to an int. Amount is also saved and loaded through a private config.
 */
using UnityEngine;

public class Critical : DealDamageBase {

	//================================================================
	// Data
	//================================================================
	private class CriticalConfig : DealDamageBaseConfig {
		public float amount;
	}


	//================================================================
	// Member
	//================================================================
	public DealDamage BaseDamage;
	[SerializeField] float Amount;


	//================================================================
	// Function
	//================================================================
	public override void GetConfig(ref ConfigBase o) {
		if(o == null) o = new CriticalConfig();
		base.GetConfig (ref o);
		CriticalConfig config = o as CriticalConfig;
		config.amount = Amount;
	}
	
	public override void LoadConfig(object o) {
		base.LoadConfig (o);
		CriticalConfig config = o as CriticalConfig;
		Amount = config.amount;
	}
	
	public override void ApplyConfigPatches() {
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<CriticalConfig>(this);
	}

	public override void OnCardUsed() {
		if ( BaseDamage ) {
			// A Value of 40 with a standard percentage of 50 gives 40 * 50 * 0.01 = 20.
			Amount = BaseDamage.Value * Singleton<CardManager>.Instance.StandardCriticalPercentage * 0.01f;
		} else {
			// When no base damage is linked, Amount keeps its previous value.
			APPDebug.LogError("Critical is missing a base damage: " + transform.parent.gameObject.name);
		}
	}

	public override int Value {
		get {
			// The cast truncates toward zero, so an Amount of 20.9 reports 20.
			return (int)Amount;
		}
	}
}
