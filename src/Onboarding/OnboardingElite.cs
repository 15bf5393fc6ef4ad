/*
 * Introduces the elite difficulty on the dungeon screen. On "OpenDungeonScreen", if the first
 * dungeon of the FrontEnd's sequence is open on ELITE, the step switches to the ELITE tab when
 * needed and activates itself. Entering "Active" shows the next message, whose OK sends "OK".
 * "Finished" completes the step and destroys it.
 */
using System.Linq;
using UnityEngine;

namespace Onboarding
{
	public class OnboardingElite : OnboardingStep
	{
		public OnboardingElite() {}

		public override bool SendEvent(string e)
		{
			// This branch consumes the event and returns true without checking for a matching
			// transition.
			if (e == "OpenDungeonScreen" && (bool)Singleton<FrontEnd>.Instance.DungeonSequence && Singleton<DungeonManager>.Instance.IsDungeonOpen(Singleton<FrontEnd>.Instance.DungeonSequence.dungeons.First(), DungeonBase.EDungeonDifficulty.ELITE))
			{
				if (Singleton<DungeonFlow>.Instance.Difficulty != DungeonBase.EDungeonDifficulty.ELITE)
				{
					Singleton<FrontEnd>.Instance.dungeonsUI.OpenDifficultyTab(DungeonBase.EDungeonDifficulty.ELITE);
				}
				SM.SendEvent("Activate");
				return true;
			}
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		public void OnClickedOk()
		{
			SM.SendEvent("OK");
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Active")
			{
				DestroyUIElement();
				// With no message left, the step deactivates at once instead of waiting for a
				// click.
				if (HasNextMessage())
				{
					CreateNextMessageUI(OnClickedOk);
				}
				else
				{
					SM.SendEvent("Deactivate");
				}
			}
			if (change.To == "Finished")
			{
				DestroyUIElement();
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(gameObject);
			}
		}

		public override bool NeedsToComplete(string e)
		{
			return false;
		}
	}
}
