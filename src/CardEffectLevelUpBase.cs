/*
 * Base for card effects whose strength follows card level. It keeps a LevelUpDataWithBaseIntValue,
 * adds it to the config chain after the CardEffectBase fields, and turns a level into the integer
 * Value through ComputeLevelValues. OnValidate creates the nested level-up objects when they are
 * missing, so the compute and description calls have data to read.
 */
using UnityEngine;
using AdvancedInspector;

public abstract class CardEffectLevelUpBase : CardEffectBase, ICardLevelUp
{
    public LevelUpDataWithBaseIntValue LevelUpData;

    [HideInInspector]
    public int Value;

    protected class CardEffectLevelUpBaseConfig : CardEffectBaseConfig
    {
	    public LevelUpDataWithBaseIntValue levelUpData;
    }

	public override void GetConfig(ref ConfigBase o) 
	{
		// A subclass override may already have created its own larger config, so one is made here
		// only when none exists.
		if (o == null)
			o = new CardEffectLevelUpBaseConfig();
		
		base.GetConfig(ref o);
		
		var c = o as CardEffectLevelUpBaseConfig;	    
	    
        c.levelUpData = LevelUpData;
	}

	public override void LoadConfig(object o) 
    {
		base.LoadConfig(o);

		var c = (o as CardEffectLevelUpBaseConfig);

        LevelUpData = c.levelUpData;
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<CardEffectLevelUpBaseConfig>(this);
    }

    public override void OnValidate()
    {
        base.OnValidate();

        if (LevelUpData == null)
            LevelUpData = new LevelUpDataWithBaseIntValue();
        if (LevelUpData != null && LevelUpData.levelUpData == null)
            LevelUpData.levelUpData = new LevelUpData();
    }

    public virtual void ComputeLevelValues(int level)
    {
        Value = LevelUpData.ComputeLevelValue(level);
    }

    public LevelUpData GetData()
    {
        return LevelUpData.levelUpData;
    }

    public virtual string GetLevelValueDescription(int level)
    {
        return LevelUpData.ComputeLevelValue(level).ToString();
    }
}
