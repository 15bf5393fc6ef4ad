/*
 * Computes a stat for a given level by adding one increment per level to a base value. The
 * increments come from this entry's a and b, summed with the global entry of the same category.
 * Per-step overrides replace the computed increment.
 */
using UnityEngine;
using AdvancedInspector;

[System.Serializable]
public class LevelUpData {
    public string category;
    public float a;
    public float b;
    public OverrideDictionary overrides;

    public int ComputeLevelValue(int level, int base_value) {
        // The float result is cast to int, which truncates toward zero.
        return (int) ComputeLevelValue(level, (float) base_value);
    }

    public float ComputeLevelValue(int level, float base_value) {
        Globals globals = Globals.GetGlobals();
        // Without globals, the base value is returned unchanged.
        if (globals == null)
            return base_value;

        float multiplier = a;
        float constant = b;
        LevelUpData global_levelup = globals.GetLevelUpData(category);
        // The global entry is skipped when it is this same object, so its coefficients are not
        // added twice.
        if (global_levelup != null && global_levelup != this) {
            multiplier += global_levelup.a;
            constant += global_levelup.b;
        }

        float level_value = base_value;

        // Step i adds b + a*(2i+1). With a=1, b=0 and level 3, the steps add 1, 3 and 5, so the
        // result is base+9. An own override for step i takes priority over a global one.
        for (int i = 0; i < level; ++i) {
            if (overrides != null && overrides.ContainsKey(i)) {
                level_value += overrides[i];
            }
            else if (global_levelup != null && global_levelup.overrides != null && global_levelup.overrides.ContainsKey(i)) {
                level_value += global_levelup.overrides[i];
            }
            else {
                level_value += constant + (2 * multiplier * i) + multiplier;
            }
        }

        // At level 0 the loop does not run, so only this entry's own key-0 override is applied.
        if (level == 0 && overrides != null && overrides.ContainsKey(0))
        {
            level_value += overrides[0];
        }

        return level_value;
    }

    public override string ToString() {
        return string.Format("{0}: a={1} b={2}", category, a, b);
    }

    [System.Serializable]
    public class OverrideDictionary : UDictionary<int, float> {
    }
}
