/*
 * Tracks the elements of attack cards over one battle. The state is reset in OnBattleBegin,
 * updated in OnCardUsed and checked in OnBattleResolved. When AllowNonElementalDamage is false,
 * the brag also fails at the start if no player archetype has Element. It fails as well when any
 * non-ability attack card of another element is played, and Neutral counts as another element.
 */
using System.Linq;

public class SpecificElementalDamageBrag : BragBase {

	public Card.ECardElement Element;
	public bool AllowNonElementalDamage;

	bool ElementalDamageDealt = false;
	bool MatchingElementalDamageDealt = false;

	public override string TextTag {
		get {
			return AllowNonElementalDamage ? "BRAG_KILL_WITH_ELEMENT" : "BRAG_ELEMENTAL_DAMAGE_SPECIFIED";
		}
	}

	public override string Description {
		get {
			string elementString = GetLocalisedElement ();

			return AllowNonElementalDamage
				? string.Format("BRAG_OBJECTIVE_KILL_WITH_ELEMENT".Localise(), elementString)
				: string.Format("BRAG_OBJECTIVE_ELEMENTAL_DAMAGE_SPECIFIED".Localise(), elementString);
		}
	}

	public override string BattleLogText {
		get {
			// Passing the literal strings "{0}" and "{1}" back in keeps those placeholders in the
			// result for later formatting. The localised element then fills slot {2}.
			return string.Format (TextTag.Localise (), "{0}", "{1}", GetLocalisedElement ());
		}
	}

	public string GetLocalisedElement()
	{
		string elementString = Element.ToString ().ToUpperInvariant ();
		return string.Format ("ELEMENT_{0}", elementString).Localise ();
	}

	public override void OnBattleBegin() {
		Failed = false;
		ElementalDamageDealt = false;
		MatchingElementalDamageDealt = false;

		// 'elemental damage' bragtags fail when the player team does not include any
		// archetypes of the specified element
		if (!AllowNonElementalDamage && DungeonFlow.Instance != null && DungeonFlow.Instance.PlayerTeam != null &&
			DungeonFlow.Instance.PlayerTeam.Members != null &&
			!DungeonFlow.Instance.PlayerTeam.Members.Any (x => x.Archetype.elements.Contains (Element))) {
			Failed = true;
		}
	}

	public override void OnCardUsed(Card card) {
		// Neutral attacks never set either flag, so a battle won with Neutral attacks alone ends
		// with ElementalDamageDealt false.
		if (card.IsAttack () && card.CardElement != Card.ECardElement.Neutral) {
			ElementalDamageDealt = true;
			if (card.CardElement == Element) {
				MatchingElementalDamageDealt = true;
			}
		}

		// if 'AllowNonElementalDamage' is false then fail immediately when damage is dealt from a
		// non-ability card of the wrong element
		if (!Failed && !card.AbilityCard && !AllowNonElementalDamage && card.IsAttack () && card.CardElement != Element) {
			// Ability cards are exempt from this immediate fail, but their element still counts
			// toward the two flags above.
			Failed = true;
		}
	}

	public override void OnBattleResolved() {
		if (!Failed) {
			if (!ElementalDamageDealt) {
				Failed = true;
			}

			// For example, with Element Fire and only Water attacks played, ElementalDamageDealt
			// is true and MatchingElementalDamageDealt is false, so the brag fails.
			if (ElementalDamageDealt && !MatchingElementalDamageDealt) {
				Failed = true;
			}
		}
	}
}
