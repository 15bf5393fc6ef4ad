/*
 * Quest objective that advances by one for every bounty completion; Go starts the tavern
 * transition and then triggers the bounty sub-location as if clicked.
 */
using UnityEngine;

/// <summary>
/// Counts completed bounties, whichever bounty it was.
/// </summary>
public class ObjectiveCompleteBounty : ObjectiveBase
{
	public override void Go()
	{
		StartCoroutine(WorldMap.Instance.GoToTavern());

		// Runs without waiting for GoToTavern to finish; with no Bounty entry the click is
		// skipped.
		PathedMapLocation pathed = WorldMap.Instance.tavernSubLocations.Find(x => (x.location == FrontEnd.MapLocation.Bounty));
		if (pathed)
		{
			pathed.OnClickFromCode(true);
		}
	}

	public override string Description
	{
		get
		{
			return string.Format("Complete {0} bounties".Localise("QS_COMPLETE_N_BOUNTIES"), quantity);
		}
	}

	public int OnBountyCompleted(string bountyId)
	{
		return AddProgress(1);
	}
}
