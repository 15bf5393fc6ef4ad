/*
 * Shows a message while the shop is open, since `AllowUIDuringShop` is true. Accepted events drive
 * its state machine. Entering "Active" replaces the message, and entering "Finished" clears it,
 * reports completion and destroys the step.
 */
using UnityEngine;

namespace Onboarding
{
    public class ShopRewards : OnboardingStep
    {
        public override bool AllowUIDuringShop { get { return true; } }

        public override bool SendEvent(string e)
        {
            if(SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if(change.To == "Active")
            {
                DestroyUIElement();
                CreateNextMessageUI(null);
            }

            if(change.To == "Finished")
            {
                DestroyUIElement();
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                Destroy(this.gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            return false;
        }
    }
}
