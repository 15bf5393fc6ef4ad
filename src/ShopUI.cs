/*
 * Drives the shop screen: a category button sets ContentFilter and the background color, then
 * Refresh clears itemsList and rebuilds it with one prefab instance for each pack, gem offer,
 * gacha box, special offer or premium time item in that category. Most widgets are not shown or
 * hidden directly; Start registers predicates with an ActivationController, and Update
 * re-evaluates them every frame, so visibility follows Shop.Ready, the filter, showDetails and the
 * gacha box state machine. Shared state with gachaBoxUI runs through previewGachaBox,
 * CanReturnToShop and SM events, and Back routes to that machine whenever it is not "Inactive".
 * Awake hides ui, so the screen appears only once Open is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ShopUI : Singleton<ShopUI> {
	/// <summary>
	/// Hides the shop root so nothing shows until Open, and clears the flag that suppresses the
	/// special offers button.
	/// </summary>
	protected override void Awake() {
		base.Awake();
		ui.SetActive(false);
		DisableSpecialOffersButton = false;
	}

	public UnityEngine.UI.HorizontalLayoutGroup itemsList;
	public TextMeshProUGUI contactingStoreText;
	public GameObject cardPackPrefab;
	public GameObject gemPackPrefab;
    public GameObject subscriptionPackPrefab;
	public GameObject specialOfferPackPrefab;
	public GameObject gachaBoxOfferPrefab;
	public GameObject premiumTimeItemPrefab;
	public Button backButton;
	public Button dimmerButton;
	public TextMeshProUGUI nextTier;

	public Color cardPacksBackgroundColor, gemOffersBackgroundColor, materialsBackgroundColor, specialOffersBackgroundColor, premiumTimeBackgroundColor;
	public Image background;

	public Button cardPacksButton;
	public Button gemOffersButton;
	public Button materialsButton;
	public Button specialOffersButton;
	public Button premiumTimeButton;
	public TextMeshProUGUI offersEndText;
	public GameObject alertBadge;
	public GameObject details;
	public TextMeshProUGUI description;

	public GameObject rewardsPrefab;

	public GameObject lore;
	public GameObject ui;
	public GameObject mainUI;
	public GameObject content;

	[AdvancedInspector.CollectionAttribute (typeof(BaseShopPack.EPackType))]
	public List<Sprite> PackSprites;

    [AdvancedInspector.CollectionAttribute (typeof(IAPOffer.EOfferType))]
    public List<Sprite> GemOfferSprites;

    /// <summary>
    /// Read only by the details activation predicate; ShowDetails and HideDetails flip it, and the
    /// panel changes on the next Update.
    /// </summary>
    bool showDetails;

    /// <summary>
    /// GachaBox and WarBox are never rendered as pages of their own: Refresh uses them to pick a
    /// box, start its intro, and then rewrites the filter to SpecialOffers.
    /// </summary>
    public enum ShopContentFilter {
        Gems,
        Cards,
        Materials,
        SpecialOffers,
        GachaBox,
        WarBox,
		PremiumTime,
	}

	public ShopUI.ShopContentFilter ContentFilter {
		get;
		set;
	}

	/// <summary>
	/// Holds the visibility predicates registered in Start; Update calls activation.Update every
	/// frame to apply them.
	/// </summary>
	private ActivationController activation = new ActivationController();

	public GachaBoxUI gachaBoxUI;

	public GameObject fragmentsPricesContainer, gemsPricesContainer;
	public TextMeshProUGUI fragmentsText, gemsText;

	public Button fragmentsPricesButton, gemsPricesButton;
	public Color priceButtonSelectedColor, priceButtonNotSelectedColor;
	/// <summary>
	/// Set through SelectCurrency and read by AddShopPackButton, so buttons created later show
	/// prices in the currency already chosen.
	/// </summary>
	public Globals.ECurrency selectedCurrency { get; set; }

	public TextMeshProUGUI premiumTimeRemaining;

	/// <summary>
	/// When true, the special offers button stays hidden even while the shop has special offers.
	/// </summary>
	public bool DisableSpecialOffersButton { get; set; }

	/// <summary>
	/// Start wires predicates and listeners and sets the filter to Cards, but calls no Refresh, so
	/// the list stays empty until Open or a category button rebuilds it.
	/// </summary>
	void Start() {
		backButton.onClick.AddListener(() => Back());
		dimmerButton.onClick.AddListener(() => Back());

		// These two rules work as a pair. On Gems with the shop not ready, the message shows and
		// the list hides. On Cards with the shop not ready, the list still shows. The list also
		// hides whenever a gacha box is active.
		activation.Add(contactingStoreText.gameObject, () => !Shop.Ready && ContentFilter == ShopUI.ShopContentFilter.Gems);
		activation.Add(itemsList.gameObject, () => (Shop.Ready || (ContentFilter != ShopUI.ShopContentFilter.Gems && ContentFilter != ShopUI.ShopContentFilter.SpecialOffers)) && gachaBoxUI.SM.CurrentState == "Inactive");
		// These predicates always return false, so these objects stay hidden.
		activation.Add(nextTier.gameObject, () => false);
		activation.Add(offersEndText.gameObject, () => false);
		activation.Add(alertBadge.gameObject, () => false);
		activation.Add (details, () => showDetails, true);
        // Every category button hides while the gacha box machine is not "Inactive". Materials
        // also needs at least one material pack, and premium time needs the "UnlockMoreLootButton"
        // onboarding step completed.
        activation.Add(cardPacksButton.gameObject, () => Singleton<Shop>.Instance != null && gachaBoxUI.SM.CurrentState == "Inactive");
        activation.Add(gemOffersButton.gameObject, () => Singleton<Shop>.Instance != null && gachaBoxUI.SM.CurrentState == "Inactive");
        activation.Add(materialsButton.gameObject, () => Singleton<Shop>.Instance != null && gachaBoxUI.SM.CurrentState == "Inactive" && Singleton<Shop>.Instance.MaterialPacks.Count > 0);
        activation.Add(specialOffersButton.gameObject, () => Singleton<Shop>.Instance != null && Singleton<Shop>.Instance.HasSpecialOffers() && !DisableSpecialOffersButton && gachaBoxUI.SM.CurrentState == "Inactive");
        activation.Add(premiumTimeButton.gameObject, () => Singleton<Shop>.Instance != null && gachaBoxUI.SM.CurrentState == "Inactive" && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("UnlockMoreLootButton"));
        activation.Add(lore, () => false);
		// Content stays visible during a gacha box only when CanReturnToShop is true, which the
		// special offers click sets; a box opened automatically by Refresh sets it to false.
		activation.Add(mainUI, () => !gachaBoxUI.IsShowingReward());
		activation.Add(content, () => gachaBoxUI.SM.CurrentState == "Inactive" || gachaBoxUI.CanReturnToShop);
		// The currency toggles and counters appear only on the Cards page, once the shop is ready
		// and it allows fragment prices.
		activation.Add(fragmentsPricesContainer, () => Shop.Ready && ContentFilter == ShopUI.ShopContentFilter.Cards && Singleton<Shop>.Instance.CanShowFragments());
		activation.Add(gemsPricesContainer, () => Shop.Ready && ContentFilter == ShopUI.ShopContentFilter.Cards && Singleton<Shop>.Instance.CanShowFragments());
		activation.Add(premiumTimeRemaining.gameObject, () => Shop.Ready && ContentFilter == ShopUI.ShopContentFilter.PremiumTime && Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled());

		// Each category button follows the same pattern: set the filter, set the matching
		// background color, then Refresh to rebuild the list.
		cardPacksButton.onClick.AddListener(() => {
			ContentFilter = ShopUI.ShopContentFilter.Cards;
			background.color = cardPacksBackgroundColor;

            Refresh();

            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenCardShop");
        });

		gemOffersButton.onClick.AddListener(() => {
			ContentFilter = ShopUI.ShopContentFilter.Gems;
			background.color = gemOffersBackgroundColor;

            Refresh();
		});

		materialsButton.onClick.AddListener(() => {
			ContentFilter = ShopUI.ShopContentFilter.Materials;
			background.color = materialsBackgroundColor;

			Refresh();
        });

		specialOffersButton.onClick.AddListener(() => {
			ContentFilter = ShopUI.ShopContentFilter.SpecialOffers;
			background.color = specialOffersBackgroundColor;

            Refresh();
        });

		premiumTimeButton.onClick.AddListener(() => {
			ContentFilter = ShopUI.ShopContentFilter.PremiumTime;
			background.color = premiumTimeBackgroundColor;

			Refresh();
		});

		fragmentsPricesButton.onClick.RemoveAllListeners();
		fragmentsPricesButton.onClick.AddListener(() => {
			// The guard skips reselecting the currency that is already active.
			if(selectedCurrency != Globals.ECurrency.Fragments) {
				SelectCurrency(Globals.ECurrency.Fragments);
			}
		});

		gemsPricesButton.onClick.RemoveAllListeners();
		gemsPricesButton.onClick.AddListener(() => {
			if(selectedCurrency != Globals.ECurrency.Gems) {
				SelectCurrency(Globals.ECurrency.Gems);
			}
		});

		fragmentsText.text = Session.Instance.Player.Fragments.ToString();
		gemsText.text = Session.Instance.Player.Gems.ToString();

		// At this point no pack buttons exist, so this only sets the toggle colors and the default
		// that new buttons read.
		SelectCurrency(Globals.ECurrency.Gems);

		ContentFilter = ShopUI.ShopContentFilter.Cards;
    }

	/// <summary>
	/// Pushes the currency to each child that has a ShopPackButton; other children, such as gem
	/// offers, are left untouched. Toggle colors change only for Fragments or Gems, so any other
	/// currency leaves them as they were.
	/// </summary>
	public void SelectCurrency(Globals.ECurrency currency) {
		selectedCurrency = currency;
		foreach (Transform t in itemsList.transform) {
			if (t.gameObject.GetComponent<ShopPackButton>() != null) {
				t.gameObject.GetComponent<ShopPackButton>().ShowPrice(currency);
			}
		}

		if (selectedCurrency == Globals.ECurrency.Fragments) {
			fragmentsPricesButton.GetComponent<Image>().color = priceButtonSelectedColor;
			gemsPricesButton.GetComponent<Image>().color = priceButtonNotSelectedColor;
		} else if (selectedCurrency == Globals.ECurrency.Gems) {
			fragmentsPricesButton.GetComponent<Image>().color = priceButtonNotSelectedColor;
			gemsPricesButton.GetComponent<Image>().color = priceButtonSelectedColor;
		}
	}

    /// <summary>
    /// While the gacha box UI is inactive, Back closes the shop through its state machine;
    /// otherwise it only steps the gacha box machine back, so a box is exited before the shop.
    /// </summary>
    public void Back() {
		if (gachaBoxUI.SM.CurrentState == "Inactive") {
			Singleton<Shop>.Instance.GetComponent<StateMachine>().SendEvent("Close");

		} else {
			gachaBoxUI.SM.SendEvent("Back");
		}
	}

    /// <summary>
    /// Sets the text at once; the panel itself appears on the next Update through the activation
    /// predicate.
    /// </summary>
    public void ShowDetails(string text) {
		showDetails = true;
		this.description.text = text;
	}

	public void HideDetails() {
		showDetails = false;
	}

	void Update () {
		activation.Update ();

		if(ContentFilter == ShopUI.ShopContentFilter.PremiumTime
			&& Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled()) {

			// Remaining time is cast to whole seconds before formatting, e.g. 3725.9 becomes 3725,
			// which is 1:02:05 fed to the localised format.
			TimeSpan ts = new TimeSpan(0, 0, (int)Session.Instance.Player.PremiumTimeRemaining);
            premiumTimeRemaining.text = string.Format("PREMIUM_TIME_LEFT".Localise(), ts);
        }
    }

    // Checks if there is any other UI that has priority over the shop
    public bool IsValidToDisplay() {
        if (CardOpeningUI.IsActive()) {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Creates a card pack button under itemsList; passing false to SetParent keeps the prefab's
    /// local layout instead of its world position.
    /// </summary>
    void AddShopPackButton(BaseShopPack pack) {
		GameObject newItem = Instantiate(cardPackPrefab);

		newItem.transform.SetParent(this.itemsList.transform, false);

		newItem.GetComponent<ShopPackButton>().Pack = pack;
		newItem.GetComponent<ShopPackButton>().ShowPrice(selectedCurrency);

		// Check to see if card pack is sold out.
		if (Shop.Instance.ServerCardPacksLeft.ContainsKey(pack.Id) && Shop.Instance.ServerCardPacksLeft[pack.Id] <= 0) {
			UIDesaturate desat = newItem.GetComponent<UIDesaturate>();

			if(desat == null) {
				desat = newItem.AddComponent<UIDesaturate>();
			}
			desat.SetDesaturation(1.0f);
		}

		// The "BoughtPack" onboarding event fires on any click of a hero pack, before the
		// availability checks. Sold-out status and free-pack cooldown are checked again at click
		// time, so a pack that sold out after the list was built shows the alert even though it is
		// not greyed.
		newItem.GetComponent<Button>().onClick.AddListener(() => {
			if (pack.GetComponent<ShopHeroCardPack>()) {
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("BoughtPack");
			}

			// Show alert if card pack is sold out.
			if (Shop.Instance.ServerCardPacksLeft.ContainsKey(pack.Id) && Shop.Instance.ServerCardPacksLeft[pack.Id] <= 0) {
				List<MessageBox.ButtonData> buttons = new List<MessageBox.ButtonData>();
				buttons.Add(new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic));

				MessageBoxManager.Instance.Enqueue("SHOP_CARD_PACK_SOLD_OUT".Localise(), true, buttons);
			}
			else if (pack.isFreePack && Shop.Instance.ServerSecondsToNextFreePacks.ContainsKey(pack.Id) && Shop.Instance.ServerSecondsToNextFreePacks[pack.Id] > 0) {
				List<MessageBox.ButtonData> buttons = new List<MessageBox.ButtonData>();
				buttons.Add(new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic));

				MessageBoxManager.Instance.Enqueue("SHOP_FREE_PACK_NOT_AVAILABLE_YET".Localise(), true, buttons);
			}
			else {
				Shop.Instance.BuyShopPack(pack);
			}
		});
    }

	/// <summary>
	/// Creates a premium time item button under the list and hands it the item.
	/// </summary>
	void AddPremiumTimeItemButton(PremiumTimeItem item) {
		GameObject newItem = Instantiate(premiumTimeItemPrefab);

		newItem.transform.SetParent(this.itemsList.transform, false);

		newItem.GetComponent<PremiumTimeItemUI>().PremiumTimeItem = item;
	}

    /// <summary>
    /// Destroy is deferred to the end of the frame, so old children remain under
    /// itemsList.transform alongside the new ones during this call.
    /// </summary>
    public void Refresh() {
        // destroy existing objects
        foreach (Transform child in itemsList.transform) {
            Destroy(child.gameObject);
        }

		// if we are showing the special offers category but there are no special offers, default to cards
		if(ContentFilter == ShopUI.ShopContentFilter.SpecialOffers && !Shop.Instance.HasSpecialOffers()) {
			ContentFilter = ShopUI.ShopContentFilter.Cards;
			background.color = cardPacksBackgroundColor;
		}

        // handle the special offer if it exists
		if (ContentFilter == ShopUI.ShopContentFilter.GachaBox || ContentFilter == ShopUI.ShopContentFilter.WarBox) {
            background.color = specialOffersBackgroundColor;
			List<int> validBoxes = new List<int>();
			for (int i = 0; i < Shop.Instance.ActiveGachaBoxes.Count; i++) {
				if (ContentFilter == ShopUI.ShopContentFilter.GachaBox && !Shop.Instance.ActiveGachaBoxes[i].warBox) {
					validBoxes.Add(i);

				}
				else if (ContentFilter == ShopUI.ShopContentFilter.WarBox && Shop.Instance.ActiveGachaBoxes[i].warBox) {
					validBoxes.Add(i);
				}
			}

			while (validBoxes.Count > 0) {
				int roll = UnityEngine.Random.Range(0, validBoxes.Count);
				GachaBox box = Shop.Instance.ActiveGachaBoxes[validBoxes[roll]];

				if (box.totalItemsRemaining > 0 && Shop.Instance.ActiveGachaBoxTimers.ContainsKey(box.Id) && Shop.Instance.ActiveGachaBoxTimers[box.Id] > 0) {
					gachaBoxUI.previewGachaBox = box;
					gachaBoxUI.CanReturnToShop = false;
					gachaBoxUI.SM.SendEvent("GachaBoxIntro");
					break;
				}
				else {
					validBoxes.RemoveAt(roll);
				}
			}

			// Whether or not a box was found, the filter becomes SpecialOffers, so the chain below
			// builds the special offers list in this same call.
			ContentFilter = ShopUI.ShopContentFilter.SpecialOffers;
		}

		// refresh content
		if (ContentFilter == ShopUI.ShopContentFilter.Cards) {

			foreach (BaseShopPack pack in Shop.Instance.CardPacks) {
				this.AddShopPackButton(pack);
			}

			fragmentsText.text = Session.Instance.Player.Fragments.ToString();
			gemsText.text = Session.Instance.Player.Gems.ToString();
		}
		else if (ContentFilter == ShopUI.ShopContentFilter.Materials) {

		}
		else if (ContentFilter == ShopUI.ShopContentFilter.Gems) {
			foreach (GemOffer gemOffer in Shop.Instance.GemOffers) {
                GameObject newItem = null;
                // Subscription offers use their own prefab and open the subscription UI on click,
                // while plain gem offers go straight to BuyIAP.
                if (gemOffer as GemSubscriptionOffer != null) {
                    newItem = Instantiate(subscriptionPackPrefab);
                    
                }
                else {
                newItem = Instantiate(gemPackPrefab);
                }
				newItem.transform.SetParent(this.itemsList.transform, false);

				newItem.GetComponent<GemOfferButton>().Offer = gemOffer;

				GemOffer copy = gemOffer;

                if(gemOffer as GemSubscriptionOffer != null)
                {
                    newItem.GetComponent<Button>().onClick.AddListener(() => SubscriptionUI.Instance.ShowPurchaseUI(copy as GemSubscriptionOffer));
                }
                else {
                    newItem.GetComponent<Button>().onClick.AddListener(() => Shop.Instance.BuyIAP(copy));
                }
			 }
		}
        else if (ContentFilter == ShopUI.ShopContentFilter.SpecialOffers) {
            background.color = specialOffersBackgroundColor;

			// Lists only boxes that have items left and a positive timer, the same test the random
			// pick uses. Clicking one opens its intro with CanReturnToShop true, so the shop
			// content stays available.
			foreach (GachaBox box in Shop.Instance.ActiveGachaBoxes) {
				if (box.totalItemsRemaining > 0 && Shop.Instance.ActiveGachaBoxTimers.ContainsKey(box.Id) && Shop.Instance.ActiveGachaBoxTimers[box.Id] > 0) {
					GameObject newItem = Instantiate(gachaBoxOfferPrefab);
					newItem.transform.SetParent(this.itemsList.transform, false);

					newItem.GetComponent<GachaBoxButton>().Box = box;

					GachaBox copy = box;
					newItem.GetComponent<Button>().onClick.AddListener(() => {
						gachaBoxUI.previewGachaBox = copy;
						gachaBoxUI.CanReturnToShop = true;
						gachaBoxUI.SM.SendEvent("GachaBoxIntro");
					});
				}
			}

			// first gather the items we have so we can order them the way we want to
			Dictionary<string, long>.KeyCollection keys = Shop.Instance.ActiveSpecialOffers.Keys;
			// Keys with no matching SpecialOffer are skipped.
			List<SpecialOffer> offerButtons = new List<SpecialOffer>();
			foreach (string key in keys) {
				SpecialOffer offer = Shop.Instance.GetSpecialOffer(key);
				if (offer != null) {
					offerButtons.Add(offer);
				}
			}

			// order the items by order
			offerButtons.Sort((x, y) => {
				if (x.order < y.order) {
					return -1;
				}
				else if (x.order == y.order) {
					return 0;
				}
				else {
					return 1;
				}
			});

			// add ui for ordered
			foreach (SpecialOffer offer in offerButtons) {
				GameObject newItem = Instantiate(specialOfferPackPrefab);
				newItem.transform.SetParent(this.itemsList.transform, false);

				newItem.GetComponent<SpecialOfferButton>().Offer = offer;

				SpecialOffer copy = offer;
				newItem.GetComponent<Button>().onClick.AddListener(() => {
					// Show offer UI.
					SpecialOfferController.Instance.Activate(copy);
				});
			}

			// if we have any store items then let's show them
			foreach(StoreItem item in Shop.Instance.Items) {
				// Store items build their own UI in coroutines, so they can appear under the list
				// after this frame.
				StartCoroutine(item.InstantiateListItemUI(itemsList.transform));
			}
		}
		else if (ContentFilter == ShopUI.ShopContentFilter.PremiumTime) {
			background.color = premiumTimeBackgroundColor;

			foreach (PremiumTimeItem premiumTimeItem in Singleton<PremiumTime>.Instance.premiumTimeItems) {
				AddPremiumTimeItemButton(premiumTimeItem);
			}
		}
	}

    public void Open() {
        ui.SetActive(true);
        backButton.gameObject.SetActive(true);

        // Only the first Button found in the children is made interactable.
        GetComponentInChildren<Button>().interactable = true;

        Refresh();

        // Enter analytics are reported only for Cards, Gems and Materials; the other filters send
        // none.
        if (ContentFilter == ShopUI.ShopContentFilter.Cards) {
            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenCardShop");
			Analytics.OnNavAction("store", "cards", Singleton<Shop>.Instance.NavActionOrigin, "enter");
        }
		else if (ContentFilter == ShopUI.ShopContentFilter.Gems) {
			Analytics.OnNavAction("store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "enter");
        }
        else if (ContentFilter == ShopUI.ShopContentFilter.Materials) {
			Analytics.OnNavAction("store", "materials", Singleton<Shop>.Instance.NavActionOrigin, "enter");
		}
    }

	void OnDestroy() {
		// The matching exit events are reported only while a Shop instance still exists.
		if (Singleton<Shop>.Instance) {
			if (ContentFilter == ShopUI.ShopContentFilter.Cards) {
				Analytics.OnNavAction("store", "cards", Singleton<Shop>.Instance.NavActionOrigin, "exit");
			}
			else if (ContentFilter == ShopUI.ShopContentFilter.Gems) {
				Analytics.OnNavAction("store", "gems", Singleton<Shop>.Instance.NavActionOrigin, "exit");
			}
			else if (ContentFilter == ShopUI.ShopContentFilter.Materials) {
				Analytics.OnNavAction("store", "materials", Singleton<Shop>.Instance.NavActionOrigin, "exit");
			}
		}
	}

	/// <summary>
	/// Only sets flags on CardOpeningUI; it does not show anything itself.
	/// </summary>
	public void ShowRewards(bool fragments_received) {
		CardOpeningUI.Instance.RewardsToShow = true;
		CardOpeningUI.Instance.FragmentsReceived = fragments_received;
	}
}
