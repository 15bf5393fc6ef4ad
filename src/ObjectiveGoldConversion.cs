/*
 * Objective that counts gold conversions. Its multiUse flag chooses the description text and also
 * limits which conversions count. The flag is saved and loaded through a private config type. Go
 * opens the gold conversion screen only after onboarding allows it.
 */
using UnityEngine;

public class ObjectiveGoldConversion : ObjectiveBase
{
    public bool multiUse;

    private class ObjectiveGoldConversionConfig : ObjectiveConfig
    {
        public bool multiUse;
    }

    public override void GetConfig(ref ConfigBase o)
    {
        if (o == null) o = new ObjectiveGoldConversionConfig();
        base.GetConfig(ref o);
        ObjectiveGoldConversionConfig config = (ObjectiveGoldConversionConfig)o;
        config.multiUse = multiUse;
    }

    public override void LoadConfig(object o)
    {
        base.LoadConfig(o);
        ObjectiveGoldConversionConfig config = (ObjectiveGoldConversionConfig)o;
        multiUse = config.multiUse;
    }

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveGoldConversionConfig>(this);
    }

    public override string Description
    {
        get
        {
            if (multiUse)
            {
                return string.Format("OBJECTIVE_GOLD_CONVERSION_MULTI_USE".Localise(), quantity);
            }

            return string.Format("OBJECTIVE_GOLD_CONVERSION".Localise(), quantity);
        }
    }

    /// <summary>
    /// A multiUse objective ignores single-use conversions and returns 0. A single-use objective
    /// counts both kinds, so multi_use false with multiUse false still adds progress.
    /// </summary>
    public int OnConvertGold(bool multi_use)
    {
        if (!multi_use && multiUse)
            return 0;

        return AddProgress();
    }

    public override void Go()
    {
        // Nothing happens until the onboarding step named ShopUnlocked has been completed.
        if (Onboarding.OnboardingManager.Instance.HasCompleted("ShopUnlocked"))
            GoldConversion.Instance.Open();
    }
}
