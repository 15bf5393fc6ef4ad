using System.Collections.Generic;

/// <summary>
/// With killOnlyOne, at least one death must come from Effect. Otherwise every death must.
/// </summary>
public class KillArchetypesWithEffectBrag : BragBase {

	public Card.ECardEffect Effect;
	public bool killOnlyOne;

	readonly List<Archetype> ArchetypesKilledByEffect = new List<Archetype> ();
	readonly List<Archetype> DeadArchetypes = new List<Archetype> ();

	string EffectToUpperString {
		get {
			return Effect.ToString().ToUpperInvariant();
		}
	}

	public override string Description {
		get {
			if (killOnlyOne) {
				return string.Format ("BRAG_OBJECTIVE_SINGLE_{0}", EffectToUpperString).Localise ();
			}
			return string.Format ("BRAG_OBJECTIVE_{0}", EffectToUpperString).Localise ();
		}
	}

	public override string BattleLogText {
		get {
			return string.Format ("BRAG_{0}", EffectToUpperString).Localise ();
		}
	}

	public override void OnBattleBegin() {
		DeadArchetypes.Clear ();
		ArchetypesKilledByEffect.Clear ();
		// All state is per battle. Without this reset, kills and a failure from the previous
		// battle would carry over.
		Failed = false;
	}

	public override void OnArchetypeKilledByEffect(Combatant combatant, List<Card.ECardEffect> effects) {
		if (combatant.Archetype == null) {
			return;
		}

		// Every death is counted here, whether or not Effect caused it.
		DeadArchetypes.Add (combatant.Archetype);

		if (effects.Contains(Effect)) {
			if (!ArchetypesKilledByEffect.Contains (combatant.Archetype)) {
				ArchetypesKilledByEffect.Add (combatant.Archetype);
			}
		} else {
			if (killOnlyOne) {
				// if we have not yet killed an archetype via the required effect type, and all archetypes
				// in the opponent team are dead, then the brag has failed.
				if (DeadArchetypes.Count >= DungeonFlow.Instance.OpponentTeam.Members.Count && ArchetypesKilledByEffect.Count == 0) {
					Failed = true;
				}
			} else {
				Failed = true;
			}
		}
	}

	public override void OnArchetypeResurrected(Combatant combatant) {
		// 'kill all heroes/monsters' bragtags apply to resurrected combatants, so remove them from
		// the 'DeadArchetypes' list so that they must be killed again
		bool removedFromDead = DeadArchetypes.Remove (combatant.Archetype);

		if (ArchetypesKilledByEffect.Contains (combatant.Archetype)) {
			ArchetypesKilledByEffect.Remove (combatant.Archetype);
		}

		if (killOnlyOne) {
			// if a combatant is resurrected then unset the brag fail flag
			if (removedFromDead) {
				Failed = false;
			}
		} else {
			// Failure clears only when every remaining death came from Effect. For example,
			// resurrecting the one wrong-effect victim leaves 2 of 2.
			if (ArchetypesKilledByEffect.Count == DeadArchetypes.Count) {
				Failed = false;
			}
		}
	}
}
