/*
 * Card-upgrade quest objective built on ObjectiveCards, whose Match and requirement-string helpers
 * decide which cards count. OnUpgradeCard credits the number of levels gained rather than one
 * step. Go opens card management, narrowed to the required party hero when there is one, unless
 * onboarding takes the event.
 */
using System;

public class ObjectiveUpgradeCards : ObjectiveCards
{
	public override string Description
	{
		get
		{
			string s = string.Empty;
			if(quantity > 1)
			{
				s = string.Format("Level Up ACTION cards {0} times".Localise("QS_UPGRADE_CARDS_TIMES"),quantity);
			}
			else
			{
				s = "Level Up an ACTION card".Localise("QS_UPGRADE_CARD");
			}
			return GetRequirementString() == string.Empty ? s : s + GetRequirementString();
		}
	}
	
	public int OnUpgradeCard(Card card, int levels)
	{
		int v = Progress;
		if(Match(card))
		{
			v += levels;
		}
		// A matching card upgraded by 2 levels passes 2; a non-matching card passes 0.
		return AddProgress(v - Progress);
	}
	
    public override void Go()
    {
		if(!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("ObjectiveOpenCardManagement"))
		{
	        if (GetRequiredPartyArchetype() == null)
	        {
				Singleton<CardManagement>.Instance.Open();
	        }
	        else
	        {
	            Singleton<CardManagement>.Instance.Open(GetRequiredPartyArchetype(), true);
	        }
		}
		else
		{
			Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
    }
}
