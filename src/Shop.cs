/*
 * Runs the game shop: it keeps purchasable content (IAP offers, card and material packs, store
 * items, gacha boxes) as child objects, tracks server-supplied timers and carries out purchases.
 * Pull fetches the player's shop, clears and refills the timer maps, saves the reply to the
 * savegame, and instantiates items and packs. The gacha data it stores is built into boxes later
 * by Update or LoadUI. Countdown callbacks registered in Start advance the timers and pull again
 * when one runs out. OpenShop pulls, LoadUI loads assets and UI, then the state machine opens the
 * shop; UnloadUI releases everything on close.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using Prime31;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using System;
using BestHTTP;

/// <summary>
/// Singleton component that other code reaches through Shop.Instance or
/// Singleton&lt;Shop&gt;.Instance; as a config resource, its settings travel through ShopConfig.
/// </summary>
public class Shop : Singleton<Shop>, IConfigResource
{
	/// <summary>
	/// Configured IAP offer prefabs. InstantiateContent clones any that are not yet present as
	/// children, while the IAPOffers property reads the live child components instead.
	/// </summary>
	public List<IAPOffer> iapOffers;

    /// <summary>
    /// Warning lead time in minutes; the code multiplies it by 60, so 30 schedules the end-of-offer
    /// notification 1800 seconds before an offer runs out.
    /// </summary>
    public int minutesBeforeWarningSpecialOfferEnd;
    /// <summary>
    /// Fame level that gates gacha box timers, gacha box objects, on-demand card downloads in
    /// LoadUI and the periodic gacha popup.
    /// </summary>
    public int requiredFameLevelForCardsDownload;
    /// <summary>
    /// When a gacha timer has fewer than this many minutes times 60 seconds left,
    /// GetGachaBoxTimeRemaining makes its text pulse.
    /// </summary>
    public int minutesBeforeFlashGachaTimer;
    /// <summary>
    /// PresentPeriodicOffer shows gacha boxes only on sessions whose number is a multiple of this,
    /// e.g. 3 gives sessions 3, 6 and 9. It is used as a modulo divisor, so it must be non-zero.
    /// </summary>
    public long showGachaEveryNSessions;

    public int maxStoreItems;
    /// <summary>
    /// When true, SpecialOffers keeps only a fixed set of offer ids.
    /// </summary>
    public bool useStoreItems;

    public List<FeederCard> feederCardsToExclude;

    /// <summary>
    /// These prefabs are loaded on demand by LoadUI, instantiated under the front end layers and
    /// released again by UnloadUI.
    /// </summary>
    public OnDemandGameObject shopUIPrefab;
    public OnDemandGameObject cardOpeningUIBGPrefab;
    public OnDemandGameObject cardOpeningUIPrefab;

    [CollectionAttribute(typeof(Archetype.Class))]
    public List<Sprite> specialOfferClassBadges;

    [HideInInspector]
    public List<string> cards; // serialised cards (they are sometimes added at runtime so can't use direct references)

    public Sprite specialOfferSideButton;
    public Sprite gachaBoxSideButton;

    /// <summary>
    /// Box id mapped to contents from the last Pull. InstantiateGachaBoxes consumes it and sets it
    /// back to null, so IsCardAvailableInWishingWell only sees this data until then.
    /// </summary>
    private Dictionary<string, GachaBox.GachaBoxData> GachaBoxData;

    /// <summary>
    /// Static, so it survives new Shop instances. Billing handlers are attached once per run, and
    /// Awake resets Products and Ready only before that happens.
    /// </summary>
    private static bool initialised = false;

    /// <summary>
    /// Bit flags, so one card can be reported in several pack tiers at once; e.g. Bronze | Gold is
    /// 1 + 4 = 5.
    /// </summary>
    [Flags]
    public enum AvailableInPacks {
        None = 0,
        Bronze = 1 << 0,
        Silver = 1 << 1,
        Gold = 1 << 2,
        Booster = 1 << 3,
        Diamond = 1 << 4,
    }

    /// <summary>
    /// SKU list from the first successful inventory query. It stays null until then, and later
    /// queries do not replace it.
    /// </summary>
    public static List<Prime31.GoogleSkuInfo> Products { get; private set; }

    /// <summary>
    /// Server clock in seconds. Pull sets it and each RealtimeManager tick advances it, so
    /// remaining times can be computed between pulls.
    /// </summary>
    public long ServerTimeSeconds { get; set; }

    /// <summary>
    /// False while billing is uninitialised or a purchase is in flight. It becomes true on the
    /// first inventory result or on a failed purchase.
    /// </summary>
    public static bool Ready { get; set; }

    /// <summary>
    /// Origin label passed to analytics nav actions for purchases made while the shop is open.
    /// </summary>
    public string NavActionOrigin { get; set; }

    public Dictionary<string, long> ActivatedSpecialOffers { get; set; } // Contains information for when each special offer was activated.

    /// <summary>
    /// Offers with neither a duration nor an end date are stored with 0. Only offers whose Expires
    /// is set are counted down.
    /// </summary>
    public Dictionary<string, long> ActiveSpecialOffers { get; set; } // Contains a map of special offer ids that have been activated, and how many seconds they have remaining if applicable.

    /// <summary>
    /// Gacha box ids excluded from the side button check and from the timed remaining-time text.
    /// </summary>
    List<string> WarBoxIds { get; set; }

    public Dictionary<string, long> ActiveGachaBoxTimers { get; set; } // As above for gacha boxes.

    public List<GachaBox> ActiveGachaBoxes { get; set; } // Contain the last known data for gacha boxes.

    public Dictionary<string, long> StoreItemTimeStamps { get; set; } // Store item ids and their timestamps from backend.

    string StoreItemToShowFromSideButton { get; set; }//show this one when the user press the side button

    /// <summary>
    /// Counted down each tick; crossing zero triggers a Pull.
    /// </summary>
    int StoreItemToShowFromSideButtonSecondsLeft{ get; set; }

    public List<string> ServerCardPacks { get; set; } // String ids of our loottables that the server has told us about.

    /// <summary>
    /// A pack whose entry here is exactly 0 is removed from CardPacks; packs with no entry stay
    /// visible.
    /// </summary>
    public Dictionary<string, int> ServerCardPacksSecondsLeft { get; set; } // Duration of the loottables currently displayled in the shop.

    public Dictionary<string, int> ServerCardPacksLeft { get; set; } // Number of free packs left to buy for those available from the server now.

    /// <summary>
    /// A value of 0 means a free pack can be claimed now; FreeCardPackAvailableToClaim checks for
    /// it.
    /// </summary>
    public Dictionary<string, long> ServerSecondsToNextFreePacks { get; set; } // Number of seconds until we can get another free pack.

    /// <summary>
    /// Reports which pack tiers could drop the card by testing each hero pack's loot tables against
    /// the card's rarity and type. Material packs and other non-hero packs are skipped.
    /// </summary>
    public Shop.AvailableInPacks GetCardAvailabilityInPacks(Card card) {
        // A player with fewer than five archetypes gets None for any card they cannot equip. With
        // five or more archetypes, the equip rules are not consulted.
        if (Session.Instance.Player.Archetypes.Count < 5 && !Session.Instance.Player.CanEquip(card))
            return Shop.AvailableInPacks.None;

        Shop.AvailableInPacks availability = Shop.AvailableInPacks.None;

        // CardPacks already drops packs whose server timer has hit 0, so those packs add no flags
        // here.
        foreach (BaseShopPack pack in CardPacks) {
            ShopHeroCardPack heroPack = pack as ShopHeroCardPack;
            if (heroPack) {
                foreach (HeroCardLootTable loot_table in heroPack.LootTables) {
                    bool exists = false;
                    // Only bronze, silver and gold sprite types add a flag. A matching table in a
                    // pack of another sprite type leaves exists false, so the later tables of that
                    // pack are still checked.
                    if (loot_table.CanDropCard(card.CardRarity, card.CardType)) {
                        switch (heroPack.SpriteType) {
                        case BaseShopPack.EPackType.CardPackBronze:
                            availability |= Shop.AvailableInPacks.Bronze;
                            exists = true;
                            break;

                        case BaseShopPack.EPackType.CardPackSilver:
                            availability |= Shop.AvailableInPacks.Silver;
                            exists = true;    
                            break;

                        case BaseShopPack.EPackType.CardPackGold:
                            availability |= Shop.AvailableInPacks.Gold;
                            exists = true;    
                            break;
                        }
                    }

                    // One matching table is enough for a pack, so its remaining tables are
                    // skipped. The outer loop still visits every pack, so flags from several tiers
                    // accumulate.
                    if (exists) 
                        break;
                }

            }
        }

        return availability;
    }

    public StateMachine SM {
        get { return _SM; }
    }
    StateMachine _SM;

    public List<BaseShopPack> CardPacks {
        get {
            // Rebuilt from child components on every read, so callers inside loops repeat the
            // component search and sort each time.
            var items = GetComponentsInChildren<BaseShopPack>().ToList();
            // Sorts ascending by order, and equal orders compare as 0. List.Sort is not stable, so
            // packs with the same order keep no guaranteed relative position.
            items.Sort
            (
             delegate(BaseShopPack x, BaseShopPack y) { 
                 if (x.order < y.order) {
                    return -1;
                 } else if (x.order == y.order) {
                    return 0;
                 } else {
                    return 1;
                 }
             }
            );

            // Packs with no timer entry pass this filter; only an entry of exactly 0 removes a
            // pack.
            items.RemoveAll(x => { return ServerCardPacksSecondsLeft.ContainsKey(x.Id) && ServerCardPacksSecondsLeft[x.Id] == 0; } ); // hide outdated loot tables

            return items;
        }
    }

    public List<CraftingMaterialPack> MaterialPacks {
        get {
            return GetComponentsInChildren<CraftingMaterialPack>().ToList();
        }
    }

    public List<BaseShopPack> AllPacks {
        get {
            return GetComponentsInChildren<BaseShopPack>().ToList();
        }
    }

    /// <summary>
    /// Reads the live children, unlike the iapOffers config list. OnPurchase searches this list by
    /// product id.
    /// </summary>
    public List<IAPOffer> IAPOffers {
        get {
            return GetComponentsInChildren<IAPOffer>().ToList();
        }
    }

    public List<StoreItem> Items {
        get {
            List<StoreItem> items = GetComponentsInChildren<StoreItem>().ToList();

            // Temp: Never display items being hidden by other items
            var hidden_items = new List<StoreItem>();
            // An item listed in any other item's hidesItems is dropped by id, even if the item
            // hiding it is hidden too. For example, if A hides B and B hides C, both B and C are
            // removed.
            foreach(var item in items)
                hidden_items.AddRange(item.hidesItems);
            items = items.FindAll(x => { return null == hidden_items.Find(y => { return x.Id == y.Id; }); } );

            // Visible items are ordered by Order, using the same three-way comparison as the pack
            // list.
            items.Sort
            (
             delegate(StoreItem x, StoreItem y) { 
                 if (x.Order < y.Order) {
                    return -1;
                 } else if (x.Order == y.Order) {
                    return 0;
                 } else {
                    return 1;
                 }
             }
            );
            return items;
        }
    }

    /// <summary>
    /// Picks from active offers that expire. The lowest order wins; on a tie, the offer with
    /// strictly more seconds left replaces the current pick. Returns null when no active offer
    /// expires.
    /// </summary>
    public SpecialOffer ActiveTimedSpecialOffer {
        get {
            List<SpecialOffer> active_offers = new List<SpecialOffer>();
            foreach(var kvp in ActiveSpecialOffers) {
                SpecialOffer offer = GetSpecialOffer(kvp.Key);
                if (offer != null && offer.Expires) {
                    active_offers.Add(offer);
                }
            }

            SpecialOffer show_offer = null;
            foreach(SpecialOffer offer in active_offers) {
                if (show_offer == null) {
                    show_offer = offer;
                } else {
                    if (offer.order < show_offer.order) {
                        show_offer = offer;
                    } else if (offer.order == show_offer.order && ActiveSpecialOffers[offer.Id] > ActiveSpecialOffers[show_offer.Id]) {
                        show_offer = offer;
                    }
                }
            }

            return show_offer;
        }
    }

    /// <summary>
    /// With useStoreItems set, only offers whose id is one of five fixed ids remain; otherwise
    /// every SpecialOffer child is returned. Like the other list properties, this is rebuilt on
    /// each read.
    /// </summary>
    public List<SpecialOffer> SpecialOffers {
        get {
            if (useStoreItems) {
                var items = GetComponentsInChildren<SpecialOffer>().ToList();
                items.RemoveAll(x => { return x.Id != "9fc8cb5e-649f-4e0c-850f-0b9c3203b781" && x.Id != "ad965006-2101-4ed2-8bb7-4d074ebe10a5" && x.Id != "b9c7de4a-8047-4814-b6be-ca368500707b" && x.Id != "21347a00-81f3-4f92-8edb-9964ddfb0bf7" && x.Id != "7594e497-eaaf-4562-ab99-97390ae01ae9"; } );
                return items;
            } else {
                return GetComponentsInChildren<SpecialOffer>().ToList();
            }
        }
    }

    public List<GemOffer> GemOffers {
        get {
            List<GemOffer> offers = GetComponentsInChildren<GemOffer>().ToList();

            offers = offers.FindAll(x => { return !x.oneOff || !Session.Instance.Player.HasPurchasedOffer(x.Id); } ); // remove limited offers that have already been bought.

            offers = offers.FindAll(x => { return !(x is GemSubscriptionOffer) || SubscriptionsManager.Instance.Subscription == null;} ); // remove subscription options when there is an active subscription

            offers = offers.FindAll(x => x.IsAvailable(ServerTimeSeconds)); // Remove anything not available.

            // Temp: Never display offers being hidden by other offers
            var hidden_offers = new List<GemOffer>();
            // Hidden ids are collected only from offers that survived the filters above, so an
            // offer hidden solely by a sold-out or unavailable offer is still shown.
            foreach(var offer in offers)
                hidden_offers.AddRange(offer.hidesOffers);
            offers = offers.FindAll(x => { return null == hidden_offers.Find(y => { return x.Id == y.Id; }); } );

            offers.Sort
            (
             delegate(GemOffer x, GemOffer y) { 
                 if (x.order < y.order) {
                    return -1;
                 } else if (x.order == y.order) {
                    return 0;
                 } else {
                    return 1;
                 }
             }
            );
            return offers;
        }
    }

    /// <summary>
    /// Each serialised id is resolved first as a loaded config resource, then through its on-demand
    /// resource if that one is already loaded. Ids that resolve to neither are left out, so the
    /// result can be shorter than cards.
    /// </summary>
    public List<Card> Cards {
        get {
            List<Card> allCards = new List<Card> ();
            foreach(string id in cards) {
                var card = ConfigResourceManager.Instance.GetResource<Card>(id);
                if (card == null) // card may be on demand
                {
                    var onDemand = ConfigResourceManager.Instance.GetOnDemandResource<Card>(id);
                    if (onDemand != null && onDemand.GetReference() != null)
                        card = onDemand.GetReference().GetComponent<Card>();
                }

                if (card != null)
                    allCards.Add(card);
            }

            return allCards;
        }
    }

    #region ConfigResource
    /// <summary>
    /// Serialisable mirror of the shop settings, filled by GetConfig and read by LoadConfig.
    /// Resource references travel as id strings through ConfigBase.Save and Load.
    /// </summary>
    private class ShopConfig : ConfigBase
    {
        public List<string> cardPacks = new List<string>();
        public List<string> iapOffers = new List<string>();
        public List<string> items = new List<string>();

        public int minutesBeforeWarningSpecialOfferEnd;
        public int minutesBeforeFlashGachaTimer;
        public int requiredFameLevelForCardsDownload;
        public long showGachaEveryNSessions;

        public List<string> gachaBoxes = new List<string>();
        public List<string> cards;

        public int maxStoreItems;
        public bool useStoreItems;

        public List<string> feederCardsToExclude;

        public string fragmentsOnboardingStep;
    }

    /// <summary>
    /// Replaces o with a new ShopConfig, so after the call the caller's reference points at the
    /// fresh object.
    /// </summary>
    public void GetConfig (ref ConfigBase o)
    {
        o = new ShopConfig();
        ShopConfig config = o as ShopConfig;

        config.iapOffers = ConfigBase.Save<IAPOffer>(iapOffers);
        config.minutesBeforeWarningSpecialOfferEnd = minutesBeforeWarningSpecialOfferEnd;
        config.minutesBeforeFlashGachaTimer = minutesBeforeFlashGachaTimer;
        config.requiredFameLevelForCardsDownload = requiredFameLevelForCardsDownload;
        config.showGachaEveryNSessions = showGachaEveryNSessions;
        config.cards = cards;

        config.maxStoreItems = maxStoreItems;
        config.useStoreItems = useStoreItems;

        config.feederCardsToExclude = ConfigBase.Save<FeederCard>(feederCardsToExclude);

        config.fragmentsOnboardingStep = ConfigBase.Save(fragmentsOnboardingStep);
    }

    /// <summary>
    /// Expects a ShopConfig. The as cast gives null for any other type, and the first field read
    /// would then throw.
    /// </summary>
    public void LoadConfig (object o)
    {
        var config = o as ShopConfig;
        iapOffers = ConfigBase.Load <IAPOffer>(config.iapOffers);
		minutesBeforeWarningSpecialOfferEnd = config.minutesBeforeWarningSpecialOfferEnd;
        minutesBeforeFlashGachaTimer = config.minutesBeforeFlashGachaTimer;
        requiredFameLevelForCardsDownload = config.requiredFameLevelForCardsDownload;
        showGachaEveryNSessions = config.showGachaEveryNSessions;
        cards = config.cards;

        maxStoreItems = config.maxStoreItems;
        useStoreItems = config.useStoreItems;

        feederCardsToExclude = ConfigBase.Load<FeederCard>(config.feederCardsToExclude);

        fragmentsOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.fragmentsOnboardingStep);
    }

    [SerializeField]
    private ConfigId configId;
    /// <summary>
    /// Null until a ConfigId has been assigned, for example by ResetId.
    /// </summary>
    public string Id {
        get { return configId == null ? null : configId.Value; }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives a new Shop
    /// a fresh id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }

    #endregion ConfigResource

    /// <summary>
    /// Creates every shared dictionary and list before config patches run, because Pull and the
    /// tick callbacks index these maps without null checks.
    /// </summary>
    protected override void Awake()
    {
        base.Awake ();
        _SM = GetComponent<StateMachine>();

        ActivatedSpecialOffers = new Dictionary<string, long>();
        ActiveSpecialOffers = new Dictionary<string, long>();
        ActiveGachaBoxTimers = new Dictionary<string, long>();
        ActiveGachaBoxes = new List<GachaBox> ();
        WarBoxIds = new List<string>();
        GachaBoxData = null;
        StoreItemTimeStamps = new Dictionary<string, long>();
        StoreItemToShowFromSideButton = null;
        ServerCardPacks = new List<string>();
        ServerCardPacksSecondsLeft = new Dictionary<string, int>();
        ServerCardPacksLeft = new Dictionary<string, int>();
        ServerSecondsToNextFreePacks = new Dictionary<string, long>();

        // Applying patches can instantiate child content here, before Start runs
        // InstantiateContent again.
        ApplyConfigPatches ();

        // Only the first Shop in a run clears the static product list and readiness; later
        // instances keep what billing has already reported.
        if (!initialised)
        {
            Products = null;
            Ready = false;
        }
    }

    /// <summary>
    /// Does nothing when the patch manager singleton is absent. Content is rebuilt only when the
    /// Shop already has children.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<ShopConfig>(this, false);

            if (transform.childCount > 0)
                InstantiateContent ();
        }
    }

    /// <summary>
    /// Looks for the first box data that has a cards entry and answers from that box's card id keys
    /// alone. Returns false when no data is held, including after InstantiateGachaBoxes has
    /// consumed it.
    /// </summary>
    public bool IsCardAvailableInWishingWell(Card card)
    {
        if (GachaBoxData != null && GachaBoxData.Count > 0) {
            foreach (GachaBox.GachaBoxData pair in GachaBoxData.Values) {
                if (pair.items.ContainsKey("cards")) {
                    return pair.items["cards"].Keys.Contains(card.Id);
                }
            }
        }
        return false;
    }

    /// <summary>
    /// On resume, while the shop is open, fetches fresh shop data and refreshes the UI. Pausing
    /// does nothing.
    /// </summary>
    void OnApplicationPause(bool p) {
        if (!p && ShopUI.Instance != null && _SM.CurrentState == "ShopOpen") {
            Pull(() => { ShopUI.Instance.Refresh(); });
        }
    }

    // Additional info is needed which doesn't get stored in player data.  So request a copy of the shop from the server.
    public void Pull(System.Action on_pulled, bool connecting_ui = true) {
        // The connecting overlay is shown only when there is a callback and connecting_ui is true.
        // Every exit path below pops it under the same condition, keeping push and pop paired.
        if (on_pulled != null && connecting_ui)
            ConnectingUI.Instance.Push ();

        // Player id and session key travel as query parameters; Session.GetUri turns the relative
        // path into the full request address.
        var uri = string.Format("v1/player/shop?player={0}&sessionKey={1}",
		                        Session.Instance.PlayerId,
		                        Session.Instance.SessionKey);
        var request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (req, resp) => {
            // A request that did not finish, such as one ending in error, abort or timeout, shows
            // an offline message whose OK button reboots the session. Shop state is left
            // untouched.
            if (req.State != HTTPRequestStates.Finished) { 
                if (on_pulled != null && connecting_ui)
                    ConnectingUI.Instance.Pop();
                MessageBoxManager.Instance.Enqueue(StringExtension.Localise("OFFLINE_PROBLEM"), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, delegate() { Session.Instance.Reboot(); return true; });
                return;
            }

            // Only status 500 is handled as a server failure here; other status codes fall through
            // to parsing.
            if (resp.StatusCode == 500) {
                if (on_pulled != null && connecting_ui)
                    ConnectingUI.Instance.Pop();
                MessageBoxManager.Instance.Enqueue(StringExtension.Localise("OFFLINE_PROBLEM"), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, delegate() { Session.Instance.Reboot(); return true; });
                return;
            }


            // Server data replaces local state wholesale. These maps are emptied first, so any id
            // the reply no longer lists is forgotten. ActivatedSpecialOffers is instead replaced
            // only when the reply carries it.
            ServerCardPacks.Clear ();
            ActiveSpecialOffers.Clear();
            StoreItemTimeStamps.Clear();
            ServerCardPacksLeft.Clear();
            ServerSecondsToNextFreePacks.Clear();
            ActiveGachaBoxTimers.Clear();

            GachaBoxData = null;

            JObject respObj = JsonConvert.DeserializeObject<JObject>(resp.DataAsText);
            // Resets the local server clock; the tick callbacks advance it from here until the
            // next pull.
            ServerTimeSeconds = (long)respObj["serverTimeSeconds"];

            // Stored for InstantiateGachaBoxes, which Update calls once ShopUI exists, and for the
            // asset queue in LoadUI.
            GachaBoxData = JsonConvert.DeserializeObject<Dictionary<string, GachaBox.GachaBoxData>>(respObj["activeGachaBoxes"].ToString());

            if (respObj.ContainsKey("activatedSpecialOffers")) {
                ActivatedSpecialOffers = JsonConvert.DeserializeObject<Dictionary<string, long>>(respObj["activatedSpecialOffers"].ToString());
                // Only offers that exist as children get an entry; ids the client does not know
                // are ignored.
                foreach(KeyValuePair<string, JToken> kvp in respObj["activeSpecialOffers"] as JObject) {
                    SpecialOffer offer = SpecialOffers.Find(x => { return x.Id == kvp.Key; });
                    if (offer != null) 
                    {
                        bool added = false;

                        // check savegame first for recently activated/completed transactions that may not be reflected in GetShop
                        if (Session.Instance.Savegame != null && Session.Instance.Savegame.HasKey("lastclosed"))
                        {
                            // check the last closed date in the savegame - it may have been opened before, sending an offline notification that we later cleared
                            string lastClosed = Session.Instance.Savegame.GetString ("lastclosed");
                            if (!string.IsNullOrEmpty(lastClosed))
                            {
                                // Example for a duration offer: activated at server second 1000,
                                // with a 3600-second duration and a server time of 1600, this
                                // gives 3600 - 600 = 3000 seconds left.
                                long seconds_left = 0;
                                if (offer.durationInSeconds > 0) {
                                    seconds_left = Convert.ToInt64 (offer.durationInSeconds) - (ServerTimeSeconds - ActivatedSpecialOffers [offer.Id]);
                                } else if (offer.activeDurationDays > 0) {
                                    // Day-based offers end activeDurationDays after a base date.
                                    // The base is the offer's specific end date if set, else the
                                    // stored reset session date if it is non-empty, else the
                                    // session date.
                                    DateTime endDate;
                                    if (!string.IsNullOrEmpty (offer.specificEndDate)) {
                                        endDate = DateUtils.ConvertToDate (offer.specificEndDate);
                                    } else if (Session.Instance.Savegame.HasKey("ResetSessionDate")) {
                                        string openingDate = Session.Instance.Savegame.GetString (AppConstants.Globals.RESET_SESSION_DATE_KEY);
                                        if (!string.IsNullOrEmpty (openingDate)) {
                                            endDate = DateUtils.ConvertToDate (openingDate);
                                        } else {
                                            endDate = DateUtils.ConvertToDate (Session.Instance.Savegame.GetString (AppConstants.Globals.SESSION_DATE_KEY));
                                        }
                                    } else {
                                        endDate = DateUtils.ConvertToDate (Session.Instance.Savegame.GetString (AppConstants.Globals.SESSION_DATE_KEY));
                                    }
                                    endDate = endDate.AddDays (offer.activeDurationDays);
                                    // This remaining time is measured against the device clock,
                                    // not against ServerTimeSeconds.
                                    TimeSpan span = endDate.Subtract (System.DateTime.Now);
                                    seconds_left = Convert.ToInt64 (span.TotalSeconds);
                                }

                                // Zero or negative results leave added false, so the server-time
                                // path below handles the offer.
                                if (seconds_left > 0)
                                {
                                    DateTime lastClosedTime = DateUtils.ConvertToDate (lastClosed);
                                    // The span is close time minus now, so a close time in the
                                    // past gives a negative value, which the floor below raises to
                                    // 10. The stored time is then seconds_left plus 10; for
                                    // example, 3000 becomes 3010.
                                    TimeSpan span = lastClosedTime.Subtract (System.DateTime.Now);
                                    int seconds_since = Convert.ToInt32 (span.TotalSeconds);
                                    if (seconds_since < 10)
                                        seconds_since = 10;

                                    ActiveSpecialOffers.Add(kvp.Key, seconds_left + seconds_since);
                                    added = true;
                                }
                            }
                        }

                        // Fallback when the savegame gave no positive time. Duration offers use
                        // server time, end-date offers ask the offer itself, and all others get 0.
                        if (!added)
                        {
                            if (offer.hasDuration) {
                                ActiveSpecialOffers.Add(kvp.Key, offer.durationInSeconds - (ServerTimeSeconds - ActivatedSpecialOffers[offer.Id]));
                            } else if (offer.hasEndDate) {
                                ActiveSpecialOffers.Add(kvp.Key, offer.GetSecondsToEndDate(ServerTimeSeconds));
                            } else {
                                ActiveSpecialOffers.Add(kvp.Key, 0);
                            }
                        }
                    }
                }
                foreach (KeyValuePair<string, long> kvp in ActivatedSpecialOffers) {
                    if (GetSpecialOffer(kvp.Key) == null) {
                        // reminding of something we seem to have forgotten - re-synch
                        ActivateSpecialOffer(GetSpecialOffer(kvp.Key));
                        APPDebug.LogError(AppConstants.Logs.SESSION, "re-synched active special offer failsafe: " + kvp.Key);
                    }
                }
            }

            // Gacha box timers are only tracked once the player reaches the fame level needed for
            // card downloads. Timers for boxes that are no longer listed were cleared above.
            if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
                // Box ids come from active_gacha_boxes, and each box's seconds come from the
                // expiration object under the same id.
                JArray activeGachaBoxes = (JArray)respObj["active_gacha_boxes"];
                if (activeGachaBoxes != null) {
                    string[] ids = activeGachaBoxes.ToObject<string[]>();
                    foreach(string id in ids) {
                        long secondsLeft = respObj["expiration"][id].Value<long>();
                        if (!ActiveGachaBoxTimers.ContainsKey(id)) {
                            ActiveGachaBoxTimers.Add(id, secondsLeft);
                        } else {
                            ActiveGachaBoxTimers[id] = secondsLeft;
                        }
                        
                    }
                }
            }

            // Each id in store needs an entry in timestamps. Add throws on a duplicate id, because
            // the map was cleared only once above.
            JArray storeItems = (JArray)respObj["store"];
            string[] item_ids = storeItems.ToObject<string[]>();
            foreach(string s in item_ids) {
                long timestamp = respObj["timestamps"][s].Value<long>();
                StoreItemTimeStamps.Add(s, timestamp);
            }

            // Special offers come back separately, latest ones first which we can generally ignore.
            if (respObj.ContainsKey("recentlyCompletedSpecialOffers")) {
                // Each listed offer the player has not yet completed is recorded as completed and
                // its accept reward granted locally. HasCompletedSpecialOffer makes a later pull
                // skip it.
                JArray recentlyCompleted = (JArray)respObj["recentlyCompletedSpecialOffers"];
                foreach(var offer in SpecialOffers) {
                    if (recentlyCompleted.Children().Contains(offer.Id)) {
                        if (Session.Instance.Player.HasCompletedSpecialOffer(offer.Id)) {
                            continue;
                        }

                        Session.Instance.Player.StoreSpecialOfferCompleted(offer.Id);

                        // Only the first non-null reward kind in this chain is granted, in the
                        // order gems, fragments, card, material, item.
                        if (offer.acceptGemReward != null) {
                            // A temporary Reward component carries the amount and is destroyed
                            // right after granting.
                            Reward gem_reward = gameObject.AddComponent<Reward>();
                            gem_reward.rewardType = Reward.RewardType.Gems;
                            gem_reward.baseAmountOffset = offer.acceptGemReward.amount;
                            gem_reward.GiveRewardWithoutNotifyingServer("special_offer", false);
                            Destroy(gem_reward);
                        } else if (offer.acceptFragmentReward != null) {
                            Reward fragment_reward = gameObject.AddComponent<Reward>();
                            fragment_reward.rewardType = Reward.RewardType.Fragments;
                            fragment_reward.baseAmountOffset = offer.acceptFragmentReward.amount;
                            fragment_reward.GiveRewardWithoutNotifyingServer("special_offer", false);
                            Destroy(fragment_reward);
                        } else if (offer.acceptCardReward != null) {
                            Card card;
                            // Uses the card directly when it is already among the shop's resolved
                            // cards; otherwise it resolves the card through its on-demand
                            // resource.
                            if (Cards.Contains(offer.acceptCardReward.card)) {
                                card = offer.acceptCardReward.card;
                            } else {
                                OnDemandConfigResource card_ocr = ConfigResourceManager.Instance.GetOnDemandResource<Card>(offer.acceptCardReward.card.Id);
                                card = card_ocr.GetReference().GetComponent<Card>();
                            }
                            GameObject card_instance = Session.Instance.Player.AddCardToCollection(card,  false);
                            CardManagement.Instance.OnAddCards(new List<Card> { card_instance.GetComponent<Card>() }, new List<FeederCard>());
                        } else if (offer.acceptMaterialReward != null) {
                            // Material rewards are sent to the server at once with a validate
                            // callback that accepts any response, then added to the player locally
                            // and reported to quests.
                            CommandManager.Command cmd = new CommandManager.Command();
                            cmd.cmd = "add_crafting_materials";
                            cmd.args.Add("material", offer.acceptMaterialReward.item.craftingMaterial.Id);
                            cmd.args.Add("quantity", offer.acceptMaterialReward.item.quantity);
                            CommandManager.Packet packet = new CommandManager.Packet();
                            packet.commands.Add(cmd);
                            packet.validate = delegate(object inner_response) {
                                return true;
                            };
                            CommandManager.Instance.SendImmediate(packet);

                            Session.Instance.Player.AddCraftingMaterials(offer.acceptMaterialReward.item.craftingMaterial, offer.acceptMaterialReward.item.quantity);
                            QuestManager.Instance.OnCollectCraftingMaterial(offer.acceptMaterialReward.item.craftingMaterial, offer.acceptMaterialReward.item.quantity);
                        } else if (offer.acceptItemReward != null) {
                            // Item rewards also copy the premium time fields from this reply, so
                            // those fields have to be present when such an offer completes.
                            Session.Instance.Player.PremiumTimeEnd = (int)respObj["premiumTimeEnd"];
                            Session.Instance.Player.PremiumTimeRemaining = (int)respObj["premiumTimeRemaining"];
                            Session.Instance.Player.AddWildcard(offer.acceptItemReward.item.wildcard);
                        }

                        recentlyCompleted.Remove(offer.Id);

                        // Each newly granted offer is logged to analytics and marked with a sound.
                        Analytics.OnNavAction("special_offer", "offer", "system - " + offer.name, string.Format("activated {0} on initial connect", offer.name));

                        AudioManager.Instance.PlayClip("special_offer_unlocked");
                    }
                }
            } else {
                respObj.Remove("recentlyCompletedSpecialOffers");
            }               
            
            // The full reply, including any edits made above, is stored in the savegame tagged
            // shop_pull.
            var saveData = new Hashtable.SavedHashtable();
            saveData.Set("type", "shop_pull");
            saveData.values = respObj.ToObject<Hashtable>();
            Session.Instance.Player.SaveSavegame(saveData, false);

            // Cleared so that InstantiateGachaBoxes, run later from Update or LoadUI with the new
            // data, rebuilds the list.
            ActiveGachaBoxes.Clear();

            // Store items are instantiated at once. Card packs go through a coroutine because
            // their sprites load over several frames.
            InstantiateItems();
            StartCoroutine(InstantiateCardPacks());

            if (on_pulled != null && connecting_ui)
                ConnectingUI.Instance.Pop();

            // Runs after state is refreshed and the overlay popped, so callers can redraw UI
            // against the new data.
            if (on_pulled != null) on_pulled.Invoke();

        });//new HTTPRequest

        // Add to the http queue to allow things to queue up before us.
        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Linear search over SpecialOffers, which rebuilds the child list and applies the
    /// useStoreItems filter on each call; returns null if no child matches.
    /// </summary>
    public SpecialOffer GetSpecialOffer(string id) {
        return SpecialOffers.Find(x => { return x.Id == id; } );
    }

    /// <summary>
    /// Queues an activate command. Its validate callback stores the activation time and remaining
    /// seconds from the server's reply, then schedules or clears the end-of-offer notification. A
    /// null offer is ignored.
    /// </summary>
    void ActivateSpecialOffer(SpecialOffer offer) {
        if (offer == null)
            return;
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "activate_special_offer";
        cmd.args.Add("offer", offer.Id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = delegate(object packet_response) {
            APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + packet_response);
            var JSON_response = packet_response as JArray;

            // The offer is looked up again when the reply arrives, so nothing is written if it is
            // no longer a child.
            SpecialOffer validatedOffer = GetSpecialOffer (offer.Id);
            if (validatedOffer != null) {
                JObject respObj = JSON_response[0]["resp"] as JObject;
                long time_activated = (long)respObj["timeActivatedSeconds"];
                long server_time = (long)respObj["serverTimeSeconds"];

                ActivatedSpecialOffers[validatedOffer.Id] = time_activated;
                // Same remaining-time rules as in Pull, but using the reply's own server time.
                if (validatedOffer.hasDuration) {
                    ActiveSpecialOffers[validatedOffer.Id] = validatedOffer.durationInSeconds - (server_time - ActivatedSpecialOffers[validatedOffer.Id]);
                } else if (validatedOffer.hasEndDate) {
                    ActiveSpecialOffers[validatedOffer.Id] = validatedOffer.GetSecondsToEndDate(server_time);
                } else {
                    ActiveSpecialOffers[validatedOffer.Id] = 0;
                }

                // A notification is scheduled only for an expiring offer with more than the
                // warning window left. For example, with a 30-minute window and 5000 seconds left,
                // it fires in 3200 seconds. Otherwise any existing notification for the id is
                // removed.
                if (validatedOffer.Expires && ActiveSpecialOffers[validatedOffer.Id] > minutesBeforeWarningSpecialOfferEnd * 60) {
                    long notify_seconds = ActiveSpecialOffers[validatedOffer.Id] - minutesBeforeWarningSpecialOfferEnd * 60;
                    NotificationManager.Instance.AddLocalNotification(validatedOffer.Id, string.Format(StringExtension.Localise("SHOP_SPECIAL_OFFER_END_NOTIFICATION"), validatedOffer.Name), System.DateTime.Now.AddSeconds(notify_seconds));
                } else {
                    NotificationManager.Instance.RemoveLocalNotification(validatedOffer.Id);
                }
            }

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Syncs children with iapOffers. Any config-resource child whose id is not an IAP offer id is
    /// destroyed, including packs or items parented here, and then each configured offer not
    /// already present is cloned.
    /// </summary>
    void InstantiateContent() {
        APPDebug.Log("Instantiate Shop Content");
        // Go through and prune anything that is in the scene, but no longer in our IAPOffers list e.g. If we deleted an option in the editor for one of the scenes.
        List<string> uniqueIDs = new List<string> ();
        foreach(Transform child in transform) {
            IConfigResource cr = child.GetComponent(typeof(IConfigResource)) as IConfigResource;
            if (cr != null) {
                // Ids are recorded even for children destroyed below; Unity's Destroy takes effect
                // at the end of the frame.
                uniqueIDs.Add (cr.Id);
                if (iapOffers.Find(x => { return x.Id == cr.Id; }) == null) {
                    Destroy(child.gameObject);
                }
            } else {
                APPDebug.LogError("Shop has a child that's not a config resource!");
            }
        }

        foreach (IAPOffer offer in iapOffers)
        {
            // Cloning under the Shop makes the offer visible to IAPOffers and to the other
            // child-component queries.
            if (!uniqueIDs.Contains(offer.Id)) {
                GameObject instance = Instantiate(offer.gameObject);
                instance.transform.SetParent(transform);
            }
        }
    }

    /// <summary>
    /// Registers the countdowns that keep server-derived timers current between pulls; each
    /// callback receives the elapsed whole seconds.
    /// </summary>
    void Start() {
        InstantiateContent();

        RealtimeManager rtm = gameObject.AddComponent<RealtimeManager>();
        rtm.Add(DecrementSpecialOffersTimeLeft);
        rtm.Add(IncrementServerTimeSeconds);
        rtm.Add(DecrementStoreItemToShowFromSideButtonSecondsLeft);
        rtm.Add(DecrementCardPacksTimeLeft);
        rtm.Add(DecrementSecondsToNextFreePacks);
    }

    /// <summary>
    /// Each frame this builds gacha boxes once the data and the shop UI both exist, wires billing
    /// once a session key exists, and shows or hides the shop UI by its own validity check.
    /// </summary>
    void Update() {
        if (ShopUI.Instance && GachaBoxData != null) {
            InstantiateGachaBoxes();
        }

        // Billing setup waits for a session key. Through the static flag, it runs once per run
        // even if the Shop is recreated.
        if (!initialised && Session.Instance != null && Session.Instance.SessionKey != null) {
            initialised = true;

            // Product ids are captured now, so offers configured later are not part of the
            // inventory query.
            List<string> iaps = new List<string>();
            foreach(IAPOffer offer in iapOffers) {
                iaps.Add(offer.iap);
            }

            GoogleIABManager.billingSupportedEvent += () =>
            {
                APPDebug.Log("billing is supported");
                // Inventory is queried only after billing reports that it is supported.
                GoogleIAB.queryInventory(iaps.ToArray());
            };

            GoogleIABManager.queryInventorySucceededEvent += (purchases, skus) =>
            {
                if (Products == null) {
                    Products = skus.ToList();
                    Ready = true;
                }
            };

            GoogleIABManager.purchaseSucceededEvent += purchase =>
            {
                APPDebug.Log("Google IAB callback - purchased product: " + purchase);
                // Routes through the singleton, so the purchase reaches whichever Shop instance is
                // current, not necessarily the one that subscribed.
                Singleton<Shop>.Instance.OnPurchase(purchase);
            };

            GoogleIABManager.purchaseFailedEvent += (message, response) =>
            {
                APPDebug.Log("Google IAB callback - purchase failed: " + message);
                var kongregate = KongregateAPI.GetAPI();
                if (kongregate != null)
                    kongregate.Analytics.FinishPurchase("FAIL", message, new Dictionary<string, object>());

                // On failure every known product is consumed, and Ready is restored so another
                // purchase can start.
                if (Products != null) {
                    foreach(var product in Products) {
                        GoogleIAB.consumeProduct(product.productId);
                    }
                }
                    
                Ready = true;

                // Pops the connecting overlay only when the subscription UI or special offer UI is
                // active; WebGlPurchaseFailed repeats this handling.
                if (SubscriptionUI.Instance != null && SubscriptionUI.Instance.IsActive ()) {
                    ConnectingUI.Instance.Pop();
                } else if (SpecialOfferController.Instance != null && SpecialOfferController.Instance.IsActive ()) {
                    ConnectingUI.Instance.Pop();
                }
            };

            GoogleIABManager.consumePurchaseSucceededEvent += purchase =>
            {
                APPDebug.Log("Google IAB callback - consume succeeded: " + purchase);
            };

            GoogleIABManager.consumePurchaseFailedEvent += message =>
            {
                APPDebug.Log("Google IAB callback - consume failed: " + message);
            };

            string key = "YOUR_GOOGLE_PLAY_LICENSE_KEY";
            // All billing event handlers above are attached before init is called.
            GoogleIAB.init(key);
        }

        if (ShopUI.Instance != null) {
            if (ShopUI.Instance.IsValidToDisplay()) {
                ShopUI.Instance.gameObject.SetActive(true);
            } else {
                ShopUI.Instance.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Keeps ServerTimeSeconds moving between pulls.
    /// </summary>
    void IncrementServerTimeSeconds(int seconds) {
        ServerTimeSeconds = ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Counts each positive pack timer down and clamps it at 0. For example, 5 seconds left after a
    /// 10-second tick becomes 0, which hides the pack in CardPacks. Entries already at 0 are not
    /// touched.
    /// </summary>
    void DecrementCardPacksTimeLeft(int seconds) {
        // Keys are copied first because writing through the indexer while enumerating the
        // dictionary would invalidate the enumerator.
        var keys = new List<string> (ServerCardPacksSecondsLeft.Keys);
        foreach(var key in keys) {
            if (ServerCardPacksSecondsLeft[key] > 0) {
                ServerCardPacksSecondsLeft[key] = Mathf.Max(ServerCardPacksSecondsLeft[key] - seconds, 0);
            }
        }
    }

    /// <summary>
    /// Triggers a single Pull as the side-button item's timer crosses zero. For example, 3 seconds
    /// left and a 5-second tick gives -2, and -2 + 5 = 3 was positive; on the next tick the early
    /// return applies.
    /// </summary>
    void DecrementStoreItemToShowFromSideButtonSecondsLeft(int seconds) {
        if (StoreItemToShowFromSideButtonSecondsLeft <= 0) {
            return;
        }

        StoreItemToShowFromSideButtonSecondsLeft -= seconds;

        if (StoreItemToShowFromSideButtonSecondsLeft <= 0 && StoreItemToShowFromSideButtonSecondsLeft + seconds > 0) {
            Pull(null, true);
        }
    }

    /// <summary>
    /// Counts down expiring special offers and every gacha timer, and pulls once per tick if any
    /// reached zero. The refresh redraws the UI only while the shop is open.
    /// </summary>
    void DecrementSpecialOffersTimeLeft(int seconds) {
        bool pull = false;

        var keys = new List<string> (ActiveSpecialOffers.Keys);
        foreach(var key in keys) {
            SpecialOffer offer = GetSpecialOffer(key);
            if (offer == null) {
                continue;
            }

            if (!offer.Expires) {
                continue;
            }

            ActiveSpecialOffers[key] -= seconds;

            // Inside the warning window the scheduled notification is no longer needed, so it is
            // removed.
            if (ActiveSpecialOffers[key] <= minutesBeforeWarningSpecialOfferEnd * 60) {
                NotificationManager.Instance.RemoveLocalNotification(key);
            }

            if (ActiveSpecialOffers[key] <= 0) {
                pull = true;
            }
        }

        keys = new List<string> (ActiveGachaBoxTimers.Keys);
        foreach(var key in keys) {
            ActiveGachaBoxTimers[key] -= seconds;
            if (ActiveGachaBoxTimers[key] <= 0) {
                pull = true;
            }
        }

        if (pull) {
            Pull(() => {
                if (_SM.CurrentState == "ShopOpen") 
                { 
                    ShopUI.Instance.Refresh();
                }
            });
        }
    }

    /// <summary>
    /// Same clamp-at-zero countdown as the card packs, on long values. Reaching 0 makes
    /// FreeCardPackAvailableToClaim return true.
    /// </summary>
    void DecrementSecondsToNextFreePacks(int seconds) {
        var keys = new List<string> (ServerSecondsToNextFreePacks.Keys);
        foreach(var key in keys) {
            if (ServerSecondsToNextFreePacks[key] > 0) {
                ServerSecondsToNextFreePacks[key] = (long)Mathf.Max(ServerSecondsToNextFreePacks[key] - seconds, 0);
            }
        }
    }

    /// <summary>
    /// Clones each listed store item whose on-demand prefab is already loaded and that is not
    /// already among Items. Unloaded items are skipped until LoadUI loads them.
    /// </summary>
    void InstantiateItems() {
        foreach (string id in StoreItemTimeStamps.Keys) {
            OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(id);
            if (ocr != null && ocr.GetReference() != null) {
                if (Items.Find(x => { return x.Id == id; }) == null) {                
                    GameObject pack_instance = Instantiate(ocr.GetReference().gameObject);
                    pack_instance.transform.SetParent(transform);
                }
            }
        }
    }

    /// <summary>
    /// Clones each server-listed pack that is not already a child, preferring a loaded config
    /// resource and falling back to an already-loaded on-demand prefab. It then loads the sprites
    /// of the visible packs, waiting a frame between loader updates.
    /// </summary>
    IEnumerator InstantiateCardPacks() {       
        // The snapshot is taken before cloning, so a duplicate id in ServerCardPacks would be
        // cloned twice.
        List<BaseShopPack> packs = GetComponentsInChildren<BaseShopPack>().ToList();

        foreach (string id in ServerCardPacks) {
            BaseShopPack pack = ConfigResourceManager.Instance.GetResource<BaseShopPack>(id);
            if (pack != null) {
                if (packs.Find(x => { return x.Id == id; }) == null) {                
                    GameObject pack_instance = Instantiate(pack.gameObject);
                    pack_instance.transform.SetParent(transform);
                }
            } else {
                // The pack doesn't exist directly, so get it via ODR
                OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<BaseShopPack>(id);
                if (ocr != null && ocr.GetReference() != null) {
                    if (packs.Find(x => { return x.Id == id; }) == null) {
                        GameObject pack_instance = Instantiate(ocr.GetReference().gameObject);
                        pack_instance.transform.SetParent(transform);
                    }
                }
            }
        }

        // Load up the sprites for the card packs.
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
        
        // CardPacks is read after cloning, so new packs are included, while packs with a zero
        // timer are not.
        foreach (BaseShopPack p in CardPacks) {
            if (!p.sprite.IsNull) {
                loader.AddReference(p.sprite, null);
            }
        }
        
        // Load them
        loader.Load();
        // Update returning false means a download failed. The session state machine then gets
        // DownloadFailed, and the coroutine stops.
        while (!loader.HasLoaded) {
            if (loader.Update()) {
                if (loader.HasLoaded) {
                    break;
                } else {
                    yield return new WaitForEndOfFrame();
                }
            } else {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }
    }  

    /// <summary>
    /// Queues the on-demand assets the shop needs and waits for them. It then builds gacha boxes,
    /// items and packs, instantiates the shop and card opening UIs, and calls on_finished. The
    /// overlay pushed here is popped only on success; a failed download stops before the pop.
    /// </summary>
    IEnumerator LoadUI(System.Action on_finished) {
        ConnectingUI.Instance.Push ();

        // A full collection is forced before the large on-demand load begins.
        System.GC.Collect ();

        Canvas canvas = FrontEnd.Instance.FrontEndCanvas;
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        loader.AddReference(shopUIPrefab);
        loader.AddReference(cardOpeningUIPrefab);
        loader.AddReference(cardOpeningUIBGPrefab);

        // Past the fame threshold, every on-demand card not yet loaded is queued, plus the gacha
        // box prefabs for boxes in the current data.
        if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
			foreach (OnDemandConfigResource ocr in ConfigResourceManager.Instance.GetOnDemandResources<Card>()) {
                if (ocr.GetReference() != null) {
					continue;
                }
                loader.AddReference(ocr);
            }
			if (GachaBoxData != null) {
				foreach(KeyValuePair<string, GachaBox.GachaBoxData> kvp in GachaBoxData) {
					OnDemandConfigResource odr = ConfigResourceManager.Instance.GetOnDemandResource<GachaBox>(kvp.Key);
					if (odr != null && odr.GetReference() == null) {
						loader.AddReference(odr);
					}
				}
			}
        }

        // Queued so that InstantiateItems below can clone every listed store item.
        foreach (string id in StoreItemTimeStamps.Keys) {
            OnDemandConfigResource item = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(id);
            if (item != null && item.GetReference() == null) {
                loader.AddReference(item);
            }
        }
        
        // Packs available as plain resources need no loading; only on-demand packs not yet loaded
        // are queued.
        foreach (string id in ServerCardPacks) {
            BaseShopPack pack = ConfigResourceManager.Instance.GetResource<BaseShopPack>(id);
            if (pack == null) {
                // The pack doesn't exist directly, so get it via ODR
                OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<BaseShopPack>(id);
                if (ocr != null && ocr.GetReference() == null) {
                    loader.AddReference(ocr);
                }
            }
        }
        
        // Load them
        loader.Load();
        while (!loader.HasLoaded) {
            if (loader.Update()) {
                if (loader.HasLoaded) {
                    break;
                } else {
                    yield return new WaitForEndOfFrame();
                }
            } else {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                yield break;
            }
        }

        // These run only after loading because they clone only prefabs whose references are
        // already set.
        InstantiateGachaBoxes();
        InstantiateItems();
        // Yielding the nested coroutine waits for the pack sprites before the UI appears.
        yield return this.InstantiateCardPacks ();

        GameObject ui_instance = GameObject.Instantiate (shopUIPrefab.GetReference ());
        ui_instance.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);

        // The background goes under the background canvas, starts inactive and is handed to
        // CardOpeningUI. UnloadUI later destroys it through that Background reference.
        GameObject card_card_opening_ui = GameObject.Instantiate (cardOpeningUIPrefab.GetReference ());
        GameObject card_opening_bg = GameObject.Instantiate (cardOpeningUIBGPrefab.GetReference ());
        card_opening_bg.transform.SetParent (FrontEnd.Instance.BGCanvas.transform, false);
        card_opening_bg.gameObject.SetActive(false);

        CardOpeningUI opening_ui = card_card_opening_ui.GetComponent<CardOpeningUI> ();
        opening_ui.Background = card_opening_bg;

        card_card_opening_ui.transform.SetParent(FrontEnd.Instance.ShopUILayer, false);

        yield return new WaitForEndOfFrame();

        ConnectingUI.Instance.Pop ();

        // on_finished is invoked without a null check, so callers must pass one.
        on_finished.Invoke ();
    }

    // This is called when we've finished opening a pack, and the card opening ui has finished closing.
    // We don't want to keep too much data in memory until the player has to (used to be whole shop load).
    IEnumerator UnloadUI() {
        // Destroys the UI instances LoadUI created, then unloads their prefabs and any loaded pack
        // sprites. It waits a frame so destruction completes before unused assets are released.
        Destroy(((Component)ShopUI.Instance).gameObject);
        Destroy(CardOpeningUI.Instance.Background);
        Destroy(((Component)CardOpeningUI.Instance).gameObject);
        
        shopUIPrefab.Unload();
        cardOpeningUIPrefab.Unload();
        cardOpeningUIBGPrefab.Unload();

        List<BaseShopPack> packs = GetComponentsInChildren<BaseShopPack>().ToList();
        foreach (BaseShopPack pack in packs) {
            if (!pack.sprite.IsNull && pack.sprite.GetReference() != null) {
                pack.sprite.Unload();
            }
        }

        yield return new WaitForEndOfFrame();

        // Yields each frame until Unity finishes releasing assets that nothing references any
        // more.
        AsyncOperation async = Resources.UnloadUnusedAssets();
        while (!async.isDone) {
            yield return null;
        }
    }

    /// <summary>
    /// Builds gacha box data into child objects with their contents and adds them to
    /// ActiveGachaBoxes, but only past the fame threshold and only for prefabs already loaded.
    /// </summary>
    void InstantiateGachaBoxes() {
        if (GachaBoxData != null) {
            if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
                foreach (KeyValuePair<string, GachaBox.GachaBoxData> pair in GachaBoxData) {
                    OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<GachaBox>(pair.Key);
                    if (ocr != null) {
                        if (ocr.GetReference()) {
                            GameObject gacha_box_instance = Instantiate(ocr.GetReference());
                            gacha_box_instance.transform.SetParent(transform);
                            GachaBox gacha_box = gacha_box_instance.GetComponent<GachaBox>();
                            if (gacha_box) {
                                gacha_box.SetItems(pair.Value);
                                ActiveGachaBoxes.Add(gacha_box);
                            }
                        }
                    } else {
                        APPDebug.LogError("No gacha box found with id: " + pair.Key);
                    }
                }
            }
            // Cleared even below the fame threshold or when prefabs were not loaded, so each
            // pull's data is used once and Update stops retrying.
            GachaBoxData = null;
        }
    }

    /// <summary>
    /// Pulls fresh data, loads the UI, then sets the filter and origin and fires Open, whose state
    /// change calls ShopUI.Open. It logs an error when the UI already exists, and shows a locked
    /// message until the ShopCanOpen onboarding step is complete.
    /// </summary>
    public void OpenShop(ShopUI.ShopContentFilter filter, string origin) {
        if (ShopUI.Instance == null) {
            if (Onboarding.OnboardingManager.Instance.HasCompleted ("ShopCanOpen")) {
                Pull (() => {
                    StartCoroutine (LoadUI (() => {
                        ShopUI.Instance.ContentFilter = filter;
                        NavActionOrigin = origin;
                        _SM.SendEvent("Open");
                    }));
                });
            } else {
                MessageBoxManager.Instance.Enqueue(StringExtension.Localise("ONBOARDING_SHOP_LOCKED"), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic) }, null);
            }
        } else {
            APPDebug.LogError("Attempting to open shop but it is already open.");
        }
    }
    
    /// <summary>
    /// A change into ShopClosed whose From is empty does not unload, so unloading needs a named
    /// prior state.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change) {
        if (change.To == "ShopOpen") {
            ShopUI.Instance.Open ();
        } else if (change.To == "ShopClosed" && change.From != string.Empty) {
            StartCoroutine (UnloadUI ());
        }
    }

    /// <summary>
    /// Checks gems locally, then queues open_gacha_box. The reply's price must equal dipPrice, or
    /// validation fails with no gems taken. On success, gems are deducted, box contents and timers
    /// are replaced from the reply, and on_complete gets the item ids and new card records.
    /// </summary>
    public void OpenGachaBox(GachaBox box, System.Action<List<string>, List<Card.CardPersistence>> on_complete, System.Action on_fail) {
        Analytics.OnNavAction ("store", "gacha_box", this.NavActionOrigin, "start_purchase " + box.name.Replace ("(Clone)", string.Empty));

        // With too few gems, this offers a switch to the gems tab and calls on_fail at once,
        // without waiting for the player's answer.
        if (box.dipPrice > Session.Instance.Player.Gems) {
            MessageBoxManager.Instance.Enqueue (StringExtension.Localise ("NOT_ENOUGH_GEMS_USE_SHOP"), false, new List<MessageBox.ButtonData> () { new MessageBox.ButtonDataAction (StringExtension.Localise ("FE_YES"), (o) => {
                ShopUI.Instance.gachaBoxUI.SM.SendEvent("Close");
                ShopUI.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
                ShopUI.Instance.Refresh();
            }, MessageBox.ButtonData.ButtonType.Generic), new MessageBox.ButtonDataAction (StringExtension.Localise ("FE_NO"), (o) => {
            }, MessageBox.ButtonData.ButtonType.Cancel) });
            
            on_fail.Invoke();
            return;
        }

        ConnectingUI.Instance.Push ();

        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "open_gacha_box";
        cmd.args.Add("box", box.Id);
        
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = delegate(object response) {
            // Popped first, so every reply path, including a price mismatch, removes the overlay.
            ConnectingUI.Instance.Pop ();

            // Shouldn't be able to cheat, but validate as they may not have upgraded before their prices changed or the server is wrong
            APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + response);
            var JSON_response = response as JArray;
            JObject respObj = JSON_response[0]["resp"] as JObject;
            int gem_price = (int)respObj["gems"];
            if (gem_price != box.dipPrice) {
                APPDebug.Log(APPDebug.Category.ERROR, "Expected: " + box.dipPrice + ", Server: " + gem_price);
                return false;
            }

            JArray added_cards = respObj["added_cards"] as JArray;
            List<Card.CardPersistence> card_instances = new List<Card.CardPersistence>();
            foreach(JToken jcard in added_cards) {
                // Each card token round-trips through JSON text into a CardPersistence record.
                card_instances.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(jcard)));
            }
            
            Session.Instance.Player.Gems -= box.dipPrice;
            Session.Instance.Player.TotalGemsSpent += box.dipPrice;

            // Timers are rebuilt only for boxes already instantiated here; boxes missing from the
            // reply get null contents.
            ActiveGachaBoxTimers.Clear();
            Dictionary<string, GachaBox.GachaBoxData> activeGachaBoxData = JsonConvert.DeserializeObject<Dictionary<string, GachaBox.GachaBoxData>>(respObj["activeGachaBoxes"].ToString());

            if (activeGachaBoxData.Count == 0) {
                foreach (GachaBox active_box in ActiveGachaBoxes) {
                    active_box.SetItems(null);
                }
            } else {
                foreach(GachaBox active_box in ActiveGachaBoxes) {
                    if (activeGachaBoxData.ContainsKey(active_box.Id)) {
                        GachaBox.GachaBoxData datablock = activeGachaBoxData[active_box.Id];
                        active_box.SetItems(datablock);
                        // A timer is kept when the box is not in progress or still has items.
                        if (!datablock.inProgress || datablock.items.Count > 0) {
                            ActiveGachaBoxTimers.Add(active_box.Id, datablock.secondsRemaining);
                        }
					} else {
						active_box.SetItems(null);
					}
                }
            }

            Analytics.OnNavAction ("store", "gacha_box", this.NavActionOrigin, "complete_purchase " + box.name.Replace ("(Clone)", string.Empty));

            List<string> items = JsonConvert.DeserializeObject<List<string>>(respObj["items"].ToString());
            on_complete.Invoke(items, card_instances);
        
            return true;
        };
        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Buys a card pack or material pack in the currency selected in the shop UI. With too little
    /// balance it offers the gems tab or the fragment source. Otherwise it queues buy_shop_pack,
    /// whose validate callback charges the player, grants contents, applies extra rewards and pulls
    /// again.
    /// </summary>
    public void BuyShopPack(BaseShopPack pack)
    {
        if (pack.GetComponent<ShopHeroCardPack>() != null)
            Analytics.OnNavAction ("store", "cards", this.NavActionOrigin, "start_purchase " + pack.name.Replace ("(Clone)", string.Empty));
        else if (pack.GetComponent<CraftingMaterialPack>() != null)
            Analytics.OnNavAction ("store", "materials", this.NavActionOrigin, "start_purchase " + pack.name.Replace ("(Clone)", string.Empty));
        
        var selectedCurrency = ShopUI.Instance.selectedCurrency;
        // Example: with Gems selected and a Price of 100, a player holding 80 gems gets the
        // warning. With Fragments selected, FragmentsPrice is compared with the fragment balance
        // instead.
        var price = selectedCurrency == Globals.ECurrency.Gems ? pack.Price : pack.FragmentsPrice;
        var playerBalance = selectedCurrency == Globals.ECurrency.Gems ? Session.Instance.Player.Gems : Session.Instance.Player.Fragments;
        var balanceWarning = selectedCurrency == Globals.ECurrency.Gems ? "NOT_ENOUGH_GEMS_USE_SHOP" : "NOT_ENOUGH_FRAGMENTS_USE_SHOP";
        Action newTabAction = delegate() {
            if (selectedCurrency == Globals.ECurrency.Gems)
            {
                ShopUI.Instance.ContentFilter = ShopUI.ShopContentFilter.Gems;
                ShopUI.Instance.Refresh();    
            }
            else
            {
                // For fragments, the shop is closed and the pit UI is shown.
                this.SM.SendEvent("Close");  
                Pit.Instance.ShowUI();   
            }
        };
        
        if (price > playerBalance) 
        {
            MessageBoxManager.Instance.Enqueue (StringExtension.Localise(balanceWarning), false, new List<MessageBox.ButtonData> () 
                                                { 
                new MessageBox.ButtonDataAction (StringExtension.Localise ("FE_YES"), (o) => {
                    newTabAction();
                }, MessageBox.ButtonData.ButtonType.Generic), 
                new MessageBox.ButtonDataAction (StringExtension.Localise ("FE_NO"), (o) => {
                }, MessageBox.ButtonData.ButtonType.Cancel) 
            });
        } else {
            ConnectingUI.Instance.Push ();
            
            CommandManager.Command cmd = new CommandManager.Command();
            cmd.cmd = "buy_shop_pack";
            cmd.args.Add("pack", pack.Id);
            cmd.args.Add("currency", selectedCurrency);
            
            Onboarding.BuyCards buy_cards_onboarding = Onboarding.OnboardingManager.Instance.GetStep<Onboarding.BuyCards>();
            if (buy_cards_onboarding == null) { // can occur if the player buys packs while offline
                cmd.args.Add("give_extra_rewards", true);
            } else {
                cmd.args.Add("give_extra_rewards", false);
            }
            
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            packet.validate = delegate(object response) {
                ConnectingUI.Instance.Pop ();
                
                // Shouldn't be able to cheat, but validate as they may not have upgraded before their prices changed or the server is wrong
                APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + response);
                var JSON_response = response as JArray;
                JObject respObj = JSON_response[0]["resp"] as JObject;
                // A price mismatch is logged but does not stop the purchase here. The charge uses
                // the server's cost and the contents are still granted, while the callback returns
                // false at the end and analytics are skipped.
                int pack_price = (int)respObj["cost"];
                int expected_price = selectedCurrency == Globals.ECurrency.Gems ? pack.Price : pack.FragmentsPrice;
                if (pack_price != expected_price) {
                    APPDebug.Log(APPDebug.Category.ERROR, "Expected: " + expected_price + ", Server: " + pack_price);
                }
                
                // The player is charged the server's figure, not the local price.
                if (selectedCurrency == Globals.ECurrency.Gems)
                {
                    Session.Instance.Player.Gems -= pack_price;
                    Session.Instance.Player.TotalGemsSpent += pack_price;
                }
                else
                {
                    Session.Instance.Player.Fragments -= pack_price;
                    Session.Instance.Player.TotalFragmentsSpent += pack_price;
                }
                
                // registering the purchase with the server increments the count, so decrement the client to compensate
                if (ServerCardPacksLeft.ContainsKey(pack.Id)) {
                    ServerCardPacksLeft[pack.Id]--;
                }
                
                QuestManager.Instance.OnBuyCardPack();
                if (pack.IsFreePack())
                    QuestManager.Instance.OnFreePackOpened();
                
                List<Card> cards = new List<Card>();
                List<KeyValuePair<FeederCard, int>> feeder_cards = new List<KeyValuePair<FeederCard, int>>();
                List<Wildcard> wildcards = new List<Wildcard> ();
                Dictionary<CraftingMaterial, int> materials = new Dictionary<CraftingMaterial, int> ();
                
                // For non-material packs, the onboarding step's contents are used when it lists
                // any cards or feeder cards; otherwise the pack rolls its own contents.
                if (pack.GetComponent<CraftingMaterialPack>() == null) {
                    if (buy_cards_onboarding != null && (buy_cards_onboarding.cardsInPack.Count > 0 || buy_cards_onboarding.feederCardsInPack.Count > 0)) {
                        foreach(Card card in buy_cards_onboarding.cardsInPack) {
                            cards.Add(card);
                        }
                        foreach(FeederCard feeder_card in buy_cards_onboarding.feederCardsInPack) {
                            feeder_cards.Add(new KeyValuePair<FeederCard, int>(feeder_card, 1));
                        }
                    } else {
                        pack.GetComponent<BaseShopPack>().GetContent(ref cards, ref feeder_cards, ref wildcards);
                    }

                    List<Card> instanceCards = new List<Card>();
                    List<FeederCard> instanceFeederCards = new List<FeederCard>();
                    List<Wildcard> instanceWildcards = new List<Wildcard>();

                    // Collection instances are gathered for CardManagement, while the opening UI
                    // is given the source cards.
                    foreach (Card card in cards) {
                        GameObject instance = Session.Instance.Player.AddCardToCollection(card, true);
                        instanceCards.Add(instance.GetComponent<Card>());
                    }
                    foreach (KeyValuePair<FeederCard, int> pair in feeder_cards) {
                        var card = pair.Key;
                        var amount = pair.Value;
                        var fCard = Session.Instance.Player.AddFeederCard(card, true, amount);
                        // A feeder entry with an amount of 3 adds the same instance three times,
                        // so the list count matches what was granted.
                        for (int i = 0; i < amount; i++)
                            instanceFeederCards.Add(fCard);
                    }
                    foreach(Wildcard wildcard in wildcards) {
                        Wildcard instance = Session.Instance.Player.AddWildcard(wildcard, true, 1);
                        instanceWildcards.Add(instance.GetComponent<Wildcard>());
                    }
                    
                    foreach (Card card in cards) {
                        Analytics.OnPurchaseCard(card);
                    }
                    foreach (KeyValuePair<FeederCard, int> card in feeder_cards) {
                        Analytics.OnPurchaseFeederCard(card.Key);
                    }
                    
                    CardOpeningUI.Instance.OpenCards(pack, cards, feeder_cards, wildcards);
                    CardManagement.Instance.OnAddCards(instanceCards, instanceFeederCards);
                    Analytics.OnNavAction ("store", "cards", this.NavActionOrigin, "complete_purchase " + pack.name.Replace ("(Clone)", string.Empty));
                } else {
                    materials = pack.GetComponent<CraftingMaterialPack>().GetContent();
                    // Each material is sent to the server at once with a validate callback that
                    // accepts anything, then added locally and reported to quests.
                    foreach (CraftingMaterial material in materials.Keys) {
                        CommandManager.Command cmd2 = new CommandManager.Command();
                        cmd2.cmd = "add_crafting_materials";
                        cmd2.args.Add("material", material.Id);
                        cmd2.args.Add("quantity", materials[material]);
                        
                        CommandManager.Packet packet2 = new CommandManager.Packet();
                        packet2.commands.Add(cmd2);
                        packet2.validate = delegate(object inner_response) {
                            return true;
                        };
                        CommandManager.Instance.SendImmediate(packet2);
                        
                        Session.Instance.Player.AddCraftingMaterials(material, materials[material]);
                        QuestManager.Instance.OnCollectCraftingMaterial(material, materials[material]);
                        CardOpeningUI.Instance.OpenMaterials(pack, materials);
                        
                        Analytics.OnPurchaseMaterial(material, materials[material]);
                    }
                    
                    Analytics.OnNavAction ("store", "materials", this.NavActionOrigin, "complete_purchase " + pack.name.Replace ("(Clone)", string.Empty));
                }
                
                // Extra rewards
                Dictionary<Reward.RewardType, int> extra_rewards = JsonConvert.DeserializeObject<Dictionary<Reward.RewardType, int>>(respObj["extra_rewards"].ToString());
                // Extra rewards come keyed by reward type. Crafting material and premium time
                // entries take their item from the pack's extraRewards entry of the same type, and
                // premium time also copies the player's premium fields from the reply.
                bool fragments_received = false;
                if (extra_rewards.Count > 0) {
                    foreach (KeyValuePair<Reward.RewardType, int> pair in extra_rewards) {
                        Reward reward = Session.Instance.gameObject.AddComponent<Reward>();
                        reward.rewardType = pair.Key;
                        reward.baseAmountOffset = pair.Value;

                        if (reward.rewardType == Reward.RewardType.CraftingMaterial) {
                            BaseShopPack.ExtraReward extra_reward = pack.extraRewards.Find(x => { return x.type == reward.rewardType; });
                            reward.craftingMaterial = extra_reward.craftingMaterial;
                        } else if (reward.rewardType == Reward.RewardType.PremiumTimeItem) {
                            BaseShopPack.ExtraReward extra_reward = pack.extraRewards.Find(x => { return x.type == reward.rewardType; });                           
                            reward.premiumTimeItem = extra_reward.premiumTimeItem;

                            Session.Instance.Player.PremiumTimeEnd = (int)respObj["premiumTimeEnd"];
                            Session.Instance.Player.PremiumTimeRemaining = (int)respObj["premiumTimeRemaining"];
                        }

                        if (reward.rewardType == Reward.RewardType.Fragments) {
                            fragments_received = true;
                        }
                        
                        reward.GiveRewardWithoutNotifyingServer("pack_purchase", false);
                        Destroy(reward);
                    }
                }
            
                // Pulls so counts and timers match the server, then refreshes and shows any extra
                // rewards, flagging whether fragments were among them.
                Pull (() => {
                    ShopUI.Instance.Refresh();
                    
                    if (extra_rewards.Count > 0) {
                        ShopUI.Instance.ShowRewards(fragments_received);
                    }
                });
                
                if (pack_price == expected_price) {
                    Reward.RewardType reward_type = selectedCurrency == Globals.ECurrency.Gems ? Reward.RewardType.Gems : Reward.RewardType.Fragments;
                    if (materials.Count == 0) {
                        Analytics.OnBuyCardPack(pack_price, reward_type, cards, feeder_cards, extra_rewards);
                    } else {
                        Analytics.OnBuyMaterialPack(pack_price, reward_type, materials, extra_rewards);
                    }
                }
                
                // The packet's validation result: true only when the server's cost matched the
                // expected price.
                return pack_price == expected_price;
            };
            
            CommandManager.Instance.AddPacket(packet);
        }
    }
    
    /// <summary>
    /// Marks billing busy, reports the start of the purchase to the analytics API with the offer
    /// name and storefront context, and starts the store purchase. Completion arrives through
    /// purchaseSucceededEvent and OnPurchase.
    /// </summary>
    public void BuyIAP(IAPOffer offer) {
        Ready = false;

        var paramsMap = new Dictionary<string, object>();
        paramsMap.Add("type", offer.name);
        paramsMap.Add("discount_percent", 0);
        paramsMap.Add("context_of_offer", "storefront");
        KongregateAPI.GetAPI().Analytics.StartPurchase(offer.iap, 1, paramsMap);

        GoogleIAB.purchaseProduct(offer.iap);
    }

    /// <summary>
    /// Mirrors the billing failure handler for the WebGL path, without consuming products.
    /// </summary>
    public void WebGlPurchaseFailed() {
        Debug.Log("[WEBGL] PURCHASE FAILED CALLED FROM SHOP");
        Ready = true;

        if (SubscriptionUI.Instance != null && SubscriptionUI.Instance.IsActive ()) {
            ConnectingUI.Instance.Pop();
        } else if (SpecialOfferController.Instance != null && SpecialOfferController.Instance.IsActive ()) {
            ConnectingUI.Instance.Pop();
        }
    }

    /// <summary>
    /// Matches the product id to an IAP offer among the current children and hands the transaction
    /// to that offer. An unknown id is logged and dropped.
    /// </summary>
    public void OnPurchase(GooglePurchase transaction) {
        IAPOffer offer = Shop.Instance.IAPOffers.Find (x => { return x.iap == transaction.productId; });
        if (offer == null) {
            APPDebug.LogError("Something's gone badly wrong - trying to purchase a missing offer with id " + transaction.productId);
            return;
        }
        offer.OnPurchase(transaction);
    }

    /// <summary>
    /// Side-button action. A pending store item wins, then an active offer; otherwise the shop
    /// opens on the gacha tab. With timed_offer_only the offer is ActiveTimedSpecialOffer,
    /// otherwise it is the active offer with the most seconds left.
    /// </summary>
    public void ShowSpecialOffer (bool timed_offer_only=false) {
        SpecialOffer offer_to_show = null;
        if (timed_offer_only) {
            offer_to_show = this.ActiveTimedSpecialOffer;
        } else {
            foreach (string id in ActiveSpecialOffers.Keys) {
                SpecialOffer offer = GetSpecialOffer(id);
                if (offer_to_show == null || ActiveSpecialOffers[id] > ActiveSpecialOffers[offer_to_show.Id]) {
                    offer_to_show = offer;
                }
            }
        }

        if (StoreItemToShowFromSideButton != null) {
            // The store item is loaded on demand when it is not yet a child. Either way, its id is
            // stored on the player and its content UI is built.
            if (Items.Find(x => { return x.Id == StoreItemToShowFromSideButton;}) == null) {
                StartCoroutine(LoadStoreItem(StoreItemToShowFromSideButton, (item) => {
                    GameObject instance = Instantiate(item.gameObject);
                    instance.transform.SetParent(transform);
                    Singleton<Session>.Instance.Player.StoreID(item.Id);
                    StartCoroutine(instance.GetComponent<StoreItem>().InstantiateContentUI());
                }));
            } else {
                Singleton<Session>.Instance.Player.StoreID(StoreItemToShowFromSideButton);
                StartCoroutine(Items.Find(x => { return x.Id == StoreItemToShowFromSideButton;}).InstantiateContentUI());
            }
        } else if (offer_to_show != null) {
            SpecialOfferController.Instance.Activate(offer_to_show);
        } else {
            OpenShop(ShopUI.ShopContentFilter.GachaBox, "special_offer");
        }
    }

    public void ShowSpecialOffersTab () {
        OpenShop(ShopUI.ShopContentFilter.SpecialOffers, "special_offer");
    }

    /// <summary>
    /// True when any special offer or store item is active, or, past the fame threshold, when any
    /// gacha box has items left and a positive timer.
    /// </summary>
    public bool HasSpecialOffers() {
        if (ActiveSpecialOffers.Count > 0) {
            return true;
        }

        if (StoreItemTimeStamps.Keys.Count > 0) {
            return true;
        }

        if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
            foreach (GachaBox box in ActiveGachaBoxes) {
                if (box.totalItemsRemaining > 0 && ActiveGachaBoxTimers.ContainsKey(box.Id) && ActiveGachaBoxTimers[box.Id] > 0) {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Side-button text, in this precedence: side-button store item, then timed offer, then the
    /// first positive gacha timer not in WarBoxIds. TimeSpan's c format renders 3725 seconds as
    /// 01:02:05.
    /// </summary>
    public string GetTimedSpecialOfferRemainingTime() {
        if (StoreItemToShowFromSideButton != null) {
            TimeSpan span = new TimeSpan (0, 0, Singleton<Shop>.Instance.StoreItemToShowFromSideButtonSecondsLeft);
            return string.Format ("{0:c}", span);
        }

        if (ActiveTimedSpecialOffer != null) {
            TimeSpan span = new TimeSpan (0, 0, (int)Singleton<Shop>.Instance.ActiveSpecialOffers [Singleton<Shop>.Instance.ActiveTimedSpecialOffer.Id]);
            return string.Format ("{0:c}", span);
        }

        if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
            foreach (string gacha_id in ActiveGachaBoxTimers.Keys) {
                if (ActiveGachaBoxTimers [gacha_id] > 0 && !WarBoxIds.Contains (gacha_id)) {
                    return GetGachaBoxTimeRemaining(gacha_id);
                }
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Formats a box's remaining time behind a rich-text alpha tag. Returns empty unless the player
    /// is past the fame threshold and the timer is positive.
    /// </summary>
    public string GetGachaBoxTimeRemaining(string box_id) {
        if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload && ActiveGachaBoxTimers.ContainsKey(box_id) && ActiveGachaBoxTimers[box_id] > 0) {
            TimeSpan span = TimeSpan.FromSeconds (Singleton<Shop>.Instance.ActiveGachaBoxTimers[box_id]);
            float alpha = 1f;
            // Inside the flash window, alpha follows 0.5 + 0.5 sin(2πt), cycling between 0 and 1
            // once per second; otherwise it stays at 1.
            if (Singleton<Shop>.Instance.ActiveGachaBoxTimers [box_id] < minutesBeforeFlashGachaTimer * 60) {
                alpha = 0.5f + 0.5f * Mathf.Sin (Time.realtimeSinceStartup * Mathf.PI * 2);
            }
            // An alpha of 1 gives byte 255, written FF; an alpha of 0.5 gives 127.5, truncated to
            // 127 and written 7F.
            byte alpha_byte = (byte)(255f * Mathf.Clamp01 (alpha));
            return string.Format("<alpha=#{0}>{1:c}", alpha_byte.ToString("X2"), span);
        }

        return string.Empty;
        
    }

    /// <summary>
    /// True for a timed offer, a side-button store item, or, past the fame threshold, any positive
    /// gacha timer not in WarBoxIds.
    /// </summary>
    public bool ShouldShowSideButton() {
        if (ActiveTimedSpecialOffer != null) {
            return true;
        }
        if (StoreItemToShowFromSideButton != null) {
            return true;
        }
        if (Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
            foreach (string box_id in ActiveGachaBoxTimers.Keys) {
                if (ActiveGachaBoxTimers [box_id] > 0 && !WarBoxIds.Contains (box_id)) {
                    return true;
                }
            }
        }
        return false;
    }

    public Sprite GetSpecialOfferSideButton () {
        // Uses the gacha art only when neither a timed offer nor a side-button store item is
        // pending.
        return (ActiveTimedSpecialOffer == null && StoreItemToShowFromSideButton == null) ? gachaBoxSideButton : specialOfferSideButton;
    }

    bool HasShownPeriodicOffers { get; set; }
    /// <summary>
    /// Shows at most one popup. It returns early when onboarding, card opening, daily login or
    /// daily quests should take the screen. Otherwise it shows a gacha box once per Shop instance
    /// on qualifying sessions, else the first unseen special offer, else an unseen store item.
    /// </summary>
    public void PresentPeriodicOffer() {
        if (EvoOnboardingUI.Instance != null && EvoOnboardingUI.Instance.PlayerCurrentlyOnOnboarding ())
            return;

        if (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive")
            return;

        if (Session.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding())
            return;
        
        if (DailyLoginUI.Instance != null && DailyLogin.Instance.CanShowDailyLoginCalendar ())
            return;

        if (DailyQuests.Instance != null && DailyQuests.Instance.ShouldShowDailyQuests ())
            return;

        bool has_gacha_to_show = false;

        if (!HasShownPeriodicOffers && Session.Instance.Player.FameLevel >= requiredFameLevelForCardsDownload) {
            foreach (KeyValuePair<string, long> pair in ActiveGachaBoxTimers) {
                // Any positive timer qualifies, but only on a session whose number is a multiple
                // of showGachaEveryNSessions.
                if (pair.Value > 0 && (Session.Instance.SessionNumber % showGachaEveryNSessions == 0)) {
                    has_gacha_to_show = true;
                }
            }

            if (has_gacha_to_show) {
                // The gacha UI opened this way cannot return to the shop.
                StartCoroutine(LoadUI(() => {
                    ShopUI.Instance.ContentFilter = ShopUI.ShopContentFilter.GachaBox;
                    NavActionOrigin = "gacha_box";
                    _SM.SendEvent("Open");

                    if (ShopUI.Instance && ShopUI.Instance.gachaBoxUI) {
                        ShopUI.Instance.gachaBoxUI.CanReturnToShop = false;
                    }

                }));
                HasShownPeriodicOffers = true;
            }     
        }

        if (!has_gacha_to_show) {

            // Nothing else is shown while the gacha box UI is in any state other than Inactive.
            if (ShopUI.Instance && ShopUI.Instance.gachaBoxUI.SM && ShopUI.Instance.gachaBoxUI.SM.CurrentState != "Inactive") {
                return;
            }

            SpecialOffer offer_to_show = null;
            foreach (string id in ActiveSpecialOffers.Keys) {
                // Offers and items already shown are remembered through StoreID, so each one is
                // presented once.
                if (!Session.Instance.Player.HasStoredID(id)) {
                    offer_to_show = GetSpecialOffer(id);
                    break;
                }
            }

            if (offer_to_show != null) {
                Singleton<Session>.Instance.Player.StoreID(offer_to_show.Id);
                SpecialOfferController.Instance.Activate(offer_to_show);
            } else {
                string item_to_show = null;
                // The loop does not break, so the last unseen id in enumeration order is chosen.
                foreach (string id in StoreItemTimeStamps.Keys) {
                    if (!Session.Instance.Player.HasStoredID(id)) {
                        item_to_show = id;
                    }
                }

                if (item_to_show != null) {
                    if (Items.Find(x => { return x.Id == item_to_show;}) == null) {
                        StartCoroutine(LoadStoreItem(item_to_show, (item) => {
                            GameObject instance = Instantiate(item.gameObject);
                            instance.transform.SetParent(transform);
                            Singleton<Session>.Instance.Player.StoreID(item.Id);
                            StartCoroutine(instance.GetComponent<StoreItem>().InstantiateContentUI());
                        }));
                    } else {
                        Singleton<Session>.Instance.Player.StoreID(item_to_show);
                        StartCoroutine(Items.Find(x => { return x.Id == item_to_show;}).InstantiateContentUI());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Loads the item's on-demand prefab behind the overlay and passes its StoreItem to on_done
    /// before popping the overlay.
    /// </summary>
    IEnumerator LoadStoreItem(string id, System.Action<StoreItem> on_done) {
        ConnectingUI.Instance.Push ();
        
        OnDemandConfigResource ocr = ConfigResourceManager.Instance.GetOnDemandResource<StoreItem>(id);
        yield return ocr.Load(this);
        
        on_done.Invoke(ocr.GetReference().GetComponent<StoreItem>());

        ConnectingUI.Instance.Pop();
    }

    /// <summary>
    /// Fragments show once the configured onboarding step is complete.
    /// </summary>
    public bool CanShowFragments () {
        return Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(fragmentsOnboardingStep);
    }

    public Onboarding.OnboardingStep fragmentsOnboardingStep;

    public bool FreeCardPackAvailableToClaim()
    {
        // iterate all server packs and check nextFreeAvailableInSeconds
        foreach (var kvp in ServerSecondsToNextFreePacks)
        {
            // A server pack whose countdown has reached 0 has a free pack ready.
            if (kvp.Value == 0)
                return true;
        }
        return false;
    }
}
