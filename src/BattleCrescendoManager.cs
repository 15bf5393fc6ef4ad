/*
 * Manages an escalating buff for certain game modes, driven by a table that maps dungeon turn
 * thresholds to ability levels. The current turn from DungeonFlow selects entries from that table.
 * Current percentages are read from the first combatant's CrescendoBuff. The next percentage is
 * computed from the level of the earliest threshold still ahead. The table and buff are written
 * and read through the config interface, and config patches are applied on Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

public class BattleCrescendoManager : Singleton<BattleCrescendoManager>, IConfigResource
{
	[Serializable]
	public class AbilityLevelAtTurn
	{
		[JsonProperty(PropertyName = "gameTurn")]
		public int GameTurn;

		[JsonProperty(PropertyName = "abilityLevel")]
		public int AbilityLevel;
	}

	private class BattleCrescendoManagerConfig : ConfigBase
	{
		public string crescendoBuffId;

		public List<AbilityLevelAtTurn> abilityLevelsAtTurn;
	}

	public ArchetypeAbility CrescendoBuff;

	public List<AbilityLevelAtTurn> AbilityLevelsAtTurns;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// True only for Pit and GuildWarBattle; every other mode returns false.
	/// </summary>
	public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
	{
		if (gameMode != DungeonFlow.EGameMode.Pit)
		{
			return gameMode == DungeonFlow.EGameMode.GuildWarBattle;
		}
		return true;
	}

	public bool ShouldEnableUI()
	{
		return GetCurrentPercentageValue() > 0f;
	}

	/// <summary>
	/// Returns 0 when there is no Game, no combatants, or the first combatant has no buff.
	/// Otherwise it evaluates the buff's level curve at the next threshold's level, which is itself
	/// 0 when no later threshold exists.
	/// </summary>
	public float GetNextPercentageValue()
	{
		if ((bool)Game.Instance)
		{
			List<Combatant> combatants = Game.Instance.Combatants;
			if (combatants.Count > 0)
			{
				Combatant combatant = combatants[0];
				if ((bool)combatant && combatant.CrescendoBuff != null)
				{
					return combatant.CrescendoBuff.levelUpData.ComputeLevelValue(GetAbilityLevelNextAvailable(), 0);
				}
			}
		}
		return 0f;
	}

	public float GetCurrentPercentageValue()
	{
		if ((bool)Game.Instance)
		{
			List<Combatant> combatants = Game.Instance.Combatants;
			if (combatants.Count > 0)
			{
				Combatant combatant = combatants[0];
				if ((bool)combatant && combatant.CrescendoBuff != null)
				{
					return combatant.CrescendoBuff.PercentageValue;
				}
			}
		}
		return 0f;
	}

	/// <summary>
	/// Example: with thresholds at turns 3 and 7 and current turn 4, the result is 7 - 4 = 3. It
	/// returns -1 when there is no DungeonFlow or no threshold after the current turn.
	/// </summary>
	public int GetRemainingTurnsUntilPercentageChange()
	{
		AbilityLevelsAtTurns.OrderBy((AbilityLevelAtTurn x) => x.GameTurn);
		if ((bool)Singleton<DungeonFlow>.Instance)
		{
			int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
			// The comparison is strict, so a threshold equal to the current turn counts as already
			// reached and is excluded here.
			List<AbilityLevelAtTurn> list = AbilityLevelsAtTurns.FindAll((AbilityLevelAtTurn x) => x.GameTurn > currentTurn);
			if (list != null && list.Count > 0)
			{
				int min = list.Min((AbilityLevelAtTurn x) => x.GameTurn);
				return min - currentTurn;
			}
		}
		return -1;
	}

	private int GetAbilityLevelNextAvailable()
	{
		AbilityLevelsAtTurns.OrderBy((AbilityLevelAtTurn x) => x.GameTurn);
		if ((bool)Singleton<DungeonFlow>.Instance)
		{
			int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
			List<AbilityLevelAtTurn> list = AbilityLevelsAtTurns.FindAll((AbilityLevelAtTurn x) => x.GameTurn > currentTurn);
			if (list != null && list.Count > 0)
			{
				// Sorting the filtered list picks the earliest future threshold whatever order the
				// table is stored in.
				return list.OrderBy((AbilityLevelAtTurn x) => x.GameTurn).First().AbilityLevel;
			}
		}
		return 0;
	}

	public int GetAbilityLevelForCurrentTurn()
	{
		AbilityLevelsAtTurns.OrderBy((AbilityLevelAtTurn x) => x.GameTurn);
		if ((bool)Singleton<DungeonFlow>.Instance)
		{
			int currentTurn = Singleton<DungeonFlow>.Instance.CurrentTurn;
			List<AbilityLevelAtTurn> list = AbilityLevelsAtTurns.FindAll((AbilityLevelAtTurn x) => x.GameTurn <= currentTurn);
			if (list != null && list.Count > 0)
			{
				// Returns the highest level among all reached thresholds, not the level of the
				// most recent one. For example, entries (turn 2, level 5) and (turn 6, level 3) at
				// turn 8 yield 5.
				return list.Max((AbilityLevelAtTurn x) => x.AbilityLevel);
			}
		}
		return 0;
	}

	public void GetConfig(ref ConfigBase configBase)
	{
		configBase = new BattleCrescendoManagerConfig();
		BattleCrescendoManagerConfig obj = configBase as BattleCrescendoManagerConfig;
		// The config object holds the same list reference as this manager, not a copy.
		obj.abilityLevelsAtTurn = AbilityLevelsAtTurns;
		obj.crescendoBuffId = ConfigBase.Save(CrescendoBuff);
	}

	public void LoadConfig(object configBase)
	{
		BattleCrescendoManagerConfig battleCrescendoManagerConfig = configBase as BattleCrescendoManagerConfig;
		// The cast uses as, so a config of another type becomes null and the field access then
		// throws.
		AbilityLevelsAtTurns = battleCrescendoManagerConfig.abilityLevelsAtTurn;
		CrescendoBuff = ConfigBase.Load<ArchetypeAbility>(battleCrescendoManagerConfig.crescendoBuffId);
	}

	public string Id => configId?.Value;

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	/// <summary>
	/// Unity calls Reset in the editor when the component is added or reset, so each new instance
	/// gets a fresh id.
	/// </summary>
	private void Reset()
	{
		ResetId();
	}

	protected override void Awake()
	{
		base.Awake();
		// Patches are applied after base.Awake, and they are skipped when no ConfigPatchManager
		// instance exists.
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BattleCrescendoManagerConfig>(this, force: false);
		}
	}
}
