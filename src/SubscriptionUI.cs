/*
 * Drives the gem subscription popup from the StateMachine component's states Inactive, Purchase
 * and Collection. ShowPurchaseUI stores the offer and then fires Purchase; ShowCollectionUI fires
 * Collect. The state-change callback rewires the dismiss buttons and fills the texts from the
 * stored offer or the active subscription. An ActivationController toggles each panel and button
 * from a state predicate every frame and on each state change. The buy and renew buttons push the
 * connecting overlay and then start an in-app purchase through Shop.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public class SubscriptionUI : Singleton<SubscriptionUI>
{
	public GameObject ui;
	public Button buyButton;
	public Button noThanksButton;
	public Button dimmerButton;
	public Button collectButton;
	public Button renewButton;
	public GemOfferButton offerButton;
	public TextMeshProUGUI topText;
	public TextMeshProUGUI bonusDungeonKeys;
	public TextMeshProUGUI gemsQuantity;
	
	public Text bottomText;
	
	public GemSubscriptionOffer SubscriptionToBuy { get; set; }
	
	/// <summary>
	/// Each entry pairs an object with a predicate, and each Update call re-evaluates the
	/// predicates.
	/// </summary>
	private ActivationController activation = new ActivationController();
	
	protected override void Awake()
	{
		base.Awake();
		activation.Add(ui, () => GetComponent<StateMachine>().CurrentState != "Inactive");
		// Renew appears only in the Collection state and only while the subscription manager
		// allows renewal.
		activation.Add(renewButton.gameObject, () => GetComponent<StateMachine>().CurrentState == "Collection" && Singleton<SubscriptionsManager>.Instance.CanRenew());
		activation.Add(collectButton.gameObject, () => GetComponent<StateMachine>().CurrentState == "Collection");
		activation.Add(noThanksButton.gameObject, () => GetComponent<StateMachine>().CurrentState == "Purchase");
		activation.Add(buyButton.gameObject, () => GetComponent<StateMachine>().CurrentState == "Purchase");
		
		// Stays null until ShowPurchaseUI supplies an offer.
		SubscriptionToBuy = null;
	}
	
	protected override bool Persistent {
		get {
			return false;
		}
	}
	
	private void Start()
	{
		// These listeners are attached once here, while the no-thanks and dimmer handlers are
		// replaced on every state change.
		renewButton.onClick.AddListener(() => {
			Singleton<ConnectingUI>.Instance.Push();
			// Renewal buys the current subscription's discounted offer, not SubscriptionToBuy.
			Singleton<Shop>.Instance.BuyIAP(Singleton<SubscriptionsManager>.Instance.Subscription.discountedOffer);
		});
		buyButton.onClick.AddListener(() => {
			Singleton<ConnectingUI>.Instance.Push();
			Singleton<Shop>.Instance.BuyIAP(SubscriptionToBuy);
		});
		
		collectButton.onClick.AddListener(() => {
			Singleton<SubscriptionsManager>.Instance.DoCollect();
		});
	}
	
	private void Update()
	{
		activation.Update();
	}
	
	public void ShowPurchaseUI(GemSubscriptionOffer offer)
	{
		// The offer must be stored before the event, because the Purchase branch of the
		// state-change handler reads it.
		SubscriptionToBuy = offer;
		GetComponent<StateMachine>().SendEvent("Purchase");
	}
	
	public void ShowCollectionUI()
	{
		GetComponent<StateMachine>().SendEvent("Collect");
	}
	
	public bool IsActive()
	{
		return GetComponent<StateMachine>().CurrentState != "Inactive";
	}
	
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Updating at once makes the visible objects match the new state without waiting a frame.
		activation.Update();
		
		GemSubscriptionOffer offer = null;
		
		if (change.To == "Purchase")
		{
			offer = SubscriptionToBuy;
			
			offerButton.price.transform.parent.gameObject.SetActive(true);
			
			// Listeners are cleared first so that repeated visits do not stack duplicate handlers.
			noThanksButton.onClick.RemoveAllListeners();
			noThanksButton.onClick.AddListener(() => {
				GetComponent<StateMachine>().SendEvent("Deactivate");
			});
			
			// In Purchase the dimmer dismisses the popup; in Collection it collects instead.
			dimmerButton.onClick.RemoveAllListeners();
			dimmerButton.onClick.AddListener(() => {
				GetComponent<StateMachine>().SendEvent("Deactivate");
			});
			
			// Needs a non-null SubscriptionToBuy; the format arguments are the gem quantity, the
			// duration in days and the stamina bonus percentage.
			topText.text = string.Format("GEM_SUBSCRIPTION_DESCRIPTION".Localise(), offer.quantity, offer.DurationInDays, offer.maxStaminaIncreasePercentage);
			bottomText.text = "GEM_SUBSCRIPTION_DISCLAIMER".Localise();
		}
		else if (change.To == "Collection")
		{
			offer = Singleton<SubscriptionsManager>.Instance.Subscription;
			
			// The price display is hidden because the collection screen shows an owned
			// subscription.
			offerButton.price.transform.parent.gameObject.SetActive(false);

			dimmerButton.onClick.RemoveAllListeners();
			dimmerButton.onClick.AddListener(() => {
				Singleton<SubscriptionsManager>.Instance.DoCollect();
			});
			
			// Remaining time is converted to days by dividing the seconds by 86400, the number of
			// seconds in a day.
			topText.text = string.Format("GEM_SUBSCRIPTION_COLLECTION_TITLE".Localise(), offer.quantity, Singleton<SubscriptionsManager>.Instance.SecondsToSubscriptionEnd / 86400);
			
			// The renewal text follows the same CanRenew check that shows the renew button.
			if (Singleton<SubscriptionsManager>.Instance.CanRenew())
			{
				bottomText.text = string.Format("GEM_SUBSCRIPTION_RENEW".Localise(), offer.discountedOffer.DurationInDays, offer.discountedOffer.Price, offer.discountedOffer.maxStaminaIncreasePercentage);
			}
			else
			{
				bottomText.text = string.Empty;
			}
		}
		
		// Fields shared by both screens; other states leave them untouched.
		if (change.To == "Purchase" || change.To == "Collection")
		{
			offerButton.Offer = offer;
			
			bonusDungeonKeys.text = string.Format("GEM_SUBSCRIPTION_BONUS_STAMINA".Localise(), offer.maxStaminaIncreasePercentage);
			gemsQuantity.text = string.Format("x{0}", offer.quantity);
		}
	}
}
