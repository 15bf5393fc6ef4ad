/*
 * Shows one premium-time item as a purchasable entry and routes its button to
 * PremiumTime.BuyPremiumTime. Assigning the PremiumTimeItem property fills the duration and price
 * labels at once.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PremiumTimeItemUI : MonoBehaviour {

    private PremiumTimeItem premiumTimeItem;
    public TextMeshProUGUI duration;
    public TextMeshProUGUI price;
    public Button button;

    public PremiumTimeItem PremiumTimeItem {
        get {
            return premiumTimeItem;
        }
        // Each unit picks a localised format string and fills in the duration. Any other unit
        // leaves the duration text as it was.
        set {
            premiumTimeItem = value;
            switch(value.unit) {
                case global::PremiumTimeItem.EDurationUnit.Days:
                    duration.text = string.Format("PREMIUM_TIME_DAYS".Localise(), premiumTimeItem.duration.ToString());
                    break;
                case global::PremiumTimeItem.EDurationUnit.Hours:
                    duration.text = string.Format("PREMIUM_TIME_HOURS".Localise(), premiumTimeItem.duration.ToString());
                    break;
                case global::PremiumTimeItem.EDurationUnit.Minutes:
                    duration.text = string.Format("PREMIUM_TIME_MINUTES".Localise(), premiumTimeItem.duration.ToString());
                    break;
            }
            // The price label is optional.
            if(price) {
                price.text = premiumTimeItem.price.ToString();
            }
        }
    }

    void Start() {
        if(button) {
            // Existing listeners are cleared so that only this purchase handler remains. A click
            // is ignored until an item has been assigned.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => {
                if(Singleton<PremiumTime>.Instance != null && premiumTimeItem != null) {
                    Singleton<PremiumTime>.Instance.BuyPremiumTime(premiumTimeItem);
                }
            });
        }
    }

    public void ShowInfoMessage() {
        // Only the duration number is passed to the info template, not its unit.
        string msg = string.Format("PREMIUM_TIME_ITEM_INFO".Localise(), premiumTimeItem.duration);
        Singleton<MessageBoxManager>.Instance.Enqueue(msg, true, new System.Collections.Generic.List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
    }
}
