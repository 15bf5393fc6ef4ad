using UnityEngine;
using System.Collections.Generic;
using Onboarding;

/// <summary>
/// Top level state machine for the game.
/// Handles the player going through a dungeon and returning to
/// the world map
/// </summary>
public class DungeonFlow : Singleton<DungeonFlow> {
	public enum EGameMode {
		Campaign,
		Catacombs,
		Pit,
		Bounties,
		GuildDuel,
		GuildWarBattle,
		Challenge,
		Invalid
	}
	
	protected override void Awake() {
		base.Awake();

		// Invalid means no dungeon is in progress. It is set back to Invalid when the run returns
		// to the map.
		GameMode = EGameMode.Invalid;
	}

	private void Start() {
		PlayerTeam = new CombatTeam();
		OpponentTeam = new CombatTeam();
	}

	/// <summary>
	/// Called when the parent state machine enters a new state.
	/// Used to determine if any asyc loading needs to occur
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change) {
		bool autoWin = false;
		if (change.To == "Initialise") {
			if (autoWin == false) {
				List<string> sceneList = new List<string>();
				sceneList.Add(SceneName);
				// The double trouble scene is loaded after the normal fight scene.
				sceneList.Add("gff_hybrid_double_trouble");	// Always load double trouble in after the normal fight
				Singleton<AsyncLevelLoader>.Instance.LoadLevels(sceneList);
			} else {
				DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Initialised");
			}
		} else if (change.To == "Room") {
			if (autoWin == false) {
				currentRoom++;
				APPDebug.Log("current room " + currentRoom);
				// Enemies are only created here when moving on from a finished fight. The first
				// room's setup is not done here.
				if (change.From == "FightFinished") {
					Game.Instance.CreateEnemies();
					Game.Instance.InitialiseRound();
				}
			} else {
				DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Win");
			}
		} else if (change.To == "Idle" && change.From != string.Empty) {	//No need to do the normal do after dungeon stuff if this is the first state
			if (false == OnboardingManager.Instance.SendEvent("DungeonComplete")) {
				List<string> sceneList = new List<string>();
				sceneList.Add("WorldMap_01");
				sceneList.Add("frontend");
				Singleton<AsyncLevelLoader>.Instance.LoadLevels(sceneList);
			}
		} else if (change.To == "FightFinished") {
			bool win = (change.EventTrigger == "Win") || autoWin;
			BragManager.Instance.OnCheckArchetypeHealth();
			BragManager.Instance.OnBattleResolved();

			if (autoWin) {
				success = true;

				if ((GameMode == EGameMode.Campaign) || 
					(GameMode == EGameMode.Challenge)){
					// always full win if double trouble
					// Give player stars for dungeon
					int dungeonStars = 0;
					switch (Difficulty) {
						case DungeonBase.EDungeonDifficulty.NORMAL:
							// These match a full three-star GetStarRating result for each tier: 7,
							// 7 << 3 = 56 and 7 << 6 = 448.
							dungeonStars = 7;
							break;
						case DungeonBase.EDungeonDifficulty.ELITE:
							dungeonStars = 7 * 8;
							break;
						case DungeonBase.EDungeonDifficulty.EPIC:
							dungeonStars = 7 * 8 * 8;
							break;
					}
					Session.Instance.Player.AddDungeonStars(dungeonInstance, dungeonStars);
					QuestManager.Instance.OnCollectStars(dungeonInstance, dungeonStars);
				}

				Session.Instance.Player.OnDungeonComplete(DungeonSequence, dungeonInstance, false);

				if (dungeonInstance) {
					OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<OnboardingUnlocker>();
					foreach (OnboardingUnlocker o in unlockers) {
						if (o.When == OnboardingUnlocker.EWhenUnlocked.DungeonBeaten) {
							o.Add();
						}
					}
				}

				// Close team order, map select screen screens, as they may be in the middle of swapping teams
				FrontEnd.Instance.teamOrderWindow.Close();

				// Must run before GameMode is reset below, because it is passed the current mode.
				WorldMap.Instance.OnEnterMap(DungeonFlow.Instance.GameMode, DungeonFlow.Instance.DungeonSequence);
				DungeonFlow.Instance.GameMode = EGameMode.Invalid;
			} else if (!IsLastBattle() && win) {
				// get ready for the next round!
				DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("NextRoom");
				// Catacombs is told which wave was beaten after NextRoom is sent, using the room
				// index just cleared.
				if (GameMode == EGameMode.Catacombs) {
					Catacombs.Instance.OnBeatWave(currentRoom);
				}
			} else {
				// Modes that play a result animation send FinishDungeonCrawl from their callback.
				// This flag stops the immediate send at the end from firing a second time.
				bool callbackOnAnimComplete = false;
				if (win) {
					success = true;

					if (GameMode == EGameMode.Pit) {
						Pit.Instance.OnWin(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if (GameMode == EGameMode.Catacombs) {
						Catacombs.Instance.OnDungeonComplete(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if ((GameMode == EGameMode.Campaign) ||
								(GameMode == EGameMode.Challenge)) {
						// Campaign and Challenge report leaving to the server on both win and
						// loss, so stamina is charged either way.
						PayKeysForDungeon();

						// On win we should give player the stars they've earned
						int starRating = GetStarRating();
						Session.Instance.Player.AddDungeonStars(dungeonInstance, GetStarRating());
						QuestManager.Instance.OnCollectStars(dungeonInstance, starRating);
						Analytics.OnCampaignWin(dungeonInstance);

						//always save regardless of stars because of replays
						Session.Instance.Player.OnDungeonComplete(DungeonSequence, dungeonInstance, false);

						Analytics.OnCampaignRewards();

						if (dungeonInstance) {
							OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<OnboardingUnlocker>();
							foreach(OnboardingUnlocker o in unlockers) {
								if (o.When == OnboardingUnlocker.EWhenUnlocked.DungeonBeaten) {
									o.Add();
								}
							}
						}
					} else if (GameMode == EGameMode.GuildDuel) {
						GuildController.Instance.OnWin(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if (GameMode == EGameMode.GuildWarBattle) {
						// Guild war results take the team's remaining health and the turn count,
						// as well as the completion callback.
						GuildWarController.Instance.OnWin(PlayerTeam.GetTeamHealthPercent(), CurrentTurn, 
														  delegate {
															Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
														  });
						callbackOnAnimComplete = true;
					}
				} else {
					//lose

					if ((GameMode == EGameMode.Campaign) ||
						(GameMode == EGameMode.Challenge)) {
						// On lose we just don't get our booty
						PayKeysForDungeon();
						Analytics.OnCampaignLose();
					} else if (GameMode == EGameMode.Catacombs) {
						Catacombs.Instance.OnLose(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if (GameMode == EGameMode.Pit) {
						Pit.Instance.OnLose(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if (GameMode == EGameMode.GuildDuel) {
						GuildController.Instance.OnLose(delegate {
							Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
						});
						callbackOnAnimComplete = true;
					} else if (GameMode == EGameMode.GuildWarBattle) {
						GuildWarController.Instance.OnLose(PlayerTeam.GetTeamHealthPercent(), CurrentTurn, 
														   delegate {
															Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
														   });
						callbackOnAnimComplete = true;
					}
				}

				// Reached for Campaign and Challenge, which have no animation callback, and for
				// any mode not listed above.
				if (callbackOnAnimComplete == false) {
					Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("FinishDungeonCrawl");
				}
			}
		}
	}
	
	/// <summary>
	/// Packs the result into three bits per difficulty tier: bit 0 for winning, bit 1 for finishing
	/// within the turn limit, bit 2 for the health requirement. The health bit is only checked when
	/// the turn bit is earned. For example, a NORMAL win on time with enough health gives 0b111 =
	/// 7. ELITE shifts that by 3 to give 56, and EPIC shifts it by 6 to give 448.
	/// </summary>
	public int GetStarRating() {
		int flags = 0;

		// base score for winning
		flags |= 1 << 0;

		if (CurrentTurn <= Dungeon.GetMaxTurns(Difficulty)){
			flags |= 1 << 1;
			float healthPercentage = PlayerTeam.GetTeamHealthPercent();
			float requiredHealthPercentage = Dungeon.GetRequiredHealthPercent(Difficulty);
			if (healthPercentage >= requiredHealthPercentage){
				flags |= 1 << 2;
			}
		}

		// NORMAL keeps the lowest three bits, so each difficulty's stars sit in their own bit
		// range.
		switch (Difficulty) {
		case DungeonBase.EDungeonDifficulty.ELITE:
			flags = flags << 3;
			break;
		case DungeonBase.EDungeonDifficulty.EPIC:
			flags = flags << 6;
			break;
		}
		
		return flags;
	}
	
	public void PayKeysForDungeon(bool immediate = false) {
		if ((GameMode == EGameMode.Campaign) ||
			(GameMode == EGameMode.Challenge)) {
			// Requesting the server to pay the stamina cost for this normal dungeon
			// To save us doing this for EVERY dungeon void they complete, we only notify
			// the server that they've left the dungeon here. By this point it's been won or lost.
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "leave_dungeon_sequence";
			cmd.args.Add("dungeon_sequence", DungeonSequence.Id);
			cmd.args.Add("dungeon", Dungeon.Id);
			cmd.args.Add("difficulty", (int)DungeonFlow.Instance.Difficulty);
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);

			// The immediate path accepts any response and sends at once instead of queueing. It
			// skips the stamina comparison and the local stamina update done below.
			if (immediate == true) {
				packet.validate = delegate(object response) {
					return true;
				};
			
				Singleton<CommandManager>.Instance.SendImmediate(packet);
				return;
			}
			// Computed before the validate delegate runs so it can be compared with the cost the
			// server reports. A per-dungeon override replaces the sequence cost.
			int local_stamina_cost = this.DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
			if (this.Dungeon.overrideStaminaCost){
				local_stamina_cost = this.Dungeon.staminaCost;
			}
			packet.validate = delegate(object response) {
				APPDebug.Log(APPDebug.Category.Danny, 
					"Server  response: " + response);

				Newtonsoft.Json.Linq.JArray jarray = response as Newtonsoft.Json.Linq.JArray;
				Newtonsoft.Json.Linq.JObject obj = (jarray[0]["resp"] as Newtonsoft.Json.Linq.JObject);
				int stamina_cost = (int)obj["cost"];

				int player_stamina = (int)obj["stamina"];

				int player_seconds_to_refresh = (int)obj["secondsToMoreStamina"];

				// The stamina values from the server are applied before the cost check, so they
				// take effect even when the costs differ.
				Session.Instance.Player.UpdateStaminaValues(player_stamina, player_seconds_to_refresh);
				
				if (stamina_cost != local_stamina_cost){
					APPDebug.Log("Expected: " + local_stamina_cost + ", Server: " + stamina_cost);
				}

				// The packet only passes validation when the server's cost matches the one worked
				// out here. The player's stamina is updated either way.
				return (stamina_cost == local_stamina_cost);
			};
			
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}

	public void StartDungeon() {
		// Requires the Dungeon property to have been set. Unlockers marked DungeonBegin are
		// granted here, and those marked DungeonBeaten are granted on a win.
		OnboardingUnlocker[] unlockers = dungeonInstance.GetComponents<OnboardingUnlocker>();
		foreach(OnboardingUnlocker o in unlockers) {
			if (o.When == OnboardingUnlocker.EWhenUnlocked.DungeonBegin) {
				o.Add();
			}
		}

		// Entering is reported with the same sequence, dungeon and difficulty arguments that
		// PayKeysForDungeon sends on leaving.
		if ((GameMode == EGameMode.Campaign) ||
			(GameMode == EGameMode.Challenge)) {
			// Requesting the server to pay the stamina cost for this normal dungeon
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "enter_dungeon_sequence";
			cmd.args.Add("dungeon_sequence", DungeonSequence.Id);
			cmd.args.Add("dungeon", Dungeon.Id);
			cmd.args.Add("difficulty", (int)DungeonFlow.Instance.Difficulty);
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);

			packet.validate = delegate(object response) {
				APPDebug.Log(APPDebug.Category.Danny, 
					"Server  response: " + response);

				Newtonsoft.Json.Linq.JArray jarray = response as Newtonsoft.Json.Linq.JArray;
				Newtonsoft.Json.Linq.JObject obj = (jarray[0]["resp"] as Newtonsoft.Json.Linq.JObject);
				int stamina_cost = (int)obj["cost"];
				// Same cost rule as in PayKeysForDungeon, so entering and leaving are checked
				// against the same value.
				int local_stamina_cost = this.DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
				if (this.Dungeon.overrideStaminaCost){
					local_stamina_cost = this.Dungeon.staminaCost;
				}
				if (stamina_cost != local_stamina_cost){
					APPDebug.Log("Expected: " + local_stamina_cost + ", Server: " + stamina_cost);
				}
				
				return (stamina_cost == local_stamina_cost);
			};
			
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}

		// Reset before sending Start. Entering Room increments currentRoom, so the first room
		// becomes index 0.
		success = false;
		currentRoom = -1;
		CurrentTurn = 0;
		APPDebug.Log("current room " + currentRoom);
		GetComponent<StateMachine>().SendEvent("Start");
		Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("StartDungeonCrawl");

		if (Singleton<MusicManager>.Instance)
		{
			Singleton<MusicManager>.Instance.PlayMusic(MusicManager.MusicType.TransitionToBattle, false, 0.0f);//At the start of the fight we want to do a stinger
		}
		BragManager.Instance.OnBattleBegin();
	}

	public int CurrentTurn { get; set; }
	
	public DungeonSequence DungeonSequence { get; set; }
	
	/// <summary>
	/// Get's the current dungeon
	/// </summary>
	public DungeonBase Dungeon {
		// Returns the persistent copy made by the setter, not the object that was assigned.
		get {
			return dungeonInstance;
		}
		set {
			// Only one dungeon copy is kept alive. Assigning a new one destroys the previous copy.
			if (dungeonInstance != null) {
				// Something's gone wrong, both PVE and PVP want to use this
				// make sure we clean up the PVP room
				Destroy(dungeonInstance.gameObject);
			}

			// Stop it being destroyed when the loading scene is removed
			GameObject o = Instantiate(value.gameObject);
			// The copy survives scene loads, so it stays valid while the battle scenes replace the
			// loading scene.
			DontDestroyOnLoad(o);
			dungeonInstance = o.GetComponent<DungeonBase>();
		}
	}

	/// <summary>
	/// Gets or sets the scene identifier to use
	/// </summary>
	public string SceneName { get; set; }

	public bool Success {
		get {
			return success;
		}
	}

	public EGameMode GameMode { get; set; }
	public bool OpenTeamUpgrade { get; set; }
	public bool OpenCardUpgrade { get; set; }
	public bool OpenGuildWarsGacha { get; set; }

	public DungeonBase.EDungeonDifficulty Difficulty { get; set; }
	
	public CombatTeam PlayerTeam;
	public CombatTeam OpponentTeam;
	
	public CombatTeamMember PlayerCharacter {
		// Null when no team exists yet. PlayerTeam is only created in Start.
		get {
			return (PlayerTeam != null) ? PlayerTeam.GetFirstActiveMember() : null;
		}
	}

	private int currentRoom = 0;
	private bool success = false;
	private DungeonBase dungeonInstance = null;

	#region Utility methods
	public DungeonBase.Room CurrentRoom
	{
		get {
			return dungeonInstance.GetRoom(currentRoom);
		}
	}

	/// <summary>
	/// Builds one combatant per opponent team member, with no level offset, so the Pit fights the
	/// opponent's actual team.
	/// </summary>
	public DungeonBase.Room CreatePitRoom()
	{
		DungeonBase.Room PitCreatedRoom = new DungeonBase.Room();
		PitCreatedRoom.combatants = new List<DungeonBase.CombatantData>();
		foreach (CombatTeamMember member in OpponentTeam.Members)
		{
			DungeonBase.CombatantData combantData = new DungeonBase.CombatantData();
			combantData.combatant = member.Archetype.combatantPrefab;
			combantData.levelOffset = 0;
			combantData.archetype = member.Archetype;
			PitCreatedRoom.combatants.Add(combantData);
		}

		return PitCreatedRoom;
	}
	
	public int CurrentRoomNumber
	{
		get {
			return currentRoom;
		}
	}
	
	public string NumRoomsText
	{
		get {
			int n = dungeonInstance.GetRoomCount();
			// A room count of zero or less marks an endless dungeon.
			if (n<=0) {
				return "∞";
			} else {
				return n.ToString();
			}
		}
	}

	/// <summary>
	/// Determines whether this instance is the last battle the player must fight
	/// </summary>
	/// <returns><c>true</c> if this instance is last battle; otherwise, <c>false</c>.</returns>
	public bool IsLastBattle()
	{
		// currentRoom starts at -1 and becomes 0 on entering the first room. If GetRoomCount() is
		// 0 or less, this is never true after that, so the dungeon keeps sending NextRoom without
		// end.
		return currentRoom == dungeonInstance.GetRoomCount() - 1;
	}

	public bool IsPVP()
	{
		return GameMode == EGameMode.Pit || GameMode == EGameMode.GuildDuel || GameMode == EGameMode.GuildWarBattle;
	}
	#endregion

	public DungeonBase.AttackOrder AttackOrder
	{
		get { return dungeonInstance.attackOrder; }
	}
}
