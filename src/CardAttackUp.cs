/*
 * Boosts outgoing damage in the same way CardAttackDown weakens it. Awake stores the negated
 * AbsoluteValue as Damage and derives Factor from PercentageValue, then sets Direction to Dealing.
 * The empty config subclass gives the patch manager a type specific to this effect.
 */
using UnityEngine;

using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/CardAttackUp")]
[RequireComponent(typeof(CardTargeting))]
public class CardAttackUp : HealthModificationScaler
{
    private class CardAttackUpConfig : HealthModificationScaler.HealthModificationScalerConfig
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (null == o)
        {
            // The config is created here first so the base classes fill their fields into this
            // effect's own config type.
            o = new CardAttackUpConfig();
        }
        base.GetConfig(ref o);
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardAttackUpConfig>(this, false);
    }

    // Use this for initialization
    override protected void Awake()
    {
        base.Awake();
        ComputeDamage();
        ComputeFactor();
        Direction = ModifierDirection.Dealing;
    }

    public override void ComputeDamage()
    {
        // The flat amount is negated, so it has the opposite sign from CardAttackDown, which
        // stores AbsoluteValue unchanged.
        Damage = -AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // A PercentageValue of 25 gives 1.25, and 0 leaves the factor at 1.
        Factor = 1.0f + (PercentageValue / 100f);
    }
}
