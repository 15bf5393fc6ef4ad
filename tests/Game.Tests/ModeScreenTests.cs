using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The game modes beyond the first fight, from the start's buttons (example/ModeScreens.cs): a dungeon played again and left,
// quick raids, where to find an ability's material, the Gauntlet's victory, a running challenge and the arena.
[Collection("Engine")]
public class ModeScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("ModeScreenTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	static string Flow { get { return DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState; } }

	// Boots a new device to the front end.
	void Boot()
	{
		StartHelpers.Boot(prefs);
	}

	static int CommandCount(string cmd) { lock (Server.World) return Server.World.Commands.Count(c => (string)c["cmd"] == cmd); }

	// The first dungeon's screen from its map pin, its node tapped (the team window opens with the hero in).
	static DungeonsUI OpenTeamWindow()
	{
		DungeonsUI screen = OpenDungeon();
		Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
		return screen;
	}

	// The fight entered from the battle button, won (the hero's attack dragged onto the first living foe each turn).
	static void Win()
	{
		Until(() => Flow == "Room" && Game.Instance != null && Game.Instance.Combatants.Any(c => c.Faction == 0));
		BattleFromStartTests.Fight(Game.Instance.Combatants.Single(c => c.Faction == 0));
		Assert.True(DungeonFlow.Instance.Success);
	}

	// A won dungeon's results screen, tapped through to its end, offers Play Again, which pays and fights the dungeon again; then
	// the dungeon screen's back, with the team window open, closes the team window first.
	[Fact]
	public void AWonDungeonIsPlayedAgainFromItsResults()
	{
		Boot();
		OpenTeamWindow().battleButton.onClick.Invoke();
		Win();
		DungeonCompletionUI results = Game.Instance.completionUI;
		Until(() =>
		{
			if (results.gameObject.activeSelf && !results.PlayAgainButton.gameObject.activeSelf) results.ok.onClick.Invoke();
			return results.PlayAgainButton.gameObject.activeInHierarchy;
		});
		Until(() => results.PlayAgainKeys.text == "1");
		results.PlayAgainButton.onClick.Invoke();
		Until(() => CommandCount("enter_dungeon_sequence") == 2 && Flow == "Room");
		Win();
		Until(() => CommandCount("leave_dungeon_sequence") == 2);
		Until(() => (int)Record().Data["stamina"] == 8);
	}

	// The dungeon screen shows its sequence's title. With the team window open, the screen's back button closes it; a second back
	// closes the screen.
	[Fact]
	public void BackFromTheTeamWindowClosesItThenTheScreen()
	{
		Boot();
		DungeonsUI screen = OpenTeamWindow();
		Assert.Equal("SEQUENCE_FIRST", screen.dungeonSequenceTitle.text);
		screen.backButton.onClick.Invoke();
		Assert.False(FrontEnd.Instance.teamOrderWindow.IsOpen());
		Assert.Equal("Active", FrontEnd.Instance.dungeons.CurrentState);
		screen.backButton.onClick.Invoke();
		Until(() => FrontEnd.Instance.dungeons.CurrentState == "Inactive");
	}

	// Without the stamina the dungeon costs (the server's count), the battle button says so (the map header's message) and enters nothing.
	[Fact]
	public void WithoutStaminaTheBattleButtonSaysSo()
	{
		Boot();
		lock (Server.World) Record().Data["stamina"] = 0;
		OpenTeamWindow().battleButton.onClick.Invoke();
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Assert.Equal(0, Session.Instance.Player.Stamina);
		Assert.Equal(0, CommandCount("enter_dungeon_sequence"));
	}

	// A three-starred dungeon is raided from the team window for a raid key: the server takes the key from the record, and the raid's
	// rewards screen shows the monster's gems and the dungeon's iron and the hero who went; its tap to continue closes it.
	[Fact]
	public void AQuickRaidShowsItsRewards()
	{
		Boot();
		Player player = Session.Instance.Player;
		player.AddDungeonStars(DungeonManager.Instance.dungeonSequences[0].dungeons[0], 7);
		player.RaidKeys = 2;
		lock (Server.World) Record().Data["raidKeys"] = 2;
		int gems = player.Gems;
		DungeonsUI screen = OpenTeamWindow();
		screen.raidDesaturate.GetComponent<Button>().onClick.Invoke();
		Until(() => FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<RaidRewardsReceivedUI>() != null);
		RaidRewardsReceivedUI shown = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<RaidRewardsReceivedUI>();
		Assert.Equal(player.Archetypes[0], shown.heroLayout.GetComponentInChildren<HeroCollectionItem>().Archetype);
		Assert.Equal(2, shown.ownRewardCollection.GetComponentsInChildren<RewardUI>().Length); // and the dungeon's iron
		Assert.Equal(gems + 5, player.Gems);
		Sent("raid_dungeon");
		Until(() => (int)Record().Data["raidKeys"] == 1);
		Assert.Equal(1, player.RaidKeys);
		shown.tapToContinue.onClick.Invoke();
		Example.Run(2);
		Assert.Null(FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<RaidRewardsReceivedUI>());
	}

	// Where to find from an ability short of its material: once the first dungeon is won (the second opens), the hero's war cry (2 iron)
	// in the tavern says so, and its Yes lists both dungeons, which drop iron (with the sequence's title); a tap on the second's opens
	// the dungeon screen on it and closes the tavern.
	[Fact]
	public void AnAbilityShortOfItsMaterialFindsTheDungeonsThatDropIt()
	{
		Boot();
		OpenTeamWindow().battleButton.onClick.Invoke();
		Win();
		BattleFromStartTests.CloseResults();
		DismissPopups();
		FrontEnd.Instance.heroesSideButton.GetComponent<Button>().onClick.Invoke(); // the first hero's
		Until(() => TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>().Any(t => t.Ability.Id == "war_cry"));
		Example.Run(3); // its tile wires its button when it starts
		TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>().Single(t => t.Ability.Id == "war_cry").action.onClick.Invoke();
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Run(0.2);
		UnityEngine.Object.FindObjectOfType<MessageBox>().GetComponentsInChildren<Button>().Last().onClick.Invoke(); // Yes (cancel comes first)
		Until(() => GoToRelevantDungeonUI.Instance != null);
		GoToDungeonButton[] places = GoToRelevantDungeonUI.Instance.dungeonList.GetComponentsInChildren<GoToDungeonButton>();
		string[] titles = places.Select(p => p.title.text).ToArray();
		Assert.Equal(2, titles.Length);
		Assert.Contains(titles, t => t.StartsWith("SEQUENCE_FIRST I - "));
		Assert.Contains("SEQUENCE_FIRST II - DUNGEON_SECOND", titles);
		places[Array.IndexOf(titles, "SEQUENCE_FIRST II - DUNGEON_SECOND")].GetComponent<Button>().onClick.Invoke();
		Example.Run(2);
		Assert.Null(FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<GoToRelevantDungeonUI>());
		Assert.Equal("Active", FrontEnd.Instance.dungeons.CurrentState);
		Assert.Equal("second_dungeon", FrontEnd.Instance.dungeonsUI.Dungeon.Id);
		Assert.Equal("Inactive", TavernUI.Instance.GetComponent<StateMachine>().CurrentState);
	}

	// With two Gauntlet keys on the server, the Gauntlet's building lists its floors; the first floor's party set up, the battle button
	// spends a key on the run (catacombs_enter), here and on the server, and its dungeon is fought in Gauntlet mode and won. It comes
	// back to the Victory screen (the server marks the attempt won); its OK shows the floor's milestone rewards (the dungeon won: 25
	// gold), whose continue closes them, and the building opens the floors again.
	[Fact]
	public void AGauntletFloorWonShowsVictoryAndItsMilestones()
	{
		Boot();
		lock (Server.World) Record().Catacombs["attemptsLeft"] = 2;
		Gauntlet().SendMessage("OnMouseUp");
		Until(() => CatacombsUI.Instance.floorContainer.childCount == Catacombs.Instance.levels.Count);
		Assert.Equal(2, Catacombs.Instance.AttemptsLeft);
		CatacombsUI.Instance.floorContainer.GetChild(0).GetComponent<Button>().onClick.Invoke();
		Assert.Equal("SetupParty", CatacombsUI.Instance.SM.CurrentState);
		Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
		TapHero(Session.Instance.Player.Archetypes[0]);
		CatacombsUI.Instance.battleButton.onClick.Invoke();
		JObject attempt = (JObject)Sent("catacombs_enter")["attempt_data"];
		Assert.Equal(0, (int)attempt["level"]);
		Assert.Equal("first_dungeon", (string)attempt["dungeon"]);
		Assert.Equal(DungeonFlow.EGameMode.Catacombs, DungeonFlow.Instance.GameMode);
		Assert.Equal(1, Catacombs.Instance.AttemptsLeft);
		Until(() => (int)Record().Catacombs["attemptsLeft"] == 1);
		Win();
		Until(() => CatacombsUI.Instance && CatacombsUI.Instance.SM.CurrentState == "Victory");
		Assert.Equal("Won", (string)Record().Catacombs["currentAttempt"]["state"]);
		DungeonCompletionUI victory = CatacombsUI.Instance.ui.GetComponentInChildren<DungeonCompletionUI>();
		Assert.Equal("GAUNTLET_FLOOR_COMPLETE_NEXT", victory.textList.GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
		int gold = Session.Instance.Player.Gold, kept = (int)Record().Data["gold"];
		Until(() =>
		{
			if (victory) victory.ok.onClick.Invoke();
			return FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>() != null;
		});
		MilestoneRewardsUI milestones = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>();
		Until(() => milestones.score.text == "1");
		Assert.Single(milestones.milestoneContainer.GetComponentsInChildren<MilestoneRewardUI>());
		Until(() => Session.Instance.Player.Gold == gold + 25);
		Assert.Equal("gauntlet_milestone_gold", (string)Sent("give_milestone_rewards")["rewards"].Single());
		Until(() => (int)Record().Data["gold"] == kept + 25);
		RewardsReceivedUI shown = FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<RewardsReceivedUI>().Single();
		shown.tapToContinue.onClick.Invoke();
		Until(() => FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>() == null && CatacombsUI.Instance.SM.CurrentState == "Inactive");
		Until(() => Record().Catacombs["currentAttempt"].Type == JTokenType.Null);
		Gauntlet().SendMessage("OnMouseUp");
		Until(() => CatacombsUI.Instance.SM.CurrentState == "ChooseLevel" && CatacombsUI.Instance.floorContainer.childCount == Catacombs.Instance.levels.Count);
		Assert.Contains(0, Catacombs.Instance.CompletedLevels);
	}

	// A Gauntlet run held on the server, one dungeon of its floor's two won: the building resumes it, and the floor's rewards button
	// shows its milestone reached with the offer to collect it early; collecting (confirmed) gives its 25 gold, here and on the
	// server, and ends the run.
	[Fact]
	public void AGauntletMilestoneIsCollectedBeforeTheFloorsEnd()
	{
		Boot();
		lock (Server.World) Record().Catacombs["currentAttempt"] = JObject.FromObject(new { level = 2, score = 1, dungeon = "second_dungeon",
			archetypes = new[] { Session.Instance.Player.Archetypes[0].Id }, archetypeHealthValues = new[] { 10 } });
		Gauntlet().SendMessage("OnMouseUp");
		Until(() => CatacombsUI.Instance.SM.CurrentState == "SetupParty" && Catacombs.Instance.CurrentAttempt != null);
		Example.Run(2); // the floor's card starts
		int gold = Session.Instance.Player.Gold, kept = (int)Record().Data["gold"];
		CatacombsUI.Instance.currentFloor.rewards.onClick.Invoke();
		Until(() => FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>() != null);
		MilestoneRewardsUI milestones = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>();
		Until(() => milestones.bankRewards.gameObject.activeSelf);
		milestones.bankRewards.onClick.Invoke();
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Example.Run(2);
		UnityEngine.Object.FindObjectOfType<MessageBox>().GetComponentsInChildren<Button>().Last().onClick.Invoke(); // yes, after the cancel
		Assert.Equal("gauntlet_floor3_gold", (string)Sent("give_milestone_rewards")["rewards"].Single());
		Assert.Equal(gold + 25, Session.Instance.Player.Gold);
		Sent("catacombs_reset");
		Until(() => (int)Record().Data["gold"] == kept + 25 && Record().Catacombs["currentAttempt"].Type == JTokenType.Null);
	}

	// Out of keys, the Gauntlet floor's battle button shows the floor's key price (10 gems); its buy button pays it, here and on the
	// server, and enters the floor.
	[Fact]
	public void AGauntletKeyIsBoughtForGems()
	{
		Boot();
		lock (Server.World) { Record().Catacombs["attemptsLeft"] = 0; Record().Data["gems"] = 50; }
		Session.Instance.Player.Gems = 50;
		Gauntlet().SendMessage("OnMouseUp");
		Until(() => CatacombsUI.Instance.floorContainer.childCount > 0);
		CatacombsUI.Instance.floorContainer.GetChild(0).GetComponent<Button>().onClick.Invoke();
		TapHero(Session.Instance.Player.Archetypes[0]);
		CatacombsUI.Instance.battleButton.onClick.Invoke();
		Until(() => CatacombsUI.Instance.SM.CurrentState == "NotEnoughKeys" && CatacombsUI.Instance.keyPrice.text == "10");
		CatacombsUI.Instance.buyKeyButton.onClick.Invoke();
		Assert.Equal(0, (int)Sent("catacombs_buy_attempt")["level"]);
		Assert.Equal(40, Session.Instance.Player.Gems);
		Until(() => (int)Record().Data["gems"] == 40 && (int)Record().Catacombs["totalCatacombsDungeonsEntered"] == 1);
	}

	// With a challenge running on the server, its building opens the dungeon screen on the challenge's sequence with its screen over
	// it; the battle button enters its dungeon in challenge mode (the server charges the stamina), and the fight is won.
	[Fact]
	public void ARunningChallengeIsEnteredAndFought()
	{
		Boot();
		WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.Gauntlet).SendMessage("OnMouseUp");
		Until(() => FrontEnd.Instance.dungeons.CurrentState == "Active");
		Assert.Equal("challenge_sequence", FrontEnd.Instance.DungeonSequence.Id);
		Assert.Equal("challenge_dungeon", FrontEnd.Instance.dungeonsUI.Dungeon.Id);
		Until(() => ChallengesUI.Instance.ui.activeSelf && ChallengesUI.Instance.ui.transform.childCount == 1);
		TapNode("challenge_dungeon");
		TapHero(Session.Instance.Player.Archetypes[0]);
		Tap(FrontEnd.Instance.dungeonsUI.battleButton);
		JObject entered = Sent("enter_dungeon_sequence");
		Assert.Equal("challenge_sequence", (string)entered["dungeon_sequence"]);
		Assert.Equal(DungeonFlow.EGameMode.Challenge, DungeonFlow.Instance.GameMode);
		Win();
		Assert.Equal("challenge_dungeon", (string)Sent("set_dungeon_stars")["dungeon"]);
		Until(() => (int)Record().Data["stamina"] == 9);
	}

	// With an arena event running on the server and a rival of two heroes, the arena's building opens the event's details, whose tap to
	// continue shows the arena with the rival found.
	[Fact]
	public void TheArenaOpensOnItsEventAndFindsAnOpponent()
	{
		OpenArena();
		Assert.Equal("first_arena_event", Pit.Instance.CurrentEvent.Id);
		Until(() => PitUI.Instance.SM.CurrentState == "ChooseOpponent" && PitUI.Instance.matchmakingList.childCount == 1);
		Assert.Equal("Rival", PitUI.Instance.matchmakingList.GetComponentInChildren<PitOpponentUI>(true).playerName.text);
	}

	// Out of keys, the arena's extra key button (with the rival picked) opens the out-of-keys window at the first refill's price; its
	// buy button pays the server's price in gems and refills the keys.
	[Fact]
	public void ArenaKeysAreBoughtFromTheOutOfKeysWindow()
	{
		OpenArena(() =>
		{
			Record().Pit["stamina"] = 0;
			Record().Data["gems"] = 50;
			Session.Instance.Player.Gems = 50;
		});
		Assert.Equal(0, Pit.Instance.Stamina);
		Until(() => PitUI.Instance.SM.CurrentState == "ChooseOpponent" && PitUI.Instance.matchmakingList.childCount == 1);
		PitUI.Instance.matchmakingList.GetComponentInChildren<PitOpponentUI>(true).battleButton.onClick.Invoke();
		Assert.Equal("Entry", PitUI.Instance.SM.CurrentState);
		PitUI.Instance.getExtraKey.onClick.Invoke();
		BuyMoreKeysUI window = FrontEnd.Instance.gameModeWindows.GetComponentInChildren<BuyMoreKeysUI>(true);
		Until(() => window.gameObject.activeSelf && window.keyPriceText.text == "30");
		window.buyKeyButton.onClick.Invoke();
		Sent("pit_buy_attempt");
		Until(() => PitUI.Instance.SM.CurrentState == "Entry" && Pit.Instance.Stamina == 5);
		Assert.Equal(20, Session.Instance.Player.Gems);
		Until(() => (int)Me().Data["gems"] == 20 && (int)Me().Pit["stamina"] == 5);
	}

	// With the second hero on the server's record, an arena win (10 points, over a rival of two second heroes, whose card does no
	// harm) is reported (the streak taken) and passes the event's milestone (3 points): after the results, the milestones count up to it and give its
	// 30 gold, here and on the server; the popup and the milestones close.
	[Fact]
	public void AnArenaWinReachesAMilestoneAndItsGoldIsCollected()
	{
		OpenArena(null,
			rival => rival.Data["archetypes"] = new JArray(Enumerable.Repeat(new JObject { ["id"] = "second_archetype", ["level"] = 0, ["experience"] = 0, ["deck"] = new JArray() }, 2)),
			d => GiveHero(d, "second_archetype", "bash"));
		Until(() => PitUI.Instance.SM.CurrentState == "ChooseOpponent" && PitUI.Instance.matchmakingList.childCount == 1);
		PitUI.Instance.matchmakingList.GetComponentInChildren<PitOpponentUI>(true).battleButton.onClick.Invoke();
		TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
		Until(() => team.CollectionList.GetComponentsInChildren<HeroTeamMemberDragDrop>().Length == 2);
		foreach (HeroTeamMemberDragDrop hero in team.CollectionList.GetComponentsInChildren<HeroTeamMemberDragDrop>()) hero.OnPointerClick(null);
		int gold = Session.Instance.Player.Gold, kept = (int)Me().Data["gold"];
		PitUI.Instance.battleButton.onClick.Invoke();
		ArenaFight();
		Assert.True(DungeonFlow.Instance.Success);
		Assert.Equal("rival", (string)Sent("pit_win")["opponent"]);
		Assert.Equal("arena_milestone_gold", (string)Sent("give_milestone_rewards")["rewards"].Single());
		Until(() => PitUI.Instance && PitUI.Instance.GetComponentInChildren<DungeonCompletionUI>() != null);
		DungeonCompletionUI results = PitUI.Instance.GetComponentInChildren<DungeonCompletionUI>();
		Until(() => // the results' OK, tapped through to the milestones
		{
			if (results && results.gameObject.activeInHierarchy) results.ok.onClick.Invoke();
			return FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>() != null;
		});
		MilestoneRewardsUI milestones = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>();
		Until(() => milestones.score.text == "3" && FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<RewardsReceivedUI>() != null);
		Assert.True(milestones.milestoneContainer.GetComponentInChildren<MilestoneRewardUI>().tick.gameObject.activeSelf); // reached
		Assert.Equal(gold + 30, Session.Instance.Player.Gold);
		Assert.Equal(1, Pit.Instance.WinStreak);
		Until(() => (int)Me().Data["gold"] == kept + 30);
		FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<RewardsReceivedUI>().Single().tapToContinue.onClick.Invoke();
		milestones.continueButton.onClick.Invoke();
		Example.Run(2);
		Assert.Null(FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<MilestoneRewardsUI>());
		Assert.Empty(FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<RewardsReceivedUI>());
	}

	// The arena's leaderboard button shows the ranking around the player (the rival above with 10 points) and the rewards of the
	// player's tier.
	[Fact]
	public void TheArenaLeaderboardShowsTheRankingAndTheTier()
	{
		OpenArena();
		lock (Server.World) Server.World.Players["rival"].Pit["score"] = 10;
		Until(() => PitUI.Instance.SM.CurrentState == "ChooseOpponent" && PitUI.Instance.leaderboardButton.gameObject.activeSelf);
		PitUI.Instance.leaderboardButton.onClick.Invoke();
		Until(() => PitUI.Instance.leaderboardWindow.activeSelf && PitUI.Instance.leaderboardEntries.GetComponentsInChildren<ArenaLeaderboardEntryUI>().Length == 2);
		ArenaLeaderboardEntryUI[] rows = PitUI.Instance.leaderboardEntries.GetComponentsInChildren<ArenaLeaderboardEntryUI>();
		Assert.Equal(new[] { "#1 :", "#2 :" }, rows.Select(r => r.playerRank.text));
		Assert.Equal(new[] { "Rival", Session.Instance.Player.PlayerName }, rows.Select(r => r.playerName.text));
		Assert.Equal(new[] { "10", "0" }, rows.Select(r => r.score.text));
		Assert.Equal(1, Pit.Instance.Rank);
		Assert.Equal("ARENA_TIER_TOP", PitUI.Instance.currentRankedReward.title.text);
		Assert.True(PitUI.Instance.currentRankedReward.isCurrent);
	}

	// With the second hero on the server's record and a rival found, the rival's battle button and the
	// team window's taps on both heroes make the team of two; the battle button fights the rival's two heroes (the crescendo on every fighter),
	// every card dragged onto its target; the result goes to the server (pit_win or pit_lose), which keeps the start's points for it (a win over an easy rival: 10, a loss: 0)
	// and the streak, and the results screen shows them with the player's row.
	[Fact]
	public void AnArenaMatchIsFoughtAndReported()
	{
		OpenArena(null, null, d => GiveHero(d, "second_archetype", "bash"));
		Until(() => PitUI.Instance.SM.CurrentState == "ChooseOpponent" && PitUI.Instance.matchmakingList.childCount == 1);
		PitUI.Instance.matchmakingList.GetComponentInChildren<PitOpponentUI>(true).battleButton.onClick.Invoke();
		TeamOrderWindow team = FrontEnd.Instance.teamOrderWindow;
		Until(() => team.CollectionList.GetComponentsInChildren<HeroTeamMemberDragDrop>().Length == 2);
		foreach (HeroTeamMemberDragDrop hero in team.CollectionList.GetComponentsInChildren<HeroTeamMemberDragDrop>()) hero.OnPointerClick(null);
		Assert.True(team.HasCompleteTeam());
		PitUI.Instance.battleButton.onClick.Invoke();
		Assert.Equal(2, ((JArray)Sent("pit_enter")["archetypes"]).Count);
		bool crescendo = false;
		Until(() => Flow == "Room" && Game.Instance != null);
		BattleFromStartTests.Battle(null, BattleFromStartTests.DragTheFirstCard, () => // every card dragged onto its target
		{
			crescendo |= Game.Instance.Combatants.Count == 4 && Game.Instance.Combatants.All(c => c.CrescendoBuff != null);
			return Flow != "Room";
		});
		Assert.True(crescendo);
		bool won = DungeonFlow.Instance.Success; // the hand's order decides it
		int points = won ? 10 : 0;
		Assert.Equal("rival", (string)Sent(won ? "pit_win" : "pit_lose")["opponent"]);
		Until(() => (int)Me().Pit["totalPitBattles"] == 1);
		Assert.Equal(points, (int)Me().Pit["score"]);
		Until(() => PitUI.Instance && PitUI.Instance.SM.CurrentState == (won ? "Victory" : "Defeat") && PitUI.Instance.GetComponentInChildren<DungeonCompletionUI>() != null);
		DungeonCompletionUI results = PitUI.Instance.GetComponentInChildren<DungeonCompletionUI>();
		Assert.Equal("+" + points, results.basePointsEarned.text);
		Assert.Equal(points, Pit.Instance.Score);
		Assert.Equal(won ? 1 : 0, Pit.Instance.WinStreak); // the server's streak
		ArenaLeaderboardEntryUI mine = results.leaderboardContainer.GetComponentsInChildren<ArenaLeaderboardEntryUI>().Single(r => r.playerName.text == Session.Instance.Player.PlayerName);
		Assert.Equal(points.ToString(), mine.score.text);
	}

	// The arena's fight played as a player does: the intro's clip starts it and the shown coin toss is tapped away; whenever one of the
	// player's heroes is to play, its attack (else its first card) dragged onto its target; the death clips start the celebration.
	static void ArenaFight()
	{
		Until(() => Flow == "Room" && Game.Instance != null);
		BattleFromStartTests.Battle(null, hand => BattleFromStartTests.DragTheFirstCard(hand.OrderBy(c => c.Card.CardType != Card.ECardType.Attack).ToList()),
			() => Flow != "Room");
	}

	static GameObject Gauntlet() { return WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.DoomTower).gameObject; }

	static PlayerRecord Me() { lock (Server.World) return Server.World.Players[Session.Instance.PlayerId]; }

	// Boots with the arena event running (the player's record as state leaves it, loaded by a second start) and a rival of two heroes
	// on the server (its record as rivalState leaves it), opens the arena from its building and closes the event's details.
	void OpenArena(Action prepare = null, Action<PlayerRecord> rivalState = null, Action<JObject> state = null)
	{
		Boot();
		if (state != null)
		{
			lock (Server.World) state(Record().Data);
			Setup(prefs); // a second start loads it
			ToFrontEnd();
		}
		lock (Server.World)
		{
			if (prepare != null) prepare();
			var rival = new PlayerRecord { Id = "rival", Data = (JObject)Record().Data.DeepClone(), Pit = (JObject)Record().Pit.DeepClone() };
			rival.Data["id"] = "rival";
			rival.Data["name"] = "Rival";
			rival.Data["archetypes"] = new JArray(rival.Data["archetypes"][0], rival.Data["archetypes"][0]); // two starting heroes
			if (rivalState != null) rivalState(rival);
			Server.World.Players["rival"] = rival;
		}
		WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.KingsArena).SendMessage("OnMouseUp");
		Until(() => PitEventUI.Instance != null && PitEventUI.Instance.SM.CurrentState == "Active");
		Assert.Equal("ARENA_EVENT_FIRST", PitEventUI.Instance.eventTitle.text);
		PitEventUI.Instance.tapToContinueButton.onClick.Invoke();
		Assert.Equal("Inactive", PitEventUI.Instance.SM.CurrentState);
	}
}
