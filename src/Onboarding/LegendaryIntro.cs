/*
 * Runs a short onboarding conversation about the player's latest SSR card and picks one of three
 * follow-up conversations based on that card's best SR duplicate. Entering "Intro" shows
 * conversation 0, and its OK button calls OnClickOk. OnClickOk sends "Finish", "SRLowLevel",
 * "SREquipped" or "CanMerge" to the step's state machine. Each of the three branch states opens
 * the merge screen and shows its own conversation, which sends "Finish" when dismissed. Reaching
 * "Finished" removes the UI, reports the step as complete and destroys its game object.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class LegendaryIntro : OnboardingStep
	{
		private enum EConversationState
		{
			LegendaryReceived,
			SREquipped,
			SRLowLevel,
			CanMerge,
			Invalid
		}

		public LegendaryIntro()
		{
		}

		/// <summary>
		/// Forwards an event only when the current state has a transition for it; the returned flag
		/// tells the caller whether the step consumed the event.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		private void OnClickOk()
		{
			Card latestSSR = Singleton<Session>.Instance.Player.GetLatestSSR();
			// With no latest SSR, or one without a RelevantSRConfigId, there is no SR to check, so
			// the step goes straight to finishing.
			if (latestSSR == null || latestSSR.RelevantSRConfigId == null)
			{
				SM.SendEvent("Finish");
			}
			else
			{
				Card bestSRDupe = MergeLegendaryUI.GetBestSRDupe(latestSSR);
				if (bestSRDupe != null)
				{
					// The level check comes before the deck check, so a dupe at EvolutionLevel 0
					// or 1 goes to "SRLowLevel" even when it is in a deck; at 2 or above, deck
					// membership decides.
					if (bestSRDupe.EvolutionLevel < 2)
					{
						SM.SendEvent("SRLowLevel");
						return;
					}
					List<Card> cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
					if (cardsInDecks.Contains(bestSRDupe))
					{
						SM.SendEvent("SREquipped");
					}
					else
					{
						SM.SendEvent("CanMerge");
					}
				}
				else
				{
					SM.SendEvent("Finish");
				}
			}
		}

		private void OpenMergeUI()
		{
			// Each screen is closed only if it exists and is open, and this happens before the
			// merge screen is activated for the latest SSR.
			if ((bool)Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
			{
				Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
			}
			if ((bool)Singleton<Shop>.Instance && Singleton<Shop>.Instance.SM.CurrentState == "ShopOpen")
			{
				Singleton<Shop>.Instance.SM.SendEvent("Close");
			}
			if (Singleton<GuildWarController>.Instance != null && Singleton<GuildWarController>.Instance.IsEventPopUpActive())
			{
				Singleton<GuildWarController>.Instance.DeactivateEventPopUpAndRewardWheel();
			}
			Singleton<MergeLegendaryUI>.Instance.Activate(Singleton<Session>.Instance.Player.GetLatestSSR(), null);
		}

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			if (change.To == "Intro")
			{
				ConversationUI conversationUI = CreateConversationUI(0, new System.Action(OnClickOk));
				// Inside a guild war event pop-up with a reward wheel, the conversation is
				// reparented under the wheel; passing false keeps its local position and scale.
				if (Singleton<GuildWarController>.Instance != null && Singleton<GuildWarController>.Instance.IsEventPopUpActive() && Singleton<GuildWarController>.Instance.RewardWheelUIInstance != null)
				{
					conversationUI.transform.SetParent(Singleton<GuildWarController>.Instance.RewardWheelUIInstance.transform, false);
				}
			}
			else if (change.To == "SRLowLevel")
			{
				OpenMergeUI();
				CreateConversationUI(2, new System.Action(() => SM.SendEvent("Finish")));
			}
			else if (change.To == "SREquipped")
			{
				OpenMergeUI();
				CreateConversationUI(1, new System.Action(() => SM.SendEvent("Finish")));
			}
			else if (change.To == "CanMerge")
			{
				OpenMergeUI();
				CreateConversationUI(3, new System.Action(() => SM.SendEvent("Finish")));
			}
			else if (change.To == "Finished")
			{
				// Clears the conversation before completing, because the game object that owns the
				// step is destroyed right after.
				DestroyUIElement();
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				Object.Destroy(gameObject);
			}
		}
	}
}
