/*
 * Interrupt variant that also fires whenever its owner is damaged, reusing DoInterrupt.
 */
using UnityEngine;

public class InterruptOnAttacked : Interrupt {
    protected class InterruptOnAttackedConfig : InterruptConfig
    {
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new InterruptConfig();
		
		base.GetConfig(ref o);
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<InterruptOnAttackedConfig>(this);
    }

    /// <summary>
    /// Cleared by the first Update; until then, damage reported to OnDamaged is ignored.
    /// </summary>
    private bool _FirstFrame = true;

    public override void Update()
    {
        base.Update();
        _FirstFrame = false;
    }

    public override void OnDamaged()
    {
        if (!_FirstFrame)
            DoInterrupt();
    }
}
