/*
 * Runs the King's Arena mode on the client: it holds the mode's tuning values, mirrors the
 * player's arena state fetched from the server, and turns that state into UI, local notifications
 * and battle setup. Pull requests the state over HTTP and replaces the persistence object
 * wholesale, then OnPulled downloads and instantiates any PitEvent objects whose ids changed,
 * reschedules notifications and, when a callback was given, loads the UI before invoking it.
 * Between pulls, countdown handlers registered in Start subtract elapsed seconds from the
 * persisted timers and start a fresh Pull when one runs out. ShowUI picks a screen from the pulled
 * event ids, while Enter, OnWin, OnLose, OnQuit, OnReset and RefillStamina send commands through
 * CommandManager and apply the replies locally.
 */
using AdvancedInspector;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;

using Random = UnityEngine.Random;

/// <summary>
/// Managing class for the King's Arena
/// </summary>
public class Pit : Singleton<Pit>, IConfigResource
{
    // Constants
    private const int PLAYER_EVENT = 0;
    /// <summary>
    /// Slot ids for the three PitEvent slots (player, current, next);
    /// GetEventObjectManagementAction and CreateEventObjectIfNeeded switch on the same literal
    /// values 0, 1 and 2, so these numbers must stay in step with those cases.
    /// </summary>
    private const int CURRENT_EVENT = 1;
    private const int NEXT_EVENT = 2;

    // Specialisation
    private class PitConfig : ConfigBase
    {
        /// <summary>
        /// Serialized counterparts of the public configuration fields below; GetConfig and
        /// LoadConfig copy between the two one field at a time.
        /// </summary>
        public int fameLevelRequired;
        /// <summary>
        /// Holds the dungeon's id rather than the object; LoadConfig turns it back into a
        /// PVPDungeon through ConfigResourceManager.
        /// </summary>
        public string dungeon;
        public string sceneName;
        public LevelUpDataWithBaseIntValue staminaLevels;
        public int staminaPointRefillTime;
        public LevelUpDataWithBaseIntValue staminaCost;
        public List<int> winPoints;
        public List<int> lossPoints;
        public LevelUpDataWithBaseIntValue winStreakBonus;
        public int winStreakTime;
        public int minutesBeforeWarningEventEnd;
        public int secondsBeforeWarningWinStreak;
        public int archetypeCooldownTime;
        public List<string> pitEvents = new List<string>();
    }

    /// <summary>
    /// Shape of the JSON returned by the player pit request; Pull deserializes the whole response
    /// into a new instance, so field names must match the response keys.
    /// </summary>
    private class PitPersistence
    {
        /// <summary>
        /// Keys the player can still spend; Enter refuses to start a battle at zero or below.
        /// </summary>
        public int stamina;
        /// <summary>
        /// Seconds until the next key arrives; only counted down while stamina is below MaxStamina.
        /// </summary>
        public int secondsToMoreStamina;
        /// <summary>
        /// Number of key refills bought so far; it is the level passed to staminaCost, so every
        /// purchase moves the price along that curve.
        /// </summary>
        public int purchasedStamina;
        /// <summary>
        /// Ids of PitEvent resources, null when there is no event in that role; Pull nulls
        /// playerEvent if its id has no on-demand resource.
        /// </summary>
        public string playerEvent;
        public string currentEvent;
        public string nextEvent;
        public int score;
        public int winStreak;
        public int secondsToNextEventStart;
        public int secondsToCurrentEventEnd;
        /// <summary>
        /// Maps an archetype id to the seconds left before that hero can fight again.
        /// </summary>
        public Dictionary<string, int> archetypeCooldowns;
        public int secondsToWinStreakEnd;
        public int totalPitBattles;
        public int totalPitWins;
        /// <summary>
        /// Zero-based ranks; RankString treats a negative value as unranked and adds one for
        /// display.
        /// </summary>
        public int playerEventRank;
        public int currentEventRank;
    }

    /// <summary>
    /// Match difficulty used to index winPoints and lossPoints.
    /// </summary>
    public enum MatchDifficulty
    {
        Easy,
        Normal,
        Hard
    };

    // Configurations
    public int fameLevelRequired;
    /// <summary>
    /// Dungeon loaded for every arena battle; Enter hands it to DungeonFlow.
    /// </summary>
    public PVPDungeon dungeon;
    public LevelUpDataWithBaseIntValue staminaLevels;
    public int staminaPointRefillTime; // seconds
    public LevelUpDataWithBaseIntValue staminaCost;
    /// <summary>
    /// The Collection attribute gives this list one entry per MatchDifficulty value, in the enum's
    /// order.
    /// </summary>
    [Collection(typeof(MatchDifficulty))]
    public List<int> winPoints;
    [Collection(typeof(MatchDifficulty))]
    public List<int> lossPoints;
    public LevelUpDataWithBaseIntValue winStreakBonus;
    public int winStreakTime;
    public int minutesBeforeWarningEventEnd;
    public int secondsBeforeWarningWinStreak;
    public int archetypeCooldownTime;
    public GameObject dungeonCompletionUI;
    public PitOpponentUI opponentPrefab;
    public MilestoneRewardsController milestoneRewardsController;

    public Quest PitQuest { get; set; }
    public bool Quit { get; set; }

    /// <summary>
    /// Key cap, read as the level-0 value of staminaLevels; stamina refill timers, notifications
    /// and purchases all compare against it.
    /// </summary>
    public int MaxStamina
    {
        get
        {
            return staminaLevels.ComputeLevelValue(0);
        }
    }

    /// <summary>
    /// Points gained or lost in the latest match, set when the server answers OnWin or OnLose.
    /// </summary>
    public int LastMatchPoints { get; private set; }

    /// <summary>
    /// Instantiated PitEvent copies, parented under this object and swapped by
    /// CreateEventObjectIfNeeded whenever the matching id in persistence changes.
    /// </summary>
    private PitEvent currentEvent;
    private PitEvent nextEvent;
    private PitEvent playerEvent;
    /// <summary>
    /// Set by LoadUI or OnPulled when an on-demand download fails, so OnPulled knows not to hide
    /// the connecting overlay or run its callback.
    /// </summary>
    private bool loadingError;

    /// <summary>
    /// Must be set before OnWin or OnLose, which read its player id and difficulty into the
    /// command.
    /// </summary>
    public Matchmaking.Opponent Opponent { get; set; }

    public string sceneName;

    /// <summary>
    /// Serialized id behind the Id property; Id is null while no ConfigId exists.
    /// </summary>
    [SerializeField]
    private ConfigId configId;

    public OnDemandGameObject mainUI;
    public OnDemandGameObject eventDetailUI;

    /// <summary>
    /// Copies the current inspector values into a PitConfig, creating one when the caller passes
    /// null, so the result can be serialized.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new PitConfig();

        PitConfig b = o as PitConfig;
        b.fameLevelRequired = fameLevelRequired;
        b.dungeon = dungeon.Id;
        b.sceneName = sceneName;
        b.staminaLevels = staminaLevels;
        b.staminaPointRefillTime = staminaPointRefillTime;
        b.staminaCost = staminaCost;
        b.winPoints = winPoints;
        b.lossPoints = lossPoints;
        b.winStreakBonus = winStreakBonus;
        b.winStreakTime = winStreakTime;
        b.minutesBeforeWarningEventEnd = minutesBeforeWarningEventEnd;
        b.secondsBeforeWarningWinStreak = secondsBeforeWarningWinStreak;
        b.archetypeCooldownTime = archetypeCooldownTime;
    }

    /// <summary>
    /// Inverse of GetConfig; the cast expects a PitConfig, and the dungeon is looked up by id, so
    /// that resource must already be registered with ConfigResourceManager.
    /// </summary>
    public void LoadConfig(object o)
    {
        PitConfig b = o as PitConfig;
        fameLevelRequired = b.fameLevelRequired;
        dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<PVPDungeon>(b.dungeon);
        sceneName = b.sceneName;
        staminaLevels = b.staminaLevels;
        staminaPointRefillTime = b.staminaPointRefillTime;
        staminaCost = b.staminaCost;
        winPoints = b.winPoints;
        lossPoints = b.lossPoints;
        winStreakBonus = b.winStreakBonus;
        winStreakTime = b.winStreakTime;
        minutesBeforeWarningEventEnd = b.minutesBeforeWarningEventEnd;
        secondsBeforeWarningWinStreak = b.secondsBeforeWarningWinStreak;
        archetypeCooldownTime = b.archetypeCooldownTime;
    }

    public string Id
    {
        get { return (configId == null) ? null : configId.Value; }
    }

    /// <summary>
    /// Replaces the config id with a freshly reset value.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives every new
    /// Pit its own id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Patches are applied before anything reads the configuration, and Quit starts cleared.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        ApplyConfigPatches();
        Quit = false;
    }

    /// <summary>
    /// Does nothing when no ConfigPatchManager exists.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (Singleton<ConfigPatchManager>.Instance != null)
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<PitConfig>(this, false);
    }

    /// <summary>
    /// Null until the first Pull response arrives; every accessor below falls back to 0 or does
    /// nothing in that case.
    /// </summary>
    private PitPersistence persistence;

    public int Stamina
    {
        get { return (persistence == null) ? 0 : persistence.stamina; }
        set { if (persistence != null) persistence.stamina = value; }
    }

    public int SecondsToMoreStamina
    {
        get { return (persistence == null) ? 0 : persistence.secondsToMoreStamina; }
    }

    public int SecondsToCurrentEventEnd
    {
        get { return (persistence == null) ? 0 : persistence.secondsToCurrentEventEnd; }
    }

    public int SecondsToNextEventStart
    {
        get { return (persistence == null) ? 0 : persistence.secondsToNextEventStart; }
    }

    public int Score
    {
        get { return (persistence == null) ? 0 : persistence.score; }
    }

    public int WinStreak
    {
        get { return (persistence == null) ? 0 : persistence.winStreak; }
    }

    /// <summary>
    /// Win streak as it stood before OnLose zeroed it.
    /// </summary>
    public int PreviousWinStreak { get; set; }

    public int SecondsToWinStreakEnd
    {
        get { return (persistence == null) ? 0 : persistence.secondsToWinStreakEnd; }
    }

    /// <summary>
    /// While true, DecrementSecondsToWinStreakEnd stops counting; each Pull response sets it back
    /// to false.
    /// </summary>
    public bool PauseWinStreakTimer { get; set; }

    public PitEvent CurrentEvent
    {
        get { return currentEvent; }
    }

    public PitEvent NextEvent
    {
        get { return nextEvent; }
    }

    public PitEvent PlayerEvent
    {
        get { return playerEvent; }
    }

    /// <summary>
    /// Plain stored values; nothing in this class copies the persisted battle totals into them.
    /// </summary>
    public int TotalPitBattles { get; set; }

    public int TotalPitWins { get; set; }

    public int Rank
    {
        get { return (persistence == null) ? 0 : persistence.currentEventRank; }
    }

    public int PlayerEventRank
    {
        get { return (persistence == null) ? 0 : persistence.playerEventRank; }
    }

    /// <summary>
    /// Stored value only; this class never writes it.
    /// </summary>
    public int RankBeforeFight { get; set; }

    /// <summary>
    /// Converts the zero-based rank for display: rank 0 shows "1", rank 4 shows "5", any negative
    /// rank shows the localised unranked text.
    /// </summary>
    public string RankString
    {
        get
        {
            if (Singleton<Pit>.Instance.Rank < 0)
                return "ARENA_UNRANKED".Localise();

            return (Singleton<Pit>.Instance.Rank + 1).ToString();
        }
    }

    /// <summary>
    /// Overwrites the current-event rank and score; ignored before the first Pull.
    /// </summary>
    public void UpdatePlayerRankAndScore(int rank, int score)
    {
        if (persistence != null)
        {
            persistence.currentEventRank = rank;
            persistence.score = score;
        }
    }

    /// <summary>
    /// Rebuilds the four arena notifications from the freshly pulled state, adding each one whose
    /// condition holds and removing it otherwise so stale reminders are cleared.
    /// </summary>
    private void ScheduleNotifications()
    {
        if (persistence == null)
            return;

        if (Stamina < MaxStamina)
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_stamina", "You have a new key for the King's Arena!".Localise("ARENA_NOTIFICATION_NEW_KEY"), DateTime.Now.AddSeconds(SecondsToMoreStamina));
        else
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_stamina");

        // The cooldown reminder fires when the longest cooldown ends, meaning every hero is free
        // again.
        int maxSecondsForCooldowns = 0;

        if (persistence.archetypeCooldowns != null)
            foreach (string key in persistence.archetypeCooldowns.Keys)
                maxSecondsForCooldowns = Mathf.Max(maxSecondsForCooldowns, persistence.archetypeCooldowns[key]);

        if (maxSecondsForCooldowns > 0)
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_cooldown", "Your heroes are again ready to fight in the King's Arena!".Localise("ARENA_NOTIFICATION_COOLDOWN"), DateTime.Now.AddSeconds(maxSecondsForCooldowns));
        else
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_cooldown");

        // Warns a set time before the streak expires: with 3600 seconds left and a 600 second
        // warning, the notification fires 3000 seconds from now; a streak already inside the
        // window gets none.
        if (SecondsToWinStreakEnd > secondsBeforeWarningWinStreak && WinStreak > 0)
        {
            int seconds = SecondsToWinStreakEnd - secondsBeforeWarningWinStreak;
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_win_streak", "Your King's Arena win streak bonus will end soon! Come back to keep it alive!".Localise("ARENA_NOTIFICATION_WIN_STREAK"), DateTime.Now.AddSeconds(seconds));
        }
        else
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_win_streak");

        // Only players taking part in the current event are warned; with 7200 seconds left and a
        // 30 minute window, 7200 - 1800 = 5400 seconds from now.
        if (SecondsToCurrentEventEnd > (minutesBeforeWarningEventEnd * 60) && persistence.playerEvent == persistence.currentEvent && persistence.currentEvent != null)
        {
            int seconds = SecondsToCurrentEventEnd - (minutesBeforeWarningEventEnd * 60);
            Singleton<NotificationManager>.Instance.AddLocalNotification("pit_event_end", string.Format("The King's Arena event \"{0}\" is ending soon! Come back to get better rewards while you can!".Localise("ARENA_NOTIFICATION_EVENT_END"), CurrentEvent.eventName.Localise()), DateTime.Now.AddSeconds(seconds));
        }
        else
            Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_event_end");
    }

    /// <summary>
    /// Returns the stored remaining seconds for the archetype, or 0 when it has no entry; a stored
    /// value can drop below zero because the countdown subtracts whole steps.
    /// </summary>
    public int GetArchetypeCooldown(Archetype a)
    {
        if (persistence == null)
            return 0;

        if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
            return 0;

        return persistence.archetypeCooldowns[a.Id];
    }

    /// <summary>
    /// Fraction of the cooldown left: 900 seconds remaining of 3600 gives 0.25. A zero cooldown
    /// time returns 0 instead of dividing by zero.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype a)
    {
        if (persistence == null)
            return 0f;

        if (!persistence.archetypeCooldowns.ContainsKey(a.Id))
            return 0f;

        if (archetypeCooldownTime == 0)
            return 0f;

        return (float)persistence.archetypeCooldowns[a.Id] / (float)archetypeCooldownTime;
    }

    /// <summary>
    /// Adds a RealtimeManager to this object and registers the five countdowns with it; each
    /// handler receives a number of seconds to subtract.
    /// </summary>
    private void Start()
    {
        RealtimeManager realtimeManager = base.gameObject.AddComponent<RealtimeManager>();

        realtimeManager.Add(DecrementSecondsToMoreStamina);
        realtimeManager.Add(DecrementSecondsToCurrentEventEnd);
        realtimeManager.Add(DecrementSecondsToNextEventStart);
        realtimeManager.Add(DecrementSecondsToWinStreakEnd);
        realtimeManager.Add(DecrementArchetypeCooldowns);
    }

    /// <summary>
    /// Counts down only while below the key cap; once the timer reaches zero, a Pull fetches the
    /// server's new stamina and timer instead of granting the key locally.
    /// </summary>
    private void DecrementSecondsToMoreStamina(int seconds)
    {
        if (persistence == null)
            return;

        if (persistence.stamina < MaxStamina)
        {
            persistence.secondsToMoreStamina -= seconds;

            // Pull is skipped when no FrontEnd exists, and this check runs on every tick while the
            // timer stays at or below zero.
            if (persistence.secondsToMoreStamina <= 0)
                if (Singleton<FrontEnd>.Instance != null)
                    Pull();
        }
    }

    /// <summary>
    /// The greater-than-zero check makes the expiry Pull happen on the tick that crosses zero, not
    /// on every later tick.
    /// </summary>
    private void DecrementSecondsToCurrentEventEnd(int seconds)
    {
        if (persistence == null)
            return;

        if (persistence.secondsToCurrentEventEnd > 0)
        {
            persistence.secondsToCurrentEventEnd -= seconds;

            // Once inside the warning window the scheduled reminder is due or past, so it is
            // withdrawn.
            if (SecondsToCurrentEventEnd <= (minutesBeforeWarningEventEnd * 60))
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_event_end");

            if (persistence.secondsToCurrentEventEnd <= 0)
                if (Singleton<FrontEnd>.Instance != null)
                    Pull();
        }
    }

    /// <summary>
    /// When the next event's start time passes, a Pull picks up the new current event.
    /// </summary>
    private void DecrementSecondsToNextEventStart(int seconds)
    {
        if (persistence == null)
            return;

        if (persistence.secondsToNextEventStart > 0)
        {
            persistence.secondsToNextEventStart -= seconds;

            if (persistence.secondsToNextEventStart <= 0)
                if (Singleton<FrontEnd>.Instance != null)
                    Pull();
        }
    }

    /// <summary>
    /// The countdown stops while PauseWinStreakTimer is set; reaching zero triggers a Pull so the
    /// server's streak state replaces the local one.
    /// </summary>
    private void DecrementSecondsToWinStreakEnd(int seconds)
    {
        if (persistence == null)
            return;

        if (PauseWinStreakTimer == false && persistence.secondsToWinStreakEnd > 0)
        {
            persistence.secondsToWinStreakEnd -= seconds;

            if (SecondsToWinStreakEnd <= secondsBeforeWarningWinStreak)
                Singleton<NotificationManager>.Instance.RemoveLocalNotification("pit_win_streak");

            if (persistence.secondsToWinStreakEnd <= 0)
                if (Singleton<FrontEnd>.Instance != null)
                    Pull();
        }
    }

    /// <summary>
    /// Counts every running cooldown down and starts one Pull if any of them finished on this tick.
    /// </summary>
    private void DecrementArchetypeCooldowns(int seconds)
    {
        if (persistence == null || persistence.archetypeCooldowns == null)
            return;

        bool isAnyCooldownDone = false;

        // The keys are copied first because assigning through the indexer while enumerating Keys
        // would invalidate the enumerator.
        List<string> keys = new List<string>(persistence.archetypeCooldowns.Keys);

        foreach (var key in keys)
        {
            if (persistence.archetypeCooldowns[key] > 0)
            {
                persistence.archetypeCooldowns[key] -= seconds;

                if (persistence.archetypeCooldowns[key] <= 0)
                    isAnyCooldownDone = true;
            }
        }

        if (isAnyCooldownDone)
            if (Singleton<FrontEnd>.Instance != null)
                Pull();
    }

    public void ShowLockedMessage()
    {
        APPDebug.Log("locked");
    }

    /// <summary>
    /// p is false when the app resumes; the state is refreshed then, but only while the arena's
    /// main window exists and is not in its Inactive state.
    /// </summary>
    private void OnApplicationPause(bool p)
    {
        if (!p && Singleton<PitUI>.Instance != null && Singleton<PitUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            Pull();
    }

    /// <summary>
    /// True when the player's last event is no longer current and no event is running at all.
    /// </summary>
    public bool ShouldShowEventFinished()
    {
        return (persistence != null && persistence.playerEvent != persistence.currentEvent && persistence.playerEvent != null && persistence.currentEvent == null);
    }

    /// <summary>
    /// True when the player's last event is no longer the current one, whether or not another event
    /// is running.
    /// </summary>
    public bool ShouldShowPreviousEventRewards()
    {
        return (persistence != null && persistence.playerEvent != persistence.currentEvent && persistence.playerEvent != null);
    }

    /// <summary>
    /// Entry point for opening the arena: locked and flagged players only get a message box;
    /// everyone else triggers a Pull with UI loading, and the callback picks a screen from the
    /// fresh event ids.
    /// </summary>
    public void ShowUI()
    {
        if (!IsUnlocked())
        {
            // The required fame level is shown plus one: a stored requirement of 4 is displayed as
            // level 5.
            Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("The King's Arena\n\nUnlocks at Fame level {0}".Localise("ARENA_FAME_LOCK"), fameLevelRequired + 1), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
            });
        }
        else if (Singleton<Session>.Instance.Player.Cheater)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("SERVER_CHEATER_ARENA_LOCKED".Localise(), true, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
            });
        }
        else
        {
            Pull(() =>
            {
                // No state, or neither a current nor a next event: the arena is closed.
                if (persistence == null || ((persistence.currentEvent == null) && (persistence.nextEvent == null)))
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue("The Arena is currently closed".Localise("ARENA_CLOSED"), true, new List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
                    });
                }
                else if ((persistence.currentEvent == null) && (persistence.nextEvent != null))
                {
                    // Between events: the player's last event has ended and the next one has not
                    // started.
                    string message = string.Empty;

                    // Events with ranked rewards get a "counting points" message and no reset
                    // here; others show the finished text with the final score.
                    if (PlayerEvent != null && PlayerEvent.RankedRewards != null)
                        message = "ARENA_PREVIOUS_TOURNAMENT_ENDED".Localise() + "\n\n" + "ARENA_COUNTING_POINTS".Localise();
                    else
                    {
                        if ((persistence.currentEvent == null) && (persistence.nextEvent != null))
                            message = "The event has finished! Don't worry though there will be a new one soon!".Localise("ARENA_EVENT_FINISHED_NEXT_EVENT");
                        else if ((persistence.currentEvent == null) && (persistence.nextEvent == null))
                            message = "The event has finished!".Localise("ARENA_EVENT_FINISHED_NO_NEXT_EVENT");

                        if (PlayerEvent != null)
                            message += "\n" + string.Format("Final score: {0} / {1}".Localise("ARENA_FINAL_SCORE"), Pit.Instance.Score, PlayerEvent.MaxScore);
                    }

                    Singleton<MessageBoxManager>.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonDataAction("FE_OK".Localise(), (MessageBox.ButtonData o) =>
                        {
                            // The reset only runs for events without ranked rewards, which keeps
                            // the player's event alive for a later reward collection.
                            if (PlayerEvent == null || PlayerEvent.RankedRewards == null)
                                OnReset(false);
                        }, MessageBox.ButtonData.ButtonType.Generic),
                    });

                    // The next event's detail screen is opened alongside the message box.
                    Singleton<PitEventUI>.Instance.PitEvent = NextEvent;

                    Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                }
                else if (persistence.currentEvent != persistence.playerEvent)
                {
                    // The player still belongs to an earlier event; with ranked rewards the
                    // results screen is shown and the reset waits until they are collected.
                    if (PlayerEvent && PlayerEvent.RankedRewards)
                    {
                        Singleton<PitEventUI>.Instance.PitEvent = PlayerEvent;
                        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("ShowResults");

                        Singleton<PitEventUI>.Instance.OnCollectRewards = () =>
                        {
                            // The reward is looked up by the player's rank in that event; only
                            // after it is granted does the current event show and the reset run.
                            PlayerEvent.RankedRewards.GiveReward(persistence.playerEventRank, () =>
                            {
                                Singleton<PitEventUI>.Instance.PitEvent = CurrentEvent;
                                Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");

                                OnReset(true);
                            });
                        };
                    }
                    else if (persistence.playerEvent != null)
                    {
                        // An earlier event without ranked rewards is simply reset, and the reset
                        // reopens this flow.
                        OnReset(true);
                    }
                    else
                    {
                        // The player has not joined any event yet, so both the current event's
                        // detail screen and the main arena screen are activated.
                        Singleton<PitEventUI>.Instance.PitEvent = CurrentEvent;
                        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                        Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                    }
                }
                else
                {
                    // The player is in the current event, so the main screen opens directly.
                    Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                }
            });
        }
    }

    /// <summary>
    /// Loads the arena windows and the card icons of the shown event, inserting the windows next to
    /// the team order window in the game mode list.
    /// </summary>
    private IEnumerator LoadUI()
    {
        // Forces a garbage collection before the downloads start.
        GC.Collect();

        // Becomes the team order window's sibling index, or the child count when it is not found.
        int team_order_index = 0;

        foreach (Transform child in Singleton<FrontEnd>.Instance.gameModeWindows.transform)
        {
            if (child == Singleton<FrontEnd>.Instance.teamOrderWindow.transform)
                break;

            team_order_index += 1;
        }

        // The existing NoMoreKeysPit window supplies the buy-key controls wired into PitUI once it
        // is created.
        BuyMoreKeysUI buyMore = null;
        foreach (Transform child in Singleton<FrontEnd>.Instance.gameModeWindows.transform)
        {
            if (child.name == "NoMoreKeysPit")
            {
                buyMore = child.GetComponent<BuyMoreKeysUI>();
                break;
            }
        }

        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        if (Singleton<PitUI>.Instance == null)
        {
            loader.AddReference(mainUI, () =>
            {
                GameObject o = UnityEngine.Object.Instantiate(mainUI.GetReference());
                o.transform.SetParent(Singleton<FrontEnd>.Instance.gameModeWindows.transform, false);
                // Inserted at the team order window's index, so the main window sits just before
                // it.
                o.transform.SetSiblingIndex(team_order_index);
                if (buyMore && Singleton<PitUI>.Instance)
                {
                    Singleton<PitUI>.Instance.okButton = buyMore.okButton;
                    Singleton<PitUI>.Instance.buyKeyButton = buyMore.buyKeyButton;
                    Singleton<PitUI>.Instance.getExtraKeyUI = buyMore.gameObject;
                    Singleton<PitUI>.Instance.getExtraKeyText = buyMore.buyKeyText;
                    Singleton<PitUI>.Instance.keyPrice = buyMore.keyPriceText;
                }
            });
        }

        if (Singleton<PitEventUI>.Instance == null)
        {
            loader.AddReference(eventDetailUI, () =>
            {
                GameObject o = UnityEngine.Object.Instantiate(eventDetailUI.GetReference());
                o.transform.SetParent(Singleton<FrontEnd>.Instance.gameModeWindows.transform, false);
                // With the main window inserted at team_order_index, the team order window moves
                // up one place, so this index puts the event window right after it.
                o.transform.SetSiblingIndex(team_order_index + 2);
            });
        }

        // Only one event's card icons are loaded: the current event's, or the next event's when
        // nothing is running.
        if (CurrentEvent != null)
        {
            foreach (Card card in CurrentEvent.Cards)
                loader.AddReference(card.OnDemandIconImage);
        }
        else if (NextEvent != null)
        {
            foreach (Card card in NextEvent.Cards)
                loader.AddReference(card.OnDemandIconImage);
        }

        loader.Load();

        // Update returning false means a download failed: the session's state machine gets
        // DownloadFailed and loadingError tells OnPulled to stop.
        while (!loader.HasLoaded)
        {
            if (loader.Update())
            {
                if (loader.HasLoaded)
                    break;
                else
                    yield return new WaitForEndOfFrame();
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                loadingError = true;
                yield break;
            }
        }

        yield return new WaitForEndOfFrame();
    }

    /// <summary>
    /// Tears the arena UI down; the callback runs synchronously before the coroutine first yields.
    /// </summary>
    public void UnloadUI(Action on_complete)
    {
        StartCoroutine(UnloadUICoroutine(on_complete));
    }

    private IEnumerator UnloadUICoroutine(Action on_complete)
    {
        // Both UI singletons must exist here, since their game objects are destroyed without a
        // check.
        UnityEngine.Object.Destroy(Singleton<PitUI>.Instance.gameObject);
        UnityEngine.Object.Destroy(Singleton<PitEventUI>.Instance.gameObject);

        mainUI.Unload(true);
        eventDetailUI.Unload(true);

        // Frees the same card icons LoadUI chose: the current event's, else the next event's.
        if (persistence != null)
        {
            if (persistence.currentEvent != null)
            {
                foreach (Card card in CurrentEvent.Cards)
                    card.OnDemandIconImage.Unload(true);
            }
            else if (persistence.nextEvent != null)
            {
                foreach (Card card in NextEvent.Cards)
                    card.OnDemandIconImage.Unload(true);
            }
        }

        // Runs in the same frame as Destroy; Unity defers destruction to the end of the frame, so
        // the callback can still read the destroyed windows.
        if (on_complete != null)
            on_complete();

        // Waiting a frame lets the deferred destruction finish before unused assets are released.
        yield return new WaitForEndOfFrame();
        Resources.UnloadUnusedAssets();
    }

    private enum EventObjectManagementAction
    {
        None,
        Create,
        Destroy,
        Replace
    };

    /// <summary>
    /// Compares a slot's instantiated event with the id just pulled: a null id with an object means
    /// Destroy, an id with no object Create, a different id Replace, and a matching id None.
    /// </summary>
    private EventObjectManagementAction GetEventObjectManagementAction(int target_id, string new_id)
    {
        PitEvent current_event = null;
        EventObjectManagementAction action = EventObjectManagementAction.None;

        switch (target_id)
        {
            case 1:
                current_event = currentEvent;
                break;

            case 2:
                current_event = nextEvent;
                break;

            case 0:
                current_event = playerEvent;
                break;
        }

        if (new_id == null)
        {
            if (current_event != null)
                action = EventObjectManagementAction.Destroy;
        }
        else if (current_event == null)
            action = EventObjectManagementAction.Create;
        else if (current_event.Id != new_id)
            action = EventObjectManagementAction.Replace;

        return action;
    }

    /// <summary>
    /// Second half of Pull: downloads the prefabs of events that must be created or replaced,
    /// builds the event objects, reschedules notifications and, when a callback is given, loads the
    /// UI before invoking it.
    /// </summary>
    private IEnumerator OnPulled(Action on_pulled)
    {
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();

        // Only Create and Replace need a download; a missing on-demand resource is skipped here
        // and leaves the slot empty later.
        if (GetEventObjectManagementAction(CURRENT_EVENT, persistence.currentEvent) == EventObjectManagementAction.Create || GetEventObjectManagementAction(CURRENT_EVENT, persistence.currentEvent) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<PitEvent>(persistence.currentEvent);
            if (ocr != null)
                loader.AddReference(ocr);
        }

        if (GetEventObjectManagementAction(NEXT_EVENT, persistence.nextEvent) == EventObjectManagementAction.Create || GetEventObjectManagementAction(NEXT_EVENT, persistence.nextEvent) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<PitEvent>(persistence.nextEvent);
            if (ocr != null)
                loader.AddReference(ocr);
        }

        if (GetEventObjectManagementAction(PLAYER_EVENT, persistence.playerEvent) == EventObjectManagementAction.Create || GetEventObjectManagementAction(PLAYER_EVENT, persistence.playerEvent) == EventObjectManagementAction.Replace)
        {
            OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<PitEvent>(persistence.playerEvent);
            if (ocr != null)
                loader.AddReference(ocr);
        }

        loader.Load();

        // A failed download ends the coroutine before any event object is built or notification
        // rescheduled.
        while (!loader.HasLoaded)
        {
            if (loader.Update())
            {
                if (loader.HasLoaded)
                    break;
                else
                    yield return new WaitForEndOfFrame();
            }
            else
            {
                Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
                loadingError = true;
                yield break;
            }
        }

        // Runs only after the loader finishes, since creation reads the downloaded prefab through
        // GetReference.
        CreateEventObjectIfNeeded(CURRENT_EVENT, persistence.currentEvent);
        CreateEventObjectIfNeeded(NEXT_EVENT, persistence.nextEvent);
        CreateEventObjectIfNeeded(PLAYER_EVENT, persistence.playerEvent);

        ScheduleNotifications();

        // Callers without a callback, such as timer expiry, skip the UI load and never touched the
        // connecting overlay.
        if (on_pulled != null)
        {
            loadingError = false;

            yield return StartCoroutine(LoadUI());

            // The overlay pushed in Pull is popped only on success; after a failure it stays up
            // for the DownloadFailed state.
            if (!loadingError)
            {
                Singleton<ConnectingUI>.Instance.Pop();
                on_pulled();
            }
        }
    }

    /// <summary>
    /// Fetches the player's arena state; with a callback, the connecting overlay is pushed here and
    /// popped in OnPulled after the UI has loaded.
    /// </summary>
    public void Pull(Action on_pulled = null)
    {
        if (on_pulled != null)
            Singleton<ConnectingUI>.Instance.Push();

        string query = string.Format("v1/player/pit?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);

        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(query)), HTTPMethods.Get, delegate(HTTPRequest req, HTTPResponse res)
        {
            APPDebug.Log(APPDebug.Category.HTTP, res.DataAsText);

            // The response replaces the whole persistence object, so local timer progress and
            // score changes are overwritten by the server's values.
            persistence = JsonConvert.DeserializeObject<PitPersistence>(res.DataAsText);

            PauseWinStreakTimer = false;

            // An event id without a known on-demand resource is dropped, so later logic treats the
            // player as having no event.
            if (persistence.playerEvent != null && Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<PitEvent>(persistence.playerEvent) == null)
                persistence.playerEvent = null;

            StartCoroutine(OnPulled(on_pulled));
        });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request);
    }

    /// <summary>
    /// Applies the same Destroy, Create or Replace decision as GetEventObjectManagementAction: the
    /// old object is destroyed, then a copy of the loaded prefab is instantiated under this object
    /// and stored in the slot field.
    /// </summary>
    private void CreateEventObjectIfNeeded(int target_id, string new_id)
    {
        PitEvent current_event = null;

        switch (target_id)
        {
            case 1:
                current_event = currentEvent;
                break;

            case 2:
                current_event = nextEvent;
                break;

            case 0:
                current_event = playerEvent;
                break;
        }

        bool doDestroy = false;
        bool doCreate = false;

        if (new_id == null)
        {
            if (current_event != null)
                doDestroy = true;
        }
        else if (current_event == null)
            doCreate = true;
        else if (current_event.Id != new_id)
        {
            doDestroy = true;
            doCreate = true;
        }

        if (doDestroy)
        {
            Destroy(current_event.gameObject);
            current_event = null;
        }

        if (doCreate)
        {
            OnDemandConfigResource oc = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<PitEvent>(new_id);
            // If the prefab is not loaded, nothing is created; after a Replace the slot stays
            // null.
            if (oc != null && oc.GetReference() != null)
            {
                PitEvent pe = oc.GetReference().GetComponent<PitEvent>();
                GameObject go = Instantiate(pe.gameObject);
                go.transform.SetParent(transform);

                switch (target_id)
                {
                    case 1:
                        current_event = currentEvent = go.GetComponent<PitEvent>();
                        break;

                    case 2:
                        current_event = nextEvent = go.GetComponent<PitEvent>();
                        break;

                    case 0:
                        current_event = playerEvent = go.GetComponent<PitEvent>();
                        break;
                }

                // Rewards are instantiated on the fresh copy, not on the prefab.
                current_event.InstantiateRewards();
            }
        }
    }

    /// <summary>
    /// Starts a battle if the player has a key; at zero or below the main window switches to its
    /// GetExtraKey state instead.
    /// </summary>
    public void Enter()
    {
        if (persistence.stamina <= 0)
        {
            Singleton<PitUI>.Instance.GetComponent<StateMachine>().SendEvent("GetExtraKey");
        }
        else
        {
            // The arena UI is unloaded first; the battle is set up in the callback, which still
            // runs in the same frame, so PitUI can still be asked for the auto-battle setting.
            UnloadUI(() =>
            {
                // Tells the server which archetypes enter, by id; the validator only logs and
                // accepts the reply.
                CommandManager.Command enter = new CommandManager.Command();
                enter.cmd = "pit_enter";

                List<string> archetypes = new List<string>();

                foreach (var teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
                    archetypes.Add(teamMember.Archetype.Id);

                enter.args.Add("archetypes", archetypes);

                CommandManager.Packet p = new CommandManager.Packet();
                p.commands.Add(enter);

                p.validate = delegate(object command_response)
                {
                    APPDebug.Log(APPDebug.Category.HTTP, "Server  response: " + command_response);
                    return true;
                };

                Singleton<CommandManager>.Instance.AddPacket(p);

                // DungeonFlow is configured with the arena scene, mode, dungeon and selected team
                // before the crawl and dungeon are started.
                Singleton<DungeonFlow>.Instance.SceneName = sceneName;
                Singleton<DungeonFlow>.Instance.GameMode = DungeonFlow.EGameMode.Pit;
                Singleton<DungeonFlow>.Instance.Dungeon = dungeon;
                Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(2);

                bool isAutoBattle = Singleton<PitUI>.Instance.IsAutoBattle();

                foreach (var teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
                {
                    Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(teamMember.Archetype, isAutoBattle);
                    Singleton<BragManager>.Instance.OnArchetypeChosen(teamMember.Archetype);
                }

                Singleton<FrontEnd>.Instance.StartDungeonCrawl();
                Singleton<DungeonFlow>.Instance.StartDungeon();

                Quit = false;

                Analytics.OnPitStart(isAutoBattle);
            });
        }
    }

    /// <summary>
    /// Gem price of the next refill: the staminaCost value at the number of refills already bought,
    /// so the first purchase uses level 0.
    /// </summary>
    public int ExtraStaminaCost
    {
        get { return (persistence == null) ? 0 : staminaCost.ComputeLevelValue(persistence.purchasedStamina); }
    }

    /// <summary>
    /// Gems are checked locally before the command is sent; without enough, a message box offers
    /// the gem shop.
    /// </summary>
    public void RefillStamina()
    {
        if (Singleton<Session>.Instance.Player.Gems >= ExtraStaminaCost)
        {
            Singleton<ConnectingUI>.Instance.Push();

            CommandManager.Command refill = new CommandManager.Command();
            refill.cmd = "pit_buy_attempt";

            CommandManager.Packet p = new CommandManager.Packet();
            p.commands.Add(refill);

            p.validate = delegate(object command_response)
            {
                APPDebug.Log(APPDebug.Category.HTTP, "Server  response: " + command_response);

                Singleton<ConnectingUI>.Instance.Pop();
                // Gems and analytics read ExtraStaminaCost before purchasedStamina is incremented,
                // so the player pays the current price; incrementing first would charge the next
                // level's price.
                Singleton<Session>.Instance.Player.Gems -= ExtraStaminaCost;
                Singleton<Session>.Instance.Player.TotalGemsSpent += ExtraStaminaCost;
                // Logs the keys gained as MaxStamina minus current stamina, read before stamina is
                // set to the cap.
                Analytics.OnRefillPitStamina(ExtraStaminaCost, MaxStamina - persistence.stamina);
                persistence.stamina = MaxStamina;
                persistence.purchasedStamina++;
                Singleton<PitUI>.Instance.GetComponentInChildren<StateMachine>().SendEvent("Back");

                return true;
            };

            Singleton<CommandManager>.Instance.AddPacket(p);
        }
        else
        {
            Singleton<MessageBoxManager>.Instance.Enqueue("NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), (MessageBox.ButtonData o) =>
                {
                    Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "kings_arena");
                }, MessageBox.ButtonData.ButtonType.Generic),
                new MessageBox.ButtonDataAction("FE_NO".Localise(), (MessageBox.ButtonData o) =>
                {
                    // Do nothing
                }, MessageBox.ButtonData.ButtonType.Cancel),
            });
        }
    }

    /// <summary>
    /// Open at the required fame level or above, and also for a player who already has an event
    /// object.
    /// </summary>
    public bool IsUnlocked()
    {
        return fameLevelRequired <= Singleton<Session>.Instance.Player.FameLevel || PlayerEvent != null;
    }

    /// <summary>
    /// Reports the team that left the battle; SendImmediate is used where win and lose queue with
    /// AddPacket, and any reply is accepted.
    /// </summary>
    public void OnQuit()
    {
        CommandManager.Command pitQuit = new CommandManager.Command();
        pitQuit.cmd = "pit_quit";

        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        pitQuit.args.Add("archetypes", archetypes);

        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(pitQuit);

        p.validate = delegate(object response)
        {
            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(p);
    }

    /// <summary>
    /// Reports a win and applies the server's reply; the callback runs after the local score,
    /// streak and rank are updated.
    /// </summary>
    public void OnWin(Action lambda)
    {
        CommandManager.Command pitWin = new CommandManager.Command();
        pitWin.cmd = "pit_win";

        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        pitWin.args.Add("archetypes", archetypes);
        pitWin.args.Add("opponent", Opponent.playerId);
        pitWin.args.Add("difficulty", Opponent.difficulty);
        // The remaining streak time is sent with the win.
        pitWin.args.Add("secondsToWinStreakEnd", Pit.Instance.SecondsToWinStreakEnd);

        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(pitWin);

        p.validate = delegate(object response)
        {
            APPDebug.Log(APPDebug.Category.HTTP, "Server  response: " + response);

            JArray arr = response as JArray;
            // The reply is read as an array whose first element carries a resp object with points,
            // win_streak, rank, opponent_score and opponent_rank.
            JObject respData = arr[0]["resp"] as JObject;
            int points = (int)respData["points"];
            int winStreak = (int)respData["win_streak"];
            int rank = (int)respData["rank"];
            int op_score = (int)respData["opponent_score"];
            int op_rank = (int)respData["opponent_rank"];

            milestoneRewardsController.IncrementScore(points);
            persistence.score += points;
            LastMatchPoints = points;
            persistence.winStreak = winStreak;
            // The reply's rank is stored as the player's event rank, not the current-event rank
            // read by Rank.
            persistence.playerEventRank = rank;

            Singleton<QuestManager>.Instance.OnPitVictory();

            Analytics.OnPitWin(op_rank, op_score);

            Singleton<ConnectingUI>.Instance.Pop();

            lambda();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(p);
        // The overlay is pushed after queuing and popped in the validator once the reply arrives.
        Singleton<ConnectingUI>.Instance.Push();
    }

    /// <summary>
    /// Same flow as OnWin, except no streak time is sent and the streak is reset locally rather
    /// than taken from the reply.
    /// </summary>
    public void OnLose(Action lambda)
    {
        CommandManager.Command pitLose = new CommandManager.Command();
        pitLose.cmd = "pit_lose";

        List<string> archetypes = new List<string>();
        Singleton<DungeonFlow>.Instance.PlayerTeam.Members.ForEach(x => archetypes.Add(x.Archetype.Id));
        pitLose.args.Add("archetypes", archetypes);
        pitLose.args.Add("opponent", Opponent.playerId);
        pitLose.args.Add("difficulty", Opponent.difficulty);

        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(pitLose);

        p.validate = delegate(object response)
        {
            APPDebug.Log(APPDebug.Category.HTTP, "Server  response: " + response);

            JArray arr = response as JArray;
            JObject respData = arr[0]["resp"] as JObject;
            int points = (int)respData["points"];
            int rank = (int)respData["rank"];
            int op_score = (int)respData["opponent_score"];
            int op_rank = (int)respData["opponent_rank"];

            milestoneRewardsController.IncrementScore(points);
            persistence.score += points;
            persistence.playerEventRank = rank;
            LastMatchPoints = points;

            // The streak is kept in PreviousWinStreak before being zeroed so the lost value can
            // still be shown.
            PreviousWinStreak = persistence.winStreak;
            persistence.winStreak = 0;

            Singleton<QuestManager>.Instance.OnPitDefeat();

            Analytics.OnPitLose(op_rank, op_score);

            Singleton<ConnectingUI>.Instance.Pop();

            lambda();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(p);
        Singleton<ConnectingUI>.Instance.Push();
    }

    /// <summary>
    /// Asks the server to reset the player's arena state, then reopens the arena through ShowUI,
    /// which pulls fresh state, or only pulls when show_ui is false.
    /// </summary>
    public void OnReset(bool show_ui)
    {
        CommandManager.Command pitReset = new CommandManager.Command();
        pitReset.cmd = "pit_reset";

        CommandManager.Packet p = new CommandManager.Packet();
        p.commands.Add(pitReset);

        p.validate = delegate(object response)
        {
            APPDebug.Log(APPDebug.Category.HTTP, "Server  response: " + response);

            if (show_ui)
                ShowUI();
            else
                Pull();

            return true;
        };

        Singleton<CommandManager>.Instance.AddPacket(p);
    }
}
