/*
 * Keeps two lists of brag objects and passes each battle event on to every brag in both. Regular
 * brags are added once, with duplicates ignored, and are never removed. Daily-quest brags can be
 * added and removed freely. Each event method copies both lists into a new list before looping, so
 * a brag that registers or deregisters another brag during a callback does not change the list
 * being enumerated. Completion is looked up by brag id against the regular list only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BragManager : Singleton<BragManager> {
	/// <summary>
	/// Nothing in this class removes entries, so a registered brag keeps receiving events for the
	/// life of this persistent singleton.
	/// </summary>
	readonly List<BragBase> ActiveBrags = new List<BragBase>();
	readonly List<BragBase> ActiveDailyQuestBrags = new List<BragBase>();

	protected override bool Persistent { get { return true; } }

	public int TotalBattleKeysAwarded { get; set; }
	public bool WasAwardedBattleKey { get; set; }

	/// <summary>
	/// This is the plain negation of IsBragCompleted, so an id that matches no registered brag
	/// counts as failed.
	/// </summary>
	public bool IsBragFailed(string bragId) {
		return !IsBragCompleted (bragId);
	}

	public bool IsBragCompleted(string bragId) {
		// Checks only ActiveBrags, so daily-quest brags never count here. If several brags share
		// an id, one completed brag is enough to return true.
		return ActiveBrags.Where (x => x.Id == bragId).Any (x => x.Completed);
	}

	public void RegisterBrag(BragBase brag) {
		if (!ActiveBrags.Contains (brag)) {
			ActiveBrags.Add (brag);
		}
	}

	public void RegisterDailyQuestBrag(BragBase brag) {
		// There is no duplicate check here, so a brag added twice receives each event twice.
		// DeregisterDailyQuestBrag removes only one occurrence of it.
		ActiveDailyQuestBrags.Add (brag);
	}

	public void DeregisterDailyQuestBrag(BragBase brag) {
		if (ActiveDailyQuestBrags.Contains (brag)) {
			ActiveDailyQuestBrags.Remove (brag);
		}
	}

	public void OnCardUsed(Card card) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		// Regular brags come first in the copy, so they handle each event before any daily-quest
		// brag does.
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnCardUsed (card);
		}
	}

	public void OnArchetypeChosen(Archetype archetype) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnArchetypeChosen (archetype);
		}
	}

	public void OnCheckArchetypeHealth() {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnCheckArchetypeHealth ();
		}
	}

	public void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnArchetypeKilledByEffect (combatant, effects);
		}
	}

	public void OnArchetypeResurrected(Combatant combatant) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnArchetypeResurrected (combatant);
		}
	}

	public void OnTurnsElapsed(int turns) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnTurnsElapsed (turns);
		}
	}

	public void OnBattleResolved() {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnBattleResolved ();
		}
	}

	public void OnBattleBegin() {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnBattleBegin ();
		}
	}

	public void OnBattleEnd(DungeonFlow.EGameMode gameMode, bool victory) {
		List<BragBase> bragsCopy = new List<BragBase> (ActiveBrags);
		bragsCopy.AddRange (ActiveDailyQuestBrags);
		foreach (BragBase brag in bragsCopy) {
			brag.OnBattleEnd (gameMode, victory);
		}
	}
}
