/*
 * Counts cards placed in a deck that pass the inherited Match filter; Go opens card management,
 * scoped to the required archetype when there is one, unless onboarding takes the event.
 */
using UnityEngine;

public class ObjectivePutCardInDeck : ObjectiveCards
{
	public int OnPutCardInDeck(Card card)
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
		else
			QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Quit");
	}

	public override string Description
	{
		get
		{
			string description = string.Empty;
			
			if (quantity > 1)
				description = string.Format("Put {0} ACTION cards in one of your Heroes' DECK".Localise("QS_PUT_ACTION_CARDS_IN_DECK"), quantity);
			else
				description = ("QS_PUT_ACTION_CARD_IN_DECK".Localise());

            // The requirement text is appended only when it is non-empty.
            return GetRequirementString() == string.Empty ? description : description += GetRequirementString();
		}
	}
}
