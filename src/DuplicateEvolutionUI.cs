/*
 * Shows a panel for a selected card that lists ways to get more copies of it. Open sends the
 * attached state machine an Activate event and clears the three containers. It then fills them
 * with tabs for shop packs and the wishing well when the card is sold there, four shortcut buttons
 * to other screens, and a copy of the chosen card button. The root panel's visibility comes from
 * an activation controller whose condition reads the state machine's state and whether the
 * card-opening screen is up. That condition is re-checked every frame and on each reported state
 * change. Close only sends a Deactivate event.
 */
using UnityEngine;
using UnityEngine.UI;

public class DuplicateEvolutionUI : MonoBehaviour
{
    [Header("Panel References")]
    [SerializeField] public GameObject UI;
    [SerializeField] public CardButton DuplicateCardButton;
    [SerializeField] public WildcardButton WildcardButton;
    [SerializeField] public VerticalLayoutGroup AvailabilityContainer;
    [SerializeField] public HorizontalLayoutGroup ButtonContainer;
    [SerializeField] public LayoutElement CardPosition;
    [SerializeField] public GameObject AvailabilityTabPrefab;
    [SerializeField] public GameObject WildcardButtonPrefab;

    public StateMachine StateMachine;
    /// <summary>
    /// Holds the visibility rule registered in Start; its Update re-checks that rule.
    /// </summary>
    private ActivationController ActivationController = new ActivationController();

    protected void Awake()
    {
        Debug.Log("Awake called for DuplicateEvolutionUI");
        this.StateMachine = GetComponent<StateMachine>();
    }

    private void Start()
    {
        Debug.Log("Start called for DuplicateEvolutionUI");
        this.StateMachine = GetComponent<StateMachine>();

        // The root panel is tied to a live condition: any state other than Inactive, while
        // CardOpeningUI reports it is not active. Because the condition is read on each re-check,
        // opening a card hides this panel without any event from here.
        ActivationController.Add(UI, () => this.StateMachine.CurrentState != "Inactive" && !CardOpeningUI.IsActive(), true);
    }

    public void Close()
    {
        this.StateMachine.SendEvent("Deactivate");
	}

    void Update()
    {
        // This runs every frame because CardOpeningUI.IsActive can change without this component
        // being told.
        ActivationController.Update();
    }

    /// <summary>
    /// Visibility is re-checked when a state change is reported, so it need not wait for the next
    /// Update.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        ActivationController.Update();
    }

    /// <summary>
    /// Maps a set of pack flags to a localisation tag. Checks run from the largest combination to
    /// the smallest and the first match wins, so order matters: Bronze|Silver|Gold|Diamond returns
    /// _05 before the three-pack checks can see it. A set with no exact row falls to the first
    /// listed subset it contains. For example, Bronze|Gold|Diamond matches Gold+Diamond (_07), and
    /// Bronze|Gold matches Gold alone (_04).
    /// </summary>
    private string ConvertAvailabilityToLocalisedString(Shop.AvailableInPacks availability)
    {
        // All
        if ((availability & Shop.AvailableInPacks.Bronze) != 0 && (availability & Shop.AvailableInPacks.Silver) != 0 && (availability & Shop.AvailableInPacks.Gold) != 0 && (availability & Shop.AvailableInPacks.Diamond) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_05";
        }
        // Silver, Gold, Diamond
        if ((availability & Shop.AvailableInPacks.Silver) != 0 && (availability & Shop.AvailableInPacks.Gold) != 0 && (availability & Shop.AvailableInPacks.Diamond) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_06";
        }
        // Bronze, Silver, Gold
        if ((availability & Shop.AvailableInPacks.Bronze) != 0 && (availability & Shop.AvailableInPacks.Silver) != 0 && (availability & Shop.AvailableInPacks.Gold) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_03";
        }
        // Gold, Diamond
        if ((availability & Shop.AvailableInPacks.Gold) != 0 && (availability & Shop.AvailableInPacks.Diamond) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_07";
        }
        // Bronze, Silver
        if ((availability & Shop.AvailableInPacks.Bronze) != 0 && (availability & Shop.AvailableInPacks.Silver) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_01";
        }
        // Silver, Gold
        if ((availability & Shop.AvailableInPacks.Silver) != 0 && (availability & Shop.AvailableInPacks.Gold) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_02";
        }
        // Gold
        if ((availability & Shop.AvailableInPacks.Gold) != 0)
        {
            return "EVO_DUPES_CARD_IN_SHOP_04";
        }
        // Any set without Gold, unless it has both Bronze and Silver, reaches this line, for
        // example Diamond alone or Silver|Diamond.
        return string.Empty;
    }

    /// <summary>
    /// Destroy is deferred to the end of the frame. Removing children while iterating each
    /// transform therefore does not disturb the loop, and the old children still exist alongside
    /// the ones Open adds in the same frame.
    /// </summary>
    private void ClearUI()
    {
        // Clear the availability container
        foreach (Transform child in AvailabilityContainer.transform)
        {
            Destroy(child.gameObject);
        }

        // Clear the button container
        foreach (Transform child in ButtonContainer.transform)
        {
            Destroy(child.gameObject);
        }

        // Clear the card container
        foreach (Transform child in CardPosition.transform)
        {
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Deactivates the arena screen if it is up; each shortcut button calls this first.
    /// </summary>
    private void CloseArena()
    {
        if (PitUI.IsActive())
        {
            Singleton<PitUI>.Instance.Deactivate();
        }
    }

    /// <summary>
    /// cardButton.Card is read whenever AvailabilityContainer is assigned, so a button with a card
    /// must be passed. Activate is sent before the rebuild, and ClearUI runs on every call, so
    /// repeated opens replace the tabs, buttons and card instead of adding to them.
    /// </summary>
    public void Open(CardButton cardButton)
    {
        this.StateMachine.SendEvent("Activate");
        ClearUI();

        if (AvailabilityContainer)
        {
            // The value stays None unless the card is flagged as sold in the shop, so the shop's
            // pack lookup is only asked about such cards.
            Shop.AvailableInPacks cardAvailability = Shop.AvailableInPacks.None;
            if (cardButton.Card.availableInShop)
                cardAvailability = Singleton<Shop>.Instance.GetCardAvailabilityInPacks(cardButton.Card);

            // Instantiate in-shop prefab and add to the availability container if the card is available in shop
            if (cardAvailability != Shop.AvailableInPacks.None)
            {
                var availabilityTabGameObject = Instantiate(AvailabilityTabPrefab);
                // Passing false keeps the prefab's local position, rotation and scale rather than
                // preserving its world placement.
                availabilityTabGameObject.transform.SetParent(AvailabilityContainer.transform, false);

                var availabilityTab = availabilityTabGameObject.GetComponent<DuplicateAvailabilityTabUI>();
                if (availabilityTab && availabilityTab.AvailabilityText)
                {
                    availabilityTab.AvailabilityText.GetComponent<TextTag>().Tag = ConvertAvailabilityToLocalisedString(cardAvailability);
                    availabilityTab.AvailabilityText.GetComponent<TextTag>().SetText();
                }

                Button shopButton = availabilityTab.AvailabilityButton;
                if (shopButton)
                {
                    // RemoveAllListeners clears only listeners added from script, not persistent
                    // ones set on the prefab, so any such handler would still fire alongside this
                    // one.
                    shopButton.onClick.RemoveAllListeners();
                    shopButton.onClick.AddListener(() => { Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "evolution"); });
                }
                availabilityTab.ButtonText.GetComponent<TextTag>().Tag = "SHOP_TITLE";
                availabilityTab.ButtonText.GetComponent<TextTag>().SetText();
            }

            // Instantiate in-wishing well prefab and add to the availability container if the card is in the wishing well
            bool isInWishingWell = Singleton<Shop>.Instance.IsCardAvailableInWishingWell(cardButton.Card);
            // This is checked independently of the shop tab, so a card can get both tabs, one, or
            // none; with none the availability container stays empty.
            if (isInWishingWell)
            {
                var availabilityTabGameObject = Instantiate(AvailabilityTabPrefab);
                availabilityTabGameObject.transform.SetParent(AvailabilityContainer.transform, false);

                var availabilityTab = availabilityTabGameObject.GetComponent<DuplicateAvailabilityTabUI>();
                if (availabilityTab && availabilityTab.AvailabilityText)
                {
                    availabilityTab.AvailabilityText.GetComponent<TextTag>().Tag = "EVO_DUPES_WISHING_WELL";
                    availabilityTab.AvailabilityText.GetComponent<TextTag>().SetText();
                }

                Button wishingWellButton = availabilityTab.AvailabilityButton;
                if (wishingWellButton)
                {
                    wishingWellButton.onClick.RemoveAllListeners();
                    // It uses the same tab prefab as the shop tab; only the tag texts and the shop
                    // filter (GachaBox instead of Cards) differ.
                    wishingWellButton.onClick.AddListener(() => { Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.GachaBox, "evolution"); });
                }
                availabilityTab.ButtonText.GetComponent<TextTag>().Tag = "FEATURE_NAME_GACHA_BOX01";
                availabilityTab.ButtonText.GetComponent<TextTag>().SetText();
            }
        }

        // Populate the button container
        if (ButtonContainer)
        {
            // Wildcards
            var wildcardGameObject = Instantiate(WildcardButtonPrefab);
            // All four shortcut buttons are clones of WildcardButtonPrefab, told apart only by
            // their text tag and click handler. SetParent appends each as the last child, so they
            // lay out in creation order: wildcards, daily login, arena, catacombs.
            wildcardGameObject.transform.SetParent(ButtonContainer.transform, false);
            wildcardGameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            wildcardGameObject.GetComponent<Button>().onClick.AddListener(() => { 
                CloseArena();
                // The crafting screen is opened only if its instance exists; this panel is neither
                // closed nor deactivated here.
                if (CraftingUI.Instance != null)
                {
                    CraftingUI.Instance.Activate();
                }
            });
            var wildCardText = wildcardGameObject.GetComponentInChildren<TextTag>();
            if (wildCardText)
            {
                wildCardText.Tag = "CRAFTING_BUTTON_WILDCARDS";
                wildCardText.SetText();
            }

            // Daily Login
            var dailyLoginGameObject = Instantiate(WildcardButtonPrefab);
            dailyLoginGameObject.transform.SetParent(ButtonContainer.transform, false);
            dailyLoginGameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            dailyLoginGameObject.GetComponent<Button>().onClick.AddListener(() => { 
                CloseArena();
                // As with the wildcard button, this handler neither calls Close nor deactivates
                // EvolutionUI.
                DailyLoginUI.Instance.Activate();
            });
            var dailyLoginText = dailyLoginGameObject.GetComponentInChildren<TextTag>();
            if (dailyLoginText)
            {
                dailyLoginText.Tag = "DAILY_LOGIN_BUTTON";
                dailyLoginText.SetText();
            }

            // Arena
            var arenaGameObject = Instantiate(WildcardButtonPrefab);
            arenaGameObject.transform.SetParent(ButtonContainer.transform, false);
            arenaGameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            arenaGameObject.GetComponent<Button>().onClick.AddListener(() => {
                CloseArena();
                // Arena and catacombs leave the evolution flow entirely: this panel is closed and
                // EvolutionUI is deactivated before the target screen is shown.
                Close();
                EvolutionUI.Instance.Deactivate();
                Pit.Instance.ShowUI();
            });
            var arenaText = arenaGameObject.GetComponentInChildren<TextTag>();
            if (arenaText)
            {
                arenaText.Tag = "MS_ARENA";
                arenaText.SetText();
            }

            // Catacombs
            var catacombsGameObject = Instantiate(WildcardButtonPrefab);
            catacombsGameObject.transform.SetParent(ButtonContainer.transform, false);
            catacombsGameObject.GetComponent<Button>().onClick.RemoveAllListeners();
            catacombsGameObject.GetComponent<Button>().onClick.AddListener(() => {
                CloseArena();
                Close();
                EvolutionUI.Instance.Deactivate();
                Catacombs.Instance.ActivateUI(-1);
            });
            var catacombsText = catacombsGameObject.GetComponentInChildren<TextTag>();
            if (catacombsText)
            {
                catacombsText.Tag = "MS_SURVIVAL";
                catacombsText.SetText();
            }
        }

        // Instantiate the selected card for evolution in the center of the panel
        if (CardPosition)
        {
            // Instantiate on a component clones that component's whole GameObject, so the passed
            // button stays where it is and only the copy goes under CardPosition.
            var card = Instantiate(cardButton);
            card.gameObject.transform.SetParent(CardPosition.transform, false);
        }
    }
}
