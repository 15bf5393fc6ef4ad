/*
 * Runs the rotating set of daily quests: designer pools of easy, hard and deleted quests,
 * per-subcategory reward lists, and the ids the server picked for today. secondsToNextDailyQuests
 * carries the state: -1 means daily quests were inactive at Initialise, so Update waits until
 * IsActive turns true; a positive value counts down through a RealtimeManager callback; 0 means no
 * countdown is running. When the countdown ends, or on first activation, RequestNewDailyQuests
 * asks the server for a new set, removes the old quests from QuestManager, activates the new ones
 * and refreshes the UI. The remaining methods answer UI questions about progress, rewards and
 * whether to show the panel.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Linq;

public class DailyQuests : Singleton<DailyQuests>, IConfigResource
{
    public List<Quest> easyQuests;                  // Easy quest pool
    public List<Quest> hardQuests;                  // Hard quest pool
    public List<Quest> deletedQuests;               // Removed quests are copied here

    public int numDailyEasyQuests;                  // Number of easy quests to display
    public int numDailyHardQuests;                  // Number of hard quests to display
    /// <summary>
    /// For example, 86400 gives a 24 hour interval.
    /// </summary>
    public int dailyIntervalInSeconds;								// Duration of daily quests interval (86400 -> 24h)

    [Collection(typeof(Quest.ESubcategory))]
    public List<DailyQuestRewards> dailyQuestRewards;   // Rewards list for both easy and hard difficulties
    public int fameLevelRequired;                     // Min Fame Level required to activate Daily Quests
    public bool dailyQuestsActive;                    // If the Daily Quests are active

    /// <summary>
    /// -1, 0 or a positive countdown, as in the state rules at the top of the file.
    /// </summary>
    public long secondsToNextDailyQuests {get; set;}
    public List<string> todayEasyQuests { get; set; }
    public List<string> todayHardQuests { get; set; }

    [System.Serializable]
    public class DailyQuestRewards
    {
        public List<RewardContainer> rewards;

        public DailyQuestRewards()
        {
            rewards = new List<RewardContainer>();
        }
    }

    class DailyQuestsConfig : ConfigBase
    {
        public List<string> easyQuestIds;
        public List<string> hardQuestIds;
        public List<string> deletedQuestIds;

        public int numDailyEasyQuests;
        public int numDailyHardQuests;
        public int dailyIntervalInSeconds;

        public List<string> easyQuestRewardIds;
        public List<string> hardQuestRewardIds;

        public Dictionary<Quest.ESubcategory, List<string>> dailyQuestRewards;

        public int fameLevelRequired;
        public bool dailyQuestsActive;
    }

    protected override void Awake()
    {
        base.Awake();
        secondsToNextDailyQuests = 0;
        ApplyConfigPatches();
    }

    public bool IsActive()
    {
        // Both conditions are needed: the fame level threshold and the global switch.
        return (fameLevelRequired <= Session.Instance.Player.FameLevel) && dailyQuestsActive;
    }

    void Update()
    {
        // Setting the counter to 0 right away stops later frames from adding a second
        // RealtimeManager while the server request is pending.
        if (IsActive() && secondsToNextDailyQuests == -1)
        {
            RealtimeManager realtime = gameObject.AddComponent<RealtimeManager>();   
            realtime.Add(DecrementSecondsToNextDailyQuests);

            secondsToNextDailyQuests = 0;

            RequestNewDailyQuests();    
        }
    }

    public void Initialise(List<string> easyQuests, List<string> hardQuests, long seconds)
    {
        todayEasyQuests = easyQuests;
        todayHardQuests = hardQuests;

        if (IsActive())
        {
            RealtimeManager realtime = gameObject.AddComponent<RealtimeManager>();
            realtime.Add(DecrementSecondsToNextDailyQuests);
            // The server value gets one extra second: 60 starts the countdown at 61.
            secondsToNextDailyQuests = seconds + 1;
        }
        else
        {
            secondsToNextDailyQuests = -1;
        }

    }

    private void RequestNewDailyQuests()
    {
        // Send the command to the server
        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "daily_quests_start";

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);

        packet.validate = (System.Object response) =>
        {
            APPDebug.Log("Server  response: " + response);

            JArray commandResponses = response as JArray;

            // Takes the response of the first command in the packet, the only one sent here.
            JObject data = commandResponses[0]["resp"] as JObject;

            // Yesterday's quests are removed while todayEasyQuests and todayHardQuests still hold
            // the old ids, so this must happen before the lists are replaced.
            RemoveQuestsFromQuestManager(todayEasyQuests);
            RemoveQuestsFromQuestManager(todayHardQuests);

            todayEasyQuests = JsonConvert.DeserializeObject<List<string>>(data["todayEasyQuests"].ToString());
            todayHardQuests = JsonConvert.DeserializeObject<List<string>>(data["todayHardQuests"].ToString());

            // Same one-second margin as in Initialise, which also restarts the countdown that had
            // stopped at 0.
            secondsToNextDailyQuests = System.Convert.ToInt64((data["secondsToNextDailyQuests"]).ToString()) + 1;

            // Activate the new quests
            foreach (string quest_id in todayEasyQuests)
            {
                // Activates the ids from todayEasyQuests through QuestManager.
                QuestManager.Instance.ActivateQuest(quest_id);
            }

            if (DailyQuestsUI.Instance)
                DailyQuestsUI.Instance.NewRewardsSet();

            SendAnalyticsForNewQuests();

            return true;
        };

        CommandManager.Instance.SendImmediate(packet);
    }

    private void RemoveQuestsFromQuestManager(List<string> quests)
    {
        foreach (string quest_id in quests)
        {
            Quest activeQuest = QuestManager.Instance.ActiveQuests.Find(x => x.Id == quest_id);

            if (activeQuest != null)
            {
                // Unity's Destroy is deferred to the end of the frame, so the objectives below can
                // still be read to deregister their brags.
                Destroy(activeQuest.gameObject);

                foreach (ObjectiveBase objective in activeQuest.GetComponents<ObjectiveBase>())
                {
                    objective.DeregisterBrag();
                }
            }
            else if (QuestManager.Instance.CompletedQuests.Contains(quest_id))
            {
                QuestManager.Instance.CompletedQuests.Remove(quest_id);
            }
        }
    }

    public Quest GetQuest(string quest_id)
    {
        // Search order is easy, hard, then deleted, and the first match wins; keeping removed
        // quests in deletedQuests lets old ids still resolve. Unknown ids return null.
        List<Quest> pool = new List<Quest>(easyQuests);
        pool.AddRange(hardQuests);
        pool.AddRange(deletedQuests);

        int index = pool.FindIndex(x => x.Id == quest_id);

        if (index > -1)
        {
            return pool[index];
        }

        return null;
    }

    public bool ThereAreNewQuests()
    {
        // Starts true, so an empty list or ids that are neither completed nor active count as new.
        bool thereAreNewQuests = true;

        foreach (string quest_id in todayEasyQuests)
        {
            if (QuestManager.Instance.CompletedQuests.Contains(quest_id))
            {
                thereAreNewQuests = false;
                break;
            }
            else
            {
                int index = QuestManager.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
                if (index > -1)
                {
                    Quest quest = QuestManager.Instance.ActiveQuests[index];

                    // One quest with progress or already seen makes the whole set not new.
                    if (quest.Progress > 0 || quest.Seen)
                    {
                        thereAreNewQuests = false;
                        break;
                    }
                }
            }
        }

        return thereAreNewQuests;
    }

    public bool ThereAreRewardsToCollect()
    {
        List<string> all_quests = new List<string>(todayEasyQuests);
        all_quests.AddRange(todayHardQuests);

        foreach (string quest_id in all_quests)
        {
            int index = QuestManager.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);
            if (index > -1)
            {
                Quest quest = QuestManager.Instance.ActiveQuests[index];

                // Returns at the first active quest of today's easy or hard sets that reports
                // Complete; ids that are not active are skipped.
                if (quest.Complete)
                {
                    return true;
                }
            }
        }

        return false;
    }

    public bool ShouldShowDailyQuests()
    {
        // Each check can veto the panel: the daily login calendar, evo or fragments onboarding,
        // card opening and pending progress events all take priority, in this order.
        if (!IsActive())
            return false;

        if ((DailyLogin.Instance != null && DailyLogin.Instance.CanShowDailyLoginCalendar()) || 
            (DailyLoginUI.Instance != null && DailyLoginUI.Instance.IsActive()))
            return false;

        if ((EvoOnboardingUI.Instance != null && EvoOnboardingUI.Instance.PlayerCurrentlyOnOnboarding()) || 
            (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive"))
            return false;

        if (Session.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding())
            return false;

        if (ProgressEvents.Instance != null)
        {
            if (ProgressEvents.Instance.IsShowing() || ProgressEvents.Instance.HasPending())
                return false;
        }

        return ThereAreNewQuests();
    }

    public void ShowUI()
    {
        if (DailyQuestsUI.Instance != null && IsActive())
        {
            // An unchanged set is marked as seen before the panel opens.
            if (!ThereAreNewQuests())
                DailyQuestsUI.Instance.SeenRewardsSet();

            DailyQuestsUI.Instance.Activate();
        }
    }
    
    void DecrementSecondsToNextDailyQuests(int seconds)
    {
        if (!IsActive()) return;

        // With the counter at 0 or -1 nothing happens, so no second request can start while one is
        // pending.
        if (secondsToNextDailyQuests > 0)
        {
            secondsToNextDailyQuests -= seconds;

            if (secondsToNextDailyQuests <= 0)
            {
                // Clamped to 0 so that a large tick cannot leave a negative value, which Update
                // could read as the -1 state.
                secondsToNextDailyQuests = 0;

                if (DailyQuestsUI.Instance && DailyQuestsUI.Instance.IsActive())
                {
                    DailyQuestsUI.Instance.Deactivate();
                }

                RequestNewDailyQuests();
            }
        }
    }

    public int GetTotalNumberOfQuests()
    {
        // Counts todayEasyQuests alone.
        return todayEasyQuests.Count;
    }

    public int GetNumCompletedQuests()
    {
        List<string> all_quests = new List<string>(todayEasyQuests);
        all_quests.AddRange(todayHardQuests);

        int count = 0;
        foreach (string quest_id in all_quests)
        {
            // Each id in todayEasyQuests and todayHardQuests found in CompletedQuests counts once
            // per occurrence in the lists.
            if (QuestManager.Instance.CompletedQuests.Contains(quest_id))
                count++;
        }

        return count;
    }

    public bool AllQuestsCompleted()
    {
        int numCompleted = GetNumCompletedQuests();
        // Compares with the configured counts, not the list lengths: with 3 easy and 2 hard this
        // is true only when 5 of today's ids are completed.
        int totalNumberOfQuests = numDailyEasyQuests + numDailyHardQuests;

        return numCompleted == totalNumberOfQuests;
    }

    public void SendAnalyticsForNewQuests()
    {
        if (ThereAreNewQuests())
        {
            foreach (string quest_id in todayEasyQuests)
            {
                int index = QuestManager.Instance.ActiveQuests.FindIndex(x => x.Id == quest_id);

                if (index > -1)
                {
                    Quest quest = QuestManager.Instance.ActiveQuests[index];

                    if (quest.Progress == 0 && !quest.Seen)
                    {
                        Analytics.OnGettingNewDailyQuest(quest_id, quest.questSubcategory.ToString());
                    }
                }
            }
        }
    }

    public void RemoveAllQuests()
    {
        easyQuests.Clear();
        hardQuests.Clear();
        deletedQuests.Clear();
    }

    public void AddEasyQuest(Quest quest)
    {
        easyQuests.Add(quest);
    }

    public void AddHardQuest(Quest quest)
    {
        hardQuests.Add(quest);
    }

    public void AddDeletedQuest(Quest quest)
    {
        deletedQuests.Add(quest);
    }

    public List<RewardContainer> GetAllRewards()
    {
        List<RewardContainer> list = new List<RewardContainer>();

        for (int i = 0; i < dailyQuestRewards.Count; i++)
        {
            list.AddRange(dailyQuestRewards[i].rewards);
        }

        return list;
    }

    /// <summary>
    /// Rewards are indexed by subcategory value.
    /// </summary>
    public List<RewardContainer> GetRewards(Quest.ESubcategory category)
    {
        // A subcategory whose value is at or past the list's Count throws
        // ArgumentOutOfRangeException.
        return dailyQuestRewards[(int)category].rewards;
    }

    #region IConfigResource implementation

    public void GetConfig(ref ConfigBase o)
    {
        // An existing config object is reused and its fields overwritten; only null gets a new
        // one.
        if (o == null)
            o = new DailyQuestsConfig();

        DailyQuestsConfig config = o as DailyQuestsConfig;

        config.easyQuestIds = ConfigBase.Save(easyQuests);
        config.hardQuestIds = ConfigBase.Save(hardQuests);
        config.deletedQuestIds = ConfigBase.Save(deletedQuests);
        config.numDailyEasyQuests = numDailyEasyQuests;
        config.numDailyHardQuests = numDailyHardQuests;
        config.dailyIntervalInSeconds = dailyIntervalInSeconds;
        config.dailyQuestRewards = new Dictionary<Quest.ESubcategory, List<string>>();
            
        for (int i = 0; i < dailyQuestRewards.Count; i++)
        {
            // The list index is cast back to a subcategory key, so list order must match the enum
            // values.
            config.dailyQuestRewards.Add((Quest.ESubcategory)i, ConfigBase.Save(dailyQuestRewards[i].rewards));
        }

        config.fameLevelRequired = fameLevelRequired;
        config.dailyQuestsActive = dailyQuestsActive;
    }

    public void LoadConfig(System.Object o)
    {
        DailyQuestsConfig config = o as DailyQuestsConfig;

        easyQuests = ConfigBase.Load<Quest>(config.easyQuestIds);
        hardQuests = ConfigBase.Load<Quest>(config.hardQuestIds);
        deletedQuests = ConfigBase.Load<Quest>(config.deletedQuestIds);
        numDailyEasyQuests = config.numDailyEasyQuests;
        numDailyHardQuests = config.numDailyHardQuests;
        dailyIntervalInSeconds = config.dailyIntervalInSeconds;
        dailyQuestRewards = new List<DailyQuestRewards>();

        // Builds 15 reward lists for subcategory values 0 to 14; each key must exist in the config
        // dictionary, or the indexer throws KeyNotFoundException.
        for (int i = 0; i <= 14; i++) 
        {
            DailyQuestRewards rewards = new DailyQuestRewards();
            rewards.rewards = ConfigBase.Load<RewardContainer>(config.dailyQuestRewards[(Quest.ESubcategory)i]);
            dailyQuestRewards.Add(rewards);
        }

        fameLevelRequired = config.fameLevelRequired;
        dailyQuestsActive = config.dailyQuestsActive;
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<DailyQuestsConfig>(this);
    }

    #region IHasConfigId

    [SerializeField]
    ConfigId configId;

    public string Id
    {
        get { return configId == null ? null : configId.Value; }
    }

    // For internal use only

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset in the editor when the component is added or reset, giving it a fresh
    /// config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    #endregion

    #endregion
}
