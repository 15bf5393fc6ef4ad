/*
 * Inspects the chosen archetype's deck and fails the objective if it holds any heal or shield
 * defense card. Ability cards count too, since no AbilityCard filter applies here.
 */
using System.Linq;

public class WithoutDefenseCardsEquippedBrag : BragBase
{
	public override string TextTag
	{
		get
		{
			return "BRAG_NO_HEAL_SHIELD_EQUIPPED";
		}
	}

	public override string Description
	{
		get
		{
			return "BRAG_OBJECTIVE_NO_HEAL_SHIELD_EQUIPPED".Localise();
		}
	}

	public override void OnArchetypeChosen(Archetype archetype)
	{
		// A null archetype, a null deck or an empty deck leaves Failed unchanged.
		if (!Failed && archetype != null && archetype.Deck != null && archetype.Deck.Count > 0)
		{
			Failed = archetype.Deck.Any(x => x.CardType == Card.ECardType.Defense && (x.DefenseType == Card.ECardDefenseType.Heal ||
				x.DefenseType == Card.ECardDefenseType.Shield));
		}
	}
}
