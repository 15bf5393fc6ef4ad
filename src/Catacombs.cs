/*
 * Runs a multi-floor dungeon mode in which each configured level holds an ordered list of
 * dungeons, milestone rewards and a failure reward, stored in config as parallel id lists. Player
 * progress (attempts left, timers, best scores, completed levels and any running attempt) is
 * fetched by Pull and applied by CopyFromPersistence, which also reschedules local notifications.
 * Enter spends an attempt and queues a "catacombs_enter" command. Each cleared dungeon then goes
 * through OnDungeonComplete, which either moves to the next dungeon with "catacombs_update" or
 * finishes with "catacombs_win"; OnLose sends "catacombs_lose". Most properties read the floor
 * from Level, but a set currentAttempt overrides it, and ChooseLevel swaps reward child objects
 * and reseeds the milestone controller a frame later.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BestHTTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Converters;
using AdvancedInspector;

public class Catacombs : Singleton<Catacombs>, IConfigResource
{
    /// <summary>
    /// Best score per level index. CopyFromPersistence replaces the whole dictionary with the
    /// server's, and MaxScore and GetMaxScore return 0 for a level with no entry.
    /// </summary>
    private Dictionary<int, int> maxScores = new Dictionary<int, int>();
    /// <summary>
    /// Indices of finished levels. CopyFromPersistence and NextDungeon only add to this set and
    /// nothing here removes entries, so it grows across pulls.
    /// </summary>
    private HashSet<int> completedLevels = new HashSet<int>();
    
    /// <summary>
    /// One floor of the mode. Each JsonIgnore object list is rebuilt from its id list on load, so
    /// the pairs must stay in step: GetConfig fills the ids from the objects, and LoadConfig fills
    /// the objects from the ids.
    /// </summary>
    [Serializable]
    public class CatacombsLevel
    {
        [JsonIgnore]
        public List<MilestoneReward> milestones;
        [HideInInspector]
        public List<string> milestoneIds;
        [JsonIgnore]
        public CatacombsFailureReward failureReward;
        [HideInInspector]
        public string failureRewardId;
        [JsonIgnore]
        public List<DungeonBase> dungeons;
        [HideInInspector]
        public List<string> dungeonIds;
        public string name;
        public int fameLevelRequired;
        public int gemCost;
        /// <summary>
        /// Enter and NextDungeon cap this at 2 when they build the team, so a value of 3 still
        /// gives a two-member party and a value of 1 gives one.
        /// </summary>
        public int partySize;
        
        /// <summary>
        /// The inspector offers only the names returned by Restrict. This scene is used for every
        /// dungeon of the level except one that sets overrideScene.
        /// </summary>
        [Restrict("Restrict")]
        public string sceneName;

        /// <summary>
        /// Supplies the allowed choices for the Restrict attribute on sceneName.
        /// </summary>
        private List<string> Restrict()
        {
            return DungeonScenesEnum.SceneNames;
        }
    }

    /// <summary>
    /// Gate for the whole mode, compared with the player's FameLevel. The locked message shows this
    /// value plus one, so 4 reads "Unlocks at Fame level 5".
    /// </summary>
    public int fameLevelRequired;
    /// <summary>
    /// ScheduleNotifications schedules the key notification only while attemptsLeft is below this
    /// value.
    /// </summary>
    public int dailyAttempts;
    public List<CatacombsLevel> levels;

    /// <summary>
    /// Score the milestone controller is seeded with: the running attempt's score, or 0 when there
    /// is none.
    /// </summary>
    private int PreviousScore { get; set; }
    private int Score { get; set; }
    /// <summary>
    /// Index into levels for the selected floor, or -1 when none is selected. Awake sets -1, and
    /// ChooseLevel does nothing when asked for the value already held.
    /// </summary>
    public int Level { get; set; }
    /// <summary>
    /// Read and cleared by ActivateUI, which shows results once before resuming an in-progress
    /// attempt.
    /// </summary>
    public bool ShouldDisplayRewardsFirst { get; set; }

    #region Attempt
    /// <summary>
    /// ActivateUI maps InProgress, Lost and Won to the "Activate", "Defeat" and "Victory" UI
    /// events.
    /// </summary>
    public enum AttemptState
    {
        InProgress,
        Won,
        Lost
    }

    /// <summary>
    /// Runtime form of an attempt, holding object references. archetypes and archetypeHealthValues
    /// are parallel lists: health entry i belongs to archetype i, and code throughout looks a slot
    /// up by IndexOf on archetypes.
    /// </summary>
    public class AttemptData
    {
        public int level;
        public List<Archetype> archetypes = new List<Archetype>();
        public List<int> archetypeHealthValues = new List<int>();
        public DungeonBase dungeon;
        /// <summary>
        /// Number of dungeons cleared in this attempt. OnDungeonComplete increments it, and the
        /// wave totals sum the room counts of Dungeons[0] up to score - 1.
        /// </summary>
        public int score;
        public bool gemAttempt;
        /// <summary>
        /// Serialised as the member's name rather than its number.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public AttemptState state;
        /// <summary>
        /// Filled from the "time_stamp" field of the enter reply, when that field is present.
        /// </summary>
        public long timeStamp;

        /// <summary>
        /// Converts to the id-based form sent in "catacombs_enter" and "catacombs_update". The
        /// dungeon and archetypes become Id strings and health values go into the new object's own
        /// list. state is not assigned, so the result holds the enum default, InProgress.
        /// </summary>
        public AttemptDataPersistence GetPersistence()
        {
            AttemptDataPersistence p = new AttemptDataPersistence();

            p.dungeon = dungeon.Id;
            p.level = level;
            foreach (Archetype a in archetypes)
                p.archetypes.Add(a.Id);
            foreach (int h in archetypeHealthValues)
                p.archetypeHealthValues.Add(h);
            p.score = score;
            p.gemAttempt = gemAttempt;

            p.timeStamp = timeStamp;

            return p;
        }
    }

    /// <summary>
    /// Id-based mirror of AttemptData as exchanged with the server; CopyFromPersistence turns it
    /// back into object references.
    /// </summary>
    public class AttemptDataPersistence
    {
        public int level;
        public List<string> archetypes = new List<string>();
        public List<int> archetypeHealthValues = new List<int>();
        public string dungeon;
        public int score;
        public bool gemAttempt;
        public AttemptState state;
        public long timeStamp;
    }
    #endregion

    #region IConfigResource implementation

    /// <summary>
    /// Exports the component's values, creating a CatacombsConfig when o is null. c.levels is the
    /// same list and the same level objects as this component's levels, so filling the id lists
    /// also writes them into this component's own data.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new CatacombsConfig();
        CatacombsConfig c = o as CatacombsConfig;
        c.fameLevelRequired = fameLevelRequired;
        c.dailyAttempts = dailyAttempts;
        c.levels = levels;
        // Json.Net doesn't serialize inherited fields so create mirrored lists of their ids
        foreach (CatacombsLevel level in c.levels)
        {
            // Each id list is created fresh on every export, so calling this repeatedly does not
            // pile up duplicate ids.
            level.dungeonIds = new List<string>();
            level.dungeons.ForEach(x => level.dungeonIds.Add(x.Id));

            level.milestoneIds = new List<string>();
            level.milestones.ForEach(x => level.milestoneIds.Add(x.Id));

            // Each level must have a failureReward here, because its Id is read directly.
            level.failureRewardId = level.failureReward.Id;
        }
    }

    /// <summary>
    /// Serialised shape used by the config and patch systems; it mirrors the component's three
    /// public settings.
    /// </summary>
    private class CatacombsConfig : ConfigBase
    {
        public int fameLevelRequired;
        public int dailyAttempts;
        public List<CatacombsLevel> levels;
    }

    /// <summary>
    /// Copies the settings, then turns ids back into objects through ConfigResourceManager. A
    /// missing dungeon or milestone id is logged, but null is still added so list positions keep
    /// matching the id lists. A missing failure reward id is not logged and leaves failureReward
    /// null.
    /// </summary>
    public void LoadConfig(object o)
    {
        CatacombsConfig c = o as CatacombsConfig;
        fameLevelRequired = c.fameLevelRequired;
        dailyAttempts = c.dailyAttempts;
        levels = c.levels;
        // Json.Net doesn't serialize inherited fields and such object references are null so the second part of the above encoding maps the serialized ids to existing object references
        foreach (CatacombsLevel level in levels)
        {
            level.dungeons = new List<DungeonBase>();
            level.dungeonIds.ForEach(x => { DungeonBase d = Singleton<ConfigResourceManager>.Instance.GetResource<DungeonBase>(x); if (d == null) APPDebug.LogError("Cannot find DungeonBase with id " + x); level.dungeons.Add(d); });
            level.milestones = new List<MilestoneReward>();
            level.milestoneIds.ForEach(x => { MilestoneReward m = Singleton<ConfigResourceManager>.Instance.GetResource<MilestoneReward>(x); if (m == null) APPDebug.LogError("Cannot find MilestoneReward with id " + x); level.milestones.Add(m); });
            level.failureReward = Singleton<ConfigResourceManager>.Instance.GetResource<CatacombsFailureReward>(level.failureRewardId);
        }
    }

    // ConfigId

    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Returns null while no ConfigId has been assigned.
    /// </summary>
    public string Id { get { return configId == null ? null : configId.Value; } }

    /// <summary>
    /// Create a new unique configuration Id.
    /// </summary>
    public void ResetId()
    {
        // making a call to the method has to be explicit for lists
        // otherwise you might be inadvertently creating a new Id by adding a new item to a list
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, so each new component
    /// gets its own id.
    /// </summary>
    private void Reset()
    {
        ResetId();
    }

    #endregion


    /// <summary>
    /// Starts with no selected floor and no attempt, then lets any config patches overwrite the
    /// serialised settings.
    /// </summary>
    protected override void Awake()
    {
        Level = -1;
        base.Awake();
        currentAttempt = null;
        ApplyConfigPatches();
	}

    #region ConfigPatch
    /// <summary>
    /// Patches this component as a CatacombsConfig. Nothing happens when no ConfigPatchManager
    /// exists yet.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<CatacombsConfig>(this, false);
    }
    #endregion

    /// <summary>
    /// Overwritten from the server on every pull. Enter decrements it locally, and BuyExtraAttempt
    /// increments it just before Enter spends it, so a gem purchase leaves the count where it was.
    /// </summary>
    private int attemptsLeft;
    public int AttemptsLeft { get { return attemptsLeft; } }

    /// <summary>
    /// Counted down by DecrementSecondsToMoreAttempts; reaching zero or below triggers a background
    /// Pull.
    /// </summary>
    private int secondsToMoreAttempts;
    public int SecondsToMoreAttempts { get { return secondsToMoreAttempts; } }

    /// <summary>
    /// While this is positive the mode is closed, and ActivateUI shows the cooldown box instead of
    /// opening a floor, unless an attempt is already running.
    /// </summary>
    private int secondsToCooldown;

    public HashSet<int> CompletedLevels
    {
        get { return completedLevels; }
    }

    /// <summary>
    /// Null when no attempt is running. Dungeon, Dungeons, Archetypes, GetHealth, TotalWaves and
    /// TotalDungeons all switch source on this field.
    /// </summary>
    AttemptData currentAttempt;

    // stats
    public int TotalCatacombsDungeonsEntered { get; set; }
    public int TotalCatacombsDungeonsWon { get; set; }

    /// <summary>
    /// Runs after each server copy. The key notification is set for secondsToMoreAttempts from now
    /// only while attempts are below dailyAttempts, and the reopen notification only while a
    /// cooldown is running; otherwise each is removed by its fixed id.
    /// </summary>
    void ScheduleNotifications()
    {
        if (this.attemptsLeft < this.dailyAttempts)
        {
            NotificationManager.Instance.AddLocalNotification("catacombs_keys", "The Gauntlet is calling you once again. Fortune and glory await!".Localise("GAUNTLET_NOTIFICATION_MORE_KEYS"), DateTime.Now.AddSeconds(this.secondsToMoreAttempts));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("catacombs_keys");
        }

        if (this.secondsToCooldown > 0)
        {
            NotificationManager.Instance.AddLocalNotification("catacombs_cooldown", "The Gauntlet has reopened!".Localise("GAUNTLET_NOTIFICATION_REOPENED"), DateTime.Now.AddSeconds(this.secondsToCooldown));
        }
        else
        {
            NotificationManager.Instance.RemoveLocalNotification("catacombs_cooldown");
        }
    }
   
    /// <summary>
    /// Applies a server snapshot. The timers are copied before ScheduleNotifications reads them.
    /// The attempt is then rebuilt from ids. When there is no attempt but a floor is selected, the
    /// milestone controller is reset to a score of 0.
    /// </summary>
    void CopyFromPersistence(CatacombsPersistence persistence)
    {
        attemptsLeft = persistence.attemptsLeft;
        maxScores = persistence.maxScores;
        secondsToMoreAttempts = persistence.secondsToMoreAttempts;
        secondsToCooldown = persistence.secondsToCooldown;
        TotalCatacombsDungeonsEntered = persistence.totalCatacombsDungeonsEntered;
        TotalCatacombsDungeonsWon = persistence.totalCatacombsDungeonsWon;

        foreach (int i in persistence.completedLevels)
            completedLevels.Add(i);

        ScheduleNotifications();

        currentAttempt = null;
        // An attempt with an empty archetype list is treated as no attempt at all.
        if (persistence.currentAttempt != null && persistence.currentAttempt.archetypes.Count > 0)
        {
            currentAttempt = new AttemptData();
            currentAttempt.dungeon = ConfigResourceManager.Instance.GetResource<DungeonBase>(persistence.currentAttempt.dungeon);
            foreach (string archetype_id in persistence.currentAttempt.archetypes)
            {
                // List.Find returns null when the player no longer has an archetype with this Id.
                // That null is still added, which keeps positions aligned with
                // archetypeHealthValues.
                Archetype archetype = Session.Instance.Player.Archetypes.Find(x => x.Id == archetype_id);
                currentAttempt.archetypes.Add(archetype);
            }
            foreach (int h in persistence.currentAttempt.archetypeHealthValues)
                currentAttempt.archetypeHealthValues.Add(h);
            currentAttempt.score = persistence.currentAttempt.score;
            currentAttempt.level = persistence.currentAttempt.level;
            // reset_level is false, so Level stays on the attempt's floor. The milestone
            // controller reads currentAttempt.score at end of frame, and by then score has been
            // set above.
            ChooseLevel (currentAttempt.level, false);
            currentAttempt.gemAttempt = persistence.currentAttempt.gemAttempt;
            currentAttempt.state = persistence.currentAttempt.state;

            currentAttempt.timeStamp = persistence.currentAttempt.timeStamp;
        }
        else if (Level != -1)
        {
            PreviousScore = 0;
            GetComponent<MilestoneRewardsController>().Initialise (Milestones, PreviousScore, TotalDungeons, true);
            GetComponent<MilestoneRewardsController>().Score = PreviousScore;
        }
    }

    /// <summary>
    /// Reads the reward copies that InitialiseRewards put under this object, not the config list,
    /// so it reflects whichever floor was last chosen.
    /// </summary>
    List<MilestoneReward> Milestones
    {
        get { return GetComponentsInChildren<MilestoneReward>().ToList<MilestoneReward>(); }
    }

    CatacombsFailureReward FailureReward
    {
        get { return GetComponentInChildren<CatacombsFailureReward>(); }
    }

    /// <summary>
    /// Instantiates CurrentLevel's failure reward and milestone prefabs as children of this object.
    /// Level must be a valid index.
    /// </summary>
    void InitialiseRewards()
    {
        GameObject failureReward = Instantiate(CurrentLevel.failureReward.gameObject);
        failureReward.transform.SetParent(transform);
        foreach (MilestoneReward m in CurrentLevel.milestones)
        {
            GameObject currentMilestoneReward = Instantiate(m.gameObject);
            currentMilestoneReward.transform.SetParent(transform);
        }
    }

    /// <summary>
    /// Destroys every child failure-reward and milestone object. Unity defers Destroy to the end of
    /// the update loop, so these objects still appear in GetComponentsInChildren for the rest of
    /// the frame.
    /// </summary>
    void ClearRewards()
    {
        foreach (CatacombsFailureReward m in GetComponentsInChildren<CatacombsFailureReward>())
        {
            Destroy(m.gameObject);
        }
        foreach (MilestoneReward m in GetComponentsInChildren<MilestoneReward>())
        {
            Destroy(m.gameObject);
        }
    }

    /// <summary>
    /// Adds a RealtimeManager and registers both countdowns with it. Each callback receives a
    /// number of seconds, which it subtracts.
    /// </summary>
    void Start()
    {
        RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(DecrementSecondsToMoreAttempts);
        realtimeManager.Add(DecrementSecondsToCooldown);
    }

    /// <summary>
    /// Unlike the cooldown countdown, this has no early return. While the value stays at or below
    /// zero, each tick calls Pull again until a pull brings a positive value from the server.
    /// </summary>
    void DecrementSecondsToMoreAttempts(int seconds)
    {
        secondsToMoreAttempts -= seconds;
        if (secondsToMoreAttempts <= 0 && Singleton<FrontEnd>.Instance != null)
        {
            // An open out-of-keys screen is sent "Back" before the refresh, since more attempts
            // are expected.
            if (CatacombsUI.Instance != null && CatacombsUI.Instance.GetComponent<StateMachine>().CurrentState == "NotEnoughKeys")
                CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
            Pull(null);
        }

    }

    /// <summary>
    /// Returns early once the cooldown has expired, so the pull fires only on the tick that crosses
    /// zero. For example, 3 seconds left and a 5-second tick gives -2 and one Pull; later ticks
    /// return immediately.
    /// </summary>
    void DecrementSecondsToCooldown(int seconds)
    {
        if (secondsToCooldown <= 0)
            return;

        secondsToCooldown -= seconds;
        if (secondsToCooldown <= 0 && Singleton<FrontEnd>.Instance != null)
        {
            Pull(null);
        }

    }

    public bool IsUnlocked()
    {
        return (fameLevelRequired <= Session.Instance.Player.FameLevel);
    }

    #region Misc
    /// <summary>
    /// Formats the cooldown with TimeSpan's "c" format, so 3725 seconds shows as 01:02:05.
    /// </summary>
    string CooldownString()
    {
        TimeSpan timeSpan = new TimeSpan(0, 0, secondsToCooldown);
        string s = string.Format("The Gauntlet is closed! It will reopen in {0:c}".Localise("GAUNTLET_CLOSED"), timeSpan);
        return s;
    }
    #endregion

    /// <summary>
    /// Below the fame gate this only shows a message. Otherwise it always pulls fresh state with
    /// the spinner first and branches in the callback: resume the existing attempt, show the
    /// cooldown box, or open a floor.
    /// </summary>
    public void ActivateUI(int open_floor = -1)
    {
        if (fameLevelRequired > Session.Instance.Player.FameLevel)
        {
            MessageBoxManager.Instance.Enqueue(string.Format("The Gauntlet\n\nUnlocks at Fame level {0}".Localise("GAUNTLET_FAME_LOCKED"), fameLevelRequired + 1),
                true,
                new List<MessageBox.ButtonData>()
                {
                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
                });
        }
        else
        {
            Pull(() =>
            {
                // Branch order matters: an existing attempt is resumed even while a cooldown is
                // running.
                if (currentAttempt != null)
                {
                    // The milestone controller is seeded from the attempt's score only when it has
                    // no milestones yet, so a controller that is already set up keeps its
                    // progress.
                    if (GetComponent<MilestoneRewardsController>().Milestones == null)
                    {
                        PreviousScore = currentAttempt.score;
                        GetComponent<MilestoneRewardsController>().Initialise(Milestones, PreviousScore, TotalDungeons, true);
                        GetComponent<MilestoneRewardsController>().Score = PreviousScore;
                    }
                    if (Catacombs.Instance.CurrentAttempt.state == AttemptState.InProgress)
                    {
                        CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");

                        if (ShouldDisplayRewardsFirst)
                        {
                            DisplayResults();
                            ShouldDisplayRewardsFirst = false;
                        }
                    }
                    else if (Catacombs.Instance.CurrentAttempt.state == AttemptState.Lost)
                    {
                        CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Defeat");
                    }
                    else if (Catacombs.Instance.CurrentAttempt.state == AttemptState.Won)
                    {
                        CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Victory");
                    }
                }
                else if (secondsToCooldown > 0)
                {
                    MessageBoxManager.Instance.Enqueue(
                        () => { return CooldownString(); },
                        true,
                        new List<MessageBox.ButtonData>()
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic),
                        },
                        new Func<bool>(() => { return secondsToCooldown <= 0; }) // we only want to hide the box if we want to start a new attempt
                        );
                }
                else
                {
                    PreviousScore = 0;

                    CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                    // The default of -1 selects floor 0. A non-negative value also sets the UI's
                    // floor and moves it to the "ChooseLevel" state.
                    if (open_floor >= 0)
                    {
                        Catacombs.Instance.ChooseLevel(open_floor);
                        CatacombsUI.Instance.currentFloor.Level = open_floor;
                        CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("ChooseLevel");
                    }
                    else
                    {
                        ChooseLevel(0);
                    }
                }
            });
        }
    }

    /// <summary>
    /// Sends a GET with the player id and session key, then applies the JSON reply through
    /// CopyFromPersistence. The connecting spinner is pushed and popped only when a callback is
    /// given, so timer and resume pulls run without it.
    /// </summary>
    public void Pull(Action on_pulled)
    {
        if (on_pulled != null)
            ConnectingUI.Instance.Push();
        string uri = string.Format("v1/player/catacombs?player={0}&sessionKey={1}", Session.Instance.PlayerId, Session.Instance.SessionKey);
        HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(uri)), HTTPMethods.Get, (originalRequest, response) =>
                                              {
            if (on_pulled != null)
                ConnectingUI.Instance.Pop();
            APPDebug.Log(APPDebug.Category.COMMS,response.DataAsText);
            CatacombsPersistence p = JsonConvert.DeserializeObject<CatacombsPersistence>(response.DataAsText);

            CopyFromPersistence(p);
            // Runs after the copy, so a reply without an attempt always leaves PreviousScore at 0.
            if (currentAttempt == null)
                PreviousScore = 0;

            if (on_pulled != null)
                on_pulled();
        });

        HTTPRequestManager.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Unity calls this with false when the app resumes. State is refreshed only while the mode's
    /// UI exists and is not in "Inactive".
    /// </summary>
    void OnApplicationPause(bool p)
    {
        if (!p && CatacombsUI.Instance != null && CatacombsUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            Pull(null);
        }
    }

    /// <summary>
    /// Server snapshot as parsed in Pull. maxScores replaces the local dictionary, while
    /// completedLevels is merged into the local set.
    /// </summary>
    private class CatacombsPersistence
    {
        public int attemptsLeft;
        public AttemptDataPersistence currentAttempt;
        public int secondsToMoreAttempts;

        public Dictionary<int, int> maxScores;
        public List<int> completedLevels;
        public int secondsToCooldown;

        public int totalCatacombsDungeonsEntered;
        public int totalCatacombsDungeonsWon;
    }

    /// <summary>
    /// Needs a complete team, plus either an attempt left or an attempt already running. A new
    /// attempt spends one attempt, snapshots the selected team and its current health, starts at
    /// the first dungeon of Level, and queues its packet. Both new and resumed attempts then
    /// configure DungeonFlow and start the crawl.
    /// </summary>
    public void Enter(bool gem_attempt = false)
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                "DC_TEAM_INCOMPLETE".Localise(),
                true,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }
            );
            return;
        }

        // With an attempt already running, entry is allowed even when no attempts are left, and
        // nothing is spent.
        if (attemptsLeft <= 0 && currentAttempt == null)
        {
            CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("NotEnoughKeys");
            return;
        }

        if (currentAttempt == null)
        {
            attemptsLeft--;

            currentAttempt = new AttemptData();
            foreach (TeamOrderWindow.TeamMember a in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
            {
                currentAttempt.archetypes.Add(a.Archetype);
                currentAttempt.archetypeHealthValues.Add(a.Archetype.Health);
            }
            currentAttempt.level = Level;
            // Uses Level, so ChooseLevel must have selected a valid floor before entering.
            currentAttempt.dungeon = levels[Level].dungeons[0]; // first dungeon
            currentAttempt.gemAttempt = gem_attempt;

            CommandManager.Packet packet = new CommandManager.Packet();

            // On a gem attempt the purchase command goes into the same packet ahead of the enter
            // command.
            if (gem_attempt)
            {
                CommandManager.Command buyAttempt = new CommandManager.Command();
                buyAttempt.cmd = "catacombs_buy_attempt";
                buyAttempt.args.Add("level", Level);
                packet.commands.Add(buyAttempt);
                
            }

            CommandManager.Command command = new CommandManager.Command();

            command.cmd = "catacombs_enter";
            command.args.Add("attempt_data", currentAttempt.GetPersistence());
            packet.commands.Add(command);
            packet.validate = (object response) =>
            {
                APPDebug.Log(APPDebug.Category.COMMS,"Server  response: " + response);
                if (gem_attempt)
                {
                    Analytics.OnBuyCatacombsKey(Catacombs.Instance.CurrentLevel.gemCost);
                }
                JArray responses = response as JArray;
                // Only the first entry of the reply array is checked for "time_stamp"; if the key
                // is absent, timeStamp keeps its current value.
                JObject resp = responses[0]["resp"] as JObject;
                JToken timeToken = null;
                if (resp.TryGetValue("time_stamp", out timeToken))
                {
                    currentAttempt.timeStamp = (long)resp["time_stamp"];
                }
                
                return true;
            };

            CommandManager.Instance.AddPacket(packet);

        }
        // A new attempt starts at score 0. A resumed one continues from its saved score, which the
        // milestone display uses as its starting point.
        PreviousScore = currentAttempt.score;
        ReceivedRewardsManager.Instance.Clear();
        DungeonFlow.Instance.Dungeon = currentAttempt.dungeon;
        // A dungeon with overrideScene uses its own scene; otherwise the floor's scene is used.
        DungeonFlow.Instance.SceneName = currentAttempt.dungeon.overrideScene ? currentAttempt.dungeon.sceneName : levels[Level].sceneName;
        DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Catacombs;
        DungeonFlow.Instance.PlayerTeam.Initialise(Mathf.Min(CurrentLevel.partySize, 2));
        bool autobattle = CatacombsUI.Instance.IsAutoBattle();
        // With an attempt set, Archetypes is the attempt's list, so members whose stored health
        // has dropped to 0 in earlier dungeons are left out.
        foreach (Archetype archetype in Archetypes)
        {
            if(GetHealth(archetype) > 0)
                DungeonFlow.Instance.PlayerTeam.AddTeamMember(archetype, autobattle);
        }
        FrontEnd.Instance.StartDungeonCrawl();
        DungeonFlow.Instance.StartDungeon();

        Analytics.OnCatacombsEnter(autobattle);
    }

    /// <summary>
    /// Gems are deducted and an attempt is added locally, then Enter(true) spends that attempt and
    /// queues the server purchase. Without enough gems, the player is offered the gem shop instead.
    /// </summary>
    public void BuyExtraAttempt()
    {

        // The price comes from CurrentLevel, so Level must be a valid index here.
        if (Session.Instance.Player.Gems >= Catacombs.Instance.CurrentLevel.gemCost)
        {
            Session.Instance.Player.Gems -= Catacombs.Instance.CurrentLevel.gemCost;
            Session.Instance.Player.TotalGemsSpent += Catacombs.Instance.CurrentLevel.gemCost;
            attemptsLeft++;
            CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
            Enter(true);
        }
        else
        {
            CatacombsUI.Instance.GetComponent<StateMachine>().SendEvent("Back");
            Singleton<MessageBoxManager>.Instance.Enqueue(
                "NOT_ENOUGH_GEMS_USE_SHOP".Localise(), false,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction("FE_YES".Localise(), o =>
                    {
                        Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "gauntlet");
                    }, MessageBox.ButtonData.ButtonType.Generic),
                    new MessageBox.ButtonDataAction("FE_NO".Localise(), o =>
                    {
                    }, MessageBox.ButtonData.ButtonType.Cancel)
                }
                );

        }
    }

    /// <summary>
    /// The caller has already moved currentAttempt to the next dungeon. The command carries that
    /// state, an empty rewards list, the NORMAL difficulty level of the dungeon just cleared (0
    /// when none is passed), and the archetype ids. action runs when the reply is validated.
    /// </summary>
    void SendUpdateToServer(DungeonBase previous_dungeon = null, Action action = null)
    {
        List<string> rewards = new List<string>();
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "catacombs_update";
        command.args.Add("attempt_data", currentAttempt.GetPersistence());
        command.args.Add("rewards", rewards);
        command.args.Add("level", previous_dungeon == null ? 0 : previous_dungeon.GetDifficultyLevel(DungeonBase.EDungeonDifficulty.NORMAL));

        List<string> archetypes = new List<string>();
        currentAttempt.archetypes.ForEach(x => archetypes.Add(x.Id));
        command.args.Add("archetypes", archetypes);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object command_response) =>
        {
            APPDebug.Log(APPDebug.Category.COMMS,"Server  response: " + command_response);
            if (action != null)
                action();

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    public void OnArchetypeDeath(Combatant c)
    {
    }

    /// <summary>
    /// Turns a wave number within the current dungeon into one across the whole floor by adding the
    /// room counts of cleared dungeons. With score 2, room counts 3 and 4, and wave 1, the total is
    /// 8. It then records each team member's health.
    /// </summary>
    public void OnBeatWave(int wave)
    {
        int w = wave;
        for (int i = 0; i < currentAttempt.score; ++i)
        {
            w += Dungeons[i].GetRoomCount();
        }
        QuestManager.Instance.OnBeatCatacombsWave(w, currentAttempt.level);

        foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
        {
            if (member.CurrentState == CombatTeamMember.State.Dead)
            {
                // Every team member must be in currentAttempt.archetypes, since IndexOf finds the
                // slot in the parallel health list. Dead members store 0, members without a
                // combatant keep the archetype's Health, and the rest store live CurrentHealth.
                currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = 0;
            }
            else if (member.Combatant == null)
            {
                currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = member.Archetype.Health;
            }
            else
            {
                currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = member.Combatant.GetComponent<HealthComponent>().CurrentHealth;
            }
        }
    }

    /// <summary>
    /// Marks the attempt lost and shows the spinner. It clears earlier "catacombs" rewards and
    /// grants the failure reward's crafting and feeder-card rewards under that tag before the
    /// server replies. The spinner is popped and action runs in validate.
    /// </summary>
    public void OnLose(Action action)
    {
        currentAttempt.state = AttemptState.Lost;
        ConnectingUI.Instance.Push();
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "catacombs_lose";
        ReceivedRewardsManager.Instance.Clear("catacombs");
        foreach (CraftingMaterialReward reward in
            FailureReward.GetComponents<CraftingMaterialReward>())
        {
            reward.GiveReward("catacombs");
        }
        foreach (FeederCardReward reward in
            FailureReward.GetComponents<FeederCardReward>())
        {
            reward.GiveReward("catacombs");
        }
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object response) =>
        {
            APPDebug.Log(APPDebug.Category.COMMS,"Server  response: " + response);
            ConnectingUI.Instance.Pop();
            action();
            return true;
        };
        CommandManager.Instance.AddPacket(packet);

        Analytics.OnCatacombsLose();
    }

    /// <summary>
    /// After a win with no attempt, the floor is marked completed and the crawl quits. With an
    /// attempt, the dungeon already advanced by OnDungeonComplete is loaded with the surviving
    /// members. A failure always quits.
    /// </summary>
    public void NextDungeon()
    {
        if (DungeonFlow.Instance.Success)
        {
            if (currentAttempt == null)
            {
                completedLevels.Add(Level);
                DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Quit");
            }
            else
            {
                DungeonFlow.Instance.Dungeon = currentAttempt.dungeon;
                // Reads the floor from currentAttempt.level rather than Level, so the attempt's
                // own floor is used.
                DungeonFlow.Instance.SceneName = currentAttempt.dungeon.overrideScene ? currentAttempt.dungeon.sceneName : levels[currentAttempt.level].sceneName;
                DungeonFlow.Instance.PlayerTeam.Initialise(Mathf.Min(CurrentLevel.partySize,2));
                bool autobattle = CatacombsUI.Instance.IsAutoBattle();
                foreach (Archetype archetype in Archetypes)
                {
                    if(GetHealth(archetype) > 0)
                        DungeonFlow.Instance.PlayerTeam.AddTeamMember(archetype, autobattle);
                }
                DungeonFlow.Instance.StartDungeon();
            }
        }
        else
        {
            DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Quit");
        }
    }

    /// <summary>
    /// Order matters here. DungeonIndex is read before the dungeon advances, so it names the one
    /// just cleared. score is incremented before the wave total, so the total includes that
    /// dungeon: after clearing the second dungeon, score is 2 and w sums the rooms of dungeons 0
    /// and 1.
    /// </summary>
    public void OnDungeonComplete(Action action)
    {
        QuestManager.Instance.OnBeatCatacombsDungeon(DungeonIndex, currentAttempt.level);
        currentAttempt.score++;
        Score = currentAttempt.score;
        GetComponent<MilestoneRewardsController>().IncrementScore(1);
      
        Analytics.OnCatacombsBeatDungeon();

        {
            int w = 0;
            for (int i = 0; i < currentAttempt.score; ++i)
            {
                w += Dungeons[i].GetRoomCount();
            }
            QuestManager.Instance.OnBeatCatacombsWave(w, currentAttempt.level);
        }

        {
            foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
            {
                if (member.CurrentState == CombatTeamMember.State.Dead)
                {
                    currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = 0;
                }
                else if (member.Combatant == null)
                {
                    currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = member.Archetype.Health;
                }
                else
                {
                    currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(member.Archetype)] = member.Combatant.GetComponent<HealthComponent>().CurrentHealth;
                }
            }

            ConnectingUI.Instance.Push();
            // The last dungeon is found by reference against the floor's list. Reaching it wins
            // the attempt; otherwise the attempt moves to the next index.
            if (currentAttempt.dungeon == levels[currentAttempt.level].dungeons.Last())
            {
                currentAttempt.state = AttemptState.Won;

                CommandManager.Command command = new CommandManager.Command();
                command.cmd = "catacombs_win";
                CommandManager.Packet packet = new CommandManager.Packet();
                packet.commands.Add(command);
                packet.validate = (object command_response) =>
                {
                    APPDebug.Log(APPDebug.Category.COMMS, "Server  response: " + command_response);
                    ConnectingUI.Instance.Pop();
                    action();
                    return true;
                };
                CommandManager.Instance.AddPacket(packet);

                Analytics.OnCatacombsBeatFloor();

                // No advance happened on this branch, so DungeonIndex is still the final dungeon.
                QuestManager.Instance.OnCollectCatacombsReward(CurrentAttempt.level, DungeonIndex);
            }
            else
            {
                DungeonBase prev = currentAttempt.dungeon;
                // Moves to the following entry; for example, from index 1 of four dungeons to
                // index 2.
                currentAttempt.dungeon = levels[currentAttempt.level].dungeons[levels[currentAttempt.level].dungeons.IndexOf(currentAttempt.dungeon) + 1];
                SendUpdateToServer(prev, () =>
                {

                    ConnectingUI.Instance.Pop();
                    action();
                });
            }
        }
    }

    /// <summary>
    /// Position of the current dungeon in Dungeons, or -1 from IndexOf when it is absent.
    /// </summary>
    public int DungeonIndex
    {
        get { return Dungeons.IndexOf(this.Dungeon); }
    }

    /// <summary>
    /// Without an attempt this is the first dungeon of the floor given by Level.
    /// </summary>
    public DungeonBase Dungeon
    {
        get { return currentAttempt != null ? currentAttempt.dungeon : Dungeons[0]; }
    }

    /// <summary>
    /// The attempt's floor wins over Level whenever an attempt is running.
    /// </summary>
    public List<DungeonBase> Dungeons
    {
        get { return currentAttempt != null ? levels[currentAttempt.level].dungeons : levels[Level].dungeons; }
    }

    public AttemptData CurrentAttempt
    {
        get { return currentAttempt; }
    }

    /// <summary>
    /// Members of the running attempt report their stored health, which may be 0. Everyone else, or
    /// every archetype when there is no attempt, reports Archetype.Health.
    /// </summary>
    public int GetHealth(Archetype a)
    {
        return currentAttempt == null ? a.Health : currentAttempt.archetypes.Contains(a) ? currentAttempt.archetypeHealthValues[currentAttempt.archetypes.IndexOf(a)] : a.Health;
    }

    /// <summary>
    /// First attempt member, in team order, whose stored health is above 0, or null when all are at
    /// 0. A running attempt is required.
    /// </summary>
    Archetype NextArchetype
    {
        get
        {
            for (int i = 0; i < currentAttempt.archetypes.Count; ++i)
            {
                if (currentAttempt.archetypeHealthValues[i] > 0)
                    return currentAttempt.archetypes[i];
            }

            return null;
        }
    }

    /// <summary>
    /// Returns the list itself, not a copy: the attempt's list during an attempt, otherwise the
    /// player's own list.
    /// </summary>
    public List<Archetype> Archetypes
    {
        get
        {
            List<Archetype> l = Session.Instance.Player.Archetypes;
            if (currentAttempt != null)
                l = currentAttempt.archetypes;
            return l;
        }
    }

    /// <summary>
    /// Sums room counts of the active floor. levels[Level] is read before the attempt check, so
    /// Level must be a valid index even while an attempt is running.
    /// </summary>
    public int TotalWaves
    {
        get
        {
            int i = 0;
            CatacombsLevel level = levels[Level];
            if (currentAttempt != null)
                level = levels[currentAttempt.level];

            foreach (DungeonBase d in level.dungeons)
                i += d.GetRoomCount();

            return i;
        }
    }

    /// <summary>
    /// Sums room counts for the given floor index, whatever Level or attempt is current.
    /// </summary>
    public int GetTotalWaves(int level)
    {
        int totalWaves = 0;

        foreach (DungeonBase d in levels[level].dungeons)
            totalWaves += d.GetRoomCount();

        return totalWaves;
    }

    /// <summary>
    /// Same precondition as TotalWaves: Level must index levels even when the attempt's floor is
    /// used.
    /// </summary>
    public int TotalDungeons
    {
        get
        {
            CatacombsLevel level = levels[Level];
            if (currentAttempt != null)
                level = levels[currentAttempt.level];

            return level.dungeons.Count;
        }
    }

    /// <summary>
    /// Tells the milestone UI whether an attempt is running.
    /// </summary>
    public void DisplayResults()
    {
        GetComponent<MilestoneRewardsController>().ActivateUI(currentAttempt != null);
    }

    /// <summary>
    /// Asking for the floor already selected does nothing. Otherwise reward objects are swapped now
    /// and the milestone controller is seeded at end of frame; with reset_level, Level returns to
    /// -1 after seeding, so choosing the same index again is not skipped.
    /// </summary>
    public void ChooseLevel(int level, bool reset_level = false)
    {
        if (level == Level)
        {
            return;
        }
        ClearRewards();
        Level = level;
        InitialiseRewards();
        StartCoroutine(InitialiseMilestoneRewardsAtEndOfFrame(reset_level));
    }

    /// <summary>
    /// Waiting until end of frame lets the deferred Destroy calls from ClearRewards take effect, so
    /// Milestones returns only the new floor's copies.
    /// </summary>
    IEnumerator InitialiseMilestoneRewardsAtEndOfFrame(bool reset_level)
    {
        yield return new WaitForEndOfFrame();

        PreviousScore = currentAttempt == null ? 0 : currentAttempt.score;
        GetComponent<MilestoneRewardsController>().Initialise(Milestones, PreviousScore, TotalDungeons, true);
        GetComponent<MilestoneRewardsController>().Score = PreviousScore;
        if (reset_level)
        {
            Level = -1;
        }
    }

    /// <summary>
    /// Indexes levels directly, so it cannot be used while Level is -1.
    /// </summary>
    public Catacombs.CatacombsLevel CurrentLevel
    {
        get { return levels[Level]; }
    }

    /// <summary>
    /// Best score for the selected floor, or 0 when the server has none recorded.
    /// </summary>
    public int MaxScore
    {
        get { return maxScores.ContainsKey(Level) ? maxScores[Level] : 0; }
    }

    public int GetMaxScore(int level)
    {
        return maxScores.ContainsKey(level) ? maxScores[level] : 0;
    }

    #region Testing
    /// <summary>
    /// Drops the local attempt at once, before the server replies, and sends "catacombs_reset".
    /// attemptsLeft and granted rewards are left as they are.
    /// </summary>
    public void ResetAttempt()
    {
        currentAttempt = null;
        CommandManager.Command command = new CommandManager.Command();
        command.cmd = "catacombs_reset";
        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = (object command_response) =>
        {
            APPDebug.Log(APPDebug.Category.COMMS,"Server  response: " + command_response);
            return true;
        };
        CommandManager.Instance.AddPacket(packet);
    }

    #endregion
}
