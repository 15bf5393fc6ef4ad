/*
 * Configures a scaler that weakens outgoing damage. Awake stores AbsoluteValue as Damage and
 * derives Factor from PercentageValue, then sets Direction to Dealing. The empty config subclass
 * gives GetConfig and the patch manager a type specific to this effect.
 */
using UnityEngine;

using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
[AddComponentMenu("Card/Effects/CardAttackDown")]
[RequireComponent(typeof(CardTargeting))]
public class CardAttackDown : HealthModificationScaler
{
    private class CardAttackDownConfig : HealthModificationScaler.HealthModificationScalerConfig
    {
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (null == o)
        {
            // The derived config is created before the base call so the base classes fill their
            // fields into an object of this effect's config type.
            o = new CardAttackDownConfig();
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
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CardAttackDownConfig>(this, false);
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
        Damage = AbsoluteValue;
    }

    public override void ComputeFactor()
    {
        // A PercentageValue of 25 gives 0.75, 100 gives 0, and anything above 100 gives a negative
        // factor.
        Factor = 1.0f - (PercentageValue / 100f);
    }
}
