/// <summary>
/// Fails the objective once any non-ability attack card with the neutral element is played. After
/// it fails, later cards are ignored.
/// </summary>
public class OnlyElementalDamageBrag : BragBase
{
	public override string TextTag
	{
		get
		{
			return "BRAG_ELEMENTAL_DAMAGE";
		}
	}

	public override string Description
	{
		get
		{
			return "BRAG_OBJECTIVE_ELEMENTAL_DAMAGE".Localise();
		}
	}

	public override void OnCardUsed(Card card)
	{
		if (!Failed && !card.AbilityCard && card.CardType == Card.ECardType.Attack &&
			card.CardElement == Card.ECardElement.Neutral)
		{
			Failed = true;
		}
	}
}
