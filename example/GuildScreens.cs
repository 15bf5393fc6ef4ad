// The guild screens of the frontend scene (GuildUI with its GuildInfoUI), as their prefabs held them: the parts the code
// reads, the state graphs with the state and event names of GuildUI.cs/GuildInfoUI.cs, and the row prefabs they build.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	// Called by Setup: the guild controller's inspector values.
	static void GuildContent()
	{
		GuildController c = GuildController.Instance;
		c.heartBeatPeriodInSeconds = 30;
		c.maximumSize = 30;
		c.maxMessagesToShow = 50;
		c.numberOfBoostersToRequest = 5;
		SetConfigId(c, "guild_controller");
		// The guild duel's arena (a config resource of its own, as the dungeons are).
		c.dungeon = Content<PVPDungeon>("GuildDuelDungeon");
		SetConfigId(c.dungeon, "guild_duel");
		DuelContent(c);
		c.memberStars = new[] { new Sprite(), new Sprite(), new Sprite(), new Sprite() };

		// One booster (feeder card) to give and get in the guild, and the reward row that shows one.
		c.giftPointsPerRarity = new List<int> { 1, 2, 4, 8, 16 };
		c.giftPointsRequiredForReward = 2;
		FeederCard booster = Content<FeederCard>("FireBooster");
		booster.Element = Card.ECardElement.Fire;
		SetConfigId(booster, "fire_booster");
		ConfigResourceManager.Instance.resources.Add(booster);
		Globals.Instance.feederCardRewardUIPrefab = Part<FeederCardButton>(ContentRoot, "FeederCardReward").gameObject;
		Globals.Instance.feederCardRewardUIPrefab.AddComponent<Button>();

		// The gift box: the Reward components on the controller's own object (100 gold).
		Reward gift = c.gameObject.AddComponent<Reward>();
		gift.rewardType = Reward.RewardType.Gold;
		gift.baseAmountOffset = 100;
		SetConfigId(gift, "guild_gift_gold");
		c.createGuildCost = 500;
		c.secondsBetweenMessageAll = 3600;
		c.secondsBetweenBoosterCardRequests = 3600;
		c.maxBoosterDonationsPerInterval = 5;
		GuildServerTables(c);
		GuildWarContent(c);
		// The arena's points and tints per match difficulty (Easy, Normal, Hard), which the opponent card of a duel shows too.
		Pit.Instance.winPoints = new List<int> { 10, 20, 30 };
		Pit.Instance.opponentPrefab.difficultyTint = new List<Color> { Color.green, Color.yellow, Color.red };
		Pit.Instance.opponentPrefab.refreshButton.AddComponent<Button>();
		// The duel opponent is loaded into a copy of the session's player prefab.
		Build("Matchmaking", null, go => go.GetComponent<Matchmaking>().playerPrefab = Session.Instance.sessionObjectPrefabs[0].GetComponent<Player>(), typeof(Matchmaking));
	}

	// The server keeps no game config: the start gives it the guild's as the controller holds them (the price of a guild, the cooldowns
	// of a message to all and of a booster request, the boosters a member gives a day and the gift points each booster earns).
	static void GuildServerTables(GuildController c)
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
		{
			world.Costs["guild_create"] = c.createGuildCost;
			world.Costs["guild_message_all"] = c.secondsBetweenMessageAll;
			world.Costs["guild_request_booster_card"] = c.secondsBetweenBoosterCardRequests;
			var donations = new Newtonsoft.Json.Linq.JObject { ["donations"] = c.maxBoosterDonationsPerInterval };
			foreach (FeederCard booster in ConfigResourceManager.Instance.GetResources<FeederCard>())
				donations[booster.Id] = c.giftPointsPerRarity[(int)booster.rarity];
			world.Costs["guild_donate_booster_card"] = donations;
		}
	}

	// The guild war: the controller's values and one war event, a config resource loaded on demand by the id the server names.
	static void GuildWarContent(GuildController guilds)
	{
		GuildWarController c = GuildWarController.Instance;
		c.dungeon = guilds.dungeon;
		c.partySize = 1;
		c.battleKeyCost = 1;
		c.maxBattleLogEntries = 20;
		c.maxDonationLogEntries = 5;
		c.maxArchetypeDonationsPerWar = 2;
		c.showAnnouncementEveryNSessions = 1;
		c.battleKeyGemsCost = 10;
		c.pointsForWinning = 30;
		c.pointsForLosing = 5;
		c.battleKeysPopupPrefab = Part<MessageBoxBattleKeys>(ContentRoot, "BattleKeysPopup").gameObject;
		// The event popup, with the states and events of GuildWarEventPopup.cs; the controller makes it on the front end canvas.
		GameObject popup = Child(ContentRoot, "GuildWarEventPopUp");
		Machine(popup, Graph("GuildWarEventPopUp", new[] { "Inactive", "MainScreen", "InfoPopUp", "WarningPopUp", "DeclaredPopUp", "EndOfEvent", "WinnersAnnounced" }
			.Select(n => new FsmState(n)).ToArray(), T("ShowMainScreen", "MainScreen"), T("ShowEndOfEvent", "EndOfEvent"), T("ShowWinnersAnnounced", "WinnersAnnounced"),
			T("ShowInfoPopUp", "InfoPopUp"), T("ShowDeclaredPopUp", "DeclaredPopUp"), T("ShowWarningPopUp", "WarningPopUp"), T("Back", "Inactive")));
		popup.AddComponent<StateLog>();
		Blank(popup.AddComponent<GuildWarEventPopUp>(), 0);
		popup.GetComponent<GuildWarEventPopUp>().helpButton.gameObject.AddComponent<UIDesaturate>();
		c.eventPopUpPrefab = popup;
		// The reward tiers list, a row per tier.
		GuildWarRewardsUI tiers = Part<GuildWarRewardsUI>(ContentRoot, "GuildWarRewards");
		tiers.rewardPrefab = Prefab(ContentRoot, "GuildWarReward", typeof(RectTransform), typeof(GuildWarRewardUI));
		c.rewardsUIPrefab = tiers.gameObject;
		Shop.Instance.showGachaEveryNSessions = 1000;
		// The card reward row (the war log's brag card), a prefab that outlives the front end, as the battle's end rebuilds the log.
		GameObject reward = Prefab(ContentRoot, "CardReward", typeof(RectTransform), typeof(RewardUI));
		Object.Instantiate(CardButtonPrefab(), reward.transform);
		Globals.Instance.cardRewardUIPrefab = reward;
		GuildWarEvent war = Child(ContentRoot, "GuildWarEvent").AddComponent<GuildWarEvent>();
		SetConfigId(war, "war_event");
		war.eventName = "Fire War";
		war.minPlayersGuild = 2;
		war.maximumPurchasableBattleKeys = 5;
		war.battleKeyRefillCount = 3;
		war.bragCard = MetaCards[0];
		WithinTurnsBrag brag = Child(war.gameObject, "Brag").AddComponent<WithinTurnsBrag>();
		brag.NumberOfTurns = 5;
		war.eventBrag = brag;
		WarBattleContent(c, war);
		// One reward tier (ranks 1-10): 500 gold or 200 gold.
		GuildWarEventRewardsTier tier = Child(ContentRoot, "WarTier").AddComponent<GuildWarEventRewardsTier>();
		SetConfigId(tier, "war_tier_1");
		tier.tierName = "GW_TIER_1";
		tier.minRank = 1;
		tier.maxRank = 10;
		RewardContainer prize = Child(tier.gameObject, "Prize").AddComponent<RewardContainer>();
		prize.type = RewardContainerType.Reward;
		prize.basicReward = prize.gameObject.AddComponent<Reward>();
		prize.basicReward.baseAmountOffset = 500;
		tier.rewards.Add(prize);
		RewardContainer second = Child(tier.gameObject, "SecondPrize").AddComponent<RewardContainer>(); // and 200 gold: the wheel draws one
		second.type = RewardContainerType.Reward;
		second.basicReward = second.gameObject.AddComponent<Reward>();
		second.basicReward.baseAmountOffset = 200;
		SetConfigId(second, "war_tier_1_gold_200");
		tier.rewards.Add(second);
		typeof(GuildWarEvent).GetField("rewardTiers", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(war, new List<GuildWarEventRewardsTier> { tier });
		RewardWheelContent(c, prize);
		WarServerTables(c, tier);
		Engine.AddResource("GuildWarEvent", war.gameObject);
		var onDemand = new OnDemandConfigResource();
		onDemand.Initialise("GuildWarEvent", "guildwars", "war_event", "war_event", typeof(GuildWarEvent));
		ConfigResourceManager.Instance.onDemandResources.Add(onDemand);
	}

	// The war's prices and scores as the controller holds them: a battle key's gems, a battle's points won or lost; the gift box's and the
	// wheel's prizes (what their rewards give), the gift points a box needs, and the prizes the wheel draws from.
	static void WarServerTables(GuildWarController c, GuildWarEventRewardsTier tier)
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
		{
			world.Costs["purchase_battle_keys"] = c.battleKeyGemsCost;
			world.Costs["guild_war_battle_end"] = new Newtonsoft.Json.Linq.JObject { ["win"] = c.pointsForWinning, ["lose"] = c.pointsForLosing };
			world.Costs["guild_collect_bonus_gift"] = GuildController.Instance.giftPointsRequiredForReward;
			foreach (Reward gift in GuildController.Instance.GetComponents<Reward>())
				Grant(world, gift.Id, gift);
			foreach (RewardContainer prize in tier.rewards)
				Grant(world, prize.Id, prize.basicReward);
			world.Rewards["guild_war_event_spin_wheel"] = new Newtonsoft.Json.Linq.JObject { [""] = new Newtonsoft.Json.Linq.JObject { ["prizes"] = new Newtonsoft.Json.Linq.JArray(tier.rewards.Select(r => r.Id)) } };
		}
	}

	// Called by FrontEndScene: GuildUI and its GuildInfoUI.
	static void GuildScreens()
	{
		GameObject prefabs = Inactive("GuildPrefabs");
		var crestSprite = new Sprite();
		Engine.AddResource("GuildCrestIcon", crestSprite);
		var crestIcon = OnDemand<OnDemandSprite>("GuildCrestIcon");

		var go = new GameObject("GuildUI");
		go.SetActive(false);
		Machine(go, Graph("GuildUI", "Active", new[] { "OpenGuild", "JoinGuild", "SearchGuild", "CreateGuild" },
			S("JoinGuild", "Back", "Inactive"), S("SearchGuild", "Back", "JoinGuild"), S("CreateGuild", "Back", "JoinGuild", "GuildCreated", "OpenGuild"), S("OpenGuild", "Back", "Inactive")));
		go.AddComponent<StateLog>();
		GuildUI ui = go.AddComponent<GuildUI>();
		ui.crestIcons = new List<OnDemandSprite> { crestIcon };
		ui.crestBackgrounds = new List<Sprite> { new Sprite() };
		ui.crestBackgroundBorders = new List<Sprite> { new Sprite() };
		ui.crestBackgroundColours = new List<Color> { Color.white, Color.red };
		ui.guildCrestPrefab = Part<GuildCrest>(prefabs, "GuildCrest").gameObject;
		ui.guildButtonPrefab = Part<GuildButton>(prefabs, "GuildButton").gameObject;
		RewardsReceivedUI received = Part<RewardsReceivedUI>(prefabs, "RewardsReceived");
		GameObject row = Child(received.gameObject, "Rewards");
		received.ownRewardCollection.RewardContainers.Add(6, new RewardCollection.RewardContainer { Container = row, Layout = row.AddComponent<HorizontalLayoutGroup>() });
		ui.rewardsReceivedPrefab = received.gameObject;

		var info = Child(go, "GuildInfo");
		Machine(info, Graph("GuildInfo", "Inactive", new[] { "OpenGuild", "Chat", "InvitePlayers", "JoinGuild", "CreateGuild", "SearchGuild" },
			S("GuildHub", "Manage", "Manage", "Back", "Inactive"), S("Chat", "Back", "Inactive"), S("Manage", "Save", "GuildHub", "Back", "GuildHub"),
			S("InvitePlayers", "Back", "GuildHub"), S("JoinGuild", "Back", "Inactive", "Deny", "Inactive"), S("CreateGuild", "Back", "Inactive"),
			S("SearchGuild", "Back", "GuildHub")));
		info.AddComponent<StateLog>();
		GuildInfoUI infoUI = info.AddComponent<GuildInfoUI>();
		infoUI.guildUI = ui;
		GuildMemberButton memberButton = Part<GuildMemberButton>(prefabs, "GuildMemberButton");
		memberButton.button.onClick.AddPersistentListener(memberButton.OnTapMember); // wired in the prefab: each row's tap opens that member
		infoUI.guildMemberButtonPrefab = memberButton.gameObject;
		infoUI.guildInviteButtonPrefab = Part<GuildInviteButton>(prefabs, "GuildInviteButton").gameObject;
		infoUI.requestBoosterButtonPrefab = Part<GuildBoosterButton>(prefabs, "GuildBoosterButton").gameObject;
		infoUI.requestBoosterButtonPrefab.AddComponent<Button>();
		infoUI.neutralChatPrefab = Part<GuildChatElement>(prefabs, "NeutralChat").gameObject;
		infoUI.playerChatPrefab = Part<GuildChatElement>(prefabs, "PlayerChat").gameObject;
		infoUI.infoChatPrefab = Part<GuildInfoMessageUI>(prefabs, "InfoChat").gameObject;
		infoUI.requestJoinPrefab = Part<GuildJoinRequestMessageUI>(prefabs, "JoinRequest").gameObject;
		infoUI.boosterDonorPrefab = Part<Text>(prefabs, "BoosterDonor").gameObject;
		infoUI.donateBoostersWindow = Child(info, "donateBoostersWindow");
		Clicks(Child(infoUI.donateBoostersWindow, "Close"), infoUI.CloseDonateBoosterWindow); // the donate window's close button
		infoUI.requestBoosterPrefab = Part<GuildBoosterRequestMessageUI>(prefabs, "BoosterRequest").gameObject;
		var duel = Child(prefabs, "GuildDuel");
		Machine(duel, Graph("GuildDuel", "ChooseOpponent", new string[0],
			S("ChooseOpponent", "ChooseTeam", "ChooseTeam", "Back", "Inactive"), S("ChooseTeam", "Back", "ChooseOpponent")));
		GuildDuelUI duelUI = duel.AddComponent<GuildDuelUI>();
		// Member rows wired in the prefab: a row's tap picks that member.
		GuildDuelMemberButton duelMember = Part<GuildDuelMemberButton>(prefabs, "GuildDuelMemberButton");
		duelMember.button.onClick.AddPersistentListener(duelMember.OnTapMember);
		duelUI.guildDuelMemberButtonPrefab = duelMember.gameObject;
		GuildWarBattleMemberButton warMember = Part<GuildWarBattleMemberButton>(prefabs, "GuildWarBattleMemberButton");
		warMember.gameObject.AddComponent<Button>().onClick.AddPersistentListener(warMember.OnTapMember);
		duelUI.guildWarBattleMemberButtonPrefab = warMember.gameObject;
		Blank(duelUI, 0);
		duelUI.battleButton.gameObject.AddComponent<Image>();
		DonatedHeroPanel(duelUI.donatedArchetypeUI);
		infoUI.guildDuelPrefab = duel;
		// The member panel of Manage: a member's details with the promote, demote and kick buttons.
		infoUI.memberInfoElements = Child(info, "MemberInfoElements");
		GuildMemberInfo member = Part<GuildMemberInfo>(infoUI.memberInfoElements, "MemberInfo");
		Clicks(member.PromoteButton.gameObject, member.PromoteMember);
		Clicks(member.demoteButton.gameObject, member.DemoteMember);
		Clicks(member.kickButton.gameObject, member.KickMember);
		infoUI.memberInfo = member;
		// The pencils and arrows of the guild's fields, shown while it is made or managed.
		infoUI.editIcons = new List<GameObject> { Clicks(Child(info, "EditMotto"), ui.EditGuildMotto), Clicks(Child(info, "NextAccessType"), ui.NextMembershipType),
			Clicks(Child(info, "NextMinFame"), ui.NextMinFameLevel), Clicks(Child(info, "EditCrest"), ui.EditCrest), Clicks(Child(info, "EditLanguage"), ui.ChooseLanguage) };
		Blank(infoUI, 0);
		infoUI.duelButton.AddComponent<Button>();
		Clicks(infoUI.editNameIcon, ui.EditGuildName);
		Clicks(Child(infoUI.createGuildElements, "CreateButton"), ui.CreateGuild);
		Clicks(Child(infoUI.guildHubElements, "ManageButton"), () => infoUI.SM.SendEvent("Manage"));
		Clicks(infoUI.saveButton, () => infoUI.SM.SendEvent("Save"));
		Clicks(infoUI.chatButton.gameObject, () => infoUI.SM.SendEvent("Chat"));
		Clicks(infoUI.messageAllButton, ui.MessageAll);
		Clicks(infoUI.saySomethingButton.gameObject, infoUI.SaySomething);
		Clicks(infoUI.giftCollectButton.gameObject, infoUI.CollectBonusGift);
		Clicks(infoUI.joinButton.gameObject, infoUI.JoinGuild);
		Clicks(infoUI.searchButton.gameObject, infoUI.DoSearch);
		Clicks(infoUI.requestButton.gameObject, () => infoUI.requestingBoosters = true);
		Clicks(Child(infoUI.guildHubElements, "LeaveButton"), ui.LeaveGuild);
		Object.DestroyImmediate(infoUI.guildDuel.gameObject); // made from guildDuelPrefab when the chat opens
		infoUI.guildDuel = null;
		ui.guildInfo = infoUI;
		Blank(ui, 0);
		Clicks(ui.backButton.gameObject, ui.Back);
		Clicks(Child(ui.joinGuildTabs, "CreateGuildTab"), () => ui.SM.SendEvent("CreateGuild"));
		Clicks(Child(ui.joinGuildTabs, "SearchGuildTab"), () => ui.SM.SendEvent("SearchGuild"));
		Clicks(ui.searchButton.gameObject, () => ui.SM.SendEvent("SearchGuild")); // a search re-enters SearchGuild
		Clicks(Child(ui.searchGuild, "NextMinFame"), ui.NextMinFameLevel);
		LanguageChoice(ui);
		go.SetActive(true);
		GuildWarScreen(prefabs, duel);
	}

	// The language choice that the search's language button and the guild's language pencil open: a toggle per language (its label
	// the language's name) and the any toggle, one on at a time, and its OK, which confirms the choice.
	static void LanguageChoice(GuildUI ui)
	{
		ToggleGroup group = ui.languages.AddComponent<ToggleGroup>();
		ui.anyLanguageToggle.transform.SetParent(ui.languages.transform, false);
		ui.anyLanguageToggle.group = group;
		foreach (LocalisationManager.LocalisationPackageInfo package in LocalisationManager.Instance.packageInfos)
		{
			Toggle toggle = Child(ui.languages, package.language).AddComponent<Toggle>();
			toggle.group = group;
			Child(toggle.gameObject, "Label").AddComponent<Text>().text = package.languageString;
		}
		Clicks(Child(ui.languages, "OK"), ui.ConfirmLanguageChoice);
		Clicks(Child(ui.searchGuild, "ChooseLanguage"), ui.ChooseLanguage);
	}

	// GuildWarUI with its tabs' states (GuildWarUI.cs), its log rows, and the duel screen as its battle screen.
	static void GuildWarScreen(GameObject prefabs, GameObject duel)
	{
		var go = new GameObject("GuildWarUI");
		go.SetActive(false);
		go.transform.SetParent(new GameObject("GuildWarCanvas").transform, false); // on the front end's canvas: it goes with the scene
		Machine(go, Graph("GuildWar", new[] { "Inactive", "Battlelog", "Guild", "Leaderboard", "Rewards" }.Select(n => new FsmState(n)).ToArray(),
			T("Activate", "Battlelog"), T("ShowBattlelog", "Battlelog"), T("ShowGuild", "Guild"), T("ShowLeaderboard", "Leaderboard"), T("ShowRewards", "Rewards"),
			T("Back", "Inactive"), T("Deactivate", "Inactive")));
		go.AddComponent<StateLog>();
		GuildWarUI ui = go.AddComponent<GuildWarUI>();
		ui.battleUIPrefab = duel;
		foreach (string row in new[] { "logMessagePrefab", "endBattleMessagePrefab", "myGuildMessagePrefab", "opponentMessagePrefab" })
		{
			var info = Prefab(prefabs, row, typeof(RectTransform), typeof(GuildWarBattleInfoUI)).GetComponent<GuildWarBattleInfoUI>();
			Child(info.button.gameObject, "Label").AddComponent<TMPro.TextMeshProUGUI>();
			typeof(GuildWarUI).GetField(row).SetValue(ui, info.gameObject);
		}
		ui.guildStandingElements = Inactive("GuildStandingElements");
		ui.guildStandingElements.transform.SetParent(go.transform, false);
		ui.guildStanding = Part<GuildWarGuildStanding>(ui.guildStandingElements, "GuildStanding");
		ui.guildStanding.playersListEntryPrefab = Part<GuildWarMemberButton>(prefabs, "WarMemberButton").gameObject;
		ui.leaderboardElements = Inactive("LeaderboardElements"); // shown in the Leaderboard state
		ui.leaderboardElements.transform.SetParent(go.transform, false);
		ui.leaderboard = Part<GuildWarLeaderboard>(ui.leaderboardElements, "Leaderboard");
		ui.leaderboard.numLeaderboardEntries = 10;
		ui.leaderboard.leaderboardEntryPrefab = Prefab(prefabs, "LeaderboardEntry", typeof(RectTransform), typeof(GuildWarLeaderboardEntryUI));
		ui.archetypeDonationPrefab = Prefab(prefabs, "ArchetypeDonation", typeof(HeroCollectionItem), typeof(Button), typeof(UIDesaturate));
		Blank(ui, 0);
		ui.warBoxButton.gameObject.AddComponent<UIDesaturate>();
		Clicks(ui.battleTab.gameObject, () => ui.SM.SendEvent("ShowBattlelog"));
		Clicks(ui.guildTab.gameObject, () => ui.SM.SendEvent("ShowGuild"));
		Clicks(ui.leaderboardTab.gameObject, () => ui.SM.SendEvent("ShowLeaderboard"));
		go.SetActive(true);
	}


	// A screen graph: Inactive goes to the first state on Activate; every other state takes the shared events to the state of
	// that name; each state's own edges (event, state, ...) come first; Quit leaves from anywhere.
	static Fsm Graph(string name, string first, string[] shared, params FsmState[] own)
	{
		var states = new List<FsmState> { new FsmState("Inactive", T("Activate", first)) };
		foreach (FsmState s in own)
		{
			FsmState known = states.FirstOrDefault(x => x.Name == s.Name);
			if (known != null) { known.Transitions = known.Transitions.Concat(s.Transitions).ToArray(); continue; }
			states.Add(s);
		}
		if (!states.Any(s => s.Name == first)) states.Add(new FsmState(first));
		foreach (FsmState s in states)
			if (s.Name != "Inactive" || name == "GuildInfo")
				s.Transitions = s.Transitions.Concat(shared.Select(e => T(e, e == "OpenGuild" && name == "GuildInfo" ? "GuildHub" : e))).ToArray();
		return new Fsm { Name = name, StartState = "Inactive", States = states.ToArray(), GlobalTransitions = new[] { T("Quit", "Inactive"), T("Deactivate", "Inactive") } };
	}

	// A button on that part with the listener the prefab gave it.
	static GameObject Clicks(GameObject part, UnityEngine.Events.UnityAction call)
	{
		(part.GetComponent<Button>() ?? part.AddComponent<Button>()).onClick.AddListener(call);
		return part;
	}

	static FsmState S(string name, params string[] edges)
	{
		var t = new List<FsmTransition>();
		for (int i = 0; i < edges.Length; i += 2) t.Add(T(edges[i], edges[i + 1]));
		return new FsmState(name, t.ToArray());
	}

	// The duel's arena: its level and reward offsets per difficulty (none, as a dungeon's), its scene and the duel's team of one.
	static void DuelContent(GuildController guilds)
	{
		guilds.dungeon.difficultyOffsets = new List<int> { 0, 0, 0 };
		guilds.dungeon.rewardOffsets = new List<int> { 0, 0, 0 };
		guilds.sceneName = "dungeon_01";
		guilds.partySize = 1;
	}

	// The borrowed-hero panel of the team choice: the lent hero's team item with its hero tile.
	static void DonatedHeroPanel(DonatedArchetypeUI panel)
	{
		NewHeroTeamItem item = panel.teamItem;
		item.HeroDetails = HeroItem("DonatedHero");
		item.HeroDetails.transform.SetParent(item.transform, false);
		Blank(item, 0);
	}

	// The war battle: its scene, and the battleground of the event's element: fire, a buff of 20 (two steps of the PassiveBuff level-up
	// data), each fighter's attack up 10% a step.
	static void WarBattleContent(GuildWarController c, GuildWarEvent war)
	{
		c.sceneName = "dungeon_01";
		war.eventElement = Card.ECardElement.Fire;
		war.elementBuff = 20;
		c.elementalBuffs = new GuildWarController.ElementalAbilityDictionary();
		c.elementalBuffs.Add(Card.ECardElement.Fire, AttackUpAbility(ContentRoot, "fire_battleground", "Battleground", 10));
		Globals.Instance.levelUpData.Add(new LevelUpData { category = "PassiveBuff", b = 10 });
		CardManager.Instance.BuffDirectionIcons = new[] { new Sprite(), new Sprite(), new Sprite() }; // a buffed card's arrow, up or down
	}

	// The end-of-event reward wheel (GuildWarRewardWheelUI with its states), four slices the tier's prizes fill, the received-rewards popup and a
	// description row per prize; the winners popup's top-guild rows and rewards button; the tier's prize id (500 gold).
	static void RewardWheelContent(GuildWarController c, RewardContainer prize)
	{
		SetConfigId(prize, "war_tier_1_gold");
		GuildWarEventPopUp popup = c.eventPopUpPrefab.GetComponent<GuildWarEventPopUp>();
		popup.topWinnersPrefab = Part<GuildWarTopGuild>(ContentRoot, "TopGuild").gameObject;
		popup.winnersRewardsButton.gameObject.AddComponent<UIDesaturate>();

		GameObject go = Child(ContentRoot, "GuildWarRewardWheel");
		go.AddComponent<RectTransform>();
		Machine(go, Graph("GuildWarRewardWheel", new[] { new FsmState("Wheel", T("ShowRewardPopUp", "RewardPopUp")), new FsmState("RewardPopUp", T("Back", "Wheel")) }));
		go.AddComponent<StateLog>();
		GuildWarRewardWheelUI ui = go.AddComponent<GuildWarRewardWheelUI>();
		ui.ui = Child(go, "Dimmer");
		ui.ui.AddComponent<Button>(); // tapped: the wheel closes
		ui.wheel = Child(go, "Wheel").AddComponent<SpinningWheel>();
		for (int i = 0; i < 4; i++) ui.wheel.slices.Add(Child(ui.wheel.gameObject, "Slice"));
		ui.wheel.animationCurveStarting = ui.wheel.animationCurveKeepSpinning = ui.wheel.animationCurveStopping = AnimationCurve.Linear(0, 0, 1, 1);
		ui.wheel.startNumSpins = ui.wheel.continueNumSpins = ui.wheel.stopNumSpins = 1;
		ui.wheel.startTotalTime = ui.wheel.continueTotalTime = ui.wheel.stopTotalTime = 1;
		ui.spinButton = Child(go, "Spin").AddComponent<Button>();
		ui.spinButton.gameObject.AddComponent<UIDesaturate>();
		RewardsReceivedUI received = Part<RewardsReceivedUI>(go, "RewardPopUp");
		GameObject row = Child(received.gameObject, "Rewards");
		received.ownRewardCollection.RewardContainers.Add(6, new RewardCollection.RewardContainer { Container = row, Layout = row.AddComponent<HorizontalLayoutGroup>() });
		ui.rewardPopUp = received;
		ui.rewardDescriptionPrefab = Prefab(ContentRoot, "GuildWarRewardDescription", typeof(RectTransform), typeof(GuildWarRewardDescription));
		Blank(ui, 0);
		c.rewardWheelUIPrefab = go;
	}
}
