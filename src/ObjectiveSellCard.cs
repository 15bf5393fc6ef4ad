/*
 * Counts sold cards that pass the inherited Match filter. Go opens card management, scoped to the
 * required archetype if any; when onboarding takes the event, nothing else happens.
 */
using UnityEngine;

public class ObjectiveSellCard : ObjectiveCards
{
	public int OnSellCard(Card card)
	{
		if (Match(card))
			return (AddProgress(1));

		return 0;
	}

	public override void	Go()
	{
		if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenCardManagement"))
		{
			if (GetRequiredPartyArchetype() == null)
				CardManagement.Instance.Open();
			else
				CardManagement.Instance.Open(GetRequiredPartyArchetype(), true);
		}
	}
	
	public override string Description
	{
		get
		{
			string description = string.Empty;
			
			if (quantity > 1)
				description = string.Format("Sell {0} ACTION cards".Localise("QS_SELL_ACTION_CARDS"), quantity);
			else
				description = ("Sell an ACTION card".Localise("QS_SELL_ACTION_CARD"));

            // The requirement text is appended only when it is non-empty.
            return GetRequirementString() == string.Empty ? description : description += GetRequirementString();
		}
	}
}
