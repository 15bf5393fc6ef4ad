/*
 * Drives the card-management screens (hero choice, deck editing, collection browsing, card details
 * and upgrade), switching between them with a StateMachine whose transitions arrive in
 * OnStateMachineStateChange. RefreshCollectionData splits the player's collection into
 * EquipableCards and Duplicates, and those lists fill three containers (deckList,
 * deckScreenCollectionList, collectionScreenCollectionList) with CardButtonProxy objects. Each
 * proxy's real button is set up only when the proxy's ExecuteOnVisible callback runs
 * OnButtonVisible. FilterList and SortList then hide and reorder the proxies by sibling index.
 * Open must run first: it sends Activate, rebuilds the hero items and selects an archetype.
 * Drag-and-drop swaps go through SwapCards to Player.SwapCards, which must accept them before any
 * button is rewired.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Diagnostics;
using Debug = UnityEngine.Debug;

/// <summary>
/// Scene singleton that owns the card-management UI state; the state names it tests are the string
/// states of the StateMachine found on the same GameObject.
/// </summary>
public class CardManagement : Singleton<CardManagement> {
    public const string StateChooseHero = "ChooseHero";
    public const string StateCardDetails = "CardDetails";
    public const string StateUpgrade = "Upgrade";
    public const string StateDeck = "Deck";
    public const string EventBack = "Back";

    /// <summary>
    /// SwitchSorting cycles through these in declaration order, so reordering members changes the
    /// cycle; Element is skipped unless the state is ChooseHero.
    /// </summary>
    public enum Sorting {
        Level,
        EvoLevel,
        Rarity,
        Speed,
        New,
        Element
    }

    /// <summary>
    /// FilterList applies these only to the collection-screen list; the deck-screen list ignores
    /// the current filter and hides its entries by archetype and deck rules.
    /// </summary>
    public enum Filter {
        All,
        Magic,
        Skill,
        Might,
        Duplicates,
        Attack,
        Defence,
        Neutral,
        Elemental,
    }

    public GameObject deckManagementUI = null;

    public CardUpgradeUI upgradeUI = null;

    public GameObject collectionUI = null;

    /// <summary>
    /// Holds one proxy per card in the selected archetype's deck; SetArchetype destroys and
    /// rebuilds it, and RefreshFilteringAndSorting only sorts it, never filters it.
    /// </summary>
    public Transform deckList = null;

    /// <summary>
    /// Proxies for cards that can be swapped into the deck on the Deck screen; they are created at
    /// 0.7 scale and filled lazily by PopulateCollectionList on entering Deck.
    /// </summary>
    public Transform deckScreenCollectionList = null;

    /// <summary>
    /// Proxies for the full collection screen; OnAddCards adds to it only when it already holds
    /// proxies, so an empty list is left for PopulateCollectionList to fill.
    /// </summary>
    public Transform collectionScreenCollectionList = null;

    public GameObject cardPrefab = null;

    /// <summary>
    /// Instantiated for every list entry; it must carry a CardButtonProxy and a child CardButton
    /// with a Button, because OnButtonVisible and SwapCards fetch these without null checks.
    /// </summary>
    public GameObject cardProxyPrefab = null;

    public GameObject cardDetails = null;

    public Transform heroes = null;

    /// <summary>
    /// Shows the currently selected archetype; SetArchetype assigns it only when the selection is
    /// not null.
    /// </summary>
    public HeroCollectionItem hero = null;

    public Image heroBanner = null;

    public Image heroPanel = null;

    public TextMeshProUGUI heroName = null;

    public HeroCollectionItem heroPrefab = null;

    public Button doneButton = null;

    public Button sortButton = null;

    public TextMeshProUGUI sortText = null;

    public Button collectionSortButton = null;

    public Button editDeckButton = null;

    public GameObject editDeckAlert = null;

    public Button heroAbilitiesButton = null;

    public Button collectionButton = null;

    public GameObject collectionAlert = null;

    public GameObject lockedCardPrefab = null;

    /// <summary>
    /// Turning this toggle on selects Filter.All; ResetToggles turns it on and the other four off.
    /// </summary>
    public Toggle sparesToggle = null;

    public Toggle duplicatesToggle = null;

    public Toggle magicToggle = null;

    public Toggle mightToggle = null;

    public Toggle skillToggle = null;

    public TextMeshProUGUI title = null;

    public GameObject info = null;

    public Button backButton = null;

    public Button storeButton = null;

    public Button collectionBackButton = null;

    public Button collectionStoreButton = null;

    /// <summary>
    /// Their RectTransforms become each proxy's ParentRectTransform, and their horizontal position
    /// is reset to 0 whenever the sorting or filter changes.
    /// </summary>
    public ScrollRect deckScreenCollectionScrollRect = null;

    public ScrollRect collectionScreenCollectionScrollRect = null;

    /// <summary>
    /// Defaults apply on first open; SetFilter only refreshes when the filter actually changes, so
    /// the stored value must match what is shown.
    /// </summary>
    private Sorting currentSorting = Sorting.New;
    private Filter currentFilter = Filter.All;

    /// <summary>
    /// Screen that CardDetails was entered from. Empty means nothing is recorded, and the Should*
    /// helpers treat empty as matching every screen, so in CardDetails with an empty value the
    /// deck, hero and collection elements all pass their tests.
    /// </summary>
    private string stateBeforeDetails = string.Empty;

    /// <summary>
    /// True only while OnStateMachineStateChange sends the event that leaves CardDetails after an
    /// upgrade. The target branches refresh despite From being CardDetails only if the state
    /// machine reports that change during the SendEvent call.
    /// </summary>
    private bool comingFromUpgrade = false;

    /// <summary>
    /// Pairs UI objects with predicates; activation.Update is called every frame from Update and on
    /// every state change.
    /// </summary>
    private ActivationController activation = new ActivationController();

    /// <summary>
    /// Set by SelectCard and read when entering CardDetails (shown card) and Upgrade (card passed
    /// to upgradeUI.Open).
    /// </summary>
    private Card selectedCard = null;

    protected override bool Persistent {
        get { return false; }
    }

    /// <summary>
    /// Rebuilt by RefreshCollectionData: unlevelled cards that sit in a deck or represent their Id,
    /// followed by every card with any level, experience or evolution.
    /// </summary>
    public List<Card> EquipableCards { get; set; }

    /// <summary>
    /// Extra unlevelled copies; each Id is shown as one stacked button whose quantity text is the
    /// number of entries with that Id.
    /// </summary>
    public List<Card> Duplicates { get; set; }

    /// <summary>
    /// When true, the next SelectCard opens nothing; SelectCard resets it to false either way, so
    /// each true value suppresses exactly one selection.
    /// </summary>
    public bool CardWasScrolled { get; set; }

    /// <summary>
    /// Null until a hero is chosen; SetArchetype stores the instance from the player's Archetypes
    /// with the same Id, not the object passed in.
    /// </summary>
    public Archetype Archetype { get; private set; }

    /// <summary>
    /// Stores the edit_deck flag of the last Open, which makes Back from Deck send Quit instead of
    /// Back.
    /// </summary>
    private bool ShortcutToDeck { get; set; }

    /// <summary>
    /// Incremented in LateUpdate and zeroed in OnStateMachineStateChange when the state actually
    /// changes, so it counts frames since the last transition.
    /// </summary>
    public long FramesInState { get; set; }

    public StateMachine SM;

    /// <summary>
    /// The lists are created here so RefreshCollectionData can clear them on first use; the
    /// GameObject must also carry a StateMachine, or every state test fails.
    /// </summary>
    protected override void Awake() {
        base.Awake();

        SM = GetComponent<StateMachine>();

        EquipableCards = new List<Card>();
        Duplicates = new List<Card>();
        FramesInState = 0;
    }

    private void LateUpdate() {
        FramesInState++;
    }

    /// <summary>
    /// With CardDetails opened from Deck or with nothing recorded this is true; opened from
    /// ChooseHero or Collection it is false.
    /// </summary>
    private bool ShouldDisplayDeckScreenElements() {
        return (SM.CurrentState == "Deck") || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Deck" || stateBeforeDetails == string.Empty));
    }

    private bool ShouldDisplayHeroScreenElements() {
        return (SM.CurrentState == "ChooseHero") || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "ChooseHero" || stateBeforeDetails == string.Empty));
    }

    private bool SelectedArchetypeHasNewCards() {
        return HasNewCards(Archetype);
    }

    private bool HasNewCards(Archetype a) {
        return false;
    }

    private bool HasNewCards() {
        return false;
    }

    /// <summary>
    /// Open and in Collection (or details over it), and only while no card-opening or gacha-reward
    /// overlay is up; the ShopUI instance test covers the case where no ShopUI exists.
    /// </summary>
    private bool ShouldDisplayCollection() {
        return IsOpen() && ((SM.CurrentState == "Collection") || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty))) && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward());
    }

    /// <summary>
    /// Shares the open and overlay checks with ShouldDisplayCollectionBackShopButtons but negates
    /// the collection condition, so when open with no overlay exactly one back/store pair passes,
    /// and otherwise neither does.
    /// </summary>
    private bool ShouldDisplayBackShopButtons() {
        return IsOpen() && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward()) && (!(SM.CurrentState == "Collection") && !(SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    private bool ShouldDisplayCollectionBackShopButtons() {
        return IsOpen() && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward()) && ((SM.CurrentState == "Collection") || (SM.CurrentState == "CardDetails" && (stateBeforeDetails == "Collection" || stateBeforeDetails == string.Empty)));
    }

    /// <summary>
    /// Every serialized reference used here must be assigned; a missing one throws and stops all
    /// later registrations and listeners.
    /// </summary>
    private void Start() {
        CardWasScrolled = false;

        // The deck-management root stays up in every open state except Upgrade and Collection,
        // including CardDetails, and hides behind the same overlays.
        activation.Add(deckManagementUI, () => {
            return IsOpen() && SM.CurrentState != "Upgrade" && SM.CurrentState != "Collection" && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward());
        });

        activation.Add(collectionUI, () => {
            return ShouldDisplayCollection();
        });

        // The upgrade UI is tied only to the Upgrade state; Update watches its activation to turn
        // off particle effects on the frame it appears.
        activation.Add(upgradeUI.gameObject, () => {
            return SM.CurrentState == "Upgrade" && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward());
        });

        activation.Add(backButton.gameObject, () => {
            return ShouldDisplayBackShopButtons();
        });

        activation.Add(storeButton.gameObject, () => {
            return ShouldDisplayBackShopButtons();
        });

        activation.Add(collectionBackButton.gameObject, () => {
            return ShouldDisplayCollectionBackShopButtons();
        });

        activation.Add(collectionStoreButton.gameObject, () => {
            return ShouldDisplayCollectionBackShopButtons();
        });

        // Card details show only in CardDetails; where they are opened from decides which screen
        // elements stay behind them.
        activation.Add(cardDetails, () => {
            return SM.CurrentState == "CardDetails" && !CardOpeningUI.IsActive() && !(Singleton<ShopUI>.Instance && Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward());
        });

        activation.Add(doneButton.gameObject, () => {
            return ShouldDisplayDeckScreenElements();
        });

        activation.Add(sortButton.gameObject, () => {
            return ShouldDisplayDeckScreenElements();
        });

        activation.Add(info, () => {
            return ShouldDisplayDeckScreenElements();
        });

        activation.Add(sortText.gameObject, () => {
            return ShouldDisplayDeckScreenElements();
        });

        activation.Add(heroAbilitiesButton.gameObject, () => {
            return ShouldDisplayHeroScreenElements();
        });

        activation.Add(collectionButton.gameObject, () => {
            return ShouldDisplayHeroScreenElements();
        });

        activation.Add(editDeckButton.gameObject, () => {
            return ShouldDisplayHeroScreenElements();
        });

        activation.Add(editDeckAlert, () => {
            return SelectedArchetypeHasNewCards();
        });

        activation.Add(collectionAlert, () => {
            return HasNewCards();
        });

        activation.Add(heroes.gameObject, () => {
            return ShouldDisplayHeroScreenElements();
        });

        activation.Add(deckScreenCollectionList.gameObject, () => {
            return ShouldDisplayDeckScreenElements();
        });

        // Both sort buttons share one cycle, so the deck and collection screens always use the
        // same sorting.
        sortButton.onClick.AddListener(() => { SwitchSorting(); });
        collectionSortButton.onClick.AddListener(() => { SwitchSorting(); });

        heroAbilitiesButton.onClick.AddListener(() => {
            Singleton<TavernUI>.Instance.OpenUpgradeScreen(Archetype);
        });

        // Done leaves deck editing for hero choice; OnStateMachineStateChange then disables drag
        // and drop on the next frame.
        doneButton.onClick.AddListener(() => { SM.SendEvent("ChooseHero"); });

        collectionButton.onClick.AddListener(() => { SM.SendEvent("Collection"); });

        editDeckButton.onClick.AddListener(() => { EditDeck(); });

        backButton.onClick.AddListener(() => { Back(); });

        // Both store buttons open the shop on its Cards content with the source string "decks".
        storeButton.onClick.AddListener(() => { Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });

        collectionBackButton.onClick.AddListener(() => { Back(); });

        collectionStoreButton.onClick.AddListener(() => { Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "decks"); });

        // Only the toggle that turns on changes the filter; a toggle turning off does nothing, so
        // the filter follows the last toggle switched on.
        sparesToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.All); });
        mightToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Might); });
        magicToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Magic); });
        skillToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Skill); });
        duplicatesToggle.onValueChanged.AddListener((bool b) => { if (b) SetFilter(Filter.Duplicates); });
    }

    /// <summary>
    /// Enters Deck only when the selected archetype can equip at least one equipable card not
    /// already in its deck; otherwise a localised message box with an OK button is queued and the
    /// state is unchanged.
    /// </summary>
    private void EditDeck() {
        if (GetEquipableCardsCount(Archetype) > 0) {
            SM.SendEvent("Deck");

            // Deferred to the end of the frame so the onboarding event follows the Deck transition
            // and its list population.
            StartCoroutine(NotifyOnboardingNextFrame("Deck"));
        }
        else {
            Singleton<MessageBoxManager>.Instance.Enqueue("You don't have any extra cards to put in your deck. You can build up your collection by taking part in King's Arena and Gauntlet events, or buy buying packs in the Shop!".Localise("CM_NO_SPARE_ACTION_CARDS_EDIT_DECK"), true, new List<MessageBox.ButtonData> {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }, null, null, null);
        }
    }

    /// <summary>
    /// Any state other than Inactive counts as open, including Upgrade and CardDetails.
    /// </summary>
    public bool IsOpen() {
        return SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// A Deck screen reached straight from Open with edit_deck quits the whole UI instead of going
    /// back to hero choice.
    /// </summary>
    public void Back() {
        if (SM.CurrentState == "Deck" && ShortcutToDeck)
            SM.SendEvent("Quit");
        else
            SM.SendEvent("Back");
    }

    private bool HasDoneNewCardTutorial() {
        return Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("NewCardsTutorial");
    }

    private bool HasDoneCardUpgradeCardTutorial() {
        return Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CardUpgrade");
    }

    /// <summary>
    /// Deck returns through the CloseDetails event, while hero and collection screens are
    /// re-entered by name; with any other recorded value no event is sent, but the record is still
    /// cleared.
    /// </summary>
    public void OnCloseDetails() {
        if (stateBeforeDetails == "ChooseHero")
            SM.SendEvent("ChooseHero");
        else if (stateBeforeDetails == "Deck")
            SM.SendEvent("CloseDetails");
        else if (stateBeforeDetails == "Collection")
            SM.SendEvent("Collection");

        stateBeforeDetails = string.Empty;
    }

    /// <summary>
    /// Includes inactive children (the true argument), so buttons hidden by filters are updated too
    /// and show correctly when filters change.
    /// </summary>
    public void RefreshCardButtons(bool particles) {
        foreach (var proxy in deckList.GetComponentsInChildren<CardButton>(true))
            proxy.UpdateAppearance(particles, true);

        foreach (var proxy in deckScreenCollectionList.GetComponentsInChildren<CardButton>(true))
            proxy.UpdateAppearance(particles, true);

        foreach (var proxy in collectionScreenCollectionList.GetComponentsInChildren<CardButton>(true))
            proxy.UpdateAppearance(particles, true);
    }

    /// <summary>
    /// Handles a drop between a deck button and a collection button; does nothing until an
    /// archetype is selected.
    /// </summary>
    public void SwapCards(GameObject dragged, GameObject dropped_on) {
        if (Archetype == null)
            return;

        APPDebug.Log("Trying to swap " + dragged + " and " + dropped_on);

        // Whichever of the two holds a card already in the deck is the deck button; if the
        // dropped-on card is not in the deck, the dragged one is taken as the deck button.
        var deck_button = Archetype.Deck.Contains(dropped_on.GetComponent<CardButton>().Card) ? dropped_on.GetComponent<CardButton>() : dragged.GetComponent<CardButton>();
        var collection_button = deck_button == dropped_on.GetComponent<CardButton>() ? dragged.GetComponent<CardButton>() : dropped_on.GetComponent<CardButton>();

        var deck_card = deck_button.Card;
        var collection_card = collection_button.Card;

        // Legendary cards need an archetype Level of at least archetypeLevelToEquipLegendary. With
        // a threshold of 5, Level 4 is refused and the message is formatted with 6.
        if (collection_card.IsLegendary() && Archetype.Level < CardManager.Instance.archetypeLevelToEquipLegendary) {
            string legendaryMessage = string.Format("SSR_HERO_LEVEL".Localise(), CardManager.Instance.archetypeLevelToEquipLegendary + 1);
            Singleton<MessageBoxManager>.Instance.Enqueue(legendaryMessage, true, new List<MessageBox.ButtonData> {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null, null, null);

            return;
        }

        string dupeString = "CARD_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
        // Counts copies of the same Id already in the deck; when still below the limit, copies of
        // the linked SR or SSR config Id are added to it, so linked versions share one limit.
        int amountInDeck = Archetype.Deck.FindAll(x => { return x.Id == collection_card.Id; }).Count;
        if (amountInDeck < Singleton<Session>.Instance.Player.maxSameCardsInDeck) {   // check for BBC that evolves into SSR
            if (collection_card.IsLegendary() && collection_card.RelevantSRConfigId != null && !collection_card.RelevantSRConfigId.Equals(string.Empty)) {
                amountInDeck += Archetype.Deck.FindAll(x => { return x.Id == collection_card.RelevantSRConfigId; }).Count;
                dupeString = "CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
            }
            else if (collection_card.IsSuperRare() && collection_card.RelevantSSRConfigId != null && !collection_card.RelevantSSRConfigId.Equals(string.Empty)) {
                amountInDeck += Archetype.Deck.FindAll(x => { return x.Id == collection_card.RelevantSSRConfigId; }).Count;
                dupeString = "CARD_SSR_DUPLICATE_CANNOT_PUT_IN_DECK".Localise();
            }
        }

        // With a limit of 2, a deck holding one copy of the Id and one of its linked SR Id reaches
        // 2 and is refused with the SSR message; plain duplicates use the first message.
        if (amountInDeck >= Singleton<Session>.Instance.Player.maxSameCardsInDeck) {
            Singleton<MessageBoxManager>.Instance.Enqueue(dupeString, true, new List<MessageBox.ButtonData> {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
            }, null, null, null);
            return;
        }
        

        // The buttons are rewired only when Player.SwapCards returns true, so a refused swap leaves
        // the UI untouched.
        if (Singleton<Session>.Instance.Player.SwapCards(Archetype, deck_card, collection_card)) {
            APPDebug.Log("Swapping " + dragged + " and " + dropped_on);

            // The deck button now shows the incoming card, its click opens that card, and its
            // proxy Content is updated so later visibility callbacks rebuild the same card.
            deck_button.SetCard(collection_card);
            deck_button.GetComponent<Button>().onClick.RemoveAllListeners();
            deck_button.GetComponent<Button>().onClick.AddListener(() => Singleton<CardManagement>.Instance.SelectCard(collection_card));
            deck_button.GetComponentInParent<CardButtonProxy>().Content = collection_card;

            // Only the first proxy in the deck-screen collection list whose Content is deck_card
            // is repointed; the loop stops at that match.
            foreach (var proxy in deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true)) {
                if (proxy.Content == deck_card) {
                    proxy.Content = collection_card;
                    break;
                }
            }

            // Mirror of the deck-button rewiring: the collection button takes the outgoing deck
            // card.
            collection_button.SetCard(deck_card);
            collection_button.GetComponent<Button>().onClick.RemoveAllListeners();
            collection_button.GetComponent<Button>().onClick.AddListener(() => Singleton<CardManagement>.Instance.SelectCard(deck_card));
            collection_button.GetComponentInParent<CardButtonProxy>().Content = deck_card;

            StartCoroutine(NotifyOnboardingNextFrame("EditedDeck"));
        }
    }

    /// <summary>
    /// Waits for the end of the current frame before sending, so onboarding sees state changes and
    /// UI updates made earlier in the frame.
    /// </summary>
    private IEnumerator NotifyOnboardingNextFrame(string s) {
        yield return new WaitForEndOfFrame();

        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent(s);
    }

    /// <summary>
    /// Rebuilds both lists from Session.Player.Collection, and the order of the collection decides
    /// which unlevelled copy represents an Id.
    /// </summary>
    public void RefreshCollectionData() {

        EquipableCards.Clear();
        Duplicates.Clear();

        // Any evolution, experience or level counts as levelled; every levelled card is equipable
        // and is appended after the loop.
        var levelled = Singleton<Session>.Instance.Player.Collection.FindAll(x => { return x.EvolutionLevel > 0 || x.Experience > 0 || x.Level > 0; });
        var unlevelled = Singleton<Session>.Instance.Player.Collection.FindAll(x => { return !levelled.Contains(x); });

        // Example with three unlevelled copies of Id A, none in a deck and none levelled: the
        // first is equipable and the other two go to Duplicates. If a levelled copy of A with
        // EvolutionLevel 0 exists, all three unlevelled copies go to Duplicates.
        foreach (var card in unlevelled) {
            // Cards already in any deck stay equipable whatever their Id count, and they also
            // block later unlevelled copies of the same Id through the EquipableCards check.
            if (Singleton<Session>.Instance.Player.GetCardsInDecks().Contains(card)) {
                EquipableCards.Add(card);
            }
            else if (EquipableCards.Find(x => { return x.Id == card.Id; }) == null &&
                     levelled.Find(x => { return x.Id == card.Id && x.EvolutionLevel == 0; }) == null &&
                     levelled.FindAll(x => { return x.Id == card.Id; }).Count < Singleton<Session>.Instance.Player.maxSameCardsInDeck &&
                     Singleton<Session>.Instance.Player.GetCardsInDecks().Find(x => { return x.Id == card.Id && x.EvolutionLevel == 0; }) == null) {
                EquipableCards.Add(card);
            }
            else {
                Duplicates.Add(card);
            }
        }

        EquipableCards.AddRange(levelled);
    }

    /// <summary>
    /// The UI update is deferred to the end of the frame.
    /// </summary>
    public void OnRemoveCards(List<Card> cards) {
        StartCoroutine(OnRemoveCardsNextFrame(cards));
    }

    /// <summary>
    /// Proxy lists are captured and removed cards are tested against the old EquipableCards and
    /// Duplicates before RefreshCollectionData runs, because the refresh rebuilds both lists
    /// without the removed cards.
    /// </summary>
    private IEnumerator OnRemoveCardsNextFrame(List<Card> cards) {
        yield return new WaitForEndOfFrame();

        var deck_cards = deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        var coll_cards = collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true).ToList();

        foreach (var card in cards) {
            if (EquipableCards.Contains(card)) {
                var proxy = deck_cards.Find(x => { return x.Content == card; });
                if (proxy != null)
                    proxy.Destroy();

                proxy = coll_cards.Find(x => { return x.Content == card; });
                if (proxy != null)
                    proxy.Destroy();
            }
        }

        // Duplicate Ids are gathered before the refresh; removed duplicates only change a stack's
        // count, so their stacks are handled per Id afterwards.
        var dupes = cards.FindAll(x => { return Duplicates.Contains(x); });
        var dupes_ids = new HashSet<string>();

        foreach (var card in dupes)
            dupes_ids.Add(card.Id);

        RefreshCollectionData();

        // For each affected Id the stack is destroyed when no duplicates remain. Otherwise it is
        // repointed to a remaining duplicate, its quantity text set and its click rebound;
        // removing one of 3 duplicates of Id B leaves a stack showing 2.
        foreach (var id in dupes_ids) {
            int count = Duplicates.FindAll(x => { return x.Id == id; }).Count;

            var deck_proxy = deck_cards.Find(x => { return x != null && x.Content != null && x.Content.Id == id; });
            var coll_proxy = coll_cards.Find(x => { return x != null && x.Content != null && x.Content.Id == id; });

            if (count <= 0) {
                if (deck_proxy != null)
                    deck_proxy.Destroy();

                if (coll_proxy != null)
                    coll_proxy.Destroy();
            }
            else {
                var card = Duplicates.Find(x => { return x.Id == id; });

                if (deck_proxy != null) {
                    deck_proxy.Content = card;

                    var quantity = deck_proxy.GetComponentInChildren<CardButton>();
                    if (quantity != null) {
                        var text = quantity.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (text != null)
                            text.text = count.ToString();

                        quantity.GetComponent<Button>().onClick.RemoveAllListeners();
                        quantity.GetComponent<Button>().onClick.AddListener(() => { SelectCard(card); });
                    }
                }
                if (coll_proxy != null) {
                    coll_proxy.Content = card;

                    var quantity = coll_proxy.GetComponent<CardButton>();
                    if (quantity != null) {
                        var text = quantity.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (text != null)
                            text.text = count.ToString();

                        quantity.GetComponent<Button>().onClick.RemoveAllListeners();
                        quantity.GetComponent<Button>().onClick.AddListener(() => { SelectCard(card); });
                    }
                }
            }
        }
    }

    /// <summary>
    /// Must be started as a coroutine by the caller; it runs OnAddCards at the end of the frame.
    /// </summary>
    public IEnumerator OnAddCardsNextFrame(List<Card> cards, List<FeederCard> feeder_cards) {
        yield return new WaitForEndOfFrame();
        OnAddCards(cards, feeder_cards);
    }

    /// <summary>
    /// Ignored while closed, since DoOpen destroys the list proxies and they are rebuilt on later
    /// screen entries.
    /// </summary>
    public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards) {
        if (!IsOpen())
            return;

        RefreshCollectionData();

        List<CardButtonProxy> deck_cards = new List<CardButtonProxy>(deckScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true));
        List<CardButtonProxy> coll_cards = new List<CardButtonProxy>(collectionScreenCollectionList.GetComponentsInChildren<CardButtonProxy>(true));

        // A duplicate updates the quantity of an existing stack for its Id, found through any
        // duplicate of that Id, or creates a new stack; a non-duplicate always gets its own proxy.
        foreach (var card in cards) {
            if (Duplicates.Contains(card)) {
                var dupes = Duplicates.FindAll(x => { return x.Id == card.Id; });

                CardButtonProxy deck_container = null;

                foreach (var other_dupe in dupes) {
                    deck_container = deck_cards.Find(x => { return x.Content == other_dupe; });
                    if (deck_container != null) {
                        break;
                    }
                }

                if (deck_container != null) {
                    var button = deck_container.GetComponentInChildren<CardButton>();

                    if (button) {
                        var text = button.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (text != null)
                            text.text = Duplicates.FindAll(x => { return x.Id == card.Id; }).Count.ToString();
                    }
                }
                else {
                    var duplicateButton = CreateDuplicateButton(card, deckScreenCollectionList);
                    deck_cards.Add(duplicateButton.GetComponent<CardButtonProxy>());
                }

                CardButtonProxy coll_contaner = null;

                foreach (var other_dupe in dupes) {
                    coll_contaner = coll_cards.Find(x => { return x.Content == other_dupe; });
                    if (coll_contaner != null) {
                        break;
                    }
                }

                if (coll_contaner != null) {
                    var button = coll_contaner.GetComponentInChildren<CardButton>();

                    if (button) {
                        var text = button.quantity.GetComponentInChildren<TextMeshProUGUI>(true);
                        if (text != null)
                            text.text = Duplicates.FindAll(x => { return x.Id == card.Id; }).Count.ToString();
                    }
                }
                else if (coll_cards.Count > 0) {
                    var nonDuplicateButton = CreateDuplicateButton(card, collectionScreenCollectionList);
                    coll_cards.Add(nonDuplicateButton.GetComponent<CardButtonProxy>());
                }
            }
            else {
                var nonDuplicateButton = CreateNonDuplicateButton(card, deckScreenCollectionList);
                if (coll_cards.Count > 0) {
                    nonDuplicateButton = CreateNonDuplicateButton(card, collectionScreenCollectionList);
                }
            }
        }

        // New proxies start active, so filtering and sorting run again to hide and place them.
        RefreshFilteringAndSorting();

        // The upgrade screen gets the same cards and feeder cards only while it is the current
        // state.
        if (SM.CurrentState == "Upgrade") {
            upgradeUI.OnAddCards(cards, feeder_cards);
        }
    }

    /// <summary>
    /// Configures a proxy's button when its visibility callback fires; proxies without Content are
    /// skipped, and whether the card is in Duplicates decides the layout.
    /// </summary>
    private void OnButtonVisible(GameObject proxy, bool collection, bool deck_screen) {
        if (proxy.GetComponent<CardButtonProxy>().Content == null)
            return;

        var is_dupe = Duplicates.Contains(proxy.GetComponent<CardButtonProxy>().Content);

        var button = proxy.GetComponentInChildren<CardButton>().gameObject;
        
        if (deck_screen) {
            button.GetComponent<VerticalLayoutGroup>().childForceExpandWidth = false;
        }

        // The click handler reads the proxy's Content when clicked rather than capturing this
        // card, so it follows later Content changes.
        button.GetComponent<CardButton>().SetCard(proxy.GetComponent<CardButtonProxy>().Content);

        button.GetComponent<Button>().onClick.RemoveAllListeners();
        button.GetComponent<Button>().onClick.AddListener(() => { SelectCard(proxy.GetComponent<CardButtonProxy>().Content); });

        // Stacks show a quantity instead of level and XP, and the remove button is always hidden.
        button.GetComponent<CardButton>().quantity.SetActive(is_dupe);
        button.GetComponent<CardButton>().levelAndXP.SetActive(!is_dupe);
        button.GetComponent<CardButton>().Desaturate = false;
        button.GetComponent<CardButton>().removeButton.gameObject.SetActive(false);

        // Stacks cannot be dragged; the quantity text is the number of Duplicates entries with the
        // card's Id.
        if (is_dupe) {
            var text = button.GetComponent<CardButton>().quantity.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
                text.text = Duplicates.FindAll(x => { return x.Id == proxy.GetComponent<CardButtonProxy>().Content.Id; }).Count.ToString();

            var dnd = button.GetComponent<CardButtonDragAndDrop>();
            if (dnd != null)
                dnd.enabled = false;
        }
        else {
            // Non-duplicates get a drag-and-drop component that swaps through SwapCards, enabled
            // only on the deck screen; AllowDragAndDropNextFrame toggles these later.
            var dnd = button.GetComponent<CardButtonDragAndDrop>();
            if (dnd == null)
                dnd = button.AddComponent<CardButtonDragAndDrop>();

            dnd.DropAction = SwapCards;
            dnd.enabled = deck_screen;
        }

        // Only deck-list proxies (collection false) have the card front's minimum width set to
        // zero.
        if (!collection)
            button.GetComponent<CardButton>().Front.GetComponent<LayoutElement>().minWidth = 0.0f;

        var proxy_button = button.GetComponent<Button>();

        if (proxy_button != null)
            proxy_button.interactable = true;
    }

    /// <summary>
    /// Duplicate and non-duplicate proxies are built the same way; OnButtonVisible later treats one
    /// as a stack by checking Duplicates membership.
    /// </summary>
    private GameObject CreateDuplicateButton(Card card, Transform collection_list) {

        GameObject proxy = Instantiate(cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list == deckScreenCollectionList ? deckScreenCollectionScrollRect.GetComponent<RectTransform>() : collectionScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        // Proxies in the deck-screen list are scaled to 0.7; collection-screen proxies keep the
        // prefab scale.
        if (collection_list == deckScreenCollectionList) {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }
        
        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);

        return proxy;
    }

    private GameObject CreateNonDuplicateButton(Card card, Transform collection_list) {

        GameObject proxy = Instantiate(cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = collection_list == deckScreenCollectionList ? deckScreenCollectionScrollRect.GetComponent<RectTransform>() : collectionScreenCollectionScrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(collection_list, false);
        if (collection_list == deckScreenCollectionList) {
            proxy.GetComponent<RectTransform>().localScale = new Vector3(0.7f, 0.7f, 1f);
        }

        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, true, collection_list == deckScreenCollectionList);

        return proxy;
    }

    /// <summary>
    /// Fills an empty list once: every equipable card, then one stack per duplicate Id, using the
    /// first duplicate of each Id as Content. The early return only sees active proxies, since
    /// GetComponentInChildren without true skips inactive objects.
    /// </summary>
    private void PopulateCollectionList(Transform collection_list) {
        if (collection_list.GetComponentInChildren<CardButtonProxy>() != null)
            return;

        foreach (var card in EquipableCards) {
            CreateNonDuplicateButton(card, collection_list);
        }

        HashSet<string> already_occupied_proxies = new HashSet<string>();
        foreach (var dupe in Duplicates) {
            if (already_occupied_proxies.Contains(dupe.Id))
                continue;

            already_occupied_proxies.Add(dupe.Id);
            CreateDuplicateButton(dupe, collection_list);
        }

        // An initial sort by Title runs before the current sorting, so ties under the current
        // sorting fall back to alphabetical order.
        SortList(collection_list, true);
    }

    /// <summary>
    /// One proxy per deck entry, so repeated Ids each get a button; Archetype must be non-null
    /// because its Deck is read directly.
    /// </summary>
    private void PopulateDeckList() {
        foreach (var card in Archetype.Deck) {

            GameObject proxy = Instantiate(cardProxyPrefab);
            proxy.GetComponent<CardButtonProxy>().ParentRectTransform = deckList.GetComponent<RectTransform>();
            proxy.transform.SetParent(deckList, false);

            proxy.GetComponent<CardButtonProxy>().Content = card;
            proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => OnButtonVisible(proxy, false, true);
        }

        SortList(deckList, true);
    }

    /// <summary>
    /// Marks the card as no longer new and sends Details; the state machine decides which states
    /// accept that event.
    /// </summary>
    public void SelectCard(Card card) {
        if (!CardWasScrolled) {
            selectedCard = card;

            SM.SendEvent("Details");

            card.IsNew = false;

            if (Singleton<SoundManager>.Instance) {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
            }
        }

        CardWasScrolled = false;
    }

    /// <summary>
    /// Opens on the player's first archetype without jumping to the deck screen; throws if the
    /// player has no archetypes.
    /// </summary>
    public void Open() {
        Open(Singleton<Session>.Instance.Player.Archetypes[0], false);
    }

    /// <summary>
    /// The order matters: data is refreshed before hero items and filters are built, and the
    /// selection is cleared first so that SetArchetype(a) below is not cut short by its same-Id
    /// check and rebuilds the deck list.
    /// </summary>
    private void DoOpen(Archetype a, bool edit_deck = true) {
        ShortcutToDeck = edit_deck;

        SM.SendEvent("Activate");

        RefreshCollectionData();

        Analytics.OnNavAction("decks", "main_area", "enter");

        if (Singleton<MusicManager>.Instance) {
            Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.Crafting);
        }

        SetArchetype(null);

        ResetToggles();
        
        // Hero items are rebuilt on each open; clicking one selects it, and clicking the already
        // selected hero goes to deck editing through SetArchetype.
        foreach (Transform child in heroes) {
            Destroy(child.gameObject);
        }

        foreach (var archetype in Singleton<Session>.Instance.Player.Archetypes) {

            var item_go = Instantiate(heroPrefab.gameObject);

            HeroCollectionItem item = item_go.GetComponent<HeroCollectionItem>();
            item.Archetype = archetype;

            var arc = archetype;
            item.alertActivator = () => { return HasNewCards(arc); };

            item_go.GetComponent<Button>().onClick.AddListener(() => {
                SetArchetype(arc);



                if (Singleton<SoundManager>.Instance) {
                    Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                }
            });

            item_go.transform.SetParent(heroes, false);
        }

        // Collection proxies are destroyed so the next Deck or Collection entry repopulates them
        // from the fresh data.
        foreach (Transform child in deckScreenCollectionList) {
            child.GetComponent<CardButtonProxy>().Destroy();
        }

        foreach (Transform child in collectionScreenCollectionList) {
            child.GetComponent<CardButtonProxy>().Destroy();
        }

        RefreshFilteringAndSorting();

        if (a != null) {
            SetArchetype(a);

            // Jumps to Deck on the next frame only when editing was requested, equipable cards
            // exist and the onboarding EquipCards step is null.
            if (edit_deck && GetEquipableCardsCount(a) > 0 && Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.EquipCards>() == null)
                StartCoroutine(GoToDeckNextFrame());
        }

        StartCoroutine(NotifyOnboardingNextFrame("OpenCardManagement"));
    }

    /// <summary>
    /// Refuses to reopen while open and logs an error, so a second call cannot rebuild the UI
    /// mid-session.
    /// </summary>
    public void Open(Archetype a, bool edit_deck = true) {
        if (IsOpen()) {
            APPDebug.LogError("Trying to open card management when already open");
            return;
        }

        DoOpen(a, edit_deck);
    }

    /// <summary>
    /// Delayed to the end of the frame so the Activate transition and hero list built in DoOpen
    /// come first.
    /// </summary>
    private IEnumerator GoToDeckNextFrame() {
        yield return new WaitForEndOfFrame();

        SM.SendEvent("Deck");

        StartCoroutine(NotifyOnboardingNextFrame("Deck"));
    }

    /// <summary>
    /// Re-evaluates visibility first so the UI matches the new state before any list work runs.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        activation.Update();

        if (change.To != change.From)
            FramesInState = 0;

        // Entering hero choice: the store button is unlocked only once the ShopUnlocked onboarding
        // step is complete, checked only when coming from Inactive. Returns from plain card
        // details skip the refresh, but returns after an upgrade do refresh.
        if (change.To == "ChooseHero") {
            if (change.From == "Inactive") {
                if (Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShopUnlocked")) {
                    storeButton.interactable = true;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
                }
                else {
                    storeButton.interactable = false;
                    storeButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
                }
            }
            else if (change.From != "CardDetails" || comingFromUpgrade) {
                RefreshCollectionData();

                RefreshFilteringAndSorting();
            }

            // Leaving Deck turns off dragging on deck-screen buttons at the end of the frame.
            if (change.From == "Deck") {
                StartCoroutine(AllowDragAndDropNextFrame(false));
            }

            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;

            StartCoroutine(NotifyOnboardingNextFrame("ChooseHero"));
        }
        else if (change.To == "Deck") {
            if (change.From != "CardDetails" || comingFromUpgrade) {
                PopulateCollectionList(deckScreenCollectionList);

                RefreshCollectionData();

                if (change.From == "ChooseHero") {
                    StartCoroutine(AllowDragAndDropNextFrame(true));
                }

                RefreshFilteringAndSorting();

                deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
                collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            }
        }
        else if (change.To == "Collection") {
            if (change.From != "CardDetails" || comingFromUpgrade) {
                PopulateCollectionList(collectionScreenCollectionList);
                RefreshFilteringAndSorting();
            }
        }
        else if (change.To == "CardDetails") {
            // After an upgrade, CardDetails is left straight away for the screen recorded before
            // details; comingFromUpgrade makes that screen refresh, and buttons are redrawn with
            // particles.
            if (change.From == "Upgrade") {

                upgradeUI.Close();

                comingFromUpgrade = true;

                if (stateBeforeDetails == "ChooseHero")
                    SM.SendEvent("ChooseHero");
                else if (stateBeforeDetails == "Deck")
                    SM.SendEvent("CloseDetails");
                else if (stateBeforeDetails == "Collection")
                    SM.SendEvent("Collection");

                comingFromUpgrade = false;

                RefreshCardButtons(true);

                stateBeforeDetails = string.Empty;
            }
            else {
                // Normal entry shows selectedCard and records the source state for OnCloseDetails
                // and the Should* helpers.
                cardDetails.GetComponentInChildren<CardDetails>().Card = selectedCard;

                stateBeforeDetails = change.From;
            }
        }
        else if (change.To == "Upgrade") {
            upgradeUI.Open(selectedCard);
        }
        else if (change.To == "Inactive" && change.From != string.Empty) {
            if (Singleton<MusicManager>.Instance) {
                Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.Map);
            }

            if (change.From == "Upgrade")
                upgradeUI.Close();

            foreach (Transform child in deckList)
                child.GetComponent<CardButtonProxy>().Destroy();

            foreach (Transform child in deckScreenCollectionList)
                child.GetComponent<CardButtonProxy>().Destroy();

            foreach (Transform child in collectionScreenCollectionList)
                child.GetComponent<CardButtonProxy>().Destroy();

            UIVisibilityProxy<Card>.ClearPool();
            UIVisibilityProxy<FeederCard>.ClearPool();
        }
    }

    /// <summary>
    /// Includes inactive buttons, so cards hidden by filters are also switched.
    /// </summary>
    private IEnumerator AllowDragAndDropNextFrame(bool b) {
        yield return new WaitForEndOfFrame();

        foreach (var dnd in deckScreenCollectionList.GetComponentsInChildren<CardButtonDragAndDrop>(true))
            dnd.enabled = b;
    }

    /// <summary>
    /// Compares upgrade UI activity before and after activation.Update so particle effects are
    /// turned off only on the frame it becomes active.
    /// </summary>
    private void Update() {
        bool upgrade_was_active = upgradeUI.gameObject.activeInHierarchy;

        activation.Update();

        if (!upgrade_was_active && upgradeUI.gameObject.activeInHierarchy) {
            upgradeUI.TurnOffParticleEffects();
        }

        var items = heroes.GetComponentsInChildren<HeroCollectionItem>();
        for (int i = 0; i < items.Length; ++i)
            items[i].Refresh();
    }

    /// <summary>
    /// Counts equipable cards the archetype can equip that are not in its deck; with 5 equipable
    /// cards, 4 equippable by the hero and 3 of those already in the deck, the result is 1.
    /// </summary>
    private int GetEquipableCardsCount(Archetype a) {
        var valid_cards = EquipableCards.FindAll(x => { return a.CanEquip(x); });
        valid_cards = valid_cards.FindAll(x => { return !a.Deck.Contains(x); });
        return valid_cards.Count;
    }

    /// <summary>
    /// All hero buttons become non-interactable while every hero except the selected one is greyed
    /// out; Archetype must be set, because its Id is read.
    /// </summary>
    public void DisableChangingArchetype() {
        foreach (var item in heroes.GetComponentsInChildren<HeroCollectionItem>()) {
            if (item.Archetype.Id != Archetype.Id) {
                var uid = item.GetComponent<UIDesaturate>();
                if (uid == null)
                    uid = item.gameObject.AddComponent<UIDesaturate>();

                uid.SetDesaturation(1.0f);
            }

            item.GetComponent<Button>().interactable = false;
        }
    }

    /// <summary>
    /// Reverses DisableChangingArchetype: removes the grey from other heroes and makes every hero
    /// button interactable again.
    /// </summary>
    public void EnableChangingArchetype() {
        foreach (var item in heroes.GetComponentsInChildren<HeroCollectionItem>()) {
            if (item.Archetype.Id != Archetype.Id) {
                var uid = item.GetComponent<UIDesaturate>();
                if (uid == null)
                    uid = item.gameObject.AddComponent<UIDesaturate>();

                uid.SetDesaturation(0.0f);
            }

            item.GetComponent<Button>().interactable = true;
        }
    }

    /// <summary>
    /// Selection is compared by Id; choosing the current hero again opens deck editing (when
    /// edit_deck is set) instead of rebuilding, and null clears the selection and shows the generic
    /// title.
    /// </summary>
    public void SetArchetype(Archetype a, bool edit_deck = true) {

        var prev_id = (Archetype == null) ? string.Empty : Archetype.Id;
        var new_id = (a == null) ? string.Empty : a.Id;
        if (prev_id == new_id) {
            if (Archetype != null && edit_deck)
                EditDeck();

            return;
        }

        Archetype = (a == null) ? null : Singleton<Session>.Instance.Player.Archetypes.Find(x => { return x.Id == a.Id; });

        if (Archetype != null) {
            foreach (Transform child in deckList) {
                child.GetComponent<CardButtonProxy>().Destroy();
            }

            PopulateDeckList();
        }

        if (Archetype != null) {
            hero.Archetype = Archetype;

            heroBanner.sprite = Archetype.achetypeBanner;
            // The panel colour comes from the archetype's first element, so every archetype needs
            // at least one element.
            heroPanel.color = CardManager.Instance.ElementSprites[(int)Archetype.elements[0]].dungeonInfoColor;
            heroName.text = Archetype.archetypeName.Localise();
            heroName.color = Archetype.textColor;
            title.text = string.Format("{0}'s Cards".Localise("CM_HEROES_CARDS"), Archetype.archetypeName.Localise());
        }
        else {
            title.text = "CM_TITLE".Localise();
        }

        // A new selection resets filters to All and refreshes, so the deck-screen list hides cards
        // the new hero cannot equip.
        ResetToggles();
        RefreshFilteringAndSorting();
    }

    /// <summary>
    /// Setting isOn fires the toggle listeners when a value changes; the final SetFilter covers the
    /// case where no listener changed the filter.
    /// </summary>
    private void ResetToggles() {
        sparesToggle.isOn = true;
        duplicatesToggle.isOn = false;
        magicToggle.isOn = false;
        mightToggle.isOn = false;
        skillToggle.isOn = false;

        SetFilter(Filter.All);
    }

    /// <summary>
    /// Steps to the next Sorting in declaration order and wraps to the first; outside ChooseHero,
    /// Element is skipped by recursing once, so New goes straight to Level.
    /// </summary>
    public void SwitchSorting() {
        int index = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().IndexOf(currentSorting);

        index++;
        if (index >= Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().Count)
            index = 0;

        currentSorting = Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList()[index];

        if (currentSorting == Sorting.Element && SM.CurrentState != "ChooseHero") {
            SwitchSorting();
        }
        else {
            RefreshFilteringAndSorting();
        }

        deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
    }

    /// <summary>
    /// Same-filter calls do nothing, keeping the current order and scroll position.
    /// </summary>
    public void SetFilter(Filter filter) {
        if (filter != currentFilter) {
            currentFilter = filter;
			
            RefreshFilteringAndSorting();
            deckScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
            collectionScreenCollectionScrollRect.horizontalNormalizedPosition = 0;
        }
    }

    /// <summary>
    /// Proxies without Content are left out and not repositioned. Every comparison falls back to
    /// position in copy, because List.Sort is not stable and equal cards would otherwise shuffle.
    /// </summary>
    private void SortList(Transform card_list, bool initial_sort) {
        var cards = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        cards.RemoveAll(x => { return x.Content == null; });

        if (initial_sort)
            cards.Sort((x, y) => { return string.Compare(x.Content.Title, y.Content.Title); });

        List<CardButtonProxy> copy = new List<CardButtonProxy>(cards);

        cards.Sort((x, y) => {
            switch (currentSorting) {
                // Higher AddedTime comes first, so recently added cards lead.
                case Sorting.New:
                {
                        if (y.Content.AddedTime != x.Content.AddedTime) {
                            return (int)(y.Content.AddedTime - x.Content.AddedTime);
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                }
                case Sorting.Rarity:
                {
                        if (y.Content.CardRarity != x.Content.CardRarity) {
                            return y.Content.CardRarity - x.Content.CardRarity;
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                }
                // Rarity, Level and EvoLevel sort descending; with Levels 3, 1, 3 for A, B, C in
                // copy order the result is A, C, B.
                case Sorting.Level:
                {
                        if (y.Content.Level != x.Content.Level) {
                            return y.Content.Level - x.Content.Level;
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                        
                }
                case Sorting.EvoLevel:
                {
                        if (y.Content.EvolutionLevel != x.Content.EvolutionLevel) {
                            return y.Content.EvolutionLevel - x.Content.EvolutionLevel;
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                        
                }
                // Speed sorts ascending by charge notches, so cards with fewer notches come first.
                case Sorting.Speed:
                {
                        if (x.Content.GetChargeNotches() != y.Content.GetChargeNotches()) {
                            return x.Content.GetChargeNotches() - y.Content.GetChargeNotches();
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                }
                // Element sorts by descending enum value of CardElement.
                case Sorting.Element:
                {
                        if (x.Content.CardElement != y.Content.CardElement) {
                            return y.Content.CardElement - x.Content.CardElement;
                        }
                        else {
                            return copy.IndexOf(x) - copy.IndexOf(y);
                        }
                }
                default:
                {
                        return copy.IndexOf(x) - copy.IndexOf(y);
                }
            }
        });

        // The sorted order is written back as sibling indices, which the layout uses for display
        // order.
        for (int i = 0; i < cards.Count; ++i) {
            cards[i].transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// The deck-screen list first shows everything; the collection-screen list applies
    /// currentFilter; then both pass the archetype and duplicate rules below.
    /// </summary>
    private void FilterList(Transform card_list) {
        var cards = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        cards.RemoveAll(x => { return x.Content == null; });

        if (card_list == deckScreenCollectionList) {
            cards.ForEach(x => { x.gameObject.SetActive(true); });
        }

        if (card_list == collectionScreenCollectionList) {
            switch (currentFilter) {
                case Filter.All: {
                        cards.ForEach(x => { x.gameObject.SetActive(true); });
                        break;
                    }
                    
                case Filter.Might: {
                        cards.ForEach(x => {
                            if (x.Content.archetypeClass == Archetype.Class.Melee)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                case Filter.Magic: {
                        cards.ForEach(x => {
                            if (x.Content.archetypeClass == Archetype.Class.Magic)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                case Filter.Skill: {
                        cards.ForEach(x => {
                            if (x.Content.archetypeClass == Archetype.Class.Ranged)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                case Filter.Duplicates: {
                        cards.ForEach(x => {
                            if (Duplicates.Contains(x.Content))
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                case Filter.Attack: {
                        cards.ForEach(x => {
                            if (x.Content.CardType == Card.ECardType.Attack)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;

                }
                case Filter.Defence: {
                        cards.ForEach(x => {
                            if (x.Content.CardType == Card.ECardType.Defense)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                case Filter.Neutral: {
                        cards.ForEach(x => {
                            if (x.Content.CardElement == Card.ECardElement.Neutral)
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
                    
                // Elemental keeps cards whose element is one of the selected archetype's elements,
                // so it needs an archetype selected.
                case Filter.Elemental: {
                        cards.ForEach(x => {
                            if (Archetype.elements.Contains(x.Content.CardElement))
                                x.gameObject.SetActive(true);
                            else
                                x.gameObject.SetActive(false);
                        });
                        break;
                    }
            }
        }

        // On the deck screen, cards the hero cannot equip and cards already in its deck are
        // hidden, leaving only swap candidates.
        if (Archetype != null && card_list == deckScreenCollectionList) {
            cards.ForEach(x => {
                if (!Archetype.CanEquip(x.Content)) {
                    x.gameObject.SetActive(false);
                }
                else if (Archetype.Deck.Contains(x.Content)) {
                    x.gameObject.SetActive(false);
                }
            });
        }

        // Stacks are hidden everywhere except the collection screen under the Duplicates filter;
        // the deck screen never shows them.
        cards.ForEach(x => {
            if (Duplicates.Contains(x.Content)) {
                if (currentFilter != Filter.Duplicates || card_list == deckScreenCollectionList) {     
                    x.gameObject.SetActive(false);
                }
            }
        });
    }

    /// <summary>
    /// Removes any non-proxy children left in the collection lists, then filters before sorting so
    /// each pass sees the current active set.
    /// </summary>
    private void RefreshFilteringAndSorting() {

        foreach (Transform child in deckScreenCollectionList) {
            if (child.GetComponent<CardButtonProxy>() == null) {
                Destroy(child.gameObject);
            }
        }

        foreach (Transform child in collectionScreenCollectionList) {
            if (child.GetComponent<CardButtonProxy>() == null) {
                Destroy(child.gameObject);
            }
        }

        FilterList(collectionScreenCollectionList);
        FilterList(deckScreenCollectionList);

        SortList(deckScreenCollectionList, false);
        SortList(collectionScreenCollectionList, false);
        SortList(deckList, false);

        // The label key is built from the enum name, so EvoLevel reads CM_SORTING_EVOLEVEL on both
        // sort buttons.
        var text = sortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null)
            text.text = string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()).Localise();

        text = collectionSortButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (text != null)
            text.text = string.Format("CM_SORTING_{0}", currentSorting.ToString().ToUpper()).Localise();
    }

    /// <summary>
    /// Collects copies usable to evolve the card: its duplicates, copies of a linked SR config in
    /// the collection outside decks for legendaries, and other equipable copies of its Id outside
    /// decks, never the card itself.
    /// </summary>
    public List<Card> GetDuplicatesForEvolution(Card card) {
        var filtered = Duplicates.FindAll(x => { return x.Id == card.Id; });
        var cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();

        // If we are evolving SSR, check if also have dupes of BBC
        if (card.IsLegendary() && card.RelevantSRConfigId != null && !card.RelevantSRConfigId.Equals(string.Empty)) {
            filtered.AddRange(Singleton<Session>.Instance.Player.Collection.FindAll(x => {
                return x.Id == card.RelevantSRConfigId && !cardsInDecks.Contains(x);
            }));
        }

        filtered.AddRange(EquipableCards.FindAll(x => { return x.Id == card.Id 
                                                                && !cardsInDecks.Contains(x) 
                                                                && x != card; }));

        // OrderBy is stable and ascending, so least-evolved copies come first and equal levels
        // keep insertion order.
        filtered = filtered.OrderBy(x => x.EvolutionLevel).ToList();

        return filtered;
    }

    /// <summary>
    /// Candidates of one rarity: untouched equipable cards outside decks plus one duplicate per Id
    /// not already listed. Two untouched copies of Id A and one duplicate of Id B give three
    /// entries.
    /// </summary>
    public List<Card> GetCardsForCrafting(Card.ECardRarity rarity) {
        var cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        var all_cards = EquipableCards.FindAll(x => { return x.CardRarity == rarity && x.EvolutionLevel == 0 && x.Level == 0 && x.Experience == 0 && !cardsInDecks.Contains(x); });
        
        foreach (var card in Duplicates) {
            if (card.CardRarity != rarity)
                continue;

            if (all_cards.FindIndex(x => x.Id == card.Id) == -1) {
                all_cards.Add(card);
            }
        }

        return all_cards;
    }

    /// <summary>
    /// Counts the card itself when it is equipable and not in a deck, plus every duplicate of its
    /// Id; an equipable card outside decks with 2 duplicates gives 3.
    /// </summary>
    public int GetNumOwnedAndUsable(Card card) {
        var cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        int ownedAndUsable = EquipableCards.FindAll(x => {
            return x == card && !cardsInDecks.Contains(x);
        }).Count +
        Duplicates.FindAll(x => { return x.Id == card.Id; }).Count;
       
        return ownedAndUsable;
    }

    /// <summary>
    /// Returns the first untouched copy of configId in the collection that is outside decks and
    /// whose PersistenceId is not in added_cards, or null. Passing the PersistenceIds already
    /// picked lets repeated calls return different copies.
    /// </summary>
    public Card GetCardForCrafting(string configId, HashSet<string> added_cards) {
        var cardsInDecks = Singleton<Session>.Instance.Player.GetCardsInDecks();
        int unlevelled = Singleton<Session>.Instance.Player.Collection.FindIndex(x => {
            return x.Id == configId &&
                   x.Level == 0 &&
                   x.Experience == 0 &&
                   x.EvolutionLevel == 0 &&
                   !cardsInDecks.Contains(x) && !added_cards.Contains(x.PersistenceId);
        });

        if (unlevelled > -1) {
            return Singleton<Session>.Instance.Player.Collection[unlevelled];
        }

        return null;
    }
}
