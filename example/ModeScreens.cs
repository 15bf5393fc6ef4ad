// The start's game modes beyond the first fight: a won dungeon played again from its results screen and the dungeon screen's back
// from the team window (the inventory screen and map header it reads), quick raids, where to find a monster, the Gauntlet's victory
// and milestones, a running challenge and the arena.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HutongGames.PlayMaker;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Example
{
	// Added to the first scene: the modes' content.
	static void ModeContent()
	{
		// The inventory: back (the back key) closes it, as does its close button.
		Build("InventoryUI", BackPanel("InventoryUI"), go => Child(go, "Close").AddComponent<Button>().onClick.AddListener(() => go.GetComponent<StateMachine>().SendEvent("Deactivate")),
			typeof(InventoryUI));
		sequence.dungeonSequenceName = "SEQUENCE_FIRST";
		BountyLoot.Instance.RefreshBountiesCost = 20; // gems, the server's price too (ModeServerTables)
		// The first dungeon drops iron (the material of the hero's war cry), as its copies do.
		SetConfigId(Amount(sequence.dungeons[0].gameObject, Reward.RewardType.CraftingMaterial, 1), "dungeon_iron").craftingMaterial =
			ArchetypeManager.Instance.initialArchetype.abilities[0].craftingMaterial;
		// The first sequence's second dungeon: the first one's room again (a goblin, and iron), so where to find either lists both once it
		// opens.
		Dungeon second = Object.Instantiate(sequence.dungeons[0].gameObject, ContentRoot.transform).GetComponent<Dungeon>();
		SetConfigId(second, "second_dungeon");
		second.dungeonName = "DUNGEON_SECOND";
		sequence.dungeons.Add(second);
		ConfigResourceManager.Instance.resources.Add(second);
		// The where-to-find list: a button a place, which takes the player there.
		GoToRelevantDungeonUI places = Prefab(ContentRoot, "GoToRelevantDungeonUI", typeof(RectTransform), typeof(GoToRelevantDungeonUI)).GetComponent<GoToRelevantDungeonUI>();
		GoToDungeonButton place = Prefab(ContentRoot, "GoToDungeonButton", typeof(Button), typeof(GoToDungeonButton)).GetComponent<GoToDungeonButton>();
		place.elementIcons = new Image[0];
		place.starIcons = Enumerable.Range(0, 3).Select(i => Child(place.stars, "Star").AddComponent<Image>()).ToArray();
		place.GetComponent<Button>().onClick.AddPersistentListener(place.Go);
		places.dungeonButtonPrefab = place.gameObject;
		Globals.Instance.goToRelevantDungeonUIPrefab = places.gameObject;
		// The Gauntlet floor's milestone: its one dungeon won gives 25 gold.
		Catacombs.Instance.levels[0].milestones.Add(GoldMilestone(Content<MilestoneReward>("GauntletMilestone"), "gauntlet_milestone_1", 1, "gauntlet_milestone_gold", 25));
		// A third floor of the first sequence's two dungeons, whose first won reaches its milestone (25 gold): one to collect before the floor's end.
		Catacombs.CatacombsLevel floor = Catacombs.Instance.levels[0];
		Catacombs.Instance.levels.Add(new Catacombs.CatacombsLevel { name = "GAUNTLET_FLOOR_3", gemCost = floor.gemCost, dungeons = new List<DungeonBase>(sequence.dungeons),
			milestones = new List<MilestoneReward> { GoldMilestone(Content<MilestoneReward>("Floor3Milestone"), "gauntlet_floor3_milestone_1", 1, "gauntlet_floor3_gold", 25) },
			partySize = 1, sceneName = floor.sceneName, failureReward = floor.failureReward });
		// A challenge the server may run: its own sequence of one dungeon (the first one's room again), with its screen; an asset of the
		// start's Resources, loaded when the server names it.
		Dungeon challengeDungeon = Object.Instantiate(sequence.dungeons[0].gameObject, ContentRoot.transform).GetComponent<Dungeon>();
		SetConfigId(challengeDungeon, "challenge_dungeon");
		challengeDungeon.dungeonName = "DUNGEON_CHALLENGE";
		DungeonSequence challengeSequence = Sequence(ContentRoot, "ChallengeSequence", "challenge_sequence", "SEQUENCE_CHALLENGE", true, challengeDungeon);
		Challenge challenge = Child(ContentRoot, "Challenge").AddComponent<Challenge>();
		SetConfigId(challenge, "first_challenge");
		challenge.dungeonSequence = challengeSequence;
		challenge.onboardingEvent = string.Empty;
		challenge.uiPrefab = Prefab(ContentRoot, "ChallengeScreen", typeof(RectTransform));
		Engine.AddResource("Challenge", challenge.gameObject);
		var loadable = new OnDemandConfigResource();
		loadable.Initialise("Challenge", "challenges", "first_challenge", "first_challenge", typeof(Challenge));
		ConfigResourceManager.Instance.onDemandResources.Add(loadable);
		// The arena's event the server may run: one milestone (3 points: 30 gold), given as a win's points pass it; an asset of the start's
		// Resources, loaded when the server names it; the arena's screens, loaded when it opens.
		PitEvent arenaEvent = Content<PitEvent>("PitEvent");
		SetConfigId(arenaEvent, "first_arena_event");
		arenaEvent.eventName = "ARENA_EVENT_FIRST";
		arenaEvent.milestones = new List<MilestoneReward>
			{ GoldMilestone(Child(arenaEvent.gameObject, "Milestone").AddComponent<MilestoneReward>(), "arena_milestone_3", 3, "arena_milestone_gold", 30) };
		// Its ranked rewards: one tier, the top 10 (100 gold).
		PitRankedRewards ranked = Child(arenaEvent.gameObject, "RankedRewards").AddComponent<PitRankedRewards>();
		SetConfigId(ranked, "arena_ranked_rewards");
		RankedReward top = Child(ranked.gameObject, "Top10").AddComponent<RankedReward>();
		SetConfigId(top, "arena_top_10");
		top.title = "ARENA_TIER_TOP";
		top.tierSize = 10;
		SetConfigId(Amount(top.gameObject, Reward.RewardType.Gold, 100), "arena_top_gold");
		typeof(PitRankedRewards).GetField("rankedRewards", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(ranked, new List<RankedReward> { top });
		typeof(PitEvent).GetField("rankedRewards", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(arenaEvent, ranked);
		Engine.AddResource("PitEvent", arenaEvent.gameObject);
		var arenaLoadable = new OnDemandConfigResource();
		arenaLoadable.Initialise("PitEvent", "arena", "first_arena_event", "first_arena_event", typeof(PitEvent));
		ConfigResourceManager.Instance.onDemandResources.Add(arenaLoadable);
		SetConfigId(Pit.Instance, "arena"); // the id the map's introduction of the arena keeps
		Pit.Instance.lossPoints = new List<int> { 0, 0, 0 };
		Pit.Instance.milestoneRewardsController.giveRewardsAutomatically = true; // a win's points (10 and more) pass the milestones
		ArenaServerTables();
		// Five keys (as the server's full count); a refill costs 30 gems, 10 more for each bought before.
		Pit.Instance.staminaLevels = new LevelUpDataWithBaseIntValue { baseValue = 5, levelUpData = new LevelUpData() };
		Pit.Instance.staminaCost = new LevelUpDataWithBaseIntValue { baseValue = 30, levelUpData = new LevelUpData { b = 10 } };
		Pit.Instance.sceneName = sequence.sceneName;
		PVPDungeon arena = Child(ContentRoot, "ArenaDungeon").AddComponent<PVPDungeon>(); // its room: the opponent's team
		SetConfigId(arena, "arena_dungeon");
		arena.difficultyOffsets = arena.rewardOffsets = new List<int> { 0, 0, 0 };
		arena.challengeValues = sequence.dungeons[0].challengeValues;
		Pit.Instance.dungeon = arena;
		Pit.Instance.dungeonCompletionUI = Results("ArenaResults");
		Engine.AddResource("PitUI", ArenaScreen());
		Pit.Instance.mainUI = OnDemand<OnDemandGameObject>("PitUI");
		Engine.AddResource("PitEventUI", ArenaEventScreen());
		Pit.Instance.eventDetailUI = OnDemand<OnDemandGameObject>("PitEventUI");
		// The milestone screens of the arena and the Gauntlet (UI, its bar under it): each milestone's row shows its rewards in a row of
		// tiles, and the rewards collected show in a popup.
		foreach (MilestoneRewardsController controller in new[] { Pit.Instance.milestoneRewardsController, Catacombs.Instance.GetComponent<MilestoneRewardsController>() })
		{
			controller.uiPrefab.AddComponent<RectTransform>();
			controller.uiPrefab.GetComponent<MilestoneRewardsUI>().milestonePrefab.AddComponent<UIDesaturate>();
			MilestoneRewardUI row = controller.uiPrefab.GetComponent<MilestoneRewardsUI>().milestonePrefab.GetComponent<MilestoneRewardUI>();
			TileRow(row.rewardCollection);
			TileRow(row.cardRewardCollection);
			controller.rewardsReceivedPrefab = RewardPopup(ContentRoot, controller.rewardCategory + "MilestoneRewards");
		}
		ModeServerTables(challenge, arenaEvent);
	}

	// The server's tables of the modes' content: each sequence's stamina cost by difficulty, the prices of new bounties, of an arena
	// key (by the keys bought before: the first ten) and of a Gauntlet key (by floor), and what the monsters' loot, the bounty's rewards and the
	// milestones give; the bounty it offers, the challenge and the arena event it runs.
	static void ModeServerTables(Challenge challenge, PitEvent arenaEvent)
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		var difficulties = (DungeonBase.EDungeonDifficulty[])Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty));
		// What each id that the commands name gives: a monster's loot and a milestone's rewards by the reward's id, the bounty's by its container's.
		var given = ContentRoot.GetComponentsInChildren<Combatant>(true).SelectMany(c => c.GetComponents<Reward>())
			.Concat(Catacombs.Instance.levels.SelectMany(l => l.milestones).Concat(arenaEvent.milestones).SelectMany(m => m.GetComponents<Reward>()))
			.Select(r => new KeyValuePair<string, Reward>(r.Id, r))
			.Concat(new[] { new KeyValuePair<string, Reward>(FirstBounty.GuaranteedReward.Id, FirstBounty.GuaranteedReward.basicReward) });
		lock (world)
		{
			world.Costs["enter_dungeon_sequence"] = new JObject(DungeonManager.Instance.dungeonSequences.Concat(new[] { challenge.dungeonSequence })
				.SelectMany(s => difficulties.Select(d => new JProperty(s.Id + ":" + (int)d, s.GetStaminaCost(d)))));
			world.Costs["refresh_bounties"] = BountyLoot.Instance.RefreshBountiesCost;
			world.Costs["pit_buy_attempt"] = new JObject(Enumerable.Range(0, 10).Select(i => new JProperty(i.ToString(), Pit.Instance.staminaCost.ComputeLevelValue(i))));
			world.Costs["catacombs_buy_attempt"] = new JObject(Catacombs.Instance.levels.Select((l, i) => new JProperty(i.ToString(), l.gemCost)));
			world.Rewards["complete_bounty"] = new JObject { [FirstBounty.Id] = new JObject { ["guaranteedRewardContainerId"] = FirstBounty.GuaranteedReward.Id } };
			world.BountyIds = new JArray(FirstBounty.Id);
			world.Challenge = challenge.Id;
			world.PitEvent = arenaEvent.Id;
			foreach (var g in given)
				Grant(world, g.Key, g.Value);
		}
	}

	// The server keeps no game config: the start gives it the arena's points for a match won or lost, by the opponent's difficulty (the
	// client sends its number).
	static void ArenaServerTables()
	{
		GameServer.World world = GameServer.Server.World;
		if (world == null) return;
		lock (world)
			foreach (var pair in new[] { ("pit_win", Pit.Instance.winPoints), ("pit_lose", Pit.Instance.lossPoints) })
				world.Costs[pair.Item1] = new Newtonsoft.Json.Linq.JObject(pair.Item2.Select((points, difficulty) => new Newtonsoft.Json.Linq.JProperty(difficulty.ToString(), points)));
	}

	// The arena's screen and its machine: the opponents found (MatchMaking, ChooseOpponent), the team (Entry), out of keys
	// (GetExtraKey), the fight (VS) and its results (Victory, Defeat).
	static GameObject ArenaScreen()
	{
		GameObject go = Child(ContentRoot, "PitUI");
		go.AddComponent<RectTransform>();
		Machine(go, Graph("PitUI", new[] { new FsmState("Inactive", T("Activate", "MatchMaking"), T("Victory", "Victory"), T("Defeat", "Defeat")),
			new FsmState("MatchMaking", T("ChooseOpponent", "ChooseOpponent")),
			new FsmState("ChooseOpponent", T("ChooseTeam", "Entry"), T("Refresh", "MatchMaking"), T("Back", "Inactive")),
			new FsmState("Entry", T("VS", "VS"), T("GetExtraKey", "GetExtraKey"), T("Back", "ChooseOpponent")),
			new FsmState("GetExtraKey", T("Back", "Entry")), new FsmState("VS", T("Back", "Entry")),
			new FsmState("Victory", T("Matchmaking", "MatchMaking"), T("Again", "MatchMaking")),
			new FsmState("Defeat", T("Matchmaking", "MatchMaking"), T("Again", "MatchMaking")) }, T("Close", "Inactive")));
		PitUI ui = go.AddComponent<PitUI>();
		Blank(ui, 0);
		ui.milestone.gameObject.AddComponent<UIDesaturate>();
		ui.milestone.enabled = true;
		// The leaderboard: ten rows a page, a row's parts, the page buttons and the shown tier's rewards.
		ui.NumLeaderboardEntries = 10;
		ui.leaderboardEntryPrefab = Prefab(ContentRoot, "LeaderboardEntry", typeof(ArenaLeaderboardEntryUI));
		Pit.Instance.dungeonCompletionUI.GetComponent<DungeonCompletionUI>().leaderboardEntryPrefab = ui.leaderboardEntryPrefab; // the results' ranking too
		ui.leaderboardUpButtonPrefab = Prefab(ContentRoot, "LeaderboardUp", typeof(Button));
		ui.leaderboardDownButtonPrefab = Prefab(ContentRoot, "LeaderboardDown", typeof(Button));
		ui.currentRankedReward.onlyVisibleWhenCurrent = new List<GameObject>();
		TileRow(ui.currentRankedReward.rewardCollection);
		TileRow(ui.currentRankedReward.cardRewardCollection);
		ui.arenaRewardsButton.onClick.AddPersistentListener(ui.ShowRewards);
		ui.eventDetailsButton.onClick.AddPersistentListener(ui.ShowDetails);
		ui.tournamentRewardsButton.onClick.AddPersistentListener(ui.ShowRankedRewards);
		return go;
	}

	// The arena event's details and its results, with its machine; its tap to continue closes it.
	static GameObject ArenaEventScreen()
	{
		GameObject go = Child(ContentRoot, "PitEventUI");
		go.AddComponent<RectTransform>();
		Machine(go, Graph("PitEventUI", new[] { new FsmState("Inactive"), new FsmState("Active"), new FsmState("ShowResults") },
			T("Activate", "Active"), T("ShowResults", "ShowResults"), T("Deactivate", "Inactive")));
		PitEventUI ui = go.AddComponent<PitEventUI>();
		Blank(ui, 0);
		ui.cardPrefabPositions2Cards = new List<Transform>();
		ui.cardPrefabPositions3Cards = new List<Transform>();
		ui.eventWinnerEntries = new ArenaLeaderboardEntryUI[0];
		ui.tapToContinueButton.onClick.AddStringPersistentListener(go.GetComponent<StateMachine>().SendEvent, "Deactivate");
		return go;
	}

	// A results screen as a prefab (the battle's, with its message lines).
	static GameObject Results(string name)
	{
		GameObject go = Prefab(ContentRoot, name, typeof(RectTransform), typeof(DungeonCompletionUI));
		CompletionParts(go);
		go.GetComponent<DungeonCompletionUI>().textPrefab.AddComponent<TMPro.TextMeshProUGUI>();
		return go;
	}

	// A reward collection's tiles in one row (a layout container of up to 8).
	static void TileRow(RewardCollection tiles)
	{
		tiles.enabled = true;
		var row = new RewardCollection.RewardContainer { Type = RewardCollection.RewardContainer.EType.Layout, Container = Child(tiles.gameObject, "Row") };
		row.Layout = row.Container.AddComponent<HorizontalLayoutGroup>();
		tiles.RewardContainers = new RewardCollection.RewardContainerDictionary();
		tiles.RewardContainers.Add(8, row);
	}

	// Added to the frontend scene: the modes' screens and their buttons.
	static void ModeScreens()
	{
		Build("MapHeaderUI", null, null, typeof(MapHeaderUI));
		DungeonsUI dungeons = FrontEnd.Instance.dungeonsUI;
		dungeons.battleButton.onClick.AddPersistentListener(dungeons.Battle); // as the inspector's, it outlasts the screen's RemoveAllListeners
		dungeons.infoButton.onClick.AddListener(dungeons.OnTapInfo);
		dungeons.moreLootButton.onClick.AddListener(dungeons.MoreLoot);
		// The quick raid button (its look greys while a raid can't be done) and the raid's rewards: a row of reward tiles and one of
		// the heroes who went.
		dungeons.raidDesaturate.gameObject.AddComponent<Button>().onClick.AddListener(dungeons.OnTapQuickRaid);
		GameObject raid = Prefab(Inactive("ModePrefabs"), "RaidRewards", typeof(RectTransform), typeof(RaidRewardsReceivedUI));
		TileRow(raid.GetComponent<RaidRewardsReceivedUI>().ownRewardCollection);
		dungeons.rewardsReceivedPrefab = raid;
		dungeons.rewardsHeroPrefab = HeroItem("RaidHero").gameObject;
		// The arena's out-of-keys window, among the game mode windows.
		Blank(Child(FrontEnd.Instance.gameModeWindows, "NoMoreKeysPit").AddComponent<BuyMoreKeysUI>(), 0);
		// The running challenge's screen, over the dungeon screen: on the front end's canvas, so it goes with the scene.
		Build("ChallengesUI", null, go => go.GetComponent<ChallengesUI>().ui.AddComponent<RectTransform>(), typeof(ChallengesUI))
			.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
		// The Gauntlet's victory popup: the results screen.
		CatacombsUI.Instance.dungeonCompletionUI = Results("GauntletResults");
	}

	// Added to the battle scene: the results screen's buttons.
	static void ResultsButtons(DungeonCompletionUI results)
	{
		results.PlayAgainButton.onClick.AddListener(results.PlayAgain);
		results.BackToMapButton.onClick.AddPersistentListener(results.OnClickedOk); // the finished screen's way out, as its OK
	}

	// A milestone of that score whose one reward is that much gold.
	static MilestoneReward GoldMilestone(MilestoneReward milestone, string id, int score, string rewardId, int gold)
	{
		SetConfigId(milestone, id);
		milestone.score = score;
		SetConfigId(Amount(milestone.gameObject, Reward.RewardType.Gold, gold), rewardId);
		return milestone;
	}
}
