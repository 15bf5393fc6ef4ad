/*
 * Health modifier that records how much health its linked damage effects have changed, so Value
 * can report it. On card use it zeroes Amount and registers itself as LinkedHealthModifier on each
 * listed damage effect. Each later change subtracts delta, so a delta of -12 raises Amount by 12.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;

public class LeechHealth : HealthModifier
{
    [SerializeField]
    private float Amount = 0.0f;

    public List<DealDamageBase> DamageEffects;
    
    private class LeechHealthConfig : HealthModifierConfig
    {
	    public float amount;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new LeechHealthConfig();
		
		base.GetConfig(ref o);
		
		var c = o as LeechHealthConfig;	    
	    
        c.amount = Amount;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as LeechHealthConfig);

        Amount = c.amount;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<LeechHealthConfig>(this);
    }

    public override void OnCardUsed()
    {
        // With no damage effects listed, Amount keeps its configured value and only an error is
        // logged.
        if (DamageEffects.Count > 0)
        {
            Amount = 0.0f;
            foreach (var de in DamageEffects)
                de.LinkedHealthModifier = this;
        }
        else
            APPDebug.LogError("Leech not linked to any damage effects: " + transform.parent.gameObject.name);
    }

    protected override void OnHealthModified(int delta)
    {
        Amount -= delta;
    }

    public override int Value
    {
        get { return (int)Amount; }
    }
}
