/*
 * Announces a set of newly unlocked archetypes and finishes when a new hero is picked. The
 * archetypes are saved in the config as ids and resolved back to resources on load. Entering "Map"
 * posts a progress event listing them. Entering "NewHeroPicked" reports completion and destroys
 * the step.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Onboarding
{
    public class UnlockArchetypes : OnboardingStep
    {
        public List<Archetype> archetypes;

        public override void GetConfig(ref ConfigBase o)
        {
            o = new UnlockArchetypesConfig();
            base.GetConfig(ref o);

            UnlockArchetypesConfig c = o as UnlockArchetypesConfig;

            // Ids are stored in list order, and every archetype must be non-null here.
            c.archetypes = new List<string>();
            foreach (Archetype a in archetypes)
                c.archetypes.Add(a.Id);
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            UnlockArchetypesConfig c = o as UnlockArchetypesConfig;

            archetypes = new List<Archetype>();
            foreach (string s in c.archetypes)
            {
                Archetype a = ConfigResourceManager.Instance.GetResource<Archetype>(s);
                // Unknown ids are logged and skipped, so the loaded list can be shorter than the
                // stored id list.
                if (a == null)
                {
                    APPDebug.LogError(APPDebug.Category.Onboarding, "Failed to find Archetype with ID " + s);
                    continue;
                }
                archetypes.Add(a);
            }
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance)
                ConfigPatchManager.Instance.ApplyConfigPatches<UnlockArchetypesConfig>(this, false);
        }

        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        protected override void Update()
        {
            base.Update();
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Map")
            {
                // This passes the list as loaded, after any skipped ids.
                Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventNewArchetypesUnlocked(archetypes));
            }
            else if (change.To == "NewHeroPicked")
            {
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                Destroy(this.gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            return false;
        }

        private class UnlockArchetypesConfig : OnboardingStepConfig
        {
            public List<string> archetypes;
        }
    }
}
