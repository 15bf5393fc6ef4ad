/*
 * Quest objective that gains one progress per booster donation reported to OnDonateBoostersGuild;
 * Go returns to the main map and opens the guild location.
 */
using UnityEngine;

/// <summary>
/// Counts boosters donated to guild members.
/// </summary>
public class ObjectiveDonateBoostersGuild : ObjectiveBase
{
	public int OnDonateBoostersGuild()
	{
		return AddProgress(1);
	}

	public override string Description
	{
		get
		{
			return string.Format("Donate {0} boosters in your guild".Localise("QUEST_DONATE_BOOSTERS_OBJECTIVE"), quantity);
		}
	}

	public override void Go()
	{
		WorldMap.Instance.GoToMainMap();
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
	}
}
