/*
 * Shows the first fragments onboarding message when the step enters Intro and reports the step
 * complete at once, without waiting for the player. The message is parented to whichever popup is
 * open so it appears over it. Clicking Ok closes any overlapping card UIs and sends Finish. On
 * Finished the step removes its message, asks the onboarding manager for FragmentsIntro2, and
 * destroys its own object.
 */
using UnityEngine;

namespace Onboarding
{
    public class FragmentsIntro1 : OnboardingStep
    {
        public FragmentsIntro1()
            : base()
        {
        }

        /// <summary>
        /// Passes the event on only when the current state has a transition for it, and returns
        /// false otherwise so the caller knows the event was not used.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e)) {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override bool AllowUIDuringShop { get { return true; } }

        /// <summary>
        /// Click handler given to the message UI. It clears the card opening UI and the card
        /// management rewards popup before moving this step on.
        /// </summary>
        public void OnClickOk()
        {
            // close card offering UI if it is open
            if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
            {
                Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
            }

            // close card mgmt UI if it is open and a rewards popup is shown
            if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null)
            {
                Singleton<CardManagement>.Instance.OnCloseDetails();
                GameObject.Destroy(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.gameObject);
                Singleton<CardManagement>.Instance.SM.SendEvent("Quit");
            }

            // Finish is sent only after the overlapping UIs have been closed.
            SM.SendEvent("Finish");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                // OnClickOk becomes the message's callback, so the step waits in Intro until the
                // player clicks it.
                OnboardingMessageUI ui = CreateNextMessageUI(OnClickOk);

                // if the Pit milestone popup UI is open, set its parent
                if (Singleton<Pit>.Instance != null && Singleton<Pit>.Instance.milestoneRewardsController != null &&  Singleton<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI != null)
                {
                    // The branches are checked in order, so the Pit milestone popup wins when
                    // several are open. Passing false to SetParent keeps the message's local
                    // layout instead of its world position.
                    ui.transform.SetParent(Singleton<Pit>.Instance.milestoneRewardsController.RewardsReceivedUI.transform, false);
                }
                // if the card mgmt rewards popup UI is open, set its parent
                else if (Singleton<CardManagement>.Instance != null && Singleton<CardManagement>.Instance.IsOpen() && Singleton<FrontEnd>.Instance.activeRewardsReceivedUI != null)
                {
                    ui.transform.SetParent(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.transform, false);
                }
                // if the card opening UI is open
                else if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive")
                {
                    ui.transform.SetParent(Singleton<CardOpeningUI>.Instance.transform, false);
                }

                // The step counts as complete as soon as its message appears, and no callback is
                // passed.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                // The next step is requested before this object is destroyed.
                Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro2");
                GameObject.Destroy(this.gameObject);
            }
        }
    }
}
