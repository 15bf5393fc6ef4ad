/*
 * A step that waits for its activation event and then shows its queued conversations and messages
 * one at a time, advancing on each OK. When its state machine reaches Finished, it completes
 * itself through the manager and destroys its own object.
 */
using UnityEngine;

namespace Onboarding
{
    public class OnboardingModal : OnboardingStep
    {
        #region Config
        protected class OnboardingModalConfig : OnboardingStepConfig
        {
            public string activateEvent;
        }

        /// <summary>
        /// Creates the derived config before calling base, so the base fills its shared fields into
        /// the same object; the activation event is added after that.
        /// </summary>
        public override void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingModalConfig();

            base.GetConfig(ref o);

            OnboardingModalConfig config = o as OnboardingModalConfig;
            config.activateEvent = ActivateEvent;
        }

        /// <summary>
        /// Base fields load first; a config of any other type makes the cast null.
        /// </summary>
        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            OnboardingModalConfig config = o as OnboardingModalConfig;

            ActivateEvent = config.activateEvent;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingModalConfig>(this, false);
            }
        }
        #endregion

        public string ActivateEvent;

        /// <summary>
        /// Accepts its activation event by sending "Activate", and forwards any other event the
        /// state machine has a transition for. Either way it returns true, which stops the
        /// manager's SendEvent from passing e to later steps.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if(e == ActivateEvent)
            {
                SM.SendEvent("Activate");
                return true;
            }
            else if(SM.HasTransition(e))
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

        /// <summary>
        /// On reaching Active, it removes the previous UI first. It then shows the next
        /// conversation, or else the next message, with OK wired to advance. When nothing is left
        /// it deactivates.
        /// </summary>
        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            if(change.To == "Active")
            {
                DestroyUIElement();

                if (HasNextConversation())
                {
                    CreateNextConversation(OnClickedOk);
                }
                else if (HasNextMessage())
                {
                    CreateNextMessageUI(OnClickedOk);
                }
                else
                {
                    SM.SendEvent("Deactivate");
                }
            }
            else if(change.To == "Finished")
            {
                // Completing the step records it, unlocks its follow-ons and grants its rewards.
                // Destroying the object lets the manager's Update prune it.
                DestroyUIElement();

                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }

        /// <summary>
        /// Only its activation event keeps HasCompleted false.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if(e == ActivateEvent)
            {
                return true;
            }

            return false;
        }
    }
}
