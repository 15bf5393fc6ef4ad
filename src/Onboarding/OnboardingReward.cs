/*
 * A step that completes itself through the manager and destroys its object when it receives an
 * event equal to its Identifier. It always returns false, so the manager keeps passing that event
 * to later steps.
 */
using UnityEngine;

namespace Onboarding
{
    public class OnboardingReward : OnboardingStep
    {
        #region Config
        protected class OnboardingRewardConfig : OnboardingStepConfig
        {
            public string identifier;
        }

        /// <summary>
        /// Creates the derived config before calling base so the base fills the same object; the
        /// identifier is added after.
        /// </summary>
        public override void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingRewardConfig();

            base.GetConfig(ref o);

            OnboardingRewardConfig config = o as OnboardingRewardConfig;
            config.identifier = Identifier;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);
            OnboardingRewardConfig config = o as OnboardingRewardConfig;
            Identifier = config.identifier;
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingRewardConfig>(this, false);
            }
        }
        #endregion
        public string Identifier;

        public override bool SendEvent(string e)
        {
            if (e == Identifier)
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }

            return false;
        }
    }
}
