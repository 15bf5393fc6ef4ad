// The start's tutorial and quest content: the tutorial steps as the onboarding manager lists them, two quests in two chapters, an achievement,
// the daily quests and missions the server hands out (with the server's tables of them), and the screens they show on: the
// quest screen's objective rows, achievements tab and chapter popups, the daily quest board, the missions window and their side buttons.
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
	/// <summary>The tutorial's first step: a welcome message at the first front end of a session; its OK gives 50 gold and
	/// unlocks the evolution tutorial (EvoIntro), and the daily login calendar waits on it.</summary>
	public static Onboarding.OnboardingModal Welcome;
	/// <summary>The front end's button to the missions window.</summary>
	public static Button MissionsButton;

	// Added to the first scene (after ProgressContent): the tutorial's steps, the quests, daily quests and missions, and the server's tables of them.
	static void QuestContent()
	{
		var tutorial = Onboarding.OnboardingManager.Instance;
		Welcome = SetConfigId(Content<Onboarding.OnboardingModal>("Welcome"), "welcome");
		Welcome.ActivateEvent = "SessionStart";
		Machine(Welcome.gameObject, new Fsm { Name = "Welcome", StartState = "Inactive", States = new[] { new FsmState("Inactive",
			T("Activate", "Active")), new FsmState("Active", T("OK", "Finished"), T("Deactivate", "Finished")), new FsmState("Finished") } });
		OnboardingMessageUI welcome = Part<OnboardingMessageUI>(ContentRoot, "WelcomeMessage");
		welcome.TapAnywhere.SetActive(false); // a message closed by its OK button
		Welcome.Messages.Add(new Onboarding.OnboardingStep.OnboardingMessage { UIPrefab = welcome, BodyText = "ONBOARDING_WELCOME", OkButton = true,
			ExtraUIElements = new List<GameObject>() });
		Amount(Welcome.gameObject, Reward.RewardType.Gold, 50);
		Welcome.FollowOnSteps.Add(EvoIntro);
		Welcome.FollowOnSteps.Add(Shop.Instance.fragmentsOnboardingStep); // the shop's fragments prices, once the welcome is done
		tutorial.steps = new List<Onboarding.OnboardingStep> { Welcome, FameModal, QuestManager.Instance.unlockAchievementTabOnboardingStep };
		tutorial.unlockedSteps = new List<Onboarding.OnboardingStep> { EvoIntro, Shop.Instance.fragmentsOnboardingStep };
		DailyLogin.Instance.onboardingStepRequirement = Welcome;

		// The quests, one regular quest at a time: set your name (chapter 1), then unlock the first hero's ability (chapter 2,
		// whose intro is a conversation); each chapter is one quest long.
		QuestManager quests = QuestManager.Instance;
		quests.maxQuestsOfCategory = new int[(int)Quest.ECategory.Num];
		quests.maxQuestsOfCategory[(int)Quest.ECategory.Explore] = 1;
		Quest nameQuest = NewQuest("name_yourself", "QS_NAME_YOURSELF", Quest.ECategory.Explore);
		Content<ObjectiveSetPlayerName>(nameQuest.gameObject).quantity = 1;
		Amount(nameQuest.gameObject, Reward.RewardType.Fame, 100);
		Amount(nameQuest.gameObject, Reward.RewardType.Gold, 30);
		Quest abilityQuest = NewQuest("unlock_ability", "QS_UNLOCK_ABILITY", Quest.ECategory.Explore);
		abilityQuest.prerequisiteQuests.Add(nameQuest);
		abilityQuest.archetype = ArchetypeManager.Instance.initialArchetype;
		Content<ObjectiveUnlockAbility>(abilityQuest.gameObject).quantity = 1;
		Amount(abilityQuest.gameObject, Reward.RewardType.Fame, 200);
		// An achievement (in its tab, open once its tutorial step is done at the first front end): name yourself, 15 gold.
		quests.maxQuestsOfCategory[(int)Quest.ECategory.Achievement] = 1;
		Quest achievement = NewQuest("first_steps", "QS_FIRST_STEPS", Quest.ECategory.Achievement);
		Content<ObjectiveSetPlayerName>(achievement.gameObject).quantity = 1;
		Amount(achievement.gameObject, Reward.RewardType.Gold, 15);
		quests.quests.AddRange(new[] { nameQuest, abilityQuest, achievement });
		Chapter[] chapters = new[] { NewChapter(0, "CHAPTER_1"), NewChapter(1, "CHAPTER_2") };
		Amount(chapters[0].gameObject, Reward.RewardType.Gold, 100);
		chapters[1].conversationItems.Add(new ConversationUI.Item { Type = ConversationUI.Item.EType.Dialogue, BodyText = "CHAPTER_2_INTRO", Side = ConversationUI.ESide.Left });
		quests.chapters.AddRange(chapters);

		// Daily quests, open from fame level 1: two easy ones a day, each paying its subcategory's container.
		DailyQuests daily = DailyQuests.Instance;
		daily.dailyQuestsActive = true;
		daily.fameLevelRequired = 1;
		daily.numDailyEasyQuests = 2;
		Quest[] dailies = new[] { NewQuest("daily_win_dungeon", "QS_DAILY_WIN", Quest.ECategory.DailyQuestEasy), NewQuest("daily_unlock_ability", "QS_DAILY_ABILITY", Quest.ECategory.DailyQuestEasy) };
		Content<ObjectiveCompleteDungeon>(dailies[0].gameObject).quantity = 1;
		Content<ObjectiveUnlockAbility>(dailies[1].gameObject).quantity = 1;
		dailies[0].questSubcategory = Quest.ESubcategory.CompleteDungeons;
		dailies[1].questSubcategory = Quest.ESubcategory.LevelUpCards;
		daily.easyQuests.AddRange(dailies);
		daily.dailyQuestRewards = Enumerable.Range(0, (int)Quest.ECategory.Num).Select(i => new DailyQuests.DailyQuestRewards()).ToList();
		foreach (Quest q in dailies)
		{
			RewardContainer pay = SetConfigId(Content<RewardContainer>(q.name + "_reward"), q.Id + "_reward");
			pay.basicReward = Amount(pay.gameObject, Reward.RewardType.Gold, 40);
			pay.quantity = 1;
			daily.dailyQuestRewards[(int)q.questSubcategory].rewards.Add(pay);
		}

		// Missions: two at a time, as the server hands them out (winning a dungeon when a place is free).
		MissionManager missions = MissionManager.Instance;
		missions.maxActiveMissions = 2;
		Mission[] given = new[] { NewMission("collect_gold", Mission.Type.CollectGold, 100, 25), NewMission("deal_damage", Mission.Type.DealDamage, 50, 25),
			NewMission("win_dungeon", Mission.Type.CompleteDungeon, 1, 25) };
		missions.missions.AddRange(given);

		// The server's tables of this content (when it runs in this process).
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
		{
			world.DailyQuests = new JObject { ["easy"] = new JArray(dailies.Select(q => q.Id)), ["hard"] = new JArray(), ["easyPerDay"] = daily.numDailyEasyQuests, ["hardPerDay"] = 0 };
			var paid = (JObject)(world.Rewards["complete_quest"] ?? (world.Rewards["complete_quest"] = new JObject()));
			foreach (Quest q in dailies) paid[q.Id] = new JObject { ["dailyQuestRewards"] = new JArray(q.Id + "_reward") };
			world.MissionIds = new JArray(given.Select(m => m.Id));
			world.MissionsPerPlayer = missions.maxActiveMissions;
			// What the content's rewards give, so the server keeps it: by the ids the commands name (the tutorial's rewards and
			// containers, a quest, a chapter's rewards, a daily quest's container, a mission), and the fame of each fame level.
			foreach (Reward r in Welcome.GetComponents<Reward>().Concat(chapters.SelectMany(c => c.GetComponents<Reward>()))) Grant(world, r.Id, r);
			Grant(world, EvoReward.Id, EvoReward.basicReward);
			foreach (Component c in new Component[] { nameQuest, abilityQuest, achievement }.Concat(given).Concat(dailies.SelectMany(q => daily.GetRewards(q.questSubcategory))))
				Grant(world, ((IConfigResource)c).Id, c is RewardContainer ? new[] { ((RewardContainer)c).basicReward } : c.GetComponents<Reward>());
			Player player = Session.Instance.sessionObjectPrefabs[0].GetComponent<Player>();
			world.FameLevels = new JArray(Enumerable.Range(0, player.fameLevelCap).Select(l => player.fameLevels.ComputeLevelValue(l)));
		}
	}

	static Quest NewQuest(string id, string name, Quest.ECategory category)
	{
		Quest q = SetConfigId(Content<Quest>(id), id);
		q.questName = name;
		q.questCategory = category;
		return q;
	}

	static Chapter NewChapter(int index, string name)
	{
		Chapter c = SetConfigId(Content<Chapter>(name), name.ToLowerInvariant());
		c.index = index;
		c.quests = 1;
		c.chapterName = name;
		return c;
	}

	static Mission NewMission(string id, Mission.Type type, int quantity, int gold)
	{
		Mission m = SetConfigId(Content<Mission>(id), id);
		m.missionName = id;
		m.missionType = type;
		m.quantity = quantity;
		Amount(m.gameObject, Reward.RewardType.Gold, gold);
		return m;
	}

	/// <summary>A reward of that amount of a type on a piece of content.</summary>
	static Reward Amount(GameObject go, Reward.RewardType type, int amount)
	{
		Reward r = Content<Reward>(go);
		r.rewardType = type;
		r.baseAmountOffset = amount;
		return r;
	}

	/// <summary>What those rewards give (each kind's amounts summed), kept in the server's Grants under the id a command names.</summary>
	static void Grant(GameServer.World world, string id, params Reward[] rewards)
	{
		world.Grants[id] = new JObject(rewards.GroupBy(r => r.rewardType).Select(g => new JProperty(g.Key.ToString().ToLowerInvariant(), g.Sum(r => r.baseAmountOffset))));
	}

	// Added to the frontend scene (after ProgressScreens): the parts of the quest screen, the daily quest board, the missions
	// window, the side buttons that open the last two, and the conversation a chapter's intro shows.
	static void QuestScreens()
	{
		QuestUI quests = QuestUI.Instance;
		quests.backButton.onClick.AddListener(() => quests.SM.SendEvent(quests.SM.CurrentState == "QuestList" ? "Deactivate" : "Back"));
		quests.rewardsReceivedUI.tapToContinue.onClick.AddListener(() => quests.SM.SendEvent("Back"));
		GameObject objective = Prefab(ContentRoot, "ObjectiveButton", typeof(RectTransform), typeof(Button), typeof(ObjectiveButton));
		quests.objectiveButton = objective;
		RewardsReceivedUI chapterRewards = Prefab(ContentRoot, "ChapterRewardsUI", typeof(RectTransform), typeof(RewardsReceivedUI)).GetComponent<RewardsReceivedUI>();
		RewardParts(chapterRewards.ownRewardCollection);
		quests.chapterRewardsPrefab = chapterRewards.gameObject;
		foreach (GameObject tab in new[] { quests.AchievementTab, quests.QuestsTab }) // the tabs of the quest list and of the achievements
			tab.AddComponent<Button>().onClick.AddListener(() => quests.SM.SendEvent("ToggleAchievements"));
		RewardParts(quests.rewardCollection); // a quest's details preview its rewards
		Onboarding.OnboardingManager.Instance.ConversationUIPrefab = ConversationPrefab();

		// The daily quest board: its rows, the selected row's rewards, and the rewards popup of a collected quest.
		DailyQuestsUI board = DailyQuestsUI.Instance;
		Machine(board.gameObject, new Fsm { Name = "DailyQuestsUI", StartState = "Inactive", States = new[] { new FsmState("Inactive", T("Activate", "Active")),
			new FsmState("Active", T("ShowRewards", "ShowRewards"), T("Back", "Inactive")), new FsmState("ShowRewards", T("Back", "Active")) },
			GlobalTransitions = new[] { T("Deactivate", "Inactive") } });
		board.questButtonPrefab = Prefab(ContentRoot, "DailyQuestButton", typeof(RectTransform), typeof(DailyQuestButton));
		board.rewardsReceived.tapToContinue.onClick.AddListener(() => board.SM.SendEvent("Back"));
		board.rewardsLayout.gameObject.AddComponent<RectTransform>();
		// The rewards screens of a collected quest (the quest screen's and the board's), with their reward rows.
		foreach (QuestRewardsReceivedUI received in new[] { quests.rewardsReceivedUI, board.rewardsReceived })
		{
			received.enabled = true;
			RewardParts(received.rewardCollection);
		}

		// The missions window on the front end's missions machine, opened by the missions side button.
		FrontEnd frontEnd = FrontEnd.Instance;
		Machine(frontEnd.missions.gameObject, new Fsm { Name = "Missions", StartState = "Inactive", States = new[] { new FsmState("Inactive", T("Activate", "Active")),
			new FsmState("Active", T("Reload", "Active")) }, GlobalTransitions = new[] { T("Deactivate", "Inactive") } });
		MissionsUI window = frontEnd.missions.gameObject.AddComponent<MissionsUI>();
		Blank(window, 0);
		window.missionContent = Prefab(ContentRoot, "MissionButton", typeof(RectTransform), typeof(MissionButton));
		window.noMissions.AddComponent<TMPro.TextMeshProUGUI>();
		// The missions side button opens the quest screen (its badge is the quests' reward alert, and the quest tutorial pulses it
		// until the quest screen opens); the missions window has a button of its own on the front end.
		frontEnd.missionsSideButton.AddComponent<Button>().onClick.AddListener(() => quests.SM.SendEvent("Activate"));
		MissionsButton = Child(frontEnd.FrontEndCanvas.gameObject, "MissionsButton").AddComponent<Button>();
		MissionsButton.onClick.AddListener(() => frontEnd.missions.SendEvent("Activate"));
		TavernUI.Instance.backButton.onClick.AddListener(() => TavernUI.Instance.SM.SendEvent("Back"));
	}

	// The conversation a chapter intro shows: a speaker on each side (portrait, name, banner, speech bubble) and a next button.
	static GameObject ConversationPrefab()
	{
		GameObject root = Child(ContentRoot, "ConversationUI");
		root.AddComponent<RectTransform>();
		var actors = new List<ConversationUI.Actor>();
		foreach (string side in new[] { "Left", "Right" })
		{
			GameObject container = Child(root, side);
			GameObject character = Child(container, "Character");
			character.AddComponent<RectTransform>();
			character.AddComponent<HorizontalLayoutGroup>();
			character.AddComponent<UIShowHide>();
			GameObject bubble = Child(container, "Bubble");
			bubble.AddComponent<RectTransform>();
			var actor = new ConversationUI.Actor { Container = container.AddComponent<RectTransform>(), NarratorIcon = Child(character, "Icon").AddComponent<Image>(),
				Bubble = bubble.AddComponent<UIShowHide>(), NarratorName = Child(container, "Name").AddComponent<TMPro.TextMeshProUGUI>(),
				NarratorBanner = Child(container, "Banner").AddComponent<Image>(), MessageBody = Child(bubble, "Body").AddComponent<TMPro.TextMeshProUGUI>() };
			Child(bubble, "Image").AddComponent<Image>();
			actor.NarratorIcon.gameObject.AddComponent<UIDesaturate>();
			actors.Add(actor);
		}
		GameObject next = Child(root, "Next");
		next.AddComponent<RectTransform>();
		next.AddComponent<UIShowHide>();
		Button close = next.AddComponent<Button>();
		ConversationUI ui = root.AddComponent<ConversationUI>();
		ui.ActorUI = actors.ToArray();
		ui.NextButton = next;
		// Wired in the prefab: a tap anywhere advances the conversation, its next button closes it.
		root.AddComponent<Button>().onClick.AddPersistentListener(ui.ShowNextItem);
		close.onClick.AddPersistentListener(ui.Close);
		// Its speakers' look comes from the tutorial's narrators.
		var tutorial = Onboarding.OnboardingManager.Instance;
		int narrators = tutorial.NarratorName.Length;
		tutorial.NarratorIcon = new Sprite[narrators];
		tutorial.NarratorBubbleTint = tutorial.NarratorBodyTextColor = Enumerable.Repeat(Color.white, narrators).ToArray();
		tutorial.CharacterHorizontalOffset = new int[narrators];
		return root;
	}
}
