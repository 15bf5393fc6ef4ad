/*
 * Runs the bounty-board onboarding by reacting to each state the state machine enters: it shows
 * conversations, pulses the bounty board and then its first card, and locks camera movement and
 * the board's back controls until "Finished" restores them. A god ray is spawned 9 units above the
 * board and eased down onto it. It is lifted and destroyed when the card is pulsed. Clicking the
 * first card sends "BountyCardClicked" and sets a party restriction, which "Finished" clears.
 * Outside events pass through only when the current state has a matching transition.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
	public class BountyIntro : OnboardingStep, IDisableMapItems
	{
		public GameObject GodRayPrefab;
		private GameObject GodRay;

		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);

			switch (change.To)
			{
			case "BountyBoardIntro":
				// Only a callback value of 1 or 2 advances with "OK"; any other value leaves the
				// machine in this state.
				CreateNextConversation(null, delegate(int i) {
					if (i == 1 || i == 2) {
						SM.SendEvent("OK");
					}
				});
				break;

			case "PulseBountyBoard":
				// If no tavern sub-location is the bounty board, no ray or pulse is added, but
				// camera movement is still locked below.
				PathedMapLocation BountyLoc = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) {
					return x.location == FrontEnd.MapLocation.Bounty;
				});

				if (BountyLoc) {
					// Re-entering this state reuses the existing ray instead of spawning a second
					// one.
					if (GodRay == null) {
						// Spawn the godray and put it on top of the bounty board
						GodRay = GameObject.Instantiate(GodRayPrefab);
						GodRay.transform.position = BountyLoc.transform.position + new Vector3(0f, 9f, 0f);
					}

					iTween.MoveTo(GodRay, iTween.Hash("position", BountyLoc.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));

					AddPulse(BountyLoc.gameObject);
				}

				WorldMap.Instance.TouchCamera.DisableMovement = true;
				break;

			case "OpenBountyBoard":
				PathedMapLocation bountyLoc = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) {
					return x.location == FrontEnd.MapLocation.Bounty;
				});

				if (bountyLoc) {
					// "OK" is sent only from this callback, so the machine waits until the pull
					// has finished and the board is open.
					BountyManager.Instance.Pull(delegate {
						// This is callback is called when the bounty board has opened
						BountiesUI.Instance.Open();

						SM.SendEvent("OK");
					});
				}

				// Cannot back out before the onboarding is finished
				if (BountiesUI.Instance != null) {
					BountiesUI.Instance.BackButton.gameObject.SetActive(false);
					BountiesUI.Instance.DimmerButton.interactable = false;
				}
				break;

			case "PulseBountyCard":
				if (LetterBox.Instance) {
					LetterBox.Instance.TurnOn(false);
				}

				PathedMapLocation BountyLoc2 = WorldMap.Instance.tavernSubLocations.Find(delegate(PathedMapLocation x) {
					return x.location == FrontEnd.MapLocation.Bounty;
				});

				if (BountyLoc2) {
					RemovePulse(BountyLoc2.gameObject);

					if (GodRay) {
						// This reverses the entrance by rising 9 units over 0.5 seconds, and the
						// 1-second destroy delay lets the tween finish first.
						iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position +  new Vector3(0f, 9f, 0f), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", 0.5f));
						Destroy(GodRay, 1f);
					}
				}

				CreateNextConversation();
				
				GameObject card = BountiesUI.Instance.GetFirstBountyCard();
				// A missing card gets no listener, so no click can advance the machine from this
				// state.
				Button cardButton = card == null ? null : card.GetComponent<Button>();

				if (cardButton)
				{
					cardButton.onClick.AddListener(HandleBountyButtonClicked);
				}

				// make sure there's at least 1 bounty
				if (BountyManager.Instance.AvailableBounties.Count > 0)
					AddPulse(BountiesUI.Instance.GetFirstBountyCard());

				break;

			case "Team":
				CreateNextConversation();
				break;

			case "TheJoke":
				// The step is marked complete on entering "TheJoke", before "Finished" runs its
				// cleanup.
				OnboardingManager.Instance.CompleteStep(this);
				CreateNextConversation();
				break;

			case "Finished":
				WorldMap.Instance.TouchCamera.DisableMovement = false;
	
				FrontEnd.Instance.teamOrderWindow.ClearPartyRestriction();

				// Able to back out of the bounty board now
				if (BountiesUI.Instance != null) {
					BountiesUI.Instance.BackButton.gameObject.SetActive(true);
					BountiesUI.Instance.DimmerButton.interactable = true;
				}

				DestroyUIElement();
				// Unity defers Destroy to the end of the frame, so the BountiesUI calls below
				// still run.
				Destroy(gameObject);
				BountiesUI.Instance.ClearUI();
				BountiesUI.Instance.Back();
				break;

			}
		}

		void HandleBountyButtonClicked()
		{
			SM.SendEvent("BountyCardClicked");
			FrontEnd.Instance.teamOrderWindow.SetPartyRestriction(Quest.PartyRequirement.SpecificArchetype, BountyManager.Instance.BountyOnboardingArchetype);
			GameObject card = BountiesUI.Instance.GetFirstBountyCard();
			Button cardButton = card.GetComponent<Button>();
			// The listener is removed after the first click, so later clicks do not send the event
			// or set the restriction again.
			if (cardButton)
			{
				cardButton.onClick.RemoveListener(HandleBountyButtonClicked);
			}

		}

		#region IDisableMapItems implementation

		public bool IsDisabled (FrontEnd.MapLocation location)
		{
			return false; // other items can be clicked
		}

		#endregion

		#region implemented abstract members of OnboardingStep

		public override bool SendEvent(string eventName)
		{
			// A false result tells the caller this step did not take the event.
			if (SM.HasTransition(eventName))
			{
				SM.SendEvent(eventName);
				return true;
			}

			return false;
		}

		public override bool NeedsToComplete(string stepName)
		{
			return stepName == "BountyOnboarding";
		}

		#endregion
	}

}
