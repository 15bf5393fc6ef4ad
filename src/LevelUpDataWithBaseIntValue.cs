/*
 * Adds a global integer base for the level-up category to the local baseValue and feeds the sum
 * into LevelUpData.
 */
using UnityEngine;

[System.Serializable]
public class LevelUpDataWithBaseIntValue {
    public int baseValue;
    public LevelUpData levelUpData;
	
	public int GetBaseValue() {
    	Globals globals = Globals.GetGlobals();
		// Starts at 0, so if GetBaseIntValue does not write to it, only baseValue is used.
		int value = 0;
		globals.GetBaseIntValue(levelUpData.category, ref value);
		return value + baseValue;
	}

    public int ComputeLevelValue(int level) {
        return (int) levelUpData.ComputeLevelValue(level, (float) GetBaseValue());
    }

    public float ComputeFloatLevelValue(int level) {
        return levelUpData.ComputeLevelValue(level, (float) GetBaseValue());
    }
}
