/*
 * Abstract base for level-scaled notch effects; it holds a notch count and its levelUpData and
 * copies both through the config class. GetValue and GetLevelValueDescription compute the level
 * value from numNotches without storing it. ComputeLevelValues writes that result back into
 * numNotches.
 */
using AdvancedInspector;
using UnityEngine;

[AddComponentMenu("Card/Effects/Stop Time")]
public abstract class StopTime : CardEffectBase, ICardLevelUp
{
	protected class TurnSpeedModifierConfig : CardEffectBaseConfig
	{
		public int numNotches;

		public LevelUpData levelUpData;
	}

	public int numNotches;

	public LevelUpData levelUpData;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TurnSpeedModifierConfig();
		}
		base.GetConfig(ref o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		turnSpeedModifierConfig.numNotches = numNotches;
		turnSpeedModifierConfig.levelUpData = levelUpData;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		numNotches = turnSpeedModifierConfig.numNotches;
		levelUpData = turnSpeedModifierConfig.levelUpData;
	}

	/// <summary>
	/// Creates levelUpData when it is missing so the level methods below have data to call through.
	/// </summary>
	public override void OnValidate()
	{
		base.OnValidate();
		if (levelUpData == null)
		{
			levelUpData = new LevelUpData();
		}
	}

	public float GetValue(int level)
	{
		return levelUpData.ComputeLevelValue(level, numNotches);
	}

	public void ComputeLevelValues(int level)
	{
		numNotches = levelUpData.ComputeLevelValue(level, numNotches);
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	public string GetLevelValueDescription(int level)
	{
		return levelUpData.ComputeLevelValue(level, numNotches).ToString();
	}
}
