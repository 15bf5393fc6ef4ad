/// <summary>
/// Fails the objective when a non-ability defense card whose defense type is heal or shield is
/// played. Other defense types do not affect it.
/// </summary>
public class UseNoDefenseCardsBrag : BragBase
{
	public override string TextTag
	{
		get
		{
			return "BRAG_NO_HEAL_SHIELD";
		}
	}

	public override string Description
	{
		get
		{
			return "BRAG_OBJECTIVE_NO_HEAL_SHIELD".Localise();
		}
	}

	public override void OnCardUsed(Card card)
	{
		if (!Failed && !card.AbilityCard && card.CardType == Card.ECardType.Defense)
		{
			if (card.DefenseType == Card.ECardDefenseType.Heal || card.DefenseType == Card.ECardDefenseType.Shield)
			{
				Failed = true;
			}
		}
	}
}
