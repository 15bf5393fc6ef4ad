/*
 * The brag fails as soon as a chosen archetype rates zero or higher against the opponent's
 * elements. Outside guild war battles the element list stays empty, so the rating is taken against
 * no elements at all.
 */
using System.Collections.Generic;

public class ElementallyWeakArchetypesBrag : BragBase {
	public override string TextTag { get { return "BRAG_WEAKER_HEROES"; } }

	public override string Description {
		get { return "BRAG_OBJECTIVE_WEAKER_HEROES".Localise(); }
	}

	public override void OnArchetypeChosen(Archetype archetype) {
		if (!Failed) {
			List<Card.ECardElement> opponentElements = new List<Card.ECardElement> ();
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle) {
				GuildController.Instance.GetOpponentElements(ref opponentElements);
			}

			int elementScore = archetype.RateAgainstElements(opponentElements);
			if (elementScore >= 0) {
				Failed = true;
			}
		}
	}
}
