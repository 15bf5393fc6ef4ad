/*
 * Quest objective that gains one progress per guild gift box reported to OnCollectGiftBoxGuild; Go
 * returns to the main map and opens the guild location.
 */
using UnityEngine;

/// <summary>
/// Counts guild gift boxes collected.
/// </summary>
public class ObjectiveCollectGiftBoxGuild : ObjectiveBase
{
	public int OnCollectGiftBoxGuild()
	{
		return AddProgress(1);
	}

	public override string Description
	{
		get
		{
			return string.Format("Collect {0} guild gift boxes".Localise("QUEST_COLLECT_GIFT_BOX_OBJECTIVE"), quantity);
		}
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}
