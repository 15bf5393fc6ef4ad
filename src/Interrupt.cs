/*
 * Effect that, when applied, knocks back the charge of the combatant it belongs to. DoInterrupt
 * uses the combatant's frozen charge if there is one and the notch charge otherwise. It subtracts
 * NumNotches from that counter, clamping at 0, and a negative NumNotches empties the counter.
 */
using UnityEngine;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Interrupt")]
public class Interrupt : CardEffectBase
{
    /// <summary>
    /// The default of -1 means a full reset of the counter.
    /// </summary>
    public int NumNotches = -1;
    
    protected class InterruptConfig : CardEffectBaseConfig
    {
        public int numNotches;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new InterruptConfig();
		
		base.GetConfig(ref o);
		
		var c = o as InterruptConfig;	    
	    
        c.numNotches = NumNotches;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as InterruptConfig);

        NumNotches = c.numNotches;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<InterruptConfig>(this);
    }

    protected void DoInterrupt()
    {
        // The search starts from this effect's own transform, not from the OnApply target, so the
        // owning combatant is the one affected.
        Combatant combatant = transform.GetComponentInParent<Combatant>();
        if (combatant)
        {
            // The frozen charge takes precedence, so while it exists the notch counter is left
            // alone.
            if (combatant.FrozenCharge)
            {
                if (NumNotches >= 0)
                {
                    // Counter 2.5 minus 3 notches gives -0.5, which is then raised to 0.
                    combatant.FrozenCharge.ChargeCounter.CurrentValue -= NumNotches;
                    if (combatant.FrozenCharge.ChargeCounter.CurrentValue < 0f)
                    {
                        combatant.FrozenCharge.ChargeCounter.CurrentValue = 0f;
                    }
                }
                else
                {
                    combatant.FrozenCharge.ChargeCounter.CurrentValue = 0f;
                }
            }
            else
            {
                // This branch needs NotchCharge to be set whenever FrozenCharge is not.
                if (NumNotches >= 0)
                {
                    combatant.NotchCharge.ChargeCounter.CurrentValue -= NumNotches;
                    if (combatant.NotchCharge.ChargeCounter.CurrentValue < 0f)
                    {
                        combatant.NotchCharge.ChargeCounter.CurrentValue = 0f;
                    }
                }
                else
                {
                    combatant.NotchCharge.ChargeCounter.CurrentValue = 0f;
                }
            }
        }
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        DoInterrupt();
    }
}
