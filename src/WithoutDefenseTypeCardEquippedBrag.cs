/*
 * Fails the objective when the chosen archetype's deck contains any defense card of the configured
 * DefenseType. Unlike the played-card check, every deck card counts, ability cards included.
 */
using System.Linq;

public class WithoutDefenseTypeCardEquippedBrag : BragBase
{
	public Card.ECardDefenseType DefenseType;

	public override string TextTag
	{
		get
		{
			switch (DefenseType)
			{
				case Card.ECardDefenseType.Shield:
					return "BRAG_NO_SHIELD_EQUIPPED";
				case Card.ECardDefenseType.Heal:
					return "BRAG_NO_HEAL_EQUIPPED";
				default:
					// Any type but Shield or Heal returns this unlocalised placeholder, as
					// Description does.
					return "MISSING DEFENSE TYPE";
			}
		}
	}

	public override string Description
	{
		get
		{
			switch (DefenseType)
			{
				case Card.ECardDefenseType.Shield:
					return "BRAG_OBJECTIVE_NO_SHIELD_EQUIPPED".Localise();
				case Card.ECardDefenseType.Heal:
					return "BRAG_OBJECTIVE_NO_HEAL_EQUIPPED".Localise();
				default:
					return "MISSING DEFENSE TYPE";
			}
		}
	}

	public override void OnArchetypeChosen(Archetype archetype)
	{
		// A null archetype, a null deck or an empty deck skips the check, so Failed stays as it
		// was.
		if (!Failed && archetype != null && archetype.Deck != null && archetype.Deck.Count > 0)
		{
			Failed = archetype.Deck.Any(x => x.CardType == Card.ECardType.Defense && x.DefenseType == DefenseType);
		}
	}
}
