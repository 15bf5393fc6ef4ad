using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;
using static GuildJobTests;

// The guild jobs that start on the guild screens, each from the handler a tap calls.
[Collection("Engine")]
public class GuildScreenTests
{
	static GuildController Guilds { get { return GuildController.Instance; } }
	static GuildUI UI { get { return GuildUI.Instance; } }
	static GameServer.World World { get { return GameServer.Server.World; } }
	static string Me { get { return Session.Instance.PlayerId; } }

	// Tapping the guild on the map opens GuildUI on the player's guild: its hub with a row per member.
	[Fact]
	public void GuildTapOpensThePlayersGuild()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
			Until(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			Assert.Equal("OpenGuild", UI.SM.CurrentState);
			Assert.Equal("Ravens", UI.guildInfo.Guild.name);
			Example.Run(2);
			Assert.Equal(2, UI.guildInfo.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Length);
		});
	}

	// Without a guild the screen lists the guilds to join; the join button of a row joins it and opens it.
	[Fact]
	public void JoinButtonOfAListedGuildJoinsIt()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", "p2");
			WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
			Until(() => UI.SM.CurrentState == "JoinGuild");
			GuildButton row = UI.guildList.GetComponentsInChildren<GuildButton>().Single();
			Assert.Equal("Ravens", row.title.text);
			row.joinButton.onClick.Invoke();
			Until(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			Assert.Equal("g1", World.Players[Me].GuildId);
			Assert.Equal("g1", UI.guildInfo.Guild.id);
		});
	}

	// The heartbeat (every heartBeatPeriodInSeconds) takes the count of active members from the server.
	[Fact]
	public void HeartbeatCountsTheActiveMembers()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
			Until(() => Guilds.ActiveMembers == 2);
			OtherPlayer("p3", "g1"); // no pull comes: only a heartbeat tells of the third
			Until(() => Guilds.ActiveMembers == 3, 60);
			Assert.Equal(3, Guilds.ActiveMembers);
		});
	}

	// A join request shows in the guild chat; its accept button tells the server and the row goes.
	[Fact]
	public void AcceptButtonOfAJoinRequest()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			OtherPlayer("p3", null); // the asker: a player the server knows
			lock (World)
			{
				lock (World) World.Players[Me].Data["guildPosition"] = "Leader";
				World.Guilds["g1"]["joinRequests"] = new JArray { new JObject { ["playerId"] = "p3", ["playerName"] = "Cole", ["chatTimeStamp"] = 0 } };
			}
			GuildInfoUI info = OpenChat();
			GuildJoinRequestMessageUI row = info.chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>().Single();
			row.acceptButton.onClick.Invoke();
			Assert.Equal("p3", (string)Sent("guild_accept_join_request")["requesting_player_id"]);
			Until(() => row == null);
			Assert.Empty(Guilds.JoinRequestChatItems);
		});
	}

	// The donate button of a guildmate's booster request opens the window of fitting boosters; a tap gives one.
	[Fact]
	public void DonateABoosterToAGuildmate()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			Requests(new JObject { ["id"] = "r1", ["playerId"] = "p2", ["element"] = "Fire", ["donations"] = new JArray() });
			FeederCard booster = ConfigResourceManager.Instance.GetResource<FeederCard>("fire_booster");
			Session.Instance.Player.AddFeederCard(booster, false, 1, false);
			GuildInfoUI info = OpenChat();
			info.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().Single().donateButton.onClick.Invoke();
			info.donateBoosterList.GetComponentInChildren<Button>().onClick.Invoke();
			JObject args = Sent("guild_donate_booster_card");
			Assert.Equal("r1", (string)args["request_id"]);
			Assert.Equal("fire_booster", (string)args["booster_id"]);
			Assert.DoesNotContain(booster, Session.Instance.Player.FeederCards);
		});
	}

	// Opening the chat collects the boosters guildmates gave to the player's request.
	[Fact]
	public void ChatCollectsDonatedBoosters()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			var donation = new JObject { ["boosterId"] = "fire_booster", ["playerId"] = "p2", ["collected"] = false };
			Requests(new JObject { ["id"] = "r1", ["playerId"] = Me, ["element"] = "Fire", ["donations"] = new JArray { donation } });
			OpenChat();
			Assert.Equal("g1", (string)Sent("guild_collect_booster_card_donation")["guildId"]);
			Assert.Equal("fire_booster", Session.Instance.Player.FeederCards.Single().Id);
		});
	}

	// During a war, the guild screen's war button opens the battle log: the two guilds, the war's start, the keys, the attack.
	[Fact]
	public void WarButtonOpensTheBattleLog()
	{
		Boot(() =>
		{
			GuildWarUI war = OpenBattleLog();
			Assert.Equal("Wolves", war.guild2Name.text);
			Assert.Equal("3", war.BattleKeysText.text);
			var rows = war.logHistoryItems.GetComponentsInChildren<GuildWarBattleInfoUI>().Select(r => r.Message.messageType).ToList();
			Assert.Equal(new[] { GuildWarController.LogItemMessage.MessageType.WarStart, GuildWarController.LogItemMessage.MessageType.BattleKeys }, rows);
			Assert.True(war.attackButton.gameObject.activeSelf);
		}, RunningWar);
	}

	// The battle log's request button asks the guild for a hero (a row for it); a guildmate's request row donates one of the player's.
	[Fact]
	public void RequestAndDonateAHeroInTheWar()
	{
		Boot(() =>
		{
			GuildWarUI war = OpenBattleLog();
			war.requestHeroButton.onClick.Invoke();
			Sent("guild_war_request_archetype");
			Until(() => Rows(war).Any(r => r.Message.request != null && r.Message.request.requesterId == Me));
			lock (World) ((JArray)World.Guilds["g1"]["archetypeRequests"]).Add(new JObject { ["timeStamp"] = 5, ["requesterId"] = "p2", ["guildId"] = "g1" });
			Tap(war.battleTab.gameObject); // the battle tab pulls the war again
			Until(() => Rows(war).Any(r => r.Message.request != null && r.Message.request.requesterId == "p2"));
			Rows(war).Single(r => r.Message.request != null && r.Message.request.requesterId == "p2").button.onClick.Invoke();
			war.archetypeDonationList.GetComponentInChildren<Button>().onClick.Invoke();
			JObject args = Sent("guild_war_donate_archetype");
			Assert.Equal("p2", (string)args["requester"]);
			Assert.Equal(Session.Instance.Player.Archetypes[0].Id, (string)args["archetype"]);
		}, RunningWar);
	}

	// The battle log's buy-keys button opens the keys popup; its one-key button buys a key for the start's 10 gems, charged the same on the
	// server; a second start shows the key and the gems left.
	[Fact]
	public void BuyABattleKey()
	{
		string prefs = NewPrefs("GuildScreenTests");
		try
		{
			StartHelpers.Boot(prefs, RunningWar);
			GuildWarUI war = OpenBattleLog();
			lock (World) World.Players[Me].Data["gems"] = 50;
			Session.Instance.Player.Gems = 50;
			war.purchaseMoreKeysButton.onClick.Invoke();
			Example.Run(1);
			GuildWarController.Instance.BattleKeysPopupInstance.GetComponent<MessageBoxBattleKeys>().SingleKeyBuyButton.onClick.Invoke();
			Assert.Equal(1, (int)Sent("purchase_battle_keys")["count"]);
			Until(() => war.BattleKeysText.text == "4" && !ConnectingUI.Instance.IsShowing());
			Assert.Equal(40, Session.Instance.Player.Gems);
			Assert.Equal("LoggedIn", Session.Instance.GetComponent<StateMachine>().CurrentState);
			lock (World) Assert.Equal(40, (int)World.Players[Me].Data["gems"]);
			lock (World) Assert.Equal(4, (int)World.Players[Me].Data["battleKeys"]);

			Setup(prefs); // the device's second start
			ToFrontEnd();
			Assert.Equal(40, Session.Instance.Player.Gems);
			Assert.Equal("4", ToBattleLog().BattleKeysText.text);
		}
		finally
		{
			Stop(prefs);
		}
	}

	// The war screen's guild tab lists the guild's members by their scores in the running war (Bree's 30 over the player's 10);
	// the leaderboard tab ranks the warring guilds (Wolves' 50 over Ravens' 40, whose members won 4 and lost 2); the battle tab goes back.
	[Fact]
	public void WarTabsShowTheStandings()
	{
		Boot(() =>
		{
			GuildWarUI war = OpenBattleLog();
			lock (World)
			{
				World.War["currentWar"]["participants"][0]["score"] = 40;
				World.War["currentWar"]["participants"][1]["score"] = 50;
				World.War["scores"] = new JObject { ["g1"] = new JObject { ["p2"] = new JObject { ["playerId"] = "p2", ["score"] = 30, ["wins"] = 3, ["losses"] = 0 },
					[Me] = new JObject { ["playerId"] = Me, ["score"] = 10, ["wins"] = 1, ["losses"] = 2 } } };
			}
			Tap(war.guildTab.gameObject);
			Until(() => war.SM.CurrentState == "Guild" && war.guildStanding.playersList.GetComponentsInChildren<GuildWarMemberButton>().Length == 2);
			GuildWarMemberButton[] members = war.guildStanding.playersList.GetComponentsInChildren<GuildWarMemberButton>();
			Assert.Equal(new[] { "p2", Me }, members.Select(m => m.GuildMember.playerId));
			Assert.Equal("30", members[0].scoreText.text);
			Tap(war.leaderboardTab.gameObject);
			Until(() => war.SM.CurrentState == "Leaderboard" && war.leaderboard.leaderboardEntries.GetComponentsInChildren<GuildWarLeaderboardEntryUI>().Length == 2);
			GuildWarLeaderboardEntryUI[] rows = war.leaderboard.leaderboardEntries.GetComponentsInChildren<GuildWarLeaderboardEntryUI>();
			Assert.Equal("50", rows[0].scoreText.text);
			Assert.Equal("4/2", rows[1].winsLossesText.text);
			Tap(war.battleTab.gameObject);
			Assert.Equal("Battlelog", war.SM.CurrentState);
		}, RunningWar);
	}

	/// <summary>Taps the button on that part (a visible one) and runs a frame.</summary>
	static void Tap(GameObject part)
	{
		Assert.True(part.activeInHierarchy);
		part.GetComponent<Button>().onClick.Invoke();
		Example.Run(1);
	}

	// A war event to announce shows the event popup on the front end: its name, the top prize, and (guildless) the join-guild button.
	[Fact]
	public void AnnouncedWarShowsTheEventPopup()
	{
		Returning(() =>
		{
			Until(() => Popup != null && Popup.SM.CurrentState == "MainScreen");
			Example.Run(1);
			Assert.True(Popup.ui.activeSelf);
			Assert.Contains("Fire War", Popup.eventNameText.text);
			Assert.True(Popup.joinGuildButton.gameObject.activeSelf);
			Assert.False(Popup.signUpButton.gameObject.activeSelf);
			Assert.Equal(1, Popup.bestRewardPosition.transform.childCount);
		}, AnnouncedWar);
	}

	// The guild's leader, from the war side button's popup, signs the guild up for the running event; the battle log opens.
	[Fact]
	public void LeaderSignsTheGuildUpForTheWar()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			OtherGuild("g2", "Wolves", "p3");
			lock (World) World.Players[Me].Data["guildPosition"] = "Leader";
			WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
			Until(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			UI.backButton.onClick.Invoke();
			DismissPopups(); // the map's introductions, which hide the side buttons
			Until(() => FrontEnd.Instance.guildWarsSideButton.activeInHierarchy);
			Tap(FrontEnd.Instance.guildWarsSideButton);
			Until(() => Popup.SM.CurrentState == "MainScreen" && Popup.signUpButton.gameObject.activeSelf);
			Popup.signUpButton.onClick.Invoke();
			Assert.Equal("g1", (string)Sent("guild_war_event_sign_up")["guildId"]);
			Until(() => GuildWarUI.Instance.ui.activeSelf);
			Assert.Equal("Wolves", GuildWarUI.Instance.guild2Name.text);
			Assert.Equal("Inactive", Popup.SM.CurrentState);
		}, RunningWar);
	}

	// The event popup's rewards button lists the event's reward tiers, each with its name, ranks and top prize.
	[Fact]
	public void PopupRewardsButtonListsTheTiers()
	{
		Returning(() =>
		{
			Until(() => Popup != null && Popup.SM.CurrentState == "MainScreen");
			Popup.rewardsButton.onClick.Invoke();
			Example.Run(2);
			GuildWarRewardUI tier = GuildWarController.Instance.RewardsUIInstance.GetComponentsInChildren<GuildWarRewardUI>().Single();
			Assert.Contains("1", tier.tierSize.text);
			Assert.Equal(1, tier.topPrizePosition.transform.childCount);
		}, AnnouncedWar);
	}

	static GuildWarEventPopUp Popup { get { return UnityEngine.Object.FindObjectOfType<GuildWarEventPopUp>(); } }

	static GuildWarBattleInfoUI[] Rows(GuildWarUI war) { return war.logHistoryItems.GetComponentsInChildren<GuildWarBattleInfoUI>(); }

	/// <summary>The server announces the war event.</summary>
	static void AnnouncedWar()
	{
		lock (World) World.War = new JObject { ["guildWarEventToAnnounce"] = "war_event", ["secondsToEventStart"] = 3600 };
	}

	/// <summary>A player who has done the evolution tutorial (whose pending steps hold the war's announcement back) starts the device a
	/// second time, the server's war state set by war(), and runs the job.</summary>
	static void Returning(Action job, Action war)
	{
		string prefs = NewPrefs("GuildScreenTests");
		try
		{
			StartHelpers.Boot(prefs);
			lock (World) foreach (Onboarding.OnboardingStep step in EvoOnboardingUI.Instance.evoSteps) ((JArray)Record().Data["completedOnboardingSteps"]).Add(step.Id);
			war();
			Setup(prefs);
			ToFrontEnd();
			job();
		}
		finally
		{
			Stop(prefs);
		}
	}

	/// <summary>Before the boot: the server runs the war event, a war between g1 and g2 in it.</summary>
	static void RunningWar()
	{
		lock (World) World.War = new JObject { ["activeGuildWarEvent"] = "war_event", ["secondsToEventEnd"] = 86400, ["secondsToEndOfWar"] = 3600, ["numSignedUpGuilds"] = 2,
			["currentWar"] = new JObject { ["id"] = "w1", ["guildWarEventId"] = "war_event", ["startTime"] = 1, ["endTime"] = 0, ["battles"] = new JArray(),
				["participants"] = new JArray { new JObject { ["guildId"] = "g1", ["score"] = 10 }, new JObject { ["guildId"] = "g2", ["score"] = 5 } } } };
	}

	/// <summary>In the running war: g1 (with p2), signed up, against g2 (p3); the player, with 3 battle keys, taps the guild on the map and
	/// joins g1 from its row; the guild screen's war button tapped, the battle log shown.</summary>
	static GuildWarUI OpenBattleLog()
	{
		OtherGuild("g1", "Ravens", "p2");
		OtherGuild("g2", "Wolves", "p3");
		lock (World)
		{
			World.Guilds["g1"]["signedUp"] = true;
			World.Players[Me].Data["battleKeys"] = 3;
		}
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
		Until(() => UI.SM.CurrentState == "JoinGuild" && UI.guildList.GetComponentsInChildren<GuildButton>().Any(r => r.Guild.id == "g1"));
		UI.guildList.GetComponentsInChildren<GuildButton>().Single(r => r.Guild.id == "g1").joinButton.onClick.Invoke();
		return WarButton();
	}

	/// <summary>The guild tapped on the map, its war button tapped once it shows: the battle log.</summary>
	static GuildWarUI ToBattleLog()
	{
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
		return WarButton();
	}

	static GuildWarUI WarButton()
	{
		Until(() => UI.guildInfo.SM.CurrentState == "GuildHub" && UI.toGuildWarsButton.gameObject.activeSelf && GuildWarController.Instance.SignedUp);
		UI.toGuildWarsButton.onClick.Invoke();
		Until(() => GuildWarUI.Instance.ui.activeSelf);
		Assert.Equal("Battlelog", GuildWarUI.Instance.SM.CurrentState);
		return GuildWarUI.Instance;
	}

	/// <summary>Gives that server player two heroes (the device player's first and the second hero) with the device player's cards.</summary>
	static void Heroes(string id)
	{
		lock (World)
		{
			var heroes = (JArray)World.Players[Me].Data["archetypes"].DeepClone();
			var second = (JObject)heroes[0].DeepClone();
			second["id"] = "second_archetype";
			heroes.Add(second);
			World.Players[id].Data["archetypes"] = heroes;
			World.Players[id].Data["cards"] = World.Players[Me].Data["cards"].DeepClone();
		}
	}

	/// <summary>Taps the guild on the map and then the chat tab.</summary>
	static GuildInfoUI OpenChat()
	{
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Guild).SendMessage("OnMouseUp");
		Until(() => UI.guildInfo.SM.CurrentState == "GuildHub");
		UI.guildInfo.chatButton.onClick.Invoke();
		Example.Run(2);
		return UI.guildInfo;
	}

	static void Requests(params JObject[] requests)
	{
		foreach (JObject r in requests) { r["timeStamp"] = 0; r["chatTimeStamp"] = 0; }
		lock (World) World.Guilds["g1"]["boosterCardRequests"] = new JArray(requests);
	}

	static void Boot(Action job, Action before = null)
	{
		Play("GuildScreenTests", job, before);
	}

	// The chat's duel button lists the guildmates; tapping one loads that player as the opponent (two heroes) and opens the team
	// choice; the duel fought to its result from the team choice's battle button (the player's one hero against two); the duel's line
	// goes to the guild chat.
	[Fact]
	public void DuelFoughtToItsResultSaysSoInTheChat()
	{
		Boot(() =>
		{
			GuildDuelUI duel = DuelTeamChoice();
			Assert.Equal("Bree", Guilds.opponentPlayer.player.PlayerName);
			Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
			Assert.NotEqual(Guilds.opponentArchetype1, Guilds.opponentArchetype2);
			FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>(true).OnPointerClick(null); // the hero tapped
			duel.battleButton.onClick.Invoke();
			Assert.Equal(DungeonFlow.EGameMode.GuildDuel, DungeonFlow.Instance.GameMode);
			Fight();
			JObject line = Sent("guild_send_chat_message");
			string[] said = JArray.Parse((string)line["message"]).Select(x => (string)x).ToArray();
			Assert.False(DungeonFlow.Instance.Success); // one hero (100 health, 20 a hit) against two
			Assert.Equal("GUILD_SOCIAL_MESSAGE_DUEL_FAIL", said[0]);
			Assert.Equal("Bree", said[2]);
		});
	}

	// The duel's battle button with no hero chosen is refused: the team-incomplete box, no battle.
	[Fact]
	public void DuelWithNoHeroChosenIsRefused()
	{
		Boot(() =>
		{
			GuildDuelUI duel = DuelTeamChoice();
			duel.battleButton.onClick.Invoke();
			Until(() => MessageBoxManager.Instance.IsShowingMessage());
			Assert.Equal(DungeonFlow.EGameMode.Invalid, DungeonFlow.Instance.GameMode);
		});
	}

	/// <summary>The duel with Bree (p2, two heroes) from the guild chat's duel button to the team choice.</summary>
	static GuildDuelUI DuelTeamChoice()
	{
		OtherGuild("g1", "Ravens", Me, "p2");
		Heroes("p2");
		OpenChat();
		UI.guildInfo.duelButton.GetComponent<Button>().onClick.Invoke();
		GuildDuelUI duel = UI.guildInfo.guildDuel;
		Assert.Equal("ChooseOpponent", duel.SM.CurrentState);
		duel.guildMembersList.GetComponentsInChildren<GuildDuelMemberButton>(true).Single().button.onClick.Invoke();
		Until(() => duel.SM.CurrentState == "ChooseTeam");
		Example.Run(3);
		return duel;
	}

	/// <summary>Runs the battle until its flow leaves the room: the intro's clip starts the round (the shown coin toss tapped away); each hero whose
	/// turn comes drags the first card of its hand; the death clips start the celebration.</summary>
	internal static void Fight(Action eachFrame = null)
	{
		Func<string> flow = () => DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState;
		Until(() => flow() == "Room" && Game.Instance != null);
		BattleFromStartTests.Battle(null, BattleFromStartTests.DragTheFirstCard, () =>
		{
			if (eachFrame != null) eachFrame();
			return flow() != "Room";
		});
	}

	// The battle log's attack button lists the enemy guild; tapping p3 (g2) loads them and opens the team choice; with the hero Bree (p2)
	// lent, the battle button starts a war battle against p3's two heroes: every fighter has the fire battleground's 20% attack up and the
	// crescendo's, 10% from turn 2 and 20% from turn 4; the lent hero takes the fallen hero's place; guild_war_battle_end tells the turns, the
	// lent hero and no brag (failed: not within 5 turns). The results show the start's 5 points for a loss; a key is spent here and on the
	// server; the player's and the guild's standing move by 5; the results' OK returns to the war screen, whose guild tab shows the 5.
	[Fact]
	public void WarBattleWithItsBuffsAndABorrowedHero()
	{
		Boot(() =>
		{
			GuildWarUI war = OpenBattleLog();
			Heroes("p3");
			Heroes("p2");
			lock (World) ((JArray)World.Guilds["g1"]["archetypeRequests"]).Add(new JObject { ["timeStamp"] = 5, ["requesterId"] = Me, ["guildId"] = "g1",
				["donorId"] = "p2", ["archetypeId"] = "second_archetype", ["used"] = false }); // Bree's answer to the player's request
			Tap(war.battleTab.gameObject); // the battle tab pulls the war again
			Until(() => GuildWarController.Instance.Donor != null);
			Example.Run(2); // the rebuilt battle log's screens start
			war.attackButton.onClick.Invoke();
			GuildDuelUI battle = war.battleUI;
			Until(() => battle.SM.CurrentState == "ChooseOpponent");
			battle.guildMembersList.GetComponentsInChildren<GuildWarBattleMemberButton>(true).Single().GetComponent<Button>().onClick.Invoke();
			Until(() => battle.SM.CurrentState == "ChooseTeam");
			Assert.Equal("p3", Guilds.opponentPlayer.playerId);
			Example.Run(3);
			FrontEnd.Instance.teamOrderWindow.CollectionList.GetComponentInChildren<HeroTeamMemberDragDrop>(true).OnPointerClick(null);
			battle.donatedArchetypeUI.button.onClick.Invoke();
			battle.battleButton.onClick.Invoke();
			Assert.Equal(DungeonFlow.EGameMode.GuildWarBattle, DungeonFlow.Instance.GameMode);
			Assert.Equal(2, DungeonFlow.Instance.OpponentTeam.Members.Count());

			var crescendo = new System.Collections.Generic.Dictionary<int, float>();
			float battleground = -1;
			Archetype lent = GuildWarController.Instance.Donor.Archetypes[0];
			bool lentFought = false;
			Fight(() =>
			{
				foreach (Combatant c in Game.Instance.Combatants.Where(c => c.CrescendoBuff != null))
					crescendo[DungeonFlow.Instance.CurrentTurn] = c.CrescendoBuff.PercentageValue;
				CombatantAttackUp up = Game.Instance.Combatants.SelectMany(c => c.GetActiveEffectsOfType<CombatantAttackUp>(false))
					.FirstOrDefault(e => e.Ability && e.Ability.Id == "fire_battleground");
				if (up) battleground = up.PercentageValue;
				lentFought |= Game.Instance.Combatants.Any(c => c.Faction == 0 && c.Archetype == lent);
			});
			Assert.Equal(20, battleground);
			Assert.Equal(10, crescendo[2]);
			Assert.Equal(20, crescendo[4]);
			Assert.True(lentFought);
			JObject args = Sent("guild_war_battle_end");
			Assert.Equal("p3", (string)args["opponentId"]);
			Assert.Equal("second_archetype", (string)args["donated_archetype"]);
			Assert.Equal(DungeonFlow.Instance.CurrentTurn, (int)args["turns"]);
			Assert.True((int)args["turns"] >= 5); // two heroes one after the other against two: past the brag's 5 turns
			Assert.Null(args["bragId"]);
			Assert.False((bool)args["win"]);
			Until(() => GuildWarController.Instance.currentBattlePlayerScore == 5); // the start's points for a lost battle
			Assert.Equal(2, Session.Instance.Player.BattleKeys);
			lock (World)
			{
				Assert.Equal(2, (int)World.Players[Me].Data["battleKeys"]);
				Assert.Equal(15, (int)World.War["currentWar"]["participants"][0]["score"]);
				Assert.Equal(1, (int)World.War["scores"]["g1"][Me]["losses"]);
			}
			DungeonCompletionUI results = Game.Instance.completionUI;
			Until(() => results && results.guildWarsLayout.activeInHierarchy);
			Assert.Equal("5", results.totalBattleScore.text);
			Assert.Equal("15", results.totalGuildScore.text);
			BattleFromStartTests.CloseResults();
			Until(() => GuildWarUI.Instance && GuildWarUI.Instance.ui.activeSelf && GuildWarUI.Instance.SM.CurrentState == "Battlelog");
			war = GuildWarUI.Instance;
			Until(() => war.BattleKeysText.text == "2" && war.guild1Score.text == "15");
			Tap(war.guildTab.gameObject);
			Until(() => war.guildStanding.playersList.GetComponentsInChildren<GuildWarMemberButton>().Any(m => m.GuildMember.playerId == Me && m.scoreText.text == "5"));
		}, RunningWar);
	}

	// After the event, its winners popup shows at the start; its rewards button opens the wheel of the guild's tier (a row per prize:
	// 500 gold, 200 gold); the spin button spins it, the server draws one of the prizes, gives it and counts the spin; the wheel stops and
	// the same gold is given and shown.
	[Fact]
	public void WinnersPopupSpinsTheRewardWheel()
	{
		Returning(() =>
		{
			GuildWarRewardWheelUI wheel = OpenTheWheel();
			Assert.Equal(2, wheel.rewardDescriptions.childCount);
			int gold = Session.Instance.Player.Gold;
			wheel.spinButton.onClick.Invoke();
			Sent("guild_war_event_spin_wheel");
			Until(() => wheel.SM.CurrentState == "RewardPopUp");
			Assert.False(wheel.wheel.IsSpinning());
			int prize = Session.Instance.Player.Gold - gold;
			Assert.Contains(prize, new[] { 500, 200 });
			Assert.Equal(1, wheel.rewardPopUp.ownRewardCollection.RewardContainers[6].Container.transform.childCount);
			lock (World)
			{
				Assert.Equal(gold + prize, (int)Record().Data["gold"]);
				Assert.Equal(0, (int)World.War["playerScore"]["numSpinsRemaining"]);
			}
		}, WinnersAnnounced);
	}

	// The wheel opened, the player's spin is used since (on another device), so the server refuses the spin: the wheel closes and
	// nothing is given.
	[Fact]
	public void ARefusedSpinClosesTheRewardWheel()
	{
		Returning(() =>
		{
			GuildWarRewardWheelUI wheel = OpenTheWheel();
			int gold = Session.Instance.Player.Gold;
			lock (World) World.War["playerScore"]["numSpinsRemaining"] = 0;
			wheel.spinButton.onClick.Invoke();
			Sent("guild_war_event_spin_wheel");
			Until(() => wheel == null);
			Assert.Null(GuildWarController.Instance.RewardWheelUIInstance);
			Assert.Equal(gold, Session.Instance.Player.Gold);
		}, WinnersAnnounced);
	}

	/// <summary>Waits for the winners popup and opens the reward wheel from its rewards button.</summary>
	static GuildWarRewardWheelUI OpenTheWheel()
	{
		Until(() => Popup != null && Popup.SM.CurrentState == "WinnersAnnounced" && Popup.winnersAnnouncedPopUp.activeSelf);
		Popup.winnersRewardsButton.onClick.Invoke();
		GuildWarRewardWheelUI wheel = GuildWarController.Instance.RewardWheelUIInstance.GetComponent<GuildWarRewardWheelUI>();
		Example.Run(2);
		return wheel;
	}

	/// <summary>The war event is over and its winners announced: g1 won, the player ranks first in it with one spin of the wheel.</summary>
	static void WinnersAnnounced()
	{
		lock (World)
		{
			World.War = new JObject { ["previousGuildWarEvent"] = "war_event", ["secondsToAnnounceWinners"] = -1, ["rank"] = 0, ["rankWithinGuild"] = 0,
				["eventWinners"] = new JArray { new JObject { ["id"] = "g1", ["name"] = "Ravens", ["rank"] = 0, ["score"] = 50 } },
				["ranks"] = new JArray { new JObject { ["id"] = "me", ["rank"] = 0, ["remainingSpins"] = 1, ["totalSpins"] = 1 } }, ["playerScore"] = new JObject { ["numSpinsRemaining"] = 1 } };
		}
	}
}
