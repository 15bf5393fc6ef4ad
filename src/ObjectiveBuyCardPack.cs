/*
 * An objective that counts card pack purchases, one per OnBuyCardPack call.
 */
using UnityEngine;

public class ObjectiveBuyCardPack : ObjectiveBase
{
    public override string Description
    {
        get
        {
            return string.Format(StringExtension.Localise("OBJECTIVE_BUY_CARD_PACK"), quantity);
        }
    }

    public int OnBuyCardPack()
    {
        return AddProgress(1);
    }

    public override void Go()
    {
        QuestUI.Instance.gameObject.GetComponent<StateMachine>().SendEvent("Quit");

        // The card shop opens directly only when onboarding did not handle the event.
        if (!Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenCardShop"))
            Shop.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "quests");
    }
}
