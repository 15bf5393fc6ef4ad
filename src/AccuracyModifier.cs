/*
 * Card effect that raises or lowers accuracy by a percentage, keeping its direction in Mode and
 * turning the inherited Value into a signed fraction. Its config saves Mode on top of the base
 * level-up fields. Its info text is either an override formatted with a Charge value, a built-in
 * miss-chance line or the base text.
 */
using AdvancedInspector;
using UnityEngine;

[RequireComponent(typeof(CombatantTargeting))]
public class AccuracyModifier : CardEffectLevelUpBase
{
    public EMode Mode;

    public override void GetConfig(ref ConfigBase o) {
        if (o == null) {
            o = new AccuracyModifierConfig();
        }
        // The derived config is created before the base call, so the base sees a non-null object
        // and fills the shared fields on it, and the cast below finds this type.
        base.GetConfig(ref o);
        AccuracyModifierConfig a = o as AccuracyModifierConfig;
        a.mode = Mode;
    }

    public override void LoadConfig (object o) {
        base.LoadConfig(o);
        AccuracyModifierConfig a = o as AccuracyModifierConfig;
        Mode = a.mode;
    }

    public override void ApplyConfigPatches() {
        if (ConfigPatchManager.Instance != null) {
            ConfigPatchManager.Instance.ApplyConfigPatches<AccuracyModifierConfig>(this);
        }
    }

    public enum EMode
    {
        Increase,
        Descrease
    }

    public float DirectedValue
    {
        get
        {
            if (Mode == EMode.Increase)
            {
                // Value is a percentage: 15 gives 0.15 for Increase and -0.15 for Descrease.
                return Value * 0.01f;
            }
            else
            {
                return Value * -0.01f;
            }
        }
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        if (this.InfoOverride != string.Empty)
        {
            Charge charge = GetComponent<Charge>();
            if (charge != null)
            {
                // Charge.EndValue is truncated, so 12.7 shows as 12.
                int inaccuracy = (int)charge.EndValue;
                return string.Format(this.InfoOverride.Localise(), inaccuracy);
            }
        }
        // Reached when there is no override or no Charge; a self-targeted decrease without a
        // Charge shows the level's value as a miss chance.
        if (targeting.TargetMode == Targeting.ETargetMode.Self
            && this.Mode == EMode.Descrease)
        {
            Charge charge = GetComponent<Charge>();
            if (charge == null)
            {
                int i = this.LevelUpData.ComputeLevelValue(level);
                return string.Format("{0}% Chance to Miss".Localise("CARD_EFFECT_CHANCE_TO_MISS"), i);
            }
        }
        return base.GetEffectInfo(targeting, level, active);
    }

    public override string GetLevelValueDescription(int level)
    {
        return string.Empty;
    }

    public override string GetEffectInfoValue(int level)
    {
        return this.LevelUpData.ComputeLevelValue(level).ToString();
    }

    protected class AccuracyModifierConfig : CardEffectLevelUpBaseConfig
    {
        public EMode mode;
    }
}
