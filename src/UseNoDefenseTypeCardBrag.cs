/// <summary>
/// Forbids playing non-ability defense cards of the configured DefenseType, and the first such card
/// fails the objective for good.
/// </summary>
public class UseNoDefenseTypeCardBrag : BragBase
{
	public Card.ECardDefenseType DefenseType;

	public override string TextTag
	{
		get
		{
			switch (DefenseType)
			{
				case Card.ECardDefenseType.Shield:
					return "BRAG_NO_SHIELD";
				case Card.ECardDefenseType.Heal:
					return "BRAG_NO_HEAL";
				default:
					// Any type other than Shield or Heal gets this fixed, unlocalised placeholder,
					// and Description does the same.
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
					return "BRAG_OBJECTIVE_NO_SHIELD".Localise();
				case Card.ECardDefenseType.Heal:
					return "BRAG_OBJECTIVE_NO_HEAL".Localise();
				default:
					return "MISSING DEFENSE TYPE";
			}
		}
	}

	public override void OnCardUsed(Card card)
	{
		// Ability cards and defense cards of other types pass.
		if (!Failed && !card.AbilityCard && card.CardType == Card.ECardType.Defense && card.DefenseType == DefenseType)
		{
			Failed = true;
		}
	}
}
