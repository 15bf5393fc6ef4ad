using UnityEngine;

public class ObjectiveStartBounty : ObjectiveBase
{
	public override void Go()
	{	
		// The tavern move is started before the onboarding check, so it runs in both branches.
		StartCoroutine(WorldMap.Instance.GoToTavern());

        if (Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BountyIntro>() != null) // Don't go to the bounty at the start of the game
        {
            // Open the map and don't go to the onboarding bounty
            QuestUI.Instance.SM.SendEvent("Quit");
        }
        else
        {
            // The bounty entry is opened from code only if the tavern has one.
            PathedMapLocation pathed = WorldMap.Instance.tavernSubLocations.Find(x=>(x.location == FrontEnd.MapLocation.Bounty));
            if (pathed)
            {
                pathed.OnClickFromCode(true);
            }
        }
	}

	public override string Description
	{
		get
		{
            return string.Format("QS_START_N_BOUNTIES".Localise(), quantity);
		}
	}
	
	/// <summary>
	/// The bounty id is ignored, so every bounty started counts.
	/// </summary>
	public int OnBountyStarted(string bountyId)
	{
		return AddProgress(1);
	}
}
