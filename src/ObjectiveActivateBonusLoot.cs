/// <summary>
/// A daily quest objective that counts bonus loot activations in bounties; each
/// OnBonusLootActivated call adds one, clamped by AddProgress. Go opens the tavern and, unless the
/// BountyIntro onboarding step exists, which just closes the quest panel, clicks the tavern's
/// Bounty sub-location, if any, from code.
/// </summary>
public class ObjectiveActivateBonusLoot : ObjectiveBase
{
    public int OnBonusLootActivated()
    {
        return AddProgress(1);
    }
    
    public override string Description
    {
        get
        {
            if (quantity > 1)
            {
                return string.Format((StringExtension.Localise("Activate bonus loot {0} times (bounties)", "DM_ACTIVATE_BONUS_LOOT")), quantity);
            }

            return StringExtension.Localise("Activate bonus loot once (bounties)", "DM_ACTIVATE_BONUS_LOOT_ONCE");
        }
    }

    public override void Go()
    {
        StartCoroutine(WorldMap.Instance.GoToTavern());

        if (Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BountyIntro>() != null)
        {
            QuestUI.Instance.SM.SendEvent("Quit");
        }
        else
        {
            PathedMapLocation tavernLocation = WorldMap.Instance.tavernSubLocations.Find(x => x.location == FrontEnd.MapLocation.Bounty);

            if (tavernLocation)
                tavernLocation.OnClickFromCode(true);
        }
    }
}
