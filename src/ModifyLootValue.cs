/*
 * Adjusts a loot amount by the level-up result: absolute mode adds Value, otherwise the amount is
 * multiplied by Factor and rounded up, so 7 at Factor 1.1 gives 8.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/Effects/Modify Loot Value")]
[RequireComponent(typeof(CombatantTargeting))]
public class ModifyLootValue : CardEffectLevelUpWithFactor
{
    private int GetModifiedLootValue(int loot_value)
    {
        if (UseAbsoluteValue)
            return loot_value + Value;
        else
            return (int)Mathf.Ceil(((float)loot_value) * Factor);
    }
}
