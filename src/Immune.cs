/*
 * Makes its holder immune to one card effect type and describes that immunity. The type goes
 * through the config chain, and GetEffectInfo builds localisation keys from its name. When a
 * TurnCharge or NotchCharge sits beside a Charge on the same object, the text also carries a
 * remaining or total count.
 */
using UnityEngine;

public class Immune : CardEffectBase
{
    public Card.ECardEffect ImmuneTo;
    
    private class ImmuneConfig : CardEffectBaseConfig
    {
	    public Card.ECardEffect immuneTo;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new ImmuneConfig();
		
		base.GetConfig(ref o);
		
		var c = o as ImmuneConfig;	    
	    
        c.immuneTo = ImmuneTo;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as ImmuneConfig);

        ImmuneTo = c.immuneTo;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<ImmuneConfig>(this);
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        // Without a Charge, the immunity text has no count.
        Charge c = GetComponent<Charge>();
        if (c == null)
            return ("EFFECT_IMMUNE_TO_" + ImmuneTo.ToString().ToUpper()).Localise();

        TurnCharge tc = GetComponent<TurnCharge>();
        NotchCharge nc = GetComponent<NotchCharge>();

        if(tc || nc)
        {
            int turn_count = 0;
            int actual_count = 0;
            // A NotchCharge selects the TURNS keys and otherwise ACTIONS is used. When both
            // components exist, the notch values win because they are read last.
            string s_tag = (nc != null )? "TURNS" : "ACTIONS"; 
            if (tc)
            {
                turn_count = (int)tc.EndValue;
                float val = tc.ChargeCounter.CurrentValue;
                if (val < 0f) { val = 0f; }
                // The remaining count is the end value minus progress, with negative progress
                // treated as 0: end 3 and progress 1.4 give 1 after truncation.
                actual_count = (int)(tc.EndValue - val);
            }
            if(nc)
            {
                turn_count = (int)nc.EndValue;
                float val = nc.ChargeCounter.CurrentValue;
                if (val < 0f) { val = 0f; }
                actual_count = (int)(nc.EndValue - val);
            }

            // An active effect shows the remaining count; an inactive one shows the total.
            if(active)
                return string.Format(("EFFECT_IMMUNE_TO_" + ImmuneTo.ToString().ToUpper() + "_ACTIVE_" + s_tag).Localise(), actual_count);
            else
                return string.Format(("EFFECT_IMMUNE_TO_" + ImmuneTo.ToString().ToUpper() + "_" + s_tag).Localise(), turn_count);
        }

        // Reached when a Charge exists but neither counting component does.
        return base.GetEffectInfo(targeting, level, active);
    }
}
