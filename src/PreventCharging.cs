/*
 * Effect carrying a configurable text that can be ended early through RemoveFreeze, which signals
 * completion and then destroys the whole GameObject the effect sits on.
 */
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/PreventCharging")]
public class PreventCharging : CardEffectBase
{
    public string Text;

    protected class PreventChargingConfig : CardEffectBaseConfig
    {
        public string text;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new PreventChargingConfig();
		
		base.GetConfig(ref o);
		
		var c = o as PreventChargingConfig;
	    
        c.text = Text;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as PreventChargingConfig);

        Text = c.text;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<PreventChargingConfig>(this);
    }

    public void RemoveFreeze()
    {
        // OnFinished runs first, while the object still exists. Unity's Destroy then removes the
        // object at the end of the frame.
        OnFinished();
        Destroy(gameObject);
    }
}
