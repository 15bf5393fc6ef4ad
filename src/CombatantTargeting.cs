/*
 * Targeting that resolves to combatant GameObjects. It takes the candidates from
 * GetCombatantTargets, keeps those that pass the tag filter, trims the list at random down to
 * MaxTargets, and caches the result until ClearCachedTargets is called. In a random mode with
 * SyncWith set, it reuses the other component's targets so both pick the same combatants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

public class CombatantTargeting : Targeting
{
    public override void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new CombatantTargetingConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig (object o) {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches() {
        if (ConfigPatchManager.Instance != null) {
            ConfigPatchManager.Instance.ApplyConfigPatches<CombatantTargetingConfig>(this);
        }
    }

    public override void OnValidate() {
        base.OnValidate();
        // Multi mode reaches every candidate, so any cap other than -1 is reported, naming the
        // parent when there is one.
        if (TargetMode == ETargetMode.Multi && MaxTargets != -1) {
            string entityName = name;
            if (transform.parent) {
                entityName = transform.parent.name;
            }
            APPDebug.LogError("CombatantTargeting Mode is Multi but MaxTargets isnt -1 : " + entityName, gameObject);
        }
    }

    public override List<GameObject> GetTargets()
    {
        if (CachedTargetList != null)
        {
            return CachedTargetList;
        }
        List<GameObject> potentialTargets = GetCombatantTargets();
        CachedTargetList = new List<GameObject>();
        if (IsRandom() && SyncWith != null)
        {
            CachedTargetList = SyncWith.GetTargets();
        }
        else
        {
            foreach (GameObject g in potentialTargets)
            {
                bool valid = CategoryMatch(g);
                if (valid)
                {
                    CachedTargetList.Add(g);
                }
            }

            // Only a positive cap trims: with 5 matches and MaxTargets 2, three random entries are
            // removed.
            if (MaxTargets > 0)
            {
                while (CachedTargetList.Count > MaxTargets &&
                       CachedTargetList.Count > 0)
                {
                    CachedTargetList.RemoveAt(UnityEngine.Random.Range(0, CachedTargetList.Count));
                }
            }
        }
        return CachedTargetList;
    }

    private class CombatantTargetingConfig : TargetingConfig
    {
    }
}
