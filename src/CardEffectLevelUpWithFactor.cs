/*
 * Lets level-up effects act either as a flat bonus or as a percentage multiplier. With
 * UseAbsoluteValue set, the base class computes the integer Value. Otherwise the level value is
 * read as a percent and stored in Factor.
 */
using UnityEngine;
using AdvancedInspector;

public abstract class CardEffectLevelUpWithFactor : CardEffectLevelUpBase
{
    public bool UseAbsoluteValue;

    [HideInInspector]
    public float Factor;

    protected class CardEffectLevelUpWithFactorConfig : CardEffectLevelUpBaseConfig
    {
	    public bool useAbsoluteValue;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new CardEffectLevelUpWithFactorConfig();
		
		base.GetConfig(ref o);
		
		var c = o as CardEffectLevelUpWithFactorConfig;	    
	    
        c.useAbsoluteValue = UseAbsoluteValue;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as CardEffectLevelUpWithFactorConfig);

        UseAbsoluteValue = c.useAbsoluteValue;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<CardEffectLevelUpWithFactorConfig>(this);
    }

    public override void ComputeLevelValues(int level)
    {
        if (UseAbsoluteValue)
            base.ComputeLevelValues(level);
        else
        {
            // A level value of 25 gives Factor 1.25 and -30 gives 0.7. Anything below -100 would
            // go negative, which is why the clamp follows.
            Factor = 1.0f + LevelUpData.ComputeFloatLevelValue(level) * 0.01f;
            if (Factor < 0f) Factor = 0f;
        }
    }

    public override string GetLevelValueDescription(int level)
    {
        if (UseAbsoluteValue)
            return string.Format("{0}", LevelUpData.ComputeLevelValue(level));
        else
            return string.Format("{0}%", LevelUpData.ComputeFloatLevelValue(level));
    }
}
