/*
 * Drains or fills the target combatant's limit break charge by Value percent, scaled by the
 * charge's base end value over its current end value and clamped to 0..1.
 */
using UnityEngine;
using AdvancedInspector;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/Modify LB Charge")]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyLBCharge : CardEffectLevelUpBase {
    public enum EMode { Drain, Fill }
    public EMode Mode = EMode.Drain;

    public override string GetLevelValueDescription(int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString();
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);

        Combatant c = target.GetComponent<Combatant>();
        if (c && c.LimitBreakCard)
        {
            Charge charge = c.LimitBreakCard.GetComponent<Charge>();
            if (charge)
            {
                // With Value 20, BaseEndValue 10 and EndValue 20, mult is 0.5, so Drain takes 0.1
                // and turns 0.35 into 0.25.
                float mult = charge.BaseEndValue / charge.EndValue;
                if (Mode == EMode.Drain)
                {
                    float new_value = Mathf.Clamp01(charge.Value - this.Value * 0.01f * mult);
                    charge.Value = new_value;
                }
                else
                {
                    float new_value = Mathf.Clamp01(charge.Value + this.Value * 0.01f * mult);
                    charge.Value = new_value;
                }
            }
        }
    }
}
