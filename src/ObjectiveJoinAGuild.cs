/// <summary>
/// Adds one progress per guild join; Go returns to the main map and taps the guild location.
/// </summary>
public class ObjectiveJoinAGuild : ObjectiveBase
{
	public override string Description
    {
		get
		{
		    return ("QUEST_BE_IN_A_GUILD_OBJECTIVE".Localise());
		}
	}
	
	public int OnJoinGuild()
	{
		return AddProgress(1);
	}

	public override void	Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}
