/*
 * Onboarding step that leads the player to the quest screen to collect rewards, keeping the
 * campaign map location disabled throughout. Intro pulses the missions button and shows a message,
 * QuestScreen clears both, QuestRewards shows another message, and Finished completes and destroys
 * the step.
 */
using UnityEngine;

namespace Onboarding
{
	public class CollectQuestRewards : OnboardingStep, IDisableMapItems
	{
		public CollectQuestRewards()
		{
		}

		public override bool SendEvent(string e)
		{
			// The buttons are disabled for the Map event even when the machine has no such
			// transition.
			if (e == "Map")
			{
				DisableButton(FrontEnd.Instance.mailBoxSideButton);
				DisableButton(FrontEnd.Instance.cardManagementButton);
			}

			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}

			return false;
		}

		public bool IsDisabled(FrontEnd.MapLocation location)
		{
			if (location == FrontEnd.MapLocation.Campaign)
			{
				return true;
			}

			return false;
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			if (change.To == "Intro")
			{
				AddPulse(FrontEnd.Instance.missionsSideButton);
				CreateNextMessageUI();
			}

			else if (change.To == "QuestScreen")
			{
				RemovePulse(FrontEnd.Instance.missionsSideButton);
				DestroyUIElement();
			}

			else if (change.To == "QuestRewards")
			{
				CreateNextMessageUI();
			}

			else if (change.To == "Finished")
			{
                DestroyUIElement();

				OnboardingManager.Instance.CompleteStep(this);
				Destroy(gameObject);
			}
		}
	}
}
