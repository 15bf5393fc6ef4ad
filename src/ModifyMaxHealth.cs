/*
 * Max health effect that holds either a flat Amount or a Percentage, chosen by UsePercentageValue,
 * plus an increase or decrease Mode. All four go through the config chain, and ComputeLevelValues
 * scales both numbers from the level-up data. GetDirectedAmount and GetDirectedPercent return the
 * signed value for the active mode and 0 for the other. OnApply itself only calls the base.
 */
using UnityEngine;
using AdvancedInspector;

[AddComponentMenu("Card/Effects/Modify Max Health", 0)]
[RequireComponent(typeof(CombatantTargeting))]
[AdvancedInspector(InspectDefaultItems = true)]
public class ModifyMaxHealth : CardEffectBase, ICardLevelUp
{
    private class ModifyMaxHealthConfig : CardEffectBaseConfig
    {
	    public EMode mode;
	    public bool usePercentageValue;
	    public int  amount;
	    public int  percentage;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		if (o == null)
			o = new ModifyMaxHealthConfig();
		
		base.GetConfig(ref o);
		
		var c = o as ModifyMaxHealthConfig;	    
	    
        c.amount = Amount;
        c.percentage = Percentage;
        c.usePercentageValue = UsePercentageValue;
        c.mode = Mode;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as ModifyMaxHealthConfig);

        Amount = c.amount;
        Percentage = c.percentage;
        UsePercentageValue = c.usePercentageValue;
        Mode = c.mode;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<ModifyMaxHealthConfig>(this);
    }

    public bool UsePercentageValue;

    /// <summary>
    /// This and IsPercentage are inspector conditions, so only the field for the active mode is
    /// shown.
    /// </summary>
    private bool IsAbsolute()
    {
        return !UsePercentageValue;
    }

    private bool IsPercentage()
    {
        return UsePercentageValue;
    }

    [Inspect("IsAbsolute")]
    public int Amount;
    [Inspect("IsPercentage")]
    public int Percentage;

    public enum EMode
    {
        Increase,
        Decrease
    }
    public EMode Mode = EMode.Increase;

    public LevelUpData levelUpData;

    public LevelUpData GetData()
    {
        return levelUpData;
    }

    public string GetLevelValueDescription(int level)
    {
        // Describes Amount even when the percentage mode is active.
        return levelUpData.ComputeLevelValue(level, Amount).ToString();
    }

    /// <summary>
    /// Empty override, so the base Awake does not run for this effect.
    /// </summary>
    protected override void Awake()
    {
    }

    /// <summary>
    /// Each field is the base for its own computation and is overwritten, so both are scaled
    /// whatever the mode.
    /// </summary>
    public void ComputeLevelValues(int level)
    {
        Amount = levelUpData.ComputeLevelValue(level, Amount);
        Percentage = levelUpData.ComputeLevelValue(level, Percentage);
    }

    public override void OnApply(GameObject target)
    {
        base.OnApply(target);
    }

    public override string GetEffectInfo(Targeting targeting, int level, bool active, bool maxed_out = false)
    {
        // The sign comes from Mode and is written before the number: Decrease with Amount 15 reads
        // as the base text followed by -15.
        string extra_info = base.GetEffectInfo(targeting, level, active);

        if (UsePercentageValue)
        {
            if (Mode == EMode.Increase)
                extra_info = string.Format("{0} +{1}%", extra_info, Percentage);
            else
                extra_info = string.Format("{0} -{1}%", extra_info, Percentage);
        }
        else
        {
            if (Mode == EMode.Increase)
                extra_info = string.Format("{0} +{1}", extra_info, Amount);
            else
                extra_info = string.Format("{0} -{1}", extra_info, Amount);
        }

        return extra_info;
    }

    /// <summary>
    /// Decrease with Percentage 10 returns -10. Flat mode returns 0 here, so adding this and
    /// GetDirectedAmount gives only the active mode's value.
    /// </summary>
    public int GetDirectedPercent()
    {
        if (UsePercentageValue)
        {
            if (Mode == EMode.Increase)
                return Percentage;
            else
                return -Percentage;
        }
        else
            return 0;
    }

    public int GetDirectedAmount()
    {
        if (!UsePercentageValue)
        {
            if (Mode == EMode.Increase)
                return Amount;
            else
                return -Amount;
        }
        else
            return 0;
    }
}
