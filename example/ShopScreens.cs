// The start's shop: the shop's graph and wares (a gem pack, a card pack over the start's cards), the shop screen (ShopUI with its
// tabs, tiles and well window) and the card opening screen as on-demand prefabs of the start's Resources, the tiles' buttons
// with their listeners, and the prices the server stand-in charges for them.
using System;
using System.Collections.Generic;
using System.Linq;
using HutongGames.PlayMaker;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	/// <summary>A pack of 100 gems, held by the shop.</summary>
	public static GemOffer GemPack;

	/// <summary>A store item: a lunge card for 40 gems, loaded on demand when the server offers it.</summary>
	public static StoreItem StoreLunge;

	/// <summary>A card pack of one common melee card, for 50 gems or 200 fragments.</summary>
	public static ShopHeroCardPack CardPack;

	// Called by Setup after MetaContent: the shop's graph, its wares and its screens' prefabs.
	static void ShopContent()
	{
		Shop shop = Shop.Instance;
		Machine(shop.gameObject, Graph("Shop", new[] { new FsmState("ShopClosed", T("Open", "ShopOpen")), new FsmState("ShopOpen", T("Close", "ShopClosed")) }));
		shop.cards = MetaCards.Select(c => c.Id).ToList();

		shop.specialOfferClassBadges = Enum.GetValues(typeof(Archetype.Class)).Cast<object>().Select(c => new Sprite()).ToList();
		Bundle.hasDuration = true; // the starter bundle runs for a day from its activation
		Bundle.durationInSeconds = 86400;
		PreviewableCardReward bundleCard = Bundle.gameObject.AddComponent<PreviewableCardReward>(); // and a lunge card, shown in its window
		bundleCard.giveSpecificCard = true;
		bundleCard.card = MetaCards[0];
		bundleCard.quantity = 1;
		GemPack = Child(shop.gameObject, "GemPack").AddComponent<GemOffer>();
		SetConfigId(GemPack, "gem_pack_100");
		GemPack.iap = "gems_100";
		GemPack.quantity = 100;
		shop.iapOffers.Add(GemPack);
		Prime31.GoogleIAB.Prices[GemPack.iap] = "$0.99"; // the store's prices of the start's wares
		Prime31.GoogleIAB.Prices[Subscription.iap] = "$4.99";
		Prime31.GoogleIAB.Prices[Bundle.iap] = "$2.99";

		// The card packs sit in a holder of their own (not a config resource, so the shop's offer pruning leaves it).
		CardPack = Child(Child(shop.gameObject, "CardPacks"), "CardPack").AddComponent<ShopHeroCardPack>();
		SetConfigId(CardPack, "card_pack");
		CardPack.PackName = "CARD_PACK";
		CardPack.Price = 50;
		CardPack.FragmentsPrice = 200;
		HeroCardLootTable table = Child(CardPack.gameObject, "LootTable").AddComponent<HeroCardLootTable>();
		HeroCardLootTableItem common = table.gameObject.AddComponent<HeroCardLootTableItem>();
		common.Rarity = MetaCards[0].CardRarity;
		common.CardType = MetaCards[0].CardType;
		common.Weight = 1;
		table.LootTableItems = new List<HeroCardLootTableItem> { common };
		table.WildcardTableItems = new List<WildcardLootTableItem>();
		CardPack.LootTables = new List<HeroCardLootTable> { table };

		shop.fragmentsOnboardingStep = SetConfigId(Child(ContentRoot, "FragmentsIntro").AddComponent<Onboarding.InstantCompleteStep>(), "fragments_intro");
		// The wishing well (held by the content root) is loaded on demand when the server runs it.
		Engine.AddResource("WishingWell", Well.gameObject);
		var wellReference = new OnDemandConfigResource();
		wellReference.Initialise("WishingWell", "shop", Well.Id, Well.Id, typeof(GachaBox));
		ConfigResourceManager.Instance.onDemandResources.Add(wellReference);
		StoreLunge = Child(ContentRoot, "StoreLunge").AddComponent<StoreItem>();
		SetConfigId(StoreLunge, "store_lunge");
		StoreLunge.itemName = "STORE_LUNGE";
		SetConfigId(StoreLunge.gameObject.AddComponent<GemPurchase>(), "store_lunge_price").cost = 40;
		RewardContainer lunge = SetConfigId(StoreLunge.gameObject.AddComponent<RewardContainer>(), "store_lunge_card");
		lunge.type = RewardContainerType.Card;
		lunge.card = MetaCards[0];
		lunge.quantity = 1;
		GameObject tile = MetaPrefab("StoreItemTile", typeof(Button), typeof(StoreItemUI));
		tile.AddComponent<StoreItemButtons>().open = tile.GetComponent<Button>();
		StoreLunge.listItemPrefab = ShopPrefab("StoreItemTile", tile);
		GameObject window = MetaPrefab("StoreItemWindow", typeof(StoreItemUI));
		window.AddComponent<StoreItemButtons>().buy = Child(window, "BuyButton").AddComponent<Button>();
		StoreLunge.contentUIPrefab = ShopPrefab("StoreItemWindow", window);
		Engine.AddResource("StoreLunge", StoreLunge.gameObject);
		var storeReference = new OnDemandConfigResource();
		storeReference.Initialise("StoreLunge", "shop", StoreLunge.Id, StoreLunge.Id, typeof(StoreItem));
		ConfigResourceManager.Instance.onDemandResources.Add(storeReference);

		// Gems to gold: five exchanges a day, each 500 gold for 10 gems, in the conversion window.
		GoldConversion conversion = GoldConversion.Instance;
		conversion.maxTransactions = 5;
		conversion.maxExchanges.baseValue = 1;
		conversion.gemCostPerExchange.baseValue = 10;
		conversion.gold.baseValue = 500;
		conversion.multiplierProbabilities = new GoldConversion.MultiplierProbabilities();
		conversion.multiplierProbabilities[1] = 1f;
		GameObject conversionUI = MetaPrefab("GoldConversionUI");
		Machine(conversionUI, Graph("GoldConversionUI", new[] { new FsmState("Active", T("MultiUse", "MultiUse")), new FsmState("MultiUse", T("Back", "Active")) }));
		conversion.uiPrefab = conversionUI.AddComponent<GoldConversionUI>();
		conversion.uiPrefab.resultPrefab = Part<GoldConversionResult>(conversionUI, "Result");
		Blank(conversion.uiPrefab, 0);

		// The daily login: its month's card (the bash card, loaded on demand); the calendar waits on the tutorial's welcome (QuestScreens.cs).
		Engine.AddResource("LoginCard", MetaCards[1].gameObject);
		var loginCard = new OnDemandCard();
		loginCard.Initialise("LoginCard", "cards", MetaCards[1].Id, MetaCards[1].Id, typeof(Card));
		DailyLogin.Instance.cards = new List<OnDemandCard> { loginCard };

		Globals.Instance.cardPrefab = CardButtonPrefab();
		foreach (Graphic part in Globals.Instance.cardPrefab.GetComponentsInChildren<Graphic>(true))
			part.raycastTarget = false; // a tap on a card of a pack's spread goes through to the spread, which finds the card tapped
		Globals.Instance.cardFlipEffect = MetaPrefab("CardFlipEffect");
		shop.shopUIPrefab = ShopPrefab("ShopUI", ShopUIPrefab());
		shop.cardOpeningUIPrefab = ShopPrefab("CardOpeningUI", CardOpeningPrefab());
		shop.cardOpeningUIBGPrefab = ShopPrefab("CardOpeningUIBG", Child(ContentRoot, "CardOpeningUIBG"));
		ShopPrices();
	}

	// Called by FrontEndScene: the special offer window's controller, and the daily
	// login calendar's rows (a day with its button) and parts.
	static void ShopScreens()
	{
		DailyLoginUI calendar = DailyLoginUI.Instance;
		calendar.rewardPrefab = MetaPrefab("DailyLoginRow", typeof(DailyLoginItem));
		calendar.claimButton.gameObject.AddComponent<UIDesaturate>();
		foreach (GameObject part in new[] { calendar.rewardsList, calendar.rewardsScrollRect }) part.AddComponent<RectTransform>();
		Build("SpecialOfferController", null, go =>
		{
			var c = go.GetComponent<SpecialOfferController>();
			c.NormalSpecialOfferPrefab = c.OneWildcardSpecialOfferPrefab = c.TwoWildcardsSpecialOfferPrefab = SpecialOfferPrefab();
		}, typeof(SpecialOfferController));
	}

	// The special offer window: shown on Activate, gone on Deactivate; its buy button gets its listener from the window, its close
	// button deactivates it; its card shows in its one card container (a tap opens its details).
	static GameObject SpecialOfferPrefab()
	{
		GameObject go = Child(ContentRoot, "SpecialOfferUI");
		go.AddComponent<RectTransform>();
		Machine(go, Panel("SpecialOfferUI"));
		go.AddComponent<StateLog>();
		SpecialOfferUI ui = go.AddComponent<SpecialOfferUI>();
		ui.cardPrefab = Globals.Instance.cardPrefab;
		ui.detailsWindow = Globals.Instance.cardDetailsWindow;
		Blank(ui, 0);
		ui.cardContainers = new List<GameObject> { Child(ui.ui, "CardContainer") };
		Child(ui.ui, "CloseButton").AddComponent<Button>().onClick.AddPersistentListener(ui.Deactivate);
		return go;
	}

	// The prices and amounts the server stand-in charges and gives for the start's wares, and the wares it offers (when it runs in this process).
	static void ShopPrices()
	{
		GoldConversion conversion = GoldConversion.Instance;
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
		{
			world.GemOffers[GemPack.Id] = GemPack.quantity;
			world.GemOffers[Subscription.Id] = Subscription.quantity;
			world.Boxes[Well.Id] = new JObject { ["items"] = new JObject { ["cards"] = new JObject(Well.cardItems.Select(i => new JProperty(i.Id, i.quantityInBox))) }, ["seconds"] = 86400 };
			world.Costs["open_gacha_box"] = new JObject { [Well.Id] = Well.dipPrice };
			foreach (GachaBox.BoxCardItem i in Well.cardItems) world.Contents[i.Id] = new JArray(i.card.Id); // a drawn item's card
			world.Costs["buy_subscription_offer"] = new JObject { [Subscription.Id] = new JObject { ["seconds"] = Subscription.durationInSeconds, ["interval"] = Subscription.collectionIntervalInSeconds } };
			world.Contents[Bundle.Id] = new JArray(Bundle.GetComponent<PreviewableCardReward>().card.Id);
			world.Costs["gem_purchase"] = new JObject { [StoreLunge.Id] = StoreLunge.GetComponent<GemPurchase>().cost };
			world.Contents[StoreLunge.Id] = new JArray(MetaCards[0].Id);
			world.Costs["buy_premium_time"] = new JObject { [PremiumHour.Id] = new JObject { ["cost"] = PremiumHour.price, ["seconds"] = 3600 } };
			world.Grants[Bundle.GetComponent<Reward>().Id] = new JObject { ["gold"] = Bundle.GetComponent<Reward>().baseAmountOffset };
			world.Grants[LoginGold.Id] = new JObject { ["gold"] = LoginGold.basicReward.baseAmountOffset };
			world.Rewards["claim_daily_reward"] = new JObject(Enumerable.Range(0, world.DailyRewardDays).Select(day => new JProperty(day.ToString(), new JObject { ["reward_container_id"] = LoginGold.Id })));
			world.Costs["convert_gems_to_gold"] = new JObject { ["single"] = new JObject { ["gems"] = conversion.GemCostSingleUse, ["gold"] = conversion.GoldReturnSingleUse.Key } };
			world.Costs["buy_shop_pack"] = new JObject { [CardPack.Id] = new JObject { ["gems"] = CardPack.Price, ["fragments"] = CardPack.FragmentsPrice } };
			// The starter bundle (it asks nothing of a player, so every new one has it) for its day, and the store item.
			world.SpecialOffers[Bundle.Id] = Bundle.hasDuration ? Bundle.durationInSeconds : 0;
			world.StoreItems = new JArray(StoreLunge.Id);
		}
	}

	static OnDemandGameObject ShopPrefab(string name, GameObject prefab)
	{
		Engine.AddResource(name, prefab);
		return OnDemand<OnDemandGameObject>(name);
	}

	// The shop screen: its tabs, the list the tiles go in, the tiles, the currency toggles and the well's window.
	static GameObject ShopUIPrefab()
	{
		GameObject go = Child(ContentRoot, "ShopUI");
		go.AddComponent<RectTransform>();
		ShopUI ui = go.AddComponent<ShopUI>();
		ui.cardPackPrefab = MetaPrefab("CardPackTile", typeof(Button), typeof(UIDesaturate), typeof(ShopPackButton));
		ui.gemPackPrefab = MetaPrefab("GemPackTile", typeof(Button), typeof(GemOfferButton));
		ui.subscriptionPackPrefab = MetaPrefab("SubscriptionTile", typeof(Button), typeof(GemOfferButton));
		ui.specialOfferPackPrefab = MetaPrefab("SpecialOfferTile", typeof(Button), typeof(SpecialOfferButton));
		ui.gachaBoxOfferPrefab = MetaPrefab("GachaBoxTile", typeof(Button), typeof(GachaBoxButton));
		ui.premiumTimeItemPrefab = MetaPrefab("PremiumTimeTile", typeof(PremiumTimeItemUI));
		GameObject well = Child(go, "GachaBoxUI");
		Machine(well, Graph("GachaBoxUI", new[] { new FsmState("Inactive"), new FsmState("GachaBoxIntro", T("Dip", "GachaBoxOpen"), T("Preview", "GachaBoxContent")),
			new FsmState("GachaBoxContent", T("Back", "GachaBoxIntro"), T("Dip", "GachaBoxOpen")), new FsmState("GachaBoxOpen", T("Reveal", "GachaBoxReveal"), T("NotEnoughGems", "GachaBoxIntro")),
			new FsmState("GachaBoxReveal", T("Dip", "GachaBoxOpen"), T("Back", "GachaBoxIntro")) },
			T("GachaBoxIntro", "GachaBoxIntro"), T("Close", "Inactive"), T("Deactivate", "Inactive")));
		well.AddComponent<RectTransform>();
		well.AddComponent<StateLog>();
		ui.gachaBoxUI = well.AddComponent<GachaBoxUI>();
		ui.gachaBoxUI.dipButtons = new List<Button> { ShopButton(well, "DipButton", well, "Dip") };
		ui.gachaBoxUI.gachaBoxPrice = new List<TMPro.TextMeshProUGUI> { Child(ui.gachaBoxUI.dipButtons[0].gameObject, "Price").AddComponent<TMPro.TextMeshProUGUI>() };
		Blank(ui.gachaBoxUI, 0);
		Blank(ui, 0);
		foreach (Button b in new[] { ui.fragmentsPricesButton, ui.gemsPricesButton }) b.gameObject.AddComponent<Image>();
		ui.PackSprites = Enum.GetValues(typeof(BaseShopPack.EPackType)).Cast<object>().Select(t => new Sprite()).ToList();
		ui.GemOfferSprites = Enum.GetValues(typeof(IAPOffer.EOfferType)).Cast<object>().Select(t => new Sprite()).ToList();
		return go;
	}

	// The card opening screen: the pack (its tap opens it), the cards' spread and the reveal helper.
	static GameObject CardOpeningPrefab()
	{
		GameObject go = Child(ContentRoot, "CardOpeningUI");
		go.AddComponent<RectTransform>();
		Machine(go, Graph("CardOpeningUI", new[] { new FsmState("Inactive", T("Activate", "OpenPack")), new FsmState("OpenPack", T("Open", "ShowCards")),
			new FsmState("ShowCards", T("Details", "CardDetails")), new FsmState("CardDetails", T("CloseDetails", "ShowCards")) }, T("Deactivate", "Inactive")));
		go.AddComponent<StateLog>();
		CardOpeningUI ui = go.AddComponent<CardOpeningUI>();
		ui.PackScreen = Child(go, "PackScreen");
		ShopButton(ui.PackScreen, "OpenPackButton", go, "Open");
		ui.CardLayout = Child(go, "CardLayout");
		ui.CardLayout.AddComponent<RectTransform>().sizeDelta = new Vector2(1400f, 800f); // the screen's spread, its graphic catching the swipes and taps
		ui.CardLayout.AddComponent<Image>();
		ui.RevealHelper = ui.CardLayout.AddComponent<CardRevealHelper>();
		ui.RarityGlowPrefabs = Enum.GetValues(typeof(Card.ECardRarity)).Cast<object>().Select(r => (GameObject)null).ToList();
		Blank(ui, 0);
		foreach (Component part in new Component[] { ui.CardPackImage, ui.openPackText })
			part.transform.SetParent(ui.PackScreen.transform, false); // the pack's screen's, hidden with it
		RewardParts(ui.rewardCollection);
		return go;
	}

	// A prefab's button whose listener (as the prefab carried it) sends its event to the state machine on target.
	static Button ShopButton(GameObject parent, string name, GameObject target, string e)
	{
		GameObject go = Child(parent, name);
		Button b = go.AddComponent<Button>();
		ShopButtonEvent send = go.AddComponent<ShopButtonEvent>();
		send.target = target;
		send.eventName = e;
		return b;
	}
}

/// <summary>A store item's tile and window buttons, as their prefabs carried them: the tile's opens the item's window, the window's buys it.</summary>
public class StoreItemButtons : StoreItemUIBase
{
	public Button open;
	public Button buy;

	void Awake()
	{
		if (open) open.onClick.AddListener(() => Shop.Instance.StartCoroutine(storeItem.InstantiateContentUI()));
		if (buy) buy.onClick.AddListener(() => storeItem.Purchase());
	}
}

/// <summary>A prefab button's listener: a tap sends its event to the state machine on target.</summary>
public class ShopButtonEvent : MonoBehaviour
{
	public GameObject target;
	public string eventName;

	void Awake()
	{
		GetComponent<Button>().onClick.AddListener(() => target.GetComponent<StateMachine>().SendEvent(eventName));
	}
}
