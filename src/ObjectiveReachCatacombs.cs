/*
 * ObjectiveCatacombs stores a floor level and a specificLevel flag and copies both through its own
 * config class for save, load and patching. ObjectiveReachCatacombsWave counts waves beaten on
 * that floor and displays the floor one-based.
 */
using UnityEngine;

public abstract class ObjectiveCatacombs : ObjectiveBase
{
    protected class ObjectiveCatacombsConfig : ObjectiveBase.ObjectiveConfig
    {
        public bool specificLevel;
        public int level;
    }

    /// <summary>
    /// The inspector shows level only while IsSpecificLevel returns true.
    /// </summary>
    [AdvancedInspector.Inspect("IsSpecificLevel")] public int level;
    public bool specificLevel = true;

    public bool IsSpecificLevel()
    {
        return this.specificLevel;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ObjectiveCatacombsConfig();

        base.GetConfig(ref o);

        ObjectiveCatacombsConfig c = o as ObjectiveCatacombsConfig;
        c.specificLevel = this.specificLevel;
        c.level = this.level;
    }

    /// <summary>
    /// o must be an ObjectiveCatacombsConfig, as written by GetConfig.
    /// </summary>
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);

        ObjectiveCatacombsConfig c = o as ObjectiveCatacombsConfig;
        this.specificLevel = c.specificLevel;
        this.level = c.level;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveCatacombsConfig>(this);
        }
    }
}

public class ObjectiveReachCatacombsWave : ObjectiveCatacombs
{
    public override string Description
	{
		get
		{
            if (this.quantity > 1)
                return string.Format("Beat {0} waves of enemies in floor {1} of the Gauntlet.".Localise("QS_GAUNTLET_WAVES"), this.quantity, (this.level + 1));
            return string.Format("Beat a wave of enemies in floor {0} of the Gauntlet.".Localise("QS_GAUNTLET_WAVE"), (this.level + 1));
        }
	}
	
	public int OnBeatCatacombsWave(int wave, int catacombs_level)
	{
	    // Only the floor is compared, not specificLevel; progress moves to the wave number, e.g.
	    // wave 4 with Progress 2 adds 2.
	    if (catacombs_level == this.level)
		    return (this.AddProgress(wave - this.Progress));
        else
            return 0;
	}

	public override void Go()
	{
        FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.DoomTower);
	}
}
