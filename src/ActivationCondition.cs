/*
 * Card effect that accepts a target carrying an active effect whose Tags include every name in
 * MustHaveTags, and otherwise defers to the base check. Its config copies the tag list, so the
 * saved config does not share it with the component.
 */
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

public class ActivationCondition : CardEffectBase
    {
        public bool AllTargets;
        public List<string> MustHaveTags;

        public override void GetConfig(ref ConfigBase o) {
            if (o == null) {
                o = new ActivationConditionConfig();
            }
            base.GetConfig(ref o);
            ActivationConditionConfig a = o as ActivationConditionConfig;
            a.allTargets = AllTargets;
            a.mustHaveTags = new List<string>(MustHaveTags);
        }

        public override void LoadConfig (object o) {
            base.LoadConfig(o);
            ActivationConditionConfig a = o as ActivationConditionConfig;
            AllTargets = a.allTargets;
            MustHaveTags = a.mustHaveTags;
        }

        public override void ApplyConfigPatches() {
            if (ConfigPatchManager.Instance != null) {
                ConfigPatchManager.Instance.ApplyConfigPatches<ActivationConditionConfig>(this);
            }
        }

        public override bool IsValidTarget(GameObject target, ref string text_tag, Card card)
        {
            EffectTarget effectTarget = target.GetComponent<EffectTarget>();
            if (effectTarget)
            {
                foreach (GameObject effect in effectTarget.GetActiveEffects()) {
                    Tags tags = effect.GetComponent<Tags>();
                    // Every required tag must be present, unlike the any-one match used by
                    // Targeting; with an empty MustHaveTags both counts are zero, so any active
                    // effect that has a Tags component passes.
                    if (tags && tags.Names.Intersect (MustHaveTags).Count() == MustHaveTags.Count) {
                        return true;
                    }
                }
            }

            // A target with no matching effect can still pass if the base check accepts it.
            return base.IsValidTarget(target, ref text_tag, card);
        }
    
    private class ActivationConditionConfig : CardEffectBase.CardEffectBaseConfig
    {
        public bool allTargets;
        public List<string> mustHaveTags;
    }
}
