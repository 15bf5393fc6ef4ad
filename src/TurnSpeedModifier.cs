/*
 * Abstract base for effects that change turn speed either by whole notches or by a percentage, as
 * UseNotches selects. levelUpData scales whichever value is active. The static helpers combine
 * many modifiers: factors add their offsets from 1, and directed notches add as signed counts.
 */
using AdvancedInspector;
using System.Collections.Generic;
using UnityEngine;

[AddComponentMenu("Card/Effects/Turn Speed Modifier")]
public abstract class TurnSpeedModifier : CardEffectBase, ICardLevelUp
{
	protected class TurnSpeedModifierConfig : CardEffectBaseConfig
	{
		public float percentageValue;

		public int numNotches;

		public LevelUpData levelUpData;

		public bool useNotches;
	}

	/// <summary>
	/// Inspect names a method, so this field is shown only while IsUsingPercentages returns true;
	/// numNotches works the same way with IsUsingNotches.
	/// </summary>
	[Inspect("IsUsingPercentages")]
	public float percentageValue;

	public LevelUpData levelUpData;

	public bool UseNotches = true;

	[Inspect("IsUsingNotches")]
	public int numNotches = 1;

	/// <summary>
	/// Signed notch shift that GetCombinedNotches adds across modifiers.
	/// </summary>
	protected int directedNotches;

	/// <summary>
	/// Speed multiplier read by GetCombinedFactor; this class only reads it.
	/// </summary>
	protected float factor;

	public bool IsUsingNotches()
	{
		return UseNotches;
	}

	public bool IsUsingPercentages()
	{
		return !UseNotches;
	}

	public int DirectedNotches
	{
		get
		{
			return directedNotches;
		}
		set
		{
			directedNotches = value;
		}
	}

	public float Factor
	{
		get
		{
			return factor;
		}
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new TurnSpeedModifierConfig();
		}
		base.GetConfig(ref o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		turnSpeedModifierConfig.percentageValue = percentageValue;
		turnSpeedModifierConfig.numNotches = numNotches;
		turnSpeedModifierConfig.levelUpData = levelUpData;
		turnSpeedModifierConfig.useNotches = UseNotches;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		TurnSpeedModifierConfig turnSpeedModifierConfig = o as TurnSpeedModifierConfig;
		percentageValue = turnSpeedModifierConfig.percentageValue;
		numNotches = turnSpeedModifierConfig.numNotches;
		levelUpData = turnSpeedModifierConfig.levelUpData;
		UseNotches = turnSpeedModifierConfig.useNotches;
	}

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
		if (UseNotches)
		{
			return levelUpData.ComputeLevelValue(level, numNotches);
		}
		return levelUpData.ComputeLevelValue(level, percentageValue);
	}

	public static float GetCombinedFactor(List<TurnSpeedModifier> modifiers)
	{
		// Each factor contributes its distance from 1, so 1.5 and 0.8 combine to 1 + 0.5 - 0.2 =
		// 1.3; the sum is clamped at 0 so the result is never negative.
		float combinedFactor = 1f;
		for (int i = 0; i < modifiers.Count; i++)
		{
			TurnSpeedModifier turnSpeedModifier = modifiers[i];
			combinedFactor += turnSpeedModifier.Factor - 1f;
		}
		return Mathf.Max(0f, combinedFactor);
	}

	public static int GetCombinedNotches(List<TurnSpeedModifier> modifiers)
	{
		int combinedNotches = 0;
		for (int i = 0; i < modifiers.Count; i++)
		{
			TurnSpeedModifier turnSpeedModifier = modifiers[i];
			combinedNotches += turnSpeedModifier.directedNotches;
		}
		return combinedNotches;
	}

	public void ComputeLevelValues(int level)
	{
		// Only the active value is replaced by its level value; the other is left as it is.
		if (UseNotches)
		{
			numNotches = levelUpData.ComputeLevelValue(level, numNotches);
		}
		else
		{
			percentageValue = levelUpData.ComputeLevelValue(level, percentageValue);
		}
	}

	public LevelUpData GetData()
	{
		return levelUpData;
	}

	/// <summary>
	/// Notch mode uses the localised NOTCHES_DURATION format; percentage mode appends a percent
	/// sign to the number.
	/// </summary>
	public string GetLevelValueDescription(int level)
	{
		if (UseNotches)
		{
			int notches = levelUpData.ComputeLevelValue(level, numNotches);
			return string.Format("NOTCHES_DURATION".Localise(), notches);
		}
		return levelUpData.ComputeLevelValue(level, percentageValue).ToString() + "%";
	}
}
