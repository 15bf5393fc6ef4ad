/*
 * Defines a scaler on received health changes whose factor falls below one and whose absolute
 * value stays positive, the mirror of DefenseDown. Its config methods only hand this class's own
 * empty config type to the base class and the patch manager.
 */
using System.Runtime.CompilerServices;
using AdvancedInspector;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
[AddComponentMenu("Card/Effects/CombatantDefenseUp")]
[AdvancedInspector(true)]
public class DefenseUp : HealthModificationScaler
{
    /// <inheritdoc />
    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new DefenseUpConfig();
        }
        base.GetConfig(ref o);
    }

    /// <inheritdoc />
    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
    }

    /// <inheritdoc />
    public override void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DefenseUpConfig>(this);
        }
    }

    private class DefenseUpConfig : HealthModificationScalerConfig
    {
    }

    protected override void Awake()
	{
		base.Awake();

		// Both values are derived here, after base.Awake.
		ComputeDamage();
		ComputeFactor();
		Direction = ModifierDirection.Receiving;
	}

	public override void ComputeDamage()
	{
		Damage = AbsoluteValue;
	}

	public override void ComputeFactor()
	{
		// PercentageValue 25 gives Factor 0.75. A value of 100 gives 0, and anything above 100
		// makes the factor negative.
		Factor = 1f - PercentageValue / 100f;
	}
}
