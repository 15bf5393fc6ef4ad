public class ObjectiveCollectCatacombsReward : ObjectiveCatacombs
{
    public override string Description
    {
        get
        {
            return string.Format(StringExtension.Localise("Collect the rewards from Dungeon {0} in floor {1} of the Gauntlet.", "QS_COLLECT_CATACOMBS_REWARDS"), quantity, level + 1);
        }
    }

    public int OnCollectCatacombsRewards(int catacombs_level, int dungeon)
    {
        // Needs the right level and a dungeon at or past quantity; dungeon + 1 is added, which the
        // clamp caps at quantity.
        if (dungeon + 1 >= quantity && level == catacombs_level)
        {
            return AddProgress(dungeon + 1);
        }

        return 0;
    }

    public override void Go()
    {
        // Go to The Gauntlet
        FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.DoomTower);
    }
}
