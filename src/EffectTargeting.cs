/*
 * Targeting that selects effect objects rather than combatants. For each combatant from
 * GetCombatantTargets, it gathers the Targeting components beneath it and filters them by whether
 * their parent is a Combatant or a Card, and by tag overlap. It returns the GameObjects holding
 * those components. It builds a new list on every call and, unlike CombatantTargeting, does not
 * use the cache.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

[AdvancedInspectorAttribute(InspectDefaultItems = true)]
public class EffectTargeting : Targeting
    {
        public EEffectType EffectType;

        public override void GetConfig(ref ConfigBase o) {
            if (o == null) {
                o = new EffectTargetingConfig();
            }
            base.GetConfig(ref o);

            EffectTargetingConfig e = o as EffectTargetingConfig;
            e.effectType = EffectType;
        }

        public override void LoadConfig(object o) {
            base.LoadConfig(o);
            EffectTargetingConfig e = o as EffectTargetingConfig;
            
            EffectType = e.effectType;
        }

        public override void ApplyConfigPatches() {
            if (ConfigPatchManager.Instance != null) {
                ConfigPatchManager.Instance.ApplyConfigPatches<EffectTargetingConfig>(this);
            }
        }

        protected override void Reset() {
            base.Reset();
            // New components default to matching effects on both combatants and cards.
            EffectType = EEffectType.All;
        }

        public override List<GameObject> GetTargets()
        {
            List<GameObject> targets = new List<GameObject>();
            List<GameObject> potentialTargets = GetCombatantTargets();

            foreach (GameObject entities in potentialTargets)
            {
                // Each effect is found through its Targeting component, and the effect's parent
                // decides whether it counts as a combatant or a card effect.
                foreach (Targeting t in entities.GetComponentsInChildren<Targeting>())
                {
                    if (EffectType == EEffectType.CombatantEffect)
                    {
                        if (t.transform.parent.GetComponent<Combatant>() == null)
                            continue;
                    }
                    if (EffectType == EEffectType.CardEffect)
                    {
                        if (t.transform.parent.GetComponent<Card>() == null)
                            continue;
                    }

                    // Same rule as CategoryMatch, but read from the effect's own Tags: no filter
                    // tags accepts every effect, otherwise one shared name is enough.
                    if (Tags.Count == 0)
                    {
                        targets.Add(t.gameObject);
                    }
                    else
                    {
                        Tags tags = t.GetComponent<Tags>();

                        if (tags != null)
                        {
                            if (Tags.Intersect(tags.Names).Count() > 0)
                            {
                                targets.Add(t.gameObject);
                            }
                        }
                    }
                }
            }
            return targets;
        }

        public enum EEffectType {
            CombatantEffect,
            CardEffect,
            All
        }
    
    private class EffectTargetingConfig : TargetingConfig
    {
        public EEffectType effectType;
    }
}
