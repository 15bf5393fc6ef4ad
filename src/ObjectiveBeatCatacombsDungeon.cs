/*
 * Counts Gauntlet dungeon completions, either any dungeon at all or, with specificLevel, reaching
 * a dungeon number on one floor. Go opens the DoomTower map location.
 */
using UnityEngine;

public class ObjectiveBeatCatacombsDungeon : ObjectiveCatacombs
{
    public override string Description
    {
        get {
            if (specificLevel)
            {
                return string.Format(StringExtension.Localise("Complete dungeon {0} in floor {1} of the Gauntlet.", "QS_BEAT_CATACOMBS_DUNGEON"), quantity, level + 1);
            }
            else
            {
                return string.Format(StringExtension.Localise("Complete {0} dungeons in the Gauntlet.", "DM_BEAT_DUNGEONS_CATACOMBS"), quantity);
            }
        }
    }

    public int OnBeatCatacombsDungeon(int dungeon, int catacombs_level)
    {
        if (specificLevel)
        {
            if (catacombs_level == level)
                return AddProgress((dungeon + 1) - Progress);
        }
        else
        {
            return AddProgress(1);
        }

        return 0;
    }

    public override void Go()
    {
        FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.DoomTower);
    }
}
