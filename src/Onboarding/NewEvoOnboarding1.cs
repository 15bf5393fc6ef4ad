/*
 * Runs an onboarding step through EvoOnboardingUI. SendEvent holds back "Map" and
 * "CloseQuestScreen" while the Apothecary location is unavailable or daily login is still pending,
 * and forwards other events that have a transition. Entering "Intro" activates the UI and wires
 * its collect-rewards button to deactivate the step. "Finished" completes the step with a callback
 * that shows the "EvoSecondStep" rewards.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class NewEvoOnboarding1 : OnboardingStep
	{
		private static System.Action cup;

		public NewEvoOnboarding1() { }

		public override bool SendEvent(string e)
		{
			// True when the calendar can be shown or its required onboarding step is not yet
			// completed; always false when there is no DailyLogin instance.
			bool dailyLoginPending = (bool)Singleton<DailyLogin>.Instance && (Singleton<DailyLogin>.Instance.CanShowDailyLoginCalendar() || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<DailyLogin>.Instance.onboardingStepRequirement));
			if (e == "Map" || e == "CloseQuestScreen")
			{
				if (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || dailyLoginPending)
				{
					return false;
				}
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				DestroyUIElement();
				if ((bool)Singleton<EvoOnboardingUI>.Instance)
				{
					Singleton<EvoOnboardingUI>.Instance.SM.SendEvent("Activate");
					// Existing listeners are removed first so that entering "Intro" again does not
					// stack duplicate handlers.
					Singleton<EvoOnboardingUI>.Instance.collectRewardsButton.onClick.RemoveAllListeners();
					Singleton<EvoOnboardingUI>.Instance.collectRewardsButton.onClick.AddListener(() =>
					{
						SM.SendEvent("Deactivate");
					});
				}
			}
			else if (change.To == "Finished")
			{
				DestroyUIElement();
				Singleton<OnboardingManager>.Instance.CompleteStep(this, () =>
				{
					Singleton<EvoOnboardingUI>.Instance.ShowRewards("EvoSecondStep");
				});
				Object.Destroy(gameObject);
			}
		}
	}
}
