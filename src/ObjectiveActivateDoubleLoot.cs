/// <summary>
/// An objective that counts double loot activations in the campaign, one per OnDoubleLootActivated
/// call. Go opens the dungeon picker, limited to NORMAL difficulty, and calls SetUpTeam as its
/// callback.
/// </summary>
public class ObjectiveActivateDoubleLoot : ObjectiveBase
{
    public int OnDoubleLootActivated()
    {
        return AddProgress(1);
    }
    
    public override string Description
    {
        get
        {
            if (quantity > 1)
            {
                return string.Format((StringExtension.Localise("Activate double loot {0} times (campaign)", "DM_ACTIVATE_DOUBLE_LOOT")), quantity);
            }

            return StringExtension.Localise("Activate double loot once (campaign)", "DM_ACTIVATE_DOUBLE_LOOT_ONCE");
        }
    }

    public override void Go()
    {
        GoToRelevantDungeonUI.Open(
            () => SetUpTeam(),
            (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => diff == DungeonBase.EDungeonDifficulty.NORMAL);
    }
}
