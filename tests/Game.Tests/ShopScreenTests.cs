using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The shop's jobs run from the start's screens: its side button, tabs and tiles, and its windows.
public class ShopScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("ShopScreenTests");

	// The card shop side button opens the shop on its card packs, even with an offer the server once activated that the start does
	// not hold; the gems tab shows the gem pack and the subscription; its back button closes it; the deck screen's store button
	// opens it again.
	[Fact]
	public void TheShopOpensFromItsSideButtonAndTheDeckScreen()
	{
		Boot();
		lock (Server.World) Record().ActivatedOffers["retired_offer"] = 0;

		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		Assert.Equal(Example.CardPack.Id, Tiles<ShopPackButton>(ui).Single().Pack.Id);

		ui.gemOffersButton.onClick.Invoke();
		Assert.Equal(new[] { "GemPackTile(Clone)", "SubscriptionTile(Clone)" }, Tiles<GemOfferButton>(ui).Select(t => t.name).OrderBy(n => n));
		ui.backButton.onClick.Invoke();
		Until(() => Shop.Instance.SM.CurrentState == "ShopClosed" && ShopUI.Instance == null);

		FrontEnd.Instance.cardManagementButton.GetComponent<Button>().onClick.Invoke();
		Frames(3);
		CardManagement.Instance.storeButton.onClick.Invoke();
		Assert.Equal(Example.CardPack.Id, Tiles<ShopPackButton>(OpenedShop()).Single().Pack.Id);
	}

	// The card pack's tile, with 100 gems, buys the pack for its 50 gems; the opening screen shows the pack, whose tap shows its
	// card, which is in the collection here and on the server; through the EventSystem, a swipe across the card turns it over, a tap
	// on it opens its details, whose back closes them, and a tap beside it leaves the screen. With 20 gems left, the tile asks for
	// more gems and sends nothing.
	[Fact]
	public void ACardPackIsBoughtWithGemsAndRevealed()
	{
		Player player = Boot(gems: 100);
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();

		Tap(Tiles<ShopPackButton>(ui).Single().GetComponent<Button>());
		Until(() => CardOpeningUI.Instance.SM.CurrentState == "OpenPack");
		Tap(CardOpeningUI.Instance.PackScreen.GetComponentInChildren<Button>());
		Until(() => CardOpeningUI.Instance.SM.CurrentState == "ShowCards");

		CardButton shownButton = CardOpeningUI.Instance.CardLayout.GetComponentsInChildren<CardButton>(true).Single();
		Card shown = shownButton.Card;
		Card added = player.Collection.Single(c => c.Id == shown.Id);
		Vector3 at = shownButton.transform.position;
		Drag(at + new Vector3(-300f, 0f, 0f), at + new Vector3(300f, 0f, 0f)); // a swipe across the card turns it over
		Assert.True(shownButton.IsFaceUp);
		TapAt(at); // its details, on the overlay
		Until(() => CardOpeningUI.Instance.SM.CurrentState == "CardDetails");
		CardDetails details = FrontEnd.Instance.OverlayCanvas.GetComponentInChildren<CardDetails>();
		Assert.Equal(shown.Id, details.Card.Id);
		Tap(details.GetComponent<Button>()); // its back
		Until(() => CardOpeningUI.Instance.SM.CurrentState == "ShowCards" && FrontEnd.Instance.OverlayCanvas.GetComponentInChildren<CardDetails>() == null);
		TapAt(at + new Vector3(300f, 0f, 0f)); // beside the card: the screen is left
		Assert.Equal("Inactive", CardOpeningUI.Instance.SM.CurrentState);
		Assert.Equal(50, player.Gems);
		Until(() => { lock (Server.World) return (int)Record().Data["gems"] == 50 && Record().Data["cards"].Any(c => (string)c["id"] == added.PersistenceId); });

		player.Gems = 20;
		int commands = Commands();
		Tiles<ShopPackButton>(ui).Single().GetComponent<Button>().onClick.Invoke();
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>() != null);
		Frames(30);
		Assert.Equal(commands, Commands());
		Assert.Equal(20, player.Gems);
	}

	// The tutorial's welcome, once its OK is tapped, brings the fragments step in play: the shop's fragments prices show; with them
	// chosen, the card pack is bought for its 200 fragments, here and on the server, and its card is in the collection.
	[Fact]
	public void ACardPackIsBoughtWithFragments()
	{
		Player player = Boot();
		player.Fragments = 300;
		lock (Server.World) Record().Data["fragments"] = 300;
		Func<OnboardingMessageUI> welcome = () => FrontEnd.Instance.OnboardingUILayer.GetComponentsInChildren<OnboardingMessageUI>().FirstOrDefault(m => m.MessageBody.text == "ONBOARDING_WELCOME");
		Until(() => welcome() != null);
		welcome().OkButton.onClick.Invoke();
		Until(() => { lock (Server.World) return Record().Data["completedOnboardingSteps"].Any(x => (string)x == "fragments_intro"); });
		int cards = player.Collection.Count;
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();

		Assert.True(ui.fragmentsPricesContainer.activeSelf);
		ui.fragmentsPricesButton.onClick.Invoke();
		Tiles<ShopPackButton>(ui).Single().GetComponent<Button>().onClick.Invoke();
		Until(() => CardOpeningUI.Instance.SM.CurrentState == "OpenPack");

		Assert.Equal(100, player.Fragments);
		Assert.Equal(cards + 1, player.Collection.Count);
		Until(() => { lock (Server.World) return (int)Record().Data["fragments"] == 100; });
	}

	// The gems tab's gem pack tile: unpaid, the purchase is cancelled and nothing is given or sent; paid (only by this test's own
	// call), its 100 gems are given and its receipt goes to the server, which keeps the offer bought.
	[Fact]
	public void AGemPackIsBoughtFromItsTileOnlyWhenPaid()
	{
		Player player = Boot();
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		ui.gemOffersButton.onClick.Invoke();
		Button tile = Tiles<GemOfferButton>(ui).Single(t => t.name == "GemPackTile(Clone)").GetComponent<Button>();

		tile.onClick.Invoke();
		Until(() => Shop.Ready);
		Frames(15);
		Assert.Equal(0, player.Gems);
		Assert.DoesNotContain(Server.World.Commands.ToArray(), c => (string)c["cmd"] == "buy_gem_offer");

		GoogleIAB.PurchasesSucceedForTest = true;
		tile.onClick.Invoke();
		Until(() => player.Gems == 100);
		Assert.True(player.HasPurchasedOffer(Example.GemPack.Id));
		Assert.Contains("gems_100", (string)Sent("buy_gem_offer")["receipt"]);
		Until(() => { lock (Server.World) return (int)Record().Data["gems"] == 100 && Record().Data["purchasedOffers"].Any(o => (string)o == Example.GemPack.Id); });
	}

	// The subscription tile opens its purchase window; its buy button, paid by this test, buys it and its first 50 gems are collected.
	// A day later (the server's next collection due), the device's second start shows it running its 30 days and offers the day's
	// gems, which its collect button takes.
	[Fact]
	public void TheSubscriptionIsBoughtFromItsTileAndCollectedOnASecondStart()
	{
		Player player = Boot();
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		ui.gemOffersButton.onClick.Invoke();
		Tiles<GemOfferButton>(ui).Single(t => t.name == "SubscriptionTile(Clone)").GetComponent<Button>().onClick.Invoke();
		Until(() => SubscriptionUI.Instance.GetComponent<StateMachine>().CurrentState == "Purchase");

		GoogleIAB.PurchasesSucceedForTest = true;
		SubscriptionUI.Instance.buyButton.onClick.Invoke();
		Until(() => player.Gems == 50);

		Assert.True(player.HasPurchasedOffer(Example.Subscription.Id));
		Assert.Contains("gem_subscription_30d", (string)Sent("buy_subscription_offer")["receipt"]);
		Until(() => { lock (Server.World) return Record().Subscription == Example.Subscription.Id && (int)Record().Data["gems"] == 50; });
		lock (Server.World) Record().SubscriptionNextCollection -= 86400; // a day on

		Setup(prefs); // the second start of this device
		Until(() => Example.Log.Contains("GameFlow: FrontEnd") && SubscriptionUI.Instance != null && SubscriptionUI.Instance.GetComponent<StateMachine>().CurrentState == "Collection");
		Assert.Same(Example.Subscription, SubscriptionsManager.Instance.Subscription);
		Assert.InRange(SubscriptionsManager.Instance.SecondsToSubscriptionEnd, 30 * 86400 - 120, 30 * 86400);
		SubscriptionUI.Instance.collectButton.onClick.Invoke();
		Until(() => Session.Instance.Player.Gems == 100);
		lock (Server.World) Assert.Equal(100, (int)Record().Data["gems"]);
	}

	// The start runs its starter bundle for a new player: the special offer side button opens the shop's offers tab with its tile, whose window shows
	// the store's price and the bundle's lunge card, and closes from its close button. Opened again, its buy button, unpaid, gives
	// nothing; paid (by this test), it gives its 300 gold and its card, here and on the server.
	[Fact]
	public void TheSpecialOfferWindowShowsItsPriceAndCardAndIsBought()
	{
		Player player = Boot();
		int gold = player.Gold;
		DismissPopups(); // the map's introductions, which hide the side buttons
		Until(() => FrontEnd.Instance.specialOfferSideButton.activeSelf);
		FrontEnd.Instance.specialOfferSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		Action open = () =>
		{
			Tiles<SpecialOfferButton>(ui).Single().GetComponent<Button>().onClick.Invoke();
			Until(() => SpecialOfferController.Instance.IsActive() && OfferWindow().GetComponent<StateMachine>().CurrentState == "Active");
		};
		open();

		SpecialOfferUI window = OfferWindow();
		Assert.Equal("$2.99", window.price.text);
		Assert.Equal("lunge", window.cardContainers[0].GetComponentInChildren<CardButton>().Card.Id);
		window.ui.GetComponentsInChildren<Button>().Single(b => b.name == "CloseButton").onClick.Invoke();
		Until(() => !SpecialOfferController.Instance.IsActive());

		open();
		OfferWindow().buyButton.onClick.Invoke();
		Until(() => Shop.Ready && !ConnectingUI.Instance.IsShowing());
		Assert.Equal(gold, player.Gold);
		GoogleIAB.PurchasesSucceedForTest = true;
		OfferWindow().buyButton.onClick.Invoke();
		Until(() => player.Gold == gold + 300);

		Assert.Contains("starter_bundle", (string)Sent("buy_iap_offer")["receipt"]);
		Assert.Contains(player.Collection, c => c.Id == "lunge");
		Assert.Equal("starter_bundle_gold", (string)Sent("give_rewards")["rewards"][0]);
		Until(() => { lock (Server.World) return (int)Record().Data["gold"] == gold + 300; });
		lock (Server.World) Assert.Contains(Record().Data["cards"], c => (string)c["configId"] == "lunge");
	}

	// The special offer side button opens the shop's offers, where the well's tile opens its window, which shows its price. With 70
	// gems, each of two dips pays the well's 30 gems and reveals the card the server drew, which joins the collection; the server's
	// well has two fewer. A third dip, with 10 gems left, is refused: nothing is sent and the window goes back to its intro.
	[Fact]
	public void TwoDipsIntoTheWellRevealTheirCardsAndAThirdIsRefused()
	{
		Player player = Boot(gems: 70);
		DismissPopups(); // the map's introductions, which hide the side buttons
		Until(() => FrontEnd.Instance.specialOfferSideButton.activeSelf);
		FrontEnd.Instance.specialOfferSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		Tiles<GachaBoxButton>(ui).Single().GetComponent<Button>().onClick.Invoke();
		GachaBoxUI well = ui.gachaBoxUI;
		Until(() => well.SM.CurrentState == "GachaBoxIntro" && well.dipButtons[0].gameObject.activeInHierarchy);
		Assert.Equal("30", well.gachaBoxPrice[0].text);

		for (int dip = 1; dip <= 2; dip++)
		{
			Card[] had = player.Collection.ToArray();
			well.dipButtons[0].onClick.Invoke();
			Until(() => well.SM.CurrentState == "GachaBoxReveal");
			Card added = player.Collection.Except(had).Single();
			Assert.Equal(added.Id, well.gachaBoxRevealedItemHolder.GetComponentInChildren<CardButton>().Card.Id);
			Assert.Equal(70 - 30 * dip, player.Gems);
			lock (Server.World)
			{
				Assert.Contains(Record().Data["cards"], c => (string)c["id"] == added.PersistenceId && (string)c["configId"] == added.Id);
				Assert.Equal(10 - dip, Record().GachaBoxes[Example.Well.Id]["items"]["cards"].Values().Sum(n => (int)n));
				Assert.Equal(70 - 30 * dip, (int)Record().Data["gems"]);
			}
		}

		int commands = Commands();
		well.dipButtons[0].onClick.Invoke();
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>() != null && well.SM.CurrentState == "GachaBoxIntro");
		Frames(30);
		Assert.Equal(commands, Commands());
		Assert.Equal(10, player.Gems);
	}

	// The well's time runs out while the shop is open: the shop is pulled as it ends, and once the server no longer lists the
	// well, no more pulls follow.
	[Fact]
	public void TheShopStopsPullingOnceTheWellsTimeIsUp()
	{
		Boot();
		Until(() => { lock (Server.World) return Record().GachaBoxes[Example.Well.Id] != null; });
		lock (Server.World) Record().GachaBoxes[Example.Well.Id]["expires"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 2;
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		OpenedShop();
		Run(4); // the well's last seconds, and the pull as they end

		Func<int> pulls = () => Server.Requests.Count(r => r.Path == "v1/player/shop");
		int pulled = pulls();
		Run(3);
		Assert.Equal(pulled, pulls());
	}

	// The start offers its lunge store item: the special offer side button opens the shop's offers, which list its tile, which opens its
	// window; its buy button, with 100 gems, pays its 40 gems and gives the lunge card the server made.
	[Fact]
	public void AStoreItemIsBoughtFromItsWindow()
	{
		Player player = Boot(gems: 100);
		DismissPopups(); // the map's introductions, which hide the side buttons
		Until(() => FrontEnd.Instance.specialOfferSideButton.activeSelf);
		FrontEnd.Instance.specialOfferSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		Until(() => Tiles<StoreItemButtons>(ui).Length == 1);

		Tiles<StoreItemButtons>(ui).Single().GetComponent<Button>().onClick.Invoke();
		Func<StoreItemButtons> window = () => FrontEnd.Instance.ShopUILayer.GetComponentsInChildren<StoreItemButtons>().SingleOrDefault(b => b.buy != null);
		Until(() => window() != null);
		window().buy.onClick.Invoke();
		Until(() => player.Collection.Any(c => c.Id == "lunge"));

		Assert.Equal(60, player.Gems);
		lock (Server.World)
		{
			Assert.Equal(60, (int)Record().Data["gems"]);
			Assert.Equal(player.Collection.Single(c => c.Id == "lunge").PersistenceId, (string)Record().Data["cards"].Single(c => (string)c["configId"] == "lunge")["id"]);
		}
	}

	// The premium time tab's tile, with 100 gems, buys an hour of premium time for its 20 gems, here and on the server.
	[Fact]
	public void PremiumTimeIsBoughtFromItsTile()
	{
		Player player = Boot(gems: 100);
		FrontEnd.Instance.cardShopSideButton.GetComponent<Button>().onClick.Invoke();
		ShopUI ui = OpenedShop();
		Assert.True(ui.premiumTimeButton.gameObject.activeSelf);
		ui.premiumTimeButton.onClick.Invoke();
		Frames(2);

		Tiles<PremiumTimeItemUI>(ui).Single().button.onClick.Invoke();
		Until(() => player.Gems == 80);

		Assert.True(PremiumTime.Instance.IsPremiumTimeEnabled());
		Assert.InRange(player.PremiumTimeRemaining, 3500, 3600);
		lock (Server.World) Assert.Equal(80, (int)Record().Data["gems"]);
	}

	// With no gold, the locked ability's unlock button (150 gold) offers the gold conversion; its yes opens the conversion window,
	// whose exchange turns 10 of the 100 gems into 500 gold, here and on the server; one of the five exchanges is used.
	[Fact]
	public void GemsBecomeGoldInTheWindowTheNotEnoughGoldBoxOpens()
	{
		Player player = Boot(gems: 100);
		FrontEnd.Instance.heroesSideButton.GetComponent<Button>().onClick.Invoke(); // the first hero's upgrade screen
		Frames(3);
		TavernUI.Instance.content.GetComponentInChildren<AbilityUIElement>().action.onClick.Invoke();
		Until(() => UnityEngine.Object.FindObjectOfType<MessageBox>() != null);
		MessageBox box = UnityEngine.Object.FindObjectOfType<MessageBox>(); // "not enough gold, convert gems?": yes
		Until(() => box.buttons.GetComponentInChildren<Button>() != null);
		box.buttons.GetComponentsInChildren<Button>().Last().onClick.Invoke(); // after the cancel
		Until(() => GoldConversion.Instance.IsOpen());
		GoldConversionUI window = FrontEnd.Instance.ShopUILayer.GetComponentInChildren<GoldConversionUI>();
		Frames(2);
		Assert.Equal("10", window.gemsCost.text);
		Assert.Equal("500", window.goldResult.text);

		window.useButton.onClick.Invoke();
		Until(() => player.Gold == 500);

		Frames(2);
		Assert.Equal(90, player.Gems);
		Assert.Equal("4/5", window.transactionsLeft.text);
		lock (Server.World)
		{
			Assert.Equal(500, (int)Record().Data["gold"]);
			Assert.Equal(90, (int)Record().Data["gems"]);
			Assert.Equal(1, Record().GoldTransactions);
		}
	}

	// A new player, before the calendar's tutorial step, isn't offered it. Once the step is done, the next start offers the calendar
	// at the boot; tapping today's row claims its 100 gold, shows the rewards popup, and the server keeps the gold and the claimed day.
	[Fact]
	public void TodaysLoginRewardIsClaimedFromTheCalendarOfferedAtTheBoot()
	{
		Boot();
		Assert.Equal("Inactive", DailyLoginUI.Instance.SM.CurrentState);
		string step = DailyLogin.Instance.onboardingStepRequirement.Id;
		Onboarding.OnboardingManager.Instance.CompleteStep(DailyLogin.Instance.onboardingStepRequirement);
		Until(() => { lock (Server.World) return Record().Data["completedOnboardingSteps"].Any(s => (string)s == step); });

		Setup(prefs); // the second start of this device
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		Until(() => DailyLoginUI.Instance != null && DailyLoginUI.Instance.SM.CurrentState == "Active");
		Player player = Session.Instance.Player;
		int gold = player.Gold;
		DailyLoginUI.Instance.rewardsList.transform.GetChild(0).GetComponent<DailyLoginItem>().button.onClick.Invoke();
		Until(() => DailyLoginUI.Instance.SM.CurrentState == "RewardPopUp");

		Assert.Equal(gold + 100, player.Gold);
		Assert.True(DailyLogin.Instance.CurrentDayAlreadyClaimed());
		lock (Server.World)
		{
			Assert.Equal(gold + 100, (int)Record().Data["gold"]);
			Assert.Equal(1, (int)Record().Data["dailyLogin"]["currentDay"]);
			Assert.False((bool)Record().Data["dailyLogin"]["canCollectReward"]);
		}
	}

	// A news mail opened and closed (its scroll's close button) is read, and a gift opened and closed (its collect button) is
	// collected (its 50 gold); on the device's second start
	// the server still has the news read and the gold, and the mail box shows the news read and the gift gone.
	[Fact]
	public void AReadMailAndACollectedGiftAreKeptOnASecondStart()
	{
		Player player = Boot();
		lock (Server.World)
		{
			Record().Inbox.Add(new JObject { ["id"] = "news", ["title"] = "News", ["text"] = "Hello", ["messageType"] = "Generic" });
			Record().Inbox.Add(new JObject { ["id"] = "gift", ["title"] = "Gift", ["text"] = "A gift", ["messageType"] = "Generic", ["rewards"] = new JObject { ["gold"] = 50 } });
		}
		OpenMail("News", "MB_CLOSE");
		Until(() => { lock (Server.World) return (bool?)Record().Inbox.Single(m => (string)m["id"] == "news")["read"] == true; });
		OpenMail("Gift", "MB_COLLECT");
		Until(() => player.Gold == 50);
		Until(() => { lock (Server.World) return Record().Inbox.Count == 1 && (int)Record().Data["gold"] == 50; });

		Setup(prefs); // the second start of this device
		Until(() => Example.Log.Contains("GameFlow: FrontEnd") && MailBoxUI.Instance != null);
		Assert.Equal(50, Session.Instance.Player.Gold);
		FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
		Until(() => MailBoxUI.Instance.GetComponentInChildren<MailButton>() != null);
		Frames(2);
		MailButton news = MailBoxUI.Instance.GetComponentsInChildren<MailButton>().Single();
		Assert.Equal("News", news.TitleText.text);
		Assert.False(news.alert.gameObject.activeSelf);
	}

	// Opens the mail box, taps the mail of that title, and closes its scroll with its own button (whose label it reads).
	static void OpenMail(string title, string label)
	{
		FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>().onClick.Invoke();
		Func<MailButton> mail = () => MailBoxUI.Instance.GetComponentsInChildren<MailButton>().FirstOrDefault(b => b.TitleText.text == title);
		Until(() => mail() != null);
		mail().GetComponent<Button>().onClick.Invoke();
		Until(() => FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MessageScroll>() != null);
		Frames(30);
		MessageScroll scroll = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MessageScroll>();
		Assert.Equal(label, scroll.buttonText.text);
		Assert.True(scroll.button.gameObject.activeInHierarchy);
		scroll.button.onClick.Invoke();
		Until(() => FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MessageScroll>() == null);
	}

	static SpecialOfferUI OfferWindow() { return FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<SpecialOfferUI>(); }

	// Waits for the shop screen to be open; gives it.
	static ShopUI OpenedShop()
	{
		Until(() => Shop.Instance.SM.CurrentState == "ShopOpen" && !ConnectingUI.Instance.IsShowing());
		Frames(2);
		return ShopUI.Instance;
	}

	// The tiles of that kind in the shop's list.
	static T[] Tiles<T>(ShopUI ui) where T : Component
	{
		return ui.itemsList.transform.Cast<Transform>().Select(t => t.GetComponent<T>()).Where(t => t != null).ToArray();
	}

	// The new device's boot to the front end, with that many gems (here and on the server); gives the loaded player.
	Player Boot(int gems = 0)
	{
		StartHelpers.Boot(prefs);
		Player player = Session.Instance.Player;
		player.Gems = gems;
		lock (Server.World) Record().Data["gems"] = gems;
		return player;
	}

	static int Commands() { lock (Server.World) return Server.World.Commands.Count; }

	static void Frames(int n) { Example.Run(n); }

	public void Dispose()
	{
		GoogleIAB.PurchasesSucceedForTest = false;
		Stop(prefs);
	}
}
