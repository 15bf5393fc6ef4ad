/*
 * On entering "Active", shows the onboarding login calendar and points its dismiss buttons at
 * OnClickedOk. OnClickedOk sends "OK" to DailyLoginUI and then "Deactivate" to this step.
 * "Finished" clears the UI, completes the step and destroys its game object.
 */
using UnityEngine;

namespace Onboarding
{
	public class OnboardingCalendarIntro : OnboardingStep
	{
		public OnboardingCalendarIntro() {}

		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public void OnClickedOk()
		{
			Singleton<DailyLoginUI>.Instance.SM.SendEvent("OK");
			SM.SendEvent("Deactivate");
		}
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Active")
			{
				DestroyUIElement();
				if ((bool)Singleton<DailyLoginUI>.Instance)
				{
					Singleton<DailyLogin>.Instance.ShowOnboardingLoginCalendar();
					Singleton<DailyLoginUI>.Instance.SetupOnboardingDismissButtons(OnClickedOk);
				}
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			// "ShowCalendarLoginTease" is the only event for which this returns true.
			if (e == "ShowCalendarLoginTease")
			{
				return true;
			}
			return false;
		}
	}
}
