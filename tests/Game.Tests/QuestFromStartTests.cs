using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The tutorial, quests, chapters, daily quests, missions, fame and the rating prompt as a new player meets them in the start
// (example/QuestScreens.cs): each from Example.Setup through the start's own buttons, read on the screens and the server.
[Collection("Engine")]
public class QuestFromStartTests : IDisposable
{
	readonly string prefs = NewPrefs("QuestFromStartTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	static Player Player { get { return Session.Instance.Player; } }
	static QuestUI Quests { get { return QuestUI.Instance; } }
	static JObject ServerPlayer() { return Record().Data; }

	static JArray ServerList(string key)
	{
		lock (Server.World) return (JArray)ServerPlayer()[key].DeepClone();
	}

	// The profile's name entry, typed on the start's keyboard.
	internal static void Name(string name)
	{
		PlayerProfileUI.Instance.changeNameButton.GetComponent<Button>().onClick.Invoke();
		Type(name);
	}

	// Sets a name, which finishes the first quest and opens the quest screen; its row's collect button is tapped.
	internal static void CollectNameQuest()
	{
		Name("Ada");
		Until(() => Quests.SM.CurrentState == "QuestList" && Quests.questList.GetComponentInChildren<QuestButton>() != null);
		Quests.questList.GetComponentInChildren<QuestButton>().button.onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "ShowRewards");
	}

	static OnboardingMessageUI Message(string body)
	{
		return FrontEnd.Instance.OnboardingUILayer.GetComponentsInChildren<OnboardingMessageUI>().FirstOrDefault(m => m.MessageBody.text == body);
	}

	// The welcome's OK (50 gold).
	static void Welcome()
	{
		Until(() => Message("ONBOARDING_WELCOME") != null);
		Message("ONBOARDING_WELCOME").OkButton.onClick.Invoke();
	}

	// The tavern's unlock of the first hero's ability (150 gold), from its upgrade screen.
	static void UnlockAbility()
	{
		FrontEnd.Instance.heroesSideButton.GetComponent<Button>().onClick.Invoke(); // the first hero's
		Until(() => TavernUI.Instance.content.GetComponentInChildren<AbilityUIElement>() != null);
		Example.Run(3); // its tile wires its button when it starts
		TavernUI.Instance.content.GetComponentInChildren<AbilityUIElement>().action.onClick.Invoke();
		Until(() => Player.Archetypes[0].Abilities[0].Level == 0);
		TavernUI.Instance.backButton.onClick.Invoke();
	}

	// The first dungeon entered from its map pin and won, back to the front end.
	static void WinFirstDungeon()
	{
		Tap(OpenDungeon().battleButton);
		Until(() => DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState == "Room" && Game.Instance != null);
		BattleFromStartTests.Fight(Game.Instance.Combatants.Single(c => c.Faction == 0));
		Assert.True(DungeonFlow.Instance.Success);
		Sent("set_dungeon_stars"); // while the results screen is read
		BattleFromStartTests.CloseResults();
		Until(() => FrontEnd.Instance && WorldMap.Instance);
		Example.Run(10);
	}

	// The tutorial: a new player's front end shows the welcome; its OK gives 50 gold, completes the step on the server and
	// unlocks the evolution tutorial, whose panel opens at the map of the next start and gives its 40 gold, shown as its tile; the
	// step done, the third start shows the periodic offer the server runs.
	[Fact]
	public void TheWelcomeStepRewardsAndUnlocksTheEvolutionPanel()
	{
		Boot(prefs);
		Until(() => Message("ONBOARDING_WELCOME") != null);
		Assert.Equal("Inactive", EvoOnboardingUI.Instance.SM.CurrentState);
		int gold = Player.Gold;
		Message("ONBOARDING_WELCOME").OkButton.onClick.Invoke();
		Until(() => ServerList("completedOnboardingSteps").Any(x => (string)x == "welcome")); // complete_onboarding_step
		Assert.Equal(gold + 50, Player.Gold);
		Assert.NotNull(Onboarding.OnboardingManager.Instance.GetStep<Onboarding.NewEvoOnboarding1>());

		Setup(prefs); // the next start of this device
		ToFrontEnd();
		Assert.Null(Message("ONBOARDING_WELCOME"));
		Assert.Equal(50, Player.Gold); // kept by the server
		// The calendar, offered once the welcome is done, comes first: today's row claimed, its rewards popup dismissed.
		Until(() => DailyLoginUI.Instance != null && DailyLoginUI.Instance.SM.CurrentState == "Active");
		DailyLoginUI.Instance.rewardsList.transform.GetChild(0).GetComponent<DailyLoginItem>().button.onClick.Invoke();
		Until(() => DailyLoginUI.Instance.SM.CurrentState == "RewardPopUp");
		DailyLoginUI.Instance.GetComponentInChildren<RewardsReceivedUI>().tapToContinue.onClick.Invoke();
		Until(() => EvoOnboardingUI.Instance.SM.CurrentState == "Onboarding" && EvoOnboardingUI.Instance.ui.activeSelf);
		Assert.Single(EvoOnboardingUI.Instance.rewardsPreview.transform.Cast<Transform>()); // the gold it gives
		gold = Player.Gold;
		EvoOnboardingUI.Instance.collectRewardsButton.onClick.Invoke();
		Until(() => EvoOnboardingUI.Instance.SM.CurrentState == "RewardPopUp");
		Assert.Equal(gold + 40, Player.Gold);
		Assert.Contains(Example.EvoIntro.Id, ServerList("completedOnboardingSteps").Select(x => (string)x));
		var popup = EvoOnboardingUI.Instance.ui.GetComponentInChildren<RewardsReceivedUI>(); // the gold as its tile, dismissed by a tap
		Assert.Single(popup.GetComponentsInChildren<RewardUI>());
		Tap(popup.tapToContinue);
		Until(() => EvoOnboardingUI.Instance.SM.CurrentState == "Inactive");

		Setup(prefs); // the third start, with the starter bundle running: the step stays done
		ToFrontEnd();
		Until(() => SpecialOfferController.Instance != null && SpecialOfferController.Instance.IsActive());
		Assert.Equal("Inactive", EvoOnboardingUI.Instance.SM.CurrentState);
	}

	// A chapter's rewards and the next chapter's intro: collecting the first quest ends chapter 1, whose popup shows its
	// 100 gold; its dismissal shows chapter 2's intro conversation, which is tapped through to its end.
	[Fact]
	public void TheFirstChapterPaysAndTheNextOneIsIntroduced()
	{
		Boot(prefs);
		int gold = Player.Gold;
		CollectNameQuest();
		Assert.Equal(gold + 130, Player.Gold);
		Until(() => { lock (Server.World) return (int)ServerPlayer()["gold"] == gold + 130 && (int)ServerPlayer()["fameLevel"] == 1; });
		Assert.Equal("name_yourself", (string)Sent("complete_quest")["quest"]);
		Assert.Equal(new[] { "unlock_ability" }, QuestManager.Instance.ActiveQuests.Where(q => q.IsRegularQuest()).Select(q => q.Id)); // the quest that waited on it
		Until(() => ServerPlayer()["quests"]["unlock_ability"] != null);
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Until(() => FrontEnd.Instance.activeRewardsReceivedUI != null);
		var popup = FrontEnd.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>();
		Assert.Single(popup.GetComponentsInChildren<RewardUI>());
		Assert.Equal("CHAPTER_2", QuestManager.Instance.CurrentChapter.chapterName);
		popup.tapToContinue.onClick.Invoke();
		var conversation = Onboarding.OnboardingManager.Instance.ActiveConversation;
		Assert.NotNull(conversation);
		Assert.Equal("Inactive", Quests.SM.CurrentState);
		Until(() => conversation.ActorUI[0].MessageBody.text == "CHAPTER_2_INTRO");
		Until(() =>
		{
			if (Onboarding.OnboardingManager.Instance.ActiveConversation) conversation.GetComponent<Button>().onClick.Invoke(); // tapped through
			return Onboarding.OnboardingManager.Instance.ActiveConversation == null;
		});
		Assert.False(conversation.gameObject.activeInHierarchy);
	}

	// A quest objective's Go: the quest screen (the missions side button) lists the next quest, its details (the quest marked as
	// seen on the server) show the objective's row, and Go opens the hero's upgrade screen in the tavern.
	[Fact]
	public void AnObjectivesGoOpensItsPlace()
	{
		Boot(prefs);
		FrontEnd.Instance.missionsSideButton.GetComponent<Button>().onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "QuestList" && Quests.questList.GetComponentInChildren<QuestButton>() != null);
		var row = Quests.questList.GetComponentInChildren<QuestButton>();
		Assert.Equal("name_yourself", row.Quest.Id);
		row.GetComponent<Button>().onClick.Invoke();
		Until(() => Quests.SM.CurrentState == "QuestDetails" && Quests.objectiveList.GetComponentInChildren<ObjectiveButton>() != null);
		Assert.Equal(2, Quests.rewardCollection.GetComponentsInChildren<RewardUI>().Length); // its fame and gold
		Until(() => { lock (Server.World) return (bool)ServerPlayer()["quests"]["name_yourself"]["Seen"]; }); // seen, on the server
		var objective = Quests.objectiveList.GetComponentInChildren<ObjectiveButton>();
		Assert.True(objective.goButton.activeSelf);
		objective.GetComponent<Button>().onClick.Invoke();
		Until(() => PlayerProfileUI.Instance.GetComponent<StateMachine>().CurrentState == "Active");
	}

	// Daily quests, open from fame level 1 (the first quest's fame): the server picks today's two from its table, the board
	// (its side button) shows them; unlocking the hero's ability in the tavern finishes one, whose collect gives the container
	// the server names for it.
	[Fact]
	public void ADailyQuestIsFinishedByPlayAndCollected()
	{
		Boot(prefs);
		Welcome();
		CollectNameQuest();
		Until(() => DailyQuests.Instance.todayEasyQuests.Count == 2);
		Assert.Equal(ServerList("todayEasyQuests").Select(x => (string)x), DailyQuests.Instance.todayEasyQuests);
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Quests.backButton.onClick.Invoke();
		UnlockAbility();
		FrontEnd.Instance.dailyQuestsSideButton.GetComponent<Button>().onClick.Invoke();
		DailyQuestsUI board = DailyQuestsUI.Instance;
		Until(() => board.SM.CurrentState == "Active" && board.easyQuestsList.GetComponentsInChildren<DailyQuestButton>().Length == 2);
		var done = board.easyQuestsList.GetComponentsInChildren<DailyQuestButton>().Single(b => b.Quest.Id == "daily_unlock_ability");
		Assert.True(done.Quest.Complete);
		int gold = Player.Gold;
		done.collectButton.onClick.Invoke();
		Until(() => board.SM.CurrentState == "ShowRewards");
		Assert.Equal(gold + 40, Player.Gold);
		Assert.Contains("daily_unlock_ability", ServerList("completedQuests").Select(x => (string)x));
	}

	// Missions: the server hands a new player two; the missions window lists them; the gold of the first quest and its
	// chapter (130) finishes "collect 100 gold", whose row's collect gives 25 gold and ends it on the server.
	[Fact]
	public void AMissionProgressesFromPlayAndIsCollectedFromItsRow()
	{
		Boot(prefs);
		Example.MissionsButton.onClick.Invoke();
		MissionsUI window = FrontEnd.Instance.missions.GetComponent<MissionsUI>();
		Until(() => window.list.GetComponentsInChildren<MissionButton>().Length == 2);
		Assert.Equal(new[] { "collect_gold", "deal_damage" }, ServerList("missions").Select(m => (string)m["configId"]));
		window.closeButton.onClick.Invoke();
		CollectNameQuest();
		Until(() => MissionManager.Instance.ActiveMissions.Single(m => m.Id == "collect_gold").Complete);
		Until(() => (int)ServerList("missions").Single(m => (string)m["configId"] == "collect_gold")["progress"] == 100);
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Quests.backButton.onClick.Invoke();
		Example.MissionsButton.onClick.Invoke();
		Until(() => window.list.GetComponentsInChildren<MissionButton>().Any(b => b.collectButton.gameObject.activeSelf));
		int gold = Player.Gold;
		window.list.GetComponentsInChildren<MissionButton>().Single(b => b.collectButton.gameObject.activeSelf).collectButton.onClick.Invoke();
		Assert.Equal("collect_gold", (string)Sent("collect_mission_rewards")["mission"]);
		Until(() => Player.Gold == gold + 25);
		Assert.Equal(new[] { "deal_damage", "win_dungeon" }, ServerList("missions").Select(m => (string)m["configId"])); // the next one in its place
	}

	// Fame: the first quest's 100 fame is level 1, which the fame introduction takes (its widgets show the player's fame level,
	// name and stamina; its OK ends it on the server); the
	// second quest (unlock the hero's ability) brings level 2, whose level-up popup shows.
	[Fact]
	public void FameLevelsUpToItsIntroductionThenItsPopup()
	{
		Boot(prefs);
		DismissPopups(); // the map's introductions of its buildings
		Welcome();
		CollectNameQuest();
		Assert.Equal(1, Player.FameLevel);
		Until(() => Message("ONBOARDING_FAME_INTRO") != null);
		OnboardingMessageUI intro = Message("ONBOARDING_FAME_INTRO");
		Example.Run(1);
		Assert.Equal((Player.FameLevel + 1).ToString(), intro.GetComponentInChildren<FameIntroUI>().fameLevel.text); // shown one-based
		Assert.Equal("Ada", intro.GetComponentInChildren<FameIntroUI>().playerName.text);
		Assert.Equal(Player.Stamina + "/" + Player.MaxStamina, intro.GetComponentInChildren<StaminaIntroUI>().staminaText.text);
		intro.OkButton.onClick.Invoke();
		Until(() => ServerList("completedOnboardingSteps").Any(x => (string)x == Example.FameModal.Id));
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Quests.backButton.onClick.Invoke();
		UnlockAbility();
		Until(() => Quests.SM.CurrentState == "QuestList" && Quests.questList.GetComponentsInChildren<QuestButton>().Any(b => b.Quest.Id == "unlock_ability"));
		Quests.questList.GetComponentsInChildren<QuestButton>().Single(b => b.Quest.Id == "unlock_ability").button.onClick.Invoke();
		Assert.Equal(2, Player.FameLevel);
		Until(() => { lock (Server.World) return (int)ServerPlayer()["fameLevel"] == 2; }); // kept by the server
		Until(() => ProgressEvents.Instance.CurrentEventUI != null);
		Assert.Equal(ProgressEvents.EventType.FameLevel, ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventUI>().ProgressEvent.type);
	}

	// A won dungeon moves what counts one: with fame level 1 and the win-a-dungeon mission on the player's record, the next
	// start's daily quest "win a dungeon" and the mission are done by the first dungeon won, here and on the server.
	[Fact]
	public void AWonDungeonMovesItsDailyQuestAndMission()
	{
		Boot(prefs);
		lock (Server.World)
		{
			ServerPlayer()["fameLevel"] = 1;
			ServerPlayer()["missions"] = new JArray(new JObject { ["configId"] = "win_dungeon", ["progress"] = 0 });
		}
		Setup(prefs); // the next start of this device
		ToFrontEnd();
		Until(() => DailyQuests.Instance.todayEasyQuests.Contains("daily_win_dungeon") && MissionManager.Instance.ActiveMissions.Any(m => m.Id == "win_dungeon"));
		WinFirstDungeon();
		Assert.True(MissionManager.Instance.ActiveMissions.Single(m => m.Id == "win_dungeon").Complete);
		Assert.True(QuestManager.Instance.ActiveQuests.Single(q => q.Id == "daily_win_dungeon").Complete);
		Assert.Equal("daily_win_dungeon", (string)Sent("add_quest_progress")["quest"]);
		Until(() => (int)ServerList("missions").Single(m => (string)m["configId"] == "win_dungeon")["progress"] == 1);
	}

	// The rating prompt: once a dungeon is won the server asks for a rating (its rule), and the next ability unlocked in the
	// tavern brings the prompt up on the front end; its fifth star rates the game (rategame: done) and closes it. The session
	// stays logged in throughout.
	[Fact]
	public void TheRatingPromptComesAfterAWonDungeon()
	{
		Boot(prefs);
		Welcome();
		CollectNameQuest();
		Quests.rewardsReceivedUI.tapToContinue.onClick.Invoke();
		Quests.backButton.onClick.Invoke();
		Assert.False(Player.ShowRatingPrompt);
		WinFirstDungeon();
		Until(() => Player.ShowRatingPrompt);
		UnlockAbility();
		Until(() => RatingPrompt.Instance != null);
		Assert.Equal(FrontEnd.Instance.FrontEndCanvas.transform, RatingPrompt.Instance.transform.parent);
		Tap(RatingPrompt.Instance.RatingBanner.transform.GetChild(4).GetComponent<Button>());
		Until(() => { lock (Server.World) return (string)ServerPlayer()["rateGameStatus"] == "done"; });
		Assert.True(RatingPrompt.Instance == null);
		Assert.False(Player.ShowRatingPrompt);
		Assert.Equal("LoggedIn", States("Session").Last());
	}
}
