/*
 * A charge that gains one unit each time the assigned combatant completes an action, unless that
 * action was a limit break. ChargeCombatant must be set from outside, because until then no action
 * matches. WhichCombatant is only stored in and loaded from the config here.
 */
using UnityEngine;

[AddComponentMenu("Card/TurnCharge")]
public class TurnCharge : Charge
{
	public enum EWhichCombatant
	{
		Caster,
		Target
	}
	public EWhichCombatant WhichCombatant = EWhichCombatant.Target;
	private Combatant _ChargeCombatant;
	public Combatant ChargeCombatant
	{
		get { return this._ChargeCombatant; }
		set { this._ChargeCombatant = value; }
	}

	public TurnCharge() : base()
	{
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TurnChargeConfig();
		}
		base.GetConfig(ref o);
		TurnChargeConfig config = o as TurnChargeConfig;
		config.whichCombatant = WhichCombatant;
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TurnChargeConfig data = o as TurnChargeConfig;
		WhichCombatant = data.whichCombatant;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<TurnChargeConfig>(this, false);
		}
	}

	public void OnActionComplete(Combatant action_performer)
	{
		if (action_performer != null && action_performer == this._ChargeCombatant)
		{
			// Example: with EndValue 3, three completed non-limit-break actions fill the charge,
			// assuming no speed modifiers.
			if(!action_performer.LastCardPlayedWasLimitBreak)   // don't charge if it was a limit break
				AddCharge(1.0f);
		}
	}

	public override string GetDurationTag()
	{
		return "TURNS_DURATION";
	}

	class TurnChargeConfig : Charge.ChargeConfig
	{
		public EWhichCombatant whichCombatant;
	}
}
