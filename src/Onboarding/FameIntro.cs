/*
 * Onboarding step that waits until the player's fame level is above zero and a progress event
 * screen is shown. It then writes the first message's localised body into that screen's mentor
 * text, completes itself and destroys its object.
 */
using UnityEngine;

namespace Onboarding
{
    public class FameIntro : OnboardingStep
    {
        public FameIntro()
        {}

        /// <summary>
        /// Always returns false, so no event is taken by this step.
        /// </summary>
        public override bool SendEvent(string e)
        {
            return false;
        }

        protected override void Update()
        {
            base.Update();

            if (Singleton<Session>.Instance.Player.FameLevel > 0 && Singleton<ProgressEvents>.Instance && Singleton<ProgressEvents>.Instance.CurrentEventUI)
            {
                var ui = Singleton<ProgressEvents>.Instance.CurrentEventUI.GetComponent<ProgressEventUI>();
                // Only fame level events with a mentor text field are used; other progress events are
                // left alone and the step waits.
                if (ui && ui.ProgressEvent != null && ui.ProgressEvent.type == ProgressEvents.EventType.FameLevel && ui.mentorText)
                {
                    ui.mentorText.text = Messages[0].BodyText.Localise();
					Singleton<OnboardingManager>.Instance.CompleteStep(this);
					GameObject.Destroy(gameObject);
                }
            }
		}

        /// <summary>
        /// Removes the UI element, then completes and destroys the step without waiting for a fame
        /// level event.
        /// </summary>
        public void OnClickOk()
        {
            DestroyUIElement();
			Singleton<OnboardingManager>.Instance.CompleteStep(this);
            GameObject.Destroy(gameObject);
        }
    }
}
