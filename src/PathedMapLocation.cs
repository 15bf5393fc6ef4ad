/*
 * Map location whose lock state combines front-end availability with onboarding, and which shows
 * its path bright when unlocked and dull when locked for either reason.
 */
using UnityEngine;

using Onboarding;


public class PathedMapLocation : MapLocation, IPathedLocation
{
    public MapPath PathTo = null;

    public PathedMapLocation() :
        base()
    {

    }

    override protected LocationBase.ELockState GetLockState()
    {
		// Availability is checked first, so an unavailable location reports Locked even if
		// onboarding would also lock it.
		if(!FrontEnd.IsLocationAvailable(location))
            return LocationBase.ELockState.Locked;

        if (Singleton<OnboardingManager>.Instance.IsMapLocationLocked(location))
            return LocationBase.ELockState.OnboardingLocked;

		return LocationBase.ELockState.Unlocked;
    }
	
	public void ShowPath(float time)
	{
		if(PathTo)
		{
			if(GetLockState() == ELockState.Unlocked)
			{
				PathTo.ShowBright(time);
			}
			else
			{
				PathTo.ShowDull(time);
			}
		}
	}
	
	public void HidePath()
	{
		if(PathTo)
		{
			PathTo.Hide();
		}
	}
}
