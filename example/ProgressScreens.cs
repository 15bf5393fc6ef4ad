// The start's progress screens: what the front end checks on every frame (profile, letterbox, daily quests; the guild screen
// is in GuildScreens.cs) and the screens and content the progress jobs open from it; the language packages.
using System;
using System.Linq;
using HutongGames.PlayMaker;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	// Added to the frontend scene: the screens that QuestUI.CanShow, DailyQuestsUI.CanShow and WorldMap.Update look at.
	static void ProgressScreens()
	{
		new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
		foreach (Type t in new[] { typeof(PlayerProfileUI), typeof(LetterBox), typeof(DailyQuestsUI) })
			Build(t.Name, Panel(t.Name), null, t);
		// The quest screen's machine (the quest list, a quest's details and rewards, the achievements tab) and its rows.
		QuestUI quests = QuestUI.Instance;
		Machine(quests.gameObject, new Fsm { Name = "QuestUI", StartState = "Inactive", States = new[] {
			new FsmState("Inactive", T("Activate", "QuestList")),
			new FsmState("QuestList", T("Details", "QuestDetails"), T("ShowRewards", "ShowRewards"), T("ToggleAchievements", "AchievementList"), T("Refresh", "QuestList")),
			new FsmState("QuestDetails", T("Back", "QuestList"), T("Refresh", "QuestList")), new FsmState("ShowRewards", T("Back", "QuestList"), T("Refresh", "QuestList")),
			new FsmState("AchievementList", T("Details", "AchievementDetails"), T("ToggleAchievements", "QuestList"), T("Refresh", "AchievementList"), T("Back", "Inactive")), // collected in place
			new FsmState("AchievementDetails", T("Back", "AchievementList"), T("Refresh", "AchievementList")) },
			GlobalTransitions = new[] { T("Deactivate", "Inactive"), T("Quit", "Inactive") } });
		quests.questButton = Prefab(ContentRoot, "QuestButton", typeof(Button), typeof(QuestButton));
		quests.achievementButtonPrefab = Prefab(ContentRoot, "AchievementButton", typeof(Button), typeof(AchievementButton));
	}

	// The world map's buildings: one per front-end location a tap or an intro reaches, each with its lock look's parts, under the map;
	// the tavern's places (the hero hire, the bounty board), which come in while the tavern is open.
	static void MapLocations(GameObject map)
	{
		WorldMap worldMap = map.GetComponent<WorldMap>();
		foreach (FrontEnd.MapLocation l in new[] { FrontEnd.MapLocation.Campaign, FrontEnd.MapLocation.Tavern, FrontEnd.MapLocation.KingsArena,
			FrontEnd.MapLocation.DoomTower, FrontEnd.MapLocation.Guild, FrontEnd.MapLocation.Gauntlet, FrontEnd.MapLocation.Apothecary,
			FrontEnd.MapLocation.HeroHire, FrontEnd.MapLocation.Bounty })
		{
			GameObject building = Child(map, l.ToString());
			building.SetActive(false);
			bool place = l == FrontEnd.MapLocation.HeroHire || l == FrontEnd.MapLocation.Bounty;
			MapLocation location = place ? building.AddComponent<PathedMapLocation>() : building.AddComponent<MapLocation>();
			location.location = l;
			location.LocationTag = "MS_" + l.ToString().ToUpperInvariant();
			building.AddComponent<Animator>();
			Blank(location, 0);
			if (place)
			{
				((PathedMapLocation)location).PathTo.material = new Material((Shader)null); // its path's dashes: a blank material
				worldMap.tavernSubLocations.Add((PathedMapLocation)location);
			}
			else worldMap.mapLocations.Add(location);
			building.SetActive(true);
		}
	}

	// Added to the first scene: the language packages the content download loads and the settings offer (no texts: a tag reads
	// as itself), each with its font, as assets of the start's Resources.
	static void ProgressContent()
	{
		foreach (string language in new[] { "English", "French" })
		{
			LocalisationPackage package = Content<LocalisationPackage>(language);
			package.language = package.languageString = language;
			package.font = OnDemand<OnDemandTextMeshProFont>(language + "Font");
			Engine.AddResource(language, package.gameObject);
			Engine.AddResource(language + "Font", ScriptableObject.CreateInstance<TMPro.TextMeshProFont>());
			LocalisationManager.Instance.packageInfos.Add(new LocalisationManager.LocalisationPackageInfo
				{ language = language, languageString = language, package = OnDemand<OnDemandGameObject>(language) });
		}
		// The progress popups, one per event type (ProgressEvents.EventType order), each with its machine first, so it has started
		// when the popup's Start sends Activate, and a close button that deactivates it.
		foreach (Type t in new[] { typeof(ProgressEventUI), typeof(ProgressEventUI), typeof(ProgressEventLocationUI), typeof(ProgressEventHeroLevelUpUI),
			typeof(NewClassEventUI), typeof(NewArchetypesEventUI), typeof(ProgressEventHireHero) })
		{
			GameObject popup = Content<Transform>(t.Name).gameObject;
			Machine(popup, Panel(t.Name));
			Blank(popup.AddComponent(t), 0);
			Child(popup, "Close").AddComponent<Button>().onClick.AddStringPersistentListener(popup.GetComponent<StateMachine>().SendEvent, "Deactivate");
			ProgressEvents.Instance.ui.Add(popup);
			ProgressEvents.Instance.eventSprites.Add(null);
		}
		// The rating prompt, asked for once the first dungeon is won with one hero.
		Onboarding.OnboardingManager.Instance.dungeonToAllowRating = sequence.dungeons[0];
		Onboarding.OnboardingManager.Instance.numArchetypesToAllowRating = 1;
		RatingPrompt prompt = Content<RatingPrompt>("RatingPrompt");
		Blank(prompt, 0);
		Globals.Instance.ratingPromptPrefab = prompt.gameObject;
		// Its banner's five stars (four and five rate the game in the store, fewer ask for feedback), the feedback's send and its close.
		for (int stars = 1; stars <= 5; stars++)
			Child(prompt.RatingBanner, "Star" + stars).AddComponent<Button>().onClick.AddIntPersistentListener(stars > 3 ? (UnityEngine.Events.UnityAction<int>)prompt.GoodRating : prompt.BadRating, stars);
		prompt.ProvideFeedbackButton.AddComponent<Button>().onClick.AddPersistentListener(prompt.ProvideFeedback);
		Child(prompt.DialogBox, "Close").AddComponent<Button>().onClick.AddPersistentListener(prompt.Close);
		// The evolution artisan's first level, open from the start (the Apothecary and the evolution tutorial read it).
		Session.Instance.sessionObjectPrefabs[0].GetComponent<Player>().evolutionArtisanLevels = new System.Collections.Generic.List<Player.ArtisanLevel>
			{ new Player.ArtisanLevel() };
		// The milestone rewards of the arena and the gauntlet: a controller on each, driven by its object's machine.
		foreach (Component mode in new Component[] { Pit.Instance, Catacombs.Instance })
		{
			Machine(mode.gameObject, MilestoneGraph(mode.GetType().Name));
			var controller = mode.gameObject.AddComponent<MilestoneRewardsController>();
			controller.rewardCategory = mode.GetType().Name.ToLowerInvariant();
			MilestoneRewardsUI ui = Part<MilestoneRewardsUI>(ContentRoot, "MilestoneRewardsUI");
			ui.milestonePrefab = Prefab(ContentRoot, "MilestoneRewardUI", typeof(MilestoneRewardUI));
			ui.milestoneBackgroundTints = new System.Collections.Generic.List<Color>();
			controller.uiPrefab = ui.gameObject;
			controller.rewardsReceivedPrefab = Prefab(ContentRoot, "RewardsReceivedUI", typeof(RewardsReceivedUI));
			if (mode is Pit) Pit.Instance.milestoneRewardsController = controller;
		}
		// The evolution tutorial's first step, which the map's arrival starts: it opens the evolution panel, whose preview
		// shows the gold the step gives (a reward container the server hands back on its completion).
		EvoIntro = SetConfigId(Content<Onboarding.NewEvoOnboarding1>("NewEvoOnboarding1"), "evo_intro"); // ids as the editor gave them: the same at every start
		Machine(EvoIntro.gameObject, new Fsm { Name = "NewEvoOnboarding1", StartState = "Waiting", States = new[] { new FsmState("Waiting",
			T("Map", "Intro")), new FsmState("Intro", T("Deactivate", "Finished")), new FsmState("Finished") } });
		EvoReward = SetConfigId(Content<RewardContainer>(EvoIntro.gameObject), "evo_intro_reward");
		ConfigResourceManager.Instance.resources.Add(EvoReward);
		EvoReward.basicReward = SetConfigId(Content<Reward>(EvoReward.gameObject), "evo_intro_gold");
		EvoReward.basicReward.rewardType = Reward.RewardType.Gold;
		EvoReward.basicReward.baseAmountOffset = 40;
		EvoReward.quantity = 1;
		// The evolution tutorial's panel (kept across scenes, so built with the first scene): its intro, then the rewards popup.
		Build("EvoOnboardingUI", new Fsm { Name = "EvoOnboardingUI", StartState = "Inactive", States = new[] { new FsmState("Inactive",
			T("Activate", "Onboarding")), new FsmState("Onboarding", T("ShowRewardPopUp", "RewardPopUp")), new FsmState("RewardPopUp") },
			GlobalTransitions = new[] { T("Deactivate", "Inactive") } }, go =>
		{
			var ui = go.GetComponent<EvoOnboardingUI>();
			ui.evoStep1Prefab = EvoIntro.gameObject;
			ui.rewardsPreview.AddComponent<RectTransform>();
			ui.rewardsPreview.AddComponent<RewardCollection>();
			ui.rewardsPopUpPrefab = RewardPopup(ContentRoot, "EvoRewards"); // a row of reward tiles
			ui.evoSteps = new System.Collections.Generic.List<Onboarding.OnboardingStep> { EvoIntro };
		}, typeof(EvoOnboardingUI));
		// The reward tiles are UI.
		foreach (GameObject tile in new[] { Globals.Instance.largeGenericRewardUIPrefab, Globals.Instance.smallGenericRewardUIPrefab, Globals.Instance.smallMaterialRewardUIPrefab })
			if (!tile.GetComponent<RectTransform>()) tile.AddComponent<RectTransform>();
		// Blank icons of the quest categories and reward types.
		QuestManager.Instance.questCategoryIcons = new Sprite[(int)Quest.ECategory.Num];
		Globals.Instance.rewardUISprites = Enumerable.Repeat<Sprite>(null, Enum.GetValues(typeof(Reward.RewardType)).Length).ToList();
		// The tutorial step that opens the quest screen's achievements tab.
		QuestManager.Instance.unlockAchievementTabOnboardingStep = SetConfigId(Content<Onboarding.InstantCompleteStep>("AchievementsIntro"), "achievements_intro");
		// The tutorial's narrators (names read as their tags, blank icons, white text).
		var tutorial = Onboarding.OnboardingManager.Instance;
		int narrators = Enum.GetValues(typeof(Onboarding.OnboardingStep.ENarrator)).Length;
		tutorial.NarratorName = Enum.GetNames(typeof(Onboarding.OnboardingStep.ENarrator));
		tutorial.NarratorTextColor = Enumerable.Repeat(Color.white, narrators).ToArray();
		tutorial.NarratorIconSmall = new Sprite[narrators];
		tutorial.NarratorBanner = new Sprite[narrators];
		// The fame introduction: a tutorial modal whose message shows the player's fame, name and stamina (its widgets) with
		// the narrator above the message box.
		FameModal = SetConfigId(Content<Onboarding.OnboardingModal>("FameIntroModal"), "fame_intro");
		FameModal.ActivateEvent = "FameLevelUp";
		Machine(FameModal.gameObject, new Fsm { Name = "FameIntroModal", StartState = "Inactive", States = new[] { new FsmState("Inactive",
			T("Activate", "Active")), new FsmState("Active", T("OK", "Finished"), T("Deactivate", "Finished")), new FsmState("Finished") } });
		OnboardingMessageUI message = Part<OnboardingMessageUI>(ContentRoot, "FameIntroMessage");
		Part<FameIntroUI>(message.gameObject, "Fame");
		Part<StaminaIntroUI>(message.gameObject, "Stamina");
		FameModal.Messages.Add(new Onboarding.OnboardingStep.OnboardingMessage { UIPrefab = message, BodyText = "ONBOARDING_FAME_INTRO",
			OkButton = true, ExtraUIElements = new System.Collections.Generic.List<GameObject>() });
		// The hero whose ownership unlocks bounties: the first one.
		BountyManager.Instance.BountyOnboardingArchetype = ArchetypeManager.Instance.initialArchetype;
		BountyLoot.Instance.BountyOnboardingStep = SetConfigId(Content<Onboarding.InstantCompleteStep>("BountyIntro"), "bounty_intro");
	}

	/// <summary>The evolution tutorial's first step (a tutorial step to activate) and the reward it gives and its panel previews.</summary>
	public static Onboarding.OnboardingStep EvoIntro;
	public static RewardContainer EvoReward;
	/// <summary>The fame introduction (a tutorial step to activate).</summary>
	public static Onboarding.OnboardingModal FameModal;

	// A milestone controller's machine: the count, then the rewards given (at the end, or banked), then closed.
	static Fsm MilestoneGraph(string name)
	{
		return new Fsm
		{
			Name = name,
			StartState = "Inactive",
			States = new[] { new FsmState("Inactive", T("Activate", "Count")),
				new FsmState("Count", T("DisplayReceivedRewards", "ReceivedRewards"), T("Finished", "Finished")),
				new FsmState("ReceivedRewards", T("Finished", "Finished")), new FsmState("Finished", T("DisplayReceivedRewards", "ReceivedRewards")) },
			GlobalTransitions = new[] { T("Deactivate", "Inactive") },
		};
	}

	static GameObject contentRoot;

	/// <summary>The root of the start's game content and prefabs: inactive (they never wake, their copies do), kept across scenes.</summary>
	static GameObject ContentRoot
	{
		get
		{
			if (contentRoot == null)
			{
				contentRoot = Inactive("Content");
				Object.DontDestroyOnLoad(contentRoot);
			}
			return contentRoot;
		}
	}

	/// <summary>Game content as a prefab: a component on a new object under the content root, with a new config id.</summary>
	public static T Content<T>(string name) where T : Component
	{
		return Content<T>(Child(ContentRoot, name));
	}

	/// <summary>A component of game content added to an object, with a new config id.</summary>
	public static T Content<T>(GameObject go) where T : Component
	{
		T c = go.AddComponent<T>();
		var config = c as IConfigResource;
		if (config != null) config.ResetId();
		return c;
	}
}
