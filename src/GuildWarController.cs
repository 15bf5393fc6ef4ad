/*
 * Drives the client side of guild war events. It keeps tuning values that are copied to and from a
 * GuildWarConfig, pulls event and war state from the server over HTTP, and turns the server's
 * countdowns into local timers and scheduled local notifications. Pull sends a GET request whose
 * callback deserialises a JSON dictionary and starts the OnPulled coroutine. That coroutine loads
 * and instantiates up to three event objects (previous, active and to-announce), copies ranks,
 * scores, keys, donor and timers into properties, then reschedules notifications. Start registers
 * decrement callbacks with a RealtimeManager, and when a countdown crosses zero the related UI
 * closes and a fresh pull follows. Player actions are sent as command packets whose validate
 * callbacks update local state, and -1 marks an unknown or stopped timer or rank.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json.Linq;
using BestHTTP;
using Newtonsoft.Json;
using UnityEngine.UI;

/// <summary>
/// A singleton that also acts as a config resource: GetConfig and LoadConfig copy its tuning fields
/// to and from the private GuildWarConfig, and Awake applies any config patches on top of the
/// serialised values.
/// </summary>
public class GuildWarController : Singleton<GuildWarController>, IConfigResource {

    /// <summary>
    /// Maps a card element to the ability returned by GetActiveEventStaticBuffs when the active
    /// event has that element. In the config it is stored as element-to-id pairs through
    /// ConfigBase.Save and rebuilt with ConfigBase.Load.
    /// </summary>
    [Serializable]
    public class ElementalAbilityDictionary : UDictionary<Card.ECardElement, ArchetypeAbility>
    {}

    /// <summary>
    /// Tuning row pairing a guild position with extra points. This class only copies lists of these
    /// rows into and out of the config; it does not evaluate them itself.
    /// </summary>
    [Serializable]
    public class PointsNamedMember
    {
        public EGuildPosition position;
        public int extraPoints;
    }

    /// <summary>
    /// Tuning row pairing a number of strikes with the points taken away; like the other point
    /// tables, it is only carried through the config here.
    /// </summary>
    [Serializable]
    public class PointsStrikes
    {
        public int numStrikes;
        public int pointsToSubtract;
    }

    [Serializable]
    public class PointsHealth
    {
        public int minHealthPercentage;
        public int extraPoints;
    }

    [Serializable]
    public class PointsTurns
    {
        public int maxNumTurns;
        public int extraPoints;
    }

    /// <summary>
    /// Tuning row for fame-level points. With hasMaxNumLevels false, maxNumLevels is hidden in the
    /// inspector; both flags default to true.
    /// </summary>
    [Serializable]
    public class PointsFameLevel
    {
        public int minNumLevels;

        /// <summary>
        /// The AdvancedInspector Inspect attribute names HasMaxNumLevels as the condition for
        /// showing this field in the inspector.
        /// </summary>
        [Inspect("HasMaxNumLevels")]
        public int maxNumLevels;

        public int points;
        public bool above = true;
        public bool hasMaxNumLevels = true;

        public bool HasMaxNumLevels()
        {
            return hasMaxNumLevels;
        }
    }

    /// <summary>
    /// Undefined is 0, so an unset Intensity field matches only an eventIntensities row that is
    /// itself left at Undefined.
    /// </summary>
    public enum Intensity
    {
        Undefined = 0,
        Low,
        Mid,
        High
    }

    /// <summary>
    /// Per-intensity durations and battle key limits, looked up by GetIntensityProperties. These
    /// rows are not part of GuildWarConfig, so they come only from the serialised component.
    /// </summary>
    [Serializable]
    public class IntensityProperties
    {
        public Intensity intensity;
        public long warDurationSeconds;
        public long cooldownSeconds;
        public long eventDurationSeconds;
        public int maximumPurchasableBattleKeys;
        public int maximumBragBattleKeysAwardable;
        public int battleKeyRefillCount;
    }

    /// <summary>
    /// Linear search of eventIntensities that returns the first row whose intensity matches. With
    /// duplicate rows the earlier one wins, and null is returned when no row matches or the list is
    /// empty.
    /// </summary>
    public IntensityProperties GetIntensityProperties(Intensity intensity)
    {
        foreach (IntensityProperties properties in eventIntensities)
        {
            if (properties.intensity == intensity)
            {
                return properties;
            }
        }
        return null;
    }

    /// <summary>
    /// These five results of the last battle are written only by the validate callback in
    /// EndBattle. They keep their old values until a successful battle-end response arrives.
    /// </summary>
    [HideInInspector]
    public int currentBattlePlayerScore { get; private set; }
    [HideInInspector]
    public bool currentBattleDidCompleteBrag { get; private set; }
    [HideInInspector]
    public int currentBattleBragScore { get; private set; }
    [HideInInspector]
    public bool currentBattleDidUseBragCard { get; private set; }
    [HideInInspector]
    public int currentBattleBragCardScore { get; private set; }

    /// <summary>
    /// Each of the three event slots holds the GuildWarEvent component of a GameObject instantiated
    /// as a child of this controller. CreateEventObjectIfNeeded fills, replaces or empties them,
    /// picking the slot by PREVIOUS_EVENT, ACTIVE_EVENT or EVENT_TO_ANNOUNCE.
    /// </summary>
    public GuildWarEvent GuildWarEventToAnnounce { get; set; }
    public GuildWarEvent ActiveGuildWarEvent { get; set; }
    public GuildWarEvent PreviousGuildWarEvent { get; set; }
    /// <summary>
    /// Created lazily by Pull through InstantiateEventPopUp. It stays null when no canvas could be
    /// found.
    /// </summary>
    private GuildWarEventPopUp eventPopUp;
    public GameObject eventPopUpPrefab;
    public GameObject rewardsUIPrefab;
    public GameObject rewardWheelUIPrefab;
    public GameObject battleKeysPopupPrefab;
    /// <summary>
    /// Lead time before an event start. OnPulled uses it for the announcement notification and
    /// subtracts it when scheduling the rewards notification.
    /// </summary>
    public long announcementSecondsBeforeEventStart;
    /// <summary>
    /// The points tables and percentages from here down to fameLevelPoints only travel through
    /// GetConfig and LoadConfig in this class.
    /// </summary>
    public int pointsForWinning;
    public int pointsForLosing;
    public int pointsForDefensiveWin;
    public int guildWinBonusPointsPercentage;
    public List<PointsNamedMember> namedGuildMemberBonusPoints;
    public List<PointsStrikes> strikesPointsLoss;
    public List<PointsHealth> healthBonusPoints;
    public List<PointsTurns> turnsBonusPoints;
    public List<PointsFameLevel> fameLevelPoints;
    public List<IntensityProperties> eventIntensities;
    /// <summary>
    /// Saved to the config by its Id and resolved back through ConfigResourceManager in LoadConfig.
    /// GetConfig needs it to be non-null.
    /// </summary>
    public PVPDungeon dungeon;
    public string sceneName;
    public int partySize;
    /// <summary>
    /// Divisor in PresentPeriodicAnnouncement's session-number test: with 3, sessions 3, 6 and 9
    /// qualify. It must not be 0, because the long modulo would then throw.
    /// </summary>
    public long showAnnouncementEveryNSessions;
    public int minScoreForSpins;
    public GuildWar CurrentGuildWar { get; set; }
    public GuildWar CachedGuildWar { get; set; }
    /// <summary>
    /// All countdowns below use -1 for "none". OnPulled overwrites them on every pull, and the
    /// RealtimeManager callbacks registered in Start count them down. SecondsToNextEventStart has
    /// no such callback, so it changes only when a pull arrives.
    /// </summary>
    public int SecondsToEventStart { get; set; }
    public int SecondsToEventEnd { get; set; }
    public int SecondsToEndOfWar { get; set; }
    public int SecondsToNextWar { get; set; }
    public int SecondsToAnnounceWinners { get; set; }
    public int SecondsToNextEventStart { get; set; }
    /// <summary>
    /// SignedUp is set from the server on each pull and optimistically set to true by EventSignUp;
    /// several gating checks and properties below depend on it.
    /// </summary>
    public bool SignedUp { get; set; }
    public long Rank { get; set; }
    public long EventScore { get; set; }
    public int RankWithinGuild { get; set; }
    public List<GuildRankingEntry> GuildMembersRanks { get; set; }
    public List<GuildRankingEntry> OpponentGuildMembersRanks { get; set; }
    public List<LeaderboardEntry> LeaderboardEntries { get; set; }
    public List<LeaderboardEntry> EventWinners { get; set; }
    /// <summary>
    /// numSpinsRemaining on this object is what GetRemainingSpins reads first. OnSpinPerformed
    /// lowers it locally between pulls.
    /// </summary>
    public GuildWar.GuildWarGuildMemberScore PlayerScore { get; set; }
    public int NumSignedUpGuilds { get; set; }
    /// <summary>
    /// Remaining cooldown before the player may request another archetype. It is set from the
    /// server, or set locally to archetypeRequestCooldown after a successful request.
    /// </summary>
    public int SecondsToNextArchetypeRequest { get; set; }
    public List<GuildWar.GuildWarArchetypeRequest> ArchetypeRequests { get; set; }
    /// <summary>
    /// Donor is a Player object instantiated under this controller and filled from the server's
    /// serialised donor. DonorId records whose data it holds so that OnPulled can detect a change.
    /// </summary>
    public Player Donor { get; set; }
    public string DonorId { get; set; }
    /// <summary>
    /// Makes the session-count announcement show at most once in the lifetime of this controller;
    /// nothing in this class sets it back to false.
    /// </summary>
    private bool HasShownPeriodicAnnouncement { get; set; }

    // Rewards UI
    public GameObject RewardsUIInstance { get; set; }

    // Reward Wheel UI
    public GameObject RewardWheelUIInstance { get; set; }

    // Battle keys popup
    public GameObject BattleKeysPopupInstance { get; set; }

    // Guild War Battle Logs
    public class LogItemMessage {
        // The type of message we're outputting to the log
        public enum MessageType {
            /// <summary>
            /// The MessageType values tag the kind of battle log entry.
            /// </summary>
            WarStart,           // displays summary of guildwar status
            ArchetypeRequest,   // for someone to ask donation from other(s)
            Battle,             // for logging an individual battle
            Brag,               // for completing a brag
            BattleKeys,         // for awarding some free battle keys
            WarEnd,             // event summary or link to opponents battlelog
        }

        // simple log message
        public MessageType messageType = MessageType.Battle;
        /// <summary>
        /// Static text of the entry, empty by default.
        /// </summary>
        public string message = string.Empty;
        /// <summary>
        /// A delegate that produces the entry's text when called; this class only declares it.
        /// </summary>
        public System.Func<string> dynamicMessage;
        /// <summary>
        /// The three crest values default to -1 when no crest has been assigned.
        /// </summary>
        public int crest_bg = -1;
        public int crest_bgBorder = -1;
        public int crest_icon = -1;
        public long timestamp;

        // special data for archetype requests
        public GuildWar.GuildWarArchetypeRequest request;
    }

    /// <summary>
    /// Selectors for the three event slots, used by GetEventObjectManagementAction and
    /// CreateEventObjectIfNeeded. Any other value matches no switch case and leaves the old object
    /// null.
    /// </summary>
    private const int PREVIOUS_EVENT        = 0;
    private const int ACTIVE_EVENT          = 1;
    private const int EVENT_TO_ANNOUNCE     = 2;

    /// <summary>
    /// One member's row in a guild ranking, filled by JsonConvert from the server's ranks arrays,
    /// so the field names are matched against the JSON property names.
    /// </summary>
    public class GuildRankingEntry
    {
        public string id;
        public int rank;
        public string name;
        public int fameLevel;
        public EGuildPosition position;
        public int score;
        public int wins;
        public int losses;
        public int defensiveWins;
        public int remainingSpins;
        public int totalSpins;
    }

    /// <summary>
    /// One guild's row in the event leaderboard or the winners list, deserialised the same way from
    /// leaderboardEntries or eventWinners.
    /// </summary>
    public class LeaderboardEntry
    {
        public string id;
        public string name;
        public int rank;
        public int score;
        public int wins;
        public int losses;
        public int crest_bg;
        public int crest_bgBorder;
        public int crest_icon;
    }

    /// <summary>
    /// Stops GetEventWinners from starting a second request while one is in flight. It is cleared
    /// only inside that request's response callback.
    /// </summary>
    private bool pullingWinners;
    /// <summary>
    /// Start position sent by GetLeaderboard when the request is not relative to the player's
    /// guild.
    /// </summary>
    public int LeaderboardRankToShow { get; set; }
    public bool JoinedGuildDuringEvent { get; set; }

    /// <summary>
    /// Backs the Id property; ResetId replaces it with a freshly reset value.
    /// </summary>
    [SerializeField]
    private ConfigId configId;
    /// <summary>
    /// Writes every config-backed field into a GuildWarConfig, creating one when o is null. Lists
    /// are assigned as references, so config and controller share the same list objects until one
    /// side replaces them. The dungeon and elemental buffs are stored as ids rather than objects.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        if (o == null)
        {
            o = new GuildWarConfig();
        }

        GuildWarConfig config = o as GuildWarConfig;
        config.announcementSecondsBeforeEventStart = this.announcementSecondsBeforeEventStart;
        config.pointsForWinning = this.pointsForWinning;
        config.pointsForLosing = this.pointsForLosing;
        config.pointsForDefensiveWin = this.pointsForDefensiveWin;
        config.guildWinBonusPointsPercentage = this.guildWinBonusPointsPercentage;
        config.namedGuildMemberBonusPoints = this.namedGuildMemberBonusPoints;
        config.strikesPointsLoss = this.strikesPointsLoss;
        config.healthBonusPoints = this.healthBonusPoints;
        config.turnsBonusPoints = this.turnsBonusPoints;
        config.fameLevelPoints = this.fameLevelPoints;
        // dungeon must be assigned here, because its Id is read directly.
        config.dungeon = this.dungeon.Id;
        config.sceneName = this.sceneName;
        config.partySize = this.partySize;
        config.battleKeyGemsCost = this.battleKeyGemsCost;
        // A new dictionary is built on every call, so a reused config object never keeps element
        // entries from an earlier save.
        config.elementalBuffIds = new Dictionary<Card.ECardElement, string>();

        foreach(var pair in this.elementalBuffs)
        {
            config.elementalBuffIds.Add(pair.Key, ConfigBase.Save(pair.Value));
        }

        config.minSpinsPerGuildMember = minSpinsPerGuildMember;
        config.maxSpinsPerGuildMember = maxSpinsPerGuildMember;
        config.numSpinsContributedPerMember = numSpinsContributedPerMember;

        config.archetypeRequestCooldown = this.archetypeRequestCooldown;
        config.maxArchetypeDonationsPerWar = this.maxArchetypeDonationsPerWar;

        config.useDonatedArchetypeKeyCost = useDonatedArchetypeKeyCost;
        config.battleKeyCost = battleKeyCost;

        config.secondsAfterEventStartToNotify = this.secondsAfterEventStartToNotify;
        config.secondsBeforeNotifyingAboutRewards = this.secondsBeforeNotifyingAboutRewards;
        config.secondsBeforeAskingAboutDeclaration = this.secondsBeforeAskingAboutDeclaration; 
        config.secondsBeforeStartOfEventNotify = this.secondsBeforeStartOfEventNotify;
        config.secondsAfterWarStartedToNotify = this.secondsAfterWarStartedToNotify;
        config.secondsToNotifyAboutNextWar = this.secondsToNotifyAboutNextWar;
        config.secondsBeforeWarEndToNotify = this.secondsBeforeWarEndToNotify; 
        // The config field name and the controller field name differ here; a rename on one side
        // must be matched on the other.
        config.secondsBeforeEndOfWarPurchasingNotPermitted = this.secondsBeforeWarEndPurchasingNotPermitted;
    
        config.maxBattleLogEntries = maxBattleLogEntries;
        config.maxDonationLogEntries = maxDonationLogEntries;
        config.guildPointsResetInterval = this.guildPointsResetInterval;

        config.minScoreForSpins = minScoreForSpins;
    }

    /// <summary>
    /// Reverse of GetConfig: o is expected to be a GuildWarConfig, and its values overwrite the
    /// serialised fields. Ids are turned back into a PVPDungeon resource and ArchetypeAbility
    /// objects.
    /// </summary>
    public void LoadConfig(object o)
    {
        GuildWarConfig config = o as GuildWarConfig;
        this.announcementSecondsBeforeEventStart = config.announcementSecondsBeforeEventStart;
        this.pointsForWinning = config.pointsForWinning;
        this.pointsForLosing = config.pointsForLosing;
        this.pointsForDefensiveWin = config.pointsForDefensiveWin;
        this.guildWinBonusPointsPercentage = config.guildWinBonusPointsPercentage;
        this.namedGuildMemberBonusPoints = config.namedGuildMemberBonusPoints;
        this.strikesPointsLoss = config.strikesPointsLoss;
        this.healthBonusPoints = config.healthBonusPoints;
        this.turnsBonusPoints = config.turnsBonusPoints;
        this.fameLevelPoints = config.fameLevelPoints;
        this.dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<PVPDungeon>(config.dungeon);
        this.sceneName = config.sceneName;
        this.partySize = config.partySize;
        this.battleKeyGemsCost = config.battleKeyGemsCost;
        // Replacing the dictionary drops any buffs set in the inspector that the config does not
        // list.
        this.elementalBuffs = new ElementalAbilityDictionary();

        foreach (var pair in config.elementalBuffIds)
        {
            // Each stored id is loaded back into an ArchetypeAbility. Duplicate element keys
            // cannot come from the source Dictionary.
            this.elementalBuffs.Add(pair.Key, ConfigBase.Load<ArchetypeAbility>(pair.Value));
        }

        this.minSpinsPerGuildMember = config.minSpinsPerGuildMember;
        this.maxSpinsPerGuildMember = config.maxSpinsPerGuildMember;
        this.numSpinsContributedPerMember = config.numSpinsContributedPerMember;

        this.archetypeRequestCooldown = config.archetypeRequestCooldown;
        this.maxArchetypeDonationsPerWar = config.maxArchetypeDonationsPerWar;

        this.useDonatedArchetypeKeyCost = config.useDonatedArchetypeKeyCost;
        this.battleKeyCost = config.battleKeyCost;

        this.secondsAfterEventStartToNotify = config.secondsAfterEventStartToNotify;
        this.secondsBeforeNotifyingAboutRewards = config.secondsBeforeNotifyingAboutRewards;
        this.secondsBeforeAskingAboutDeclaration = config.secondsBeforeAskingAboutDeclaration;
        this.secondsBeforeStartOfEventNotify = config.secondsBeforeStartOfEventNotify;
        this.secondsAfterWarStartedToNotify = config.secondsAfterWarStartedToNotify;
        this.secondsToNotifyAboutNextWar = config.secondsToNotifyAboutNextWar;
        this.secondsBeforeWarEndToNotify = config.secondsBeforeWarEndToNotify;
        this.secondsBeforeWarEndPurchasingNotPermitted = config.secondsBeforeEndOfWarPurchasingNotPermitted;

        this.maxBattleLogEntries = config.maxBattleLogEntries;
        this.maxDonationLogEntries = config.maxDonationLogEntries;
        this.guildPointsResetInterval = config.guildPointsResetInterval;

        this.minScoreForSpins = config.minScoreForSpins;
    }

    /// <summary>
    /// Called from Awake. It does nothing when ConfigPatchManager has no instance yet, so patches
    /// reach this controller only if that manager already exists.
    /// </summary>
    public void ApplyConfigPatches()
    {
        if(ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<GuildWarConfig>(this, false);
        }
    }

    /// <summary>
    /// Returns null when no config id has been assigned rather than throwing.
    /// </summary>
    public string Id
    {
        get
        {
            return this.configId == null ? null : this.configId.Value;
        }
    }

    public void ResetId()
    {
        this.configId = new ConfigId();
        this.configId.ResetValue();
    }

    /// <summary>
    /// Unity sends Reset in the editor when the component is added or reset, so every new instance
    /// gets a fresh config id.
    /// </summary>
    void Reset()
    {
        this.ResetId();
    }

    /// <summary>
    /// What OnPulled must do with an event slot for a new server id: None keeps it, Create and
    /// Replace need the event to be downloaded first, and Destroy only empties the slot.
    /// </summary>
    private enum EventObjectManagementAction
    {
        None,
        Create,
        Destroy,
        Replace
    }

    /// <summary>
    /// Empty string when there is no active event. EndBattle passes this to BragManager to decide
    /// whether to send the brag id.
    /// </summary>
    public string EventBragId
    {
        get { return (ActiveGuildWarEvent == null) ? string.Empty : ActiveGuildWarEvent.eventBrag.Id; }
    }

    /// <summary>
    /// True only while more than the cut-off remains in the current war. With a cut-off of 600, 900
    /// seconds left allows buying and 600 does not. With no war the timer is -1, which also blocks
    /// buying unless the cut-off is below -1.
    /// </summary>
    public bool CanBuyBattleKeys
    {
        get { return SecondsToEndOfWar > secondsBeforeWarEndPurchasingNotPermitted; }
    }

    /// <summary>
    /// Plain data carrier for the config system. Its fields mirror the controller's tuning fields,
    /// with the dungeon and buffs held as string ids.
    /// </summary>
    private class GuildWarConfig : ConfigBase
    {
        public long announcementSecondsBeforeEventStart;

        public int pointsForWinning;
        public int pointsForLosing;
        public int pointsForDefensiveWin;

        public int guildWinBonusPointsPercentage;
        public List<PointsNamedMember> namedGuildMemberBonusPoints;
        public List<PointsStrikes> strikesPointsLoss;
        public List<PointsHealth> healthBonusPoints;
        public List<PointsTurns> turnsBonusPoints;
        public List<PointsFameLevel> fameLevelPoints;

        public string dungeon;
        public string sceneName;
        public int partySize;
        public int battleKeyGemsCost;

        public Dictionary<Card.ECardElement, string> elementalBuffIds;

        public int minSpinsPerGuildMember;
        public int maxSpinsPerGuildMember;
        public int numSpinsContributedPerMember;

        public long archetypeRequestCooldown;
        public int maxArchetypeDonationsPerWar;

        public int useDonatedArchetypeKeyCost;
        public int battleKeyCost;

        public long secondsAfterEventStartToNotify;
        public long secondsBeforeNotifyingAboutRewards;
        public long secondsBeforeAskingAboutDeclaration;
        public long secondsBeforeStartOfEventNotify;
        public long secondsAfterWarStartedToNotify;
        public long secondsToNotifyAboutNextWar;
        public long secondsBeforeWarEndToNotify;
        public long secondsBeforeEndOfWarPurchasingNotPermitted;

        public int maxBattleLogEntries;
        public int maxDonationLogEntries;
        public int guildPointsResetInterval;

        public int minScoreForSpins;
    }

    /// <summary>
    /// Returns an empty list, or a list with the single ability for the active event's element.
    /// ActiveGuildWarEvent must be non-null, because its element is read directly.
    /// </summary>
    public List<ArchetypeAbility> GetActiveEventStaticBuffs()
    {
        List<ArchetypeAbility> list = new List<ArchetypeAbility>();
        if (this.elementalBuffs.ContainsKey(this.ActiveGuildWarEvent.eventElement))
        {
            list.Add(this.elementalBuffs[this.ActiveGuildWarEvent.eventElement]);
        }
      
        return list;
    }

    /// <summary>
    /// Adjusts only the local key counters. EndBattle calls it after a successful battle end and
    /// then overwrites BattleKeys with the server's count.
    /// </summary>
    public void SpendBattleKeyOnClient()
    {
        Singleton<Session>.Instance.Player.BattleKeys--;
        Singleton<Session>.Instance.Player.TotalBattleKeysSpent++;
    }

    /// <summary>
    /// Charges gems and adds keys locally before the server replies, then sends
    /// purchase_battle_keys. With battleKeyGemsCost 20 and count 3 the cost is 60; a player holding
    /// 50 gems gets the shop prompt instead and nothing changes.
    /// </summary>
    public void PurchaseBattleKeys(int count = 1)
    {
        int cost = battleKeyGemsCost * count;
        if(Singleton<Session>.Instance.Player.Gems >= cost)
        {
            Singleton<Session>.Instance.Player.Gems -= cost;
            Singleton<Session>.Instance.Player.TotalGemsSpent += cost;
            Singleton<Session>.Instance.Player.BattleKeys += count;
            Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar += count;
            Singleton<Session>.Instance.Player.TotalBattleKeysBought += count;

            CommandManager.Command cmd = new CommandManager.Command()
            {
                cmd = "purchase_battle_keys",
                args = new Dictionary<string, object>
                {
                    {"count",count}
                }
            };

            // The connecting overlay pushed here is popped inside the validate callback once the
            // server answers.
            Singleton<ConnectingUI>.Instance.Push();
            
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);
            packet.validate = (object response) =>
                {
                    APPDebug.Log(APPDebug.Category.INFO, "Server response: " + response);

                    // The response is an array with one result per command. Index 0 is the only
                    // command in this packet, and its resp object carries the server's cost.
                    JArray jresponse = response as JArray;
                    JObject resp = jresponse[0]["resp"] as JObject;
                    int serverCost = (int)resp["cost"];
                    // A disagreement is only logged; the gems and keys already changed locally
                    // stay as they are.
                    if (serverCost != cost)
                    {
                        APPDebug.Log("Expected: " + cost + ", Server: " + serverCost);
                    }

                    Analytics.OnGuildWarBuyKeys(count, cost);

                    Singleton<ConnectingUI>.Instance.Pop();
                    if (Singleton<GuildWarUI>.Instance && Singleton<GuildWarUI>.Instance.IsActive())
                    {
                        // The purchase animation or refresh runs on the guild war UI only when
                        // that UI is currently active.
                        this.StartCoroutine(Singleton<GuildWarUI>.Instance.OnKeysPurchased());
                    }

                    // The boolean tells CommandManager whether the server's cost agreed with the
                    // cost charged locally.
                    return (serverCost == cost);
                };
            Singleton<CommandManager>.Instance.AddPacket(packet);
        }
        else 
        {
            // Not enough gems: a yes/no box is queued, where yes opens the shop on its gems filter
            // and no does nothing.
            Singleton<MessageBoxManager>.Instance.Enqueue(
                "NOT_ENOUGH_GEMS_USE_SHOP".Localise(),
                false,
                new List<MessageBox.ButtonData>()
                {
                    new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate(MessageBox.ButtonData o)
                        {
                            Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Gems, "main_area");
                        }, MessageBox.ButtonData.ButtonType.Generic),
                    new MessageBox.ButtonDataAction("FE_NO".Localise(), delegate(MessageBox.ButtonData o)
                        {
                            // nothing to do here
                        }, MessageBox.ButtonData.ButtonType.Cancel)
                }
            );
        }
    }
    
    /// <summary>
    /// After the singleton setup in base.Awake, every runtime value is set to its "unknown" state:
    /// null objects, -1 timers and ranks, and an empty request list. Config patches are applied
    /// last so that they override serialised values before Start runs.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        this.GuildWarEventToAnnounce = null;
        this.ActiveGuildWarEvent = null;
        this.PreviousGuildWarEvent = null;
        this.CurrentGuildWar = null;
        this.CachedGuildWar = null;
        this.SecondsToEventStart = -1;
        this.SecondsToEventEnd = -1;
        this.SecondsToEndOfWar = -1;
        this.SecondsToNextWar = -1;
        this.SecondsToAnnounceWinners = -1;
        this.SignedUp = false;
        this.Rank = -1;
        this.EventScore = -1;
        this.RankWithinGuild = -1;
        this.GuildMembersRanks = null;
        this.LeaderboardEntries = null;
        this.EventWinners = null;
        this.PlayerScore = null;
        this.NumSignedUpGuilds = 0;
        this.SecondsToNextArchetypeRequest = -1;
        this.ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        this.Donor = null;
        this.DonorId = null;
        this.RewardsUIInstance = null;
        this.RewardWheelUIInstance = null;
        this.JoinedGuildDuringEvent = false;

        ApplyConfigPatches();
    }

    /// <summary>
    /// Adds a RealtimeManager to this GameObject and registers one callback per countdown. Each
    /// callback receives the whole seconds to subtract.
    /// </summary>
    void Start()
    {
        RealtimeManager realtime = this.gameObject.AddComponent<RealtimeManager>();
        realtime.Add(DecrementSecondsToEventStart);
        realtime.Add(DecrementSecondsToEventEnd);
        realtime.Add(DecrementSecondsToEndOfWar);
        realtime.Add(DecrementSecondsToNextWar);
        realtime.Add(DecrementSecondsToAnnounceWinners);
        realtime.Add(DecrementSecondsToNextArchetypeRequest);
    }

    /// <summary>
    /// When the guild war UI is open, a full Pull refreshes everything it shows. Otherwise only the
    /// lighter event-data endpoint is queried. Both pass no action, so Pull pushes no connecting
    /// overlay.
    /// </summary>
    private void RefreshAfterTimerElapsed()
    {
        if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive())
        {
            Pull(null, true);
        }
        else
        {
            PullEventData();
        }
    }

    /// <summary>
    /// All countdown callbacks follow this pattern: -1 means stopped, positive values are reduced,
    /// and on reaching zero or below the timer is set to -1 so that the refresh fires once. From 5
    /// with ticks of 3 it goes to 2, then to -1 with a refresh. A value of exactly 0 is never
    /// reduced and never fires.
    /// </summary>
    private void DecrementSecondsToNextArchetypeRequest(int seconds)
    {
        if (SecondsToNextArchetypeRequest == -1)
        {
            return;
        }

        if (SecondsToNextArchetypeRequest > 0)
        {
            SecondsToNextArchetypeRequest -= seconds;
            if (SecondsToNextArchetypeRequest <= 0)
            {
                SecondsToNextArchetypeRequest = -1;
                RefreshAfterTimerElapsed();
            }
        }
    }

    /// <summary>
    /// When the event begins, the front-end button title is set, the pop-up and reward screens left
    /// over from the announcement are closed, and state is pulled again.
    /// </summary>
    private void DecrementSecondsToEventStart(int seconds)
    {
        if (SecondsToEventStart == -1)
        {
            return;
        }

        if (SecondsToEventStart > 0)
        {
            SecondsToEventStart -= seconds;
            if (SecondsToEventStart <= 0)
            {
                SecondsToEventStart = -1;

                if (FrontEnd.Instance != null && FrontEnd.Instance.guildWarsButtonTitle != null)
                {
                    FrontEnd.Instance.guildWarsButtonTitle.text = "GUILD_WARS_TITLE".Localise();
                }

                if (eventPopUp != null && eventPopUp.Active)
                {
                    eventPopUp.Deactivate();
                }

                if (RewardsUIInstance != null)
                {
                    GameObject.Destroy(RewardsUIInstance.gameObject);
                }

                if (RewardWheelUIInstance != null)
                {
                    GameObject.Destroy(RewardWheelUIInstance.gameObject);
                }

                RefreshAfterTimerElapsed();
            }
        }
    }

    /// <summary>
    /// At event end the whole guild war UI is closed as well as the pop-up and reward screens.
    /// PullEventData is called even when that UI was open, because it has just been deactivated.
    /// </summary>
    private void DecrementSecondsToEventEnd(int seconds)
    {
        if (SecondsToEventEnd == -1)
        {
            return;
        }

        if (SecondsToEventEnd > 0)
        {
            SecondsToEventEnd -= seconds;
            if (SecondsToEventEnd <= 0)
            {
                if (GuildWarUI.Instance && GuildWarUI.Instance.IsActive())
                {
                    GuildWarUI.Instance.Deactivate();
                }

                if (eventPopUp != null && eventPopUp.Active)
                {
                    eventPopUp.Deactivate();
                }

                if (RewardsUIInstance != null)
                {
                    GameObject.Destroy(RewardsUIInstance);
                }

                if (RewardWheelUIInstance != null)
                {
                    GameObject.Destroy(RewardWheelUIInstance);
                }

                SecondsToEventEnd = -1;
                PullEventData();
            }
        }
    }

    /// <summary>
    /// At the end of a war the battle key pop-up and the donation screen are closed and the UI is
    /// told the war ended, all before the refresh pull.
    /// </summary>
    private void DecrementSecondsToEndOfWar(int seconds)
    {
        if (SecondsToEndOfWar == -1)
        {
            return;
        }

        if (SecondsToEndOfWar > 0)
        {
            SecondsToEndOfWar -= seconds;
            if (SecondsToEndOfWar <= 0)
            {
                SecondsToEndOfWar = -1;

                if (BattleKeysPopupInstance != null)
                {
                    GameObject.Destroy(BattleKeysPopupInstance);
                }

                if (GuildWarUI.Instance != null)
                {
                    GuildWarUI.Instance.CloseArchetypeDonationUI();
                }

                if (GuildWarUI.Instance)
                {
                    GuildWarUI.Instance.OnWarEnded();
                }

                RefreshAfterTimerElapsed();
            }
        }
    }

    /// <summary>
    /// Start of the next war simply triggers a refresh, which brings back new war timers.
    /// </summary>
    private void DecrementSecondsToNextWar(int seconds)
    {
        if (SecondsToNextWar == -1)
        {
            return;
        }

        if (SecondsToNextWar > 0)
        {
            SecondsToNextWar -= seconds;
            if (SecondsToNextWar <= 0)
            {
                SecondsToNextWar = -1;
                RefreshAfterTimerElapsed();
            }
        }
    }

    /// <summary>
    /// When winners are due, the announcement pop-up and reward screens are closed so that the
    /// refreshed state can show the winners view.
    /// </summary>
    private void DecrementSecondsToAnnounceWinners(int seconds)
    {
        if (SecondsToAnnounceWinners == -1)
        {
            return;
        }

        if (SecondsToAnnounceWinners > 0)
        {
            SecondsToAnnounceWinners -= seconds;
            if (SecondsToAnnounceWinners <= 0)
            {
                SecondsToAnnounceWinners = -1;

                if (eventPopUp != null && eventPopUp.Active)
                {
                    eventPopUp.Deactivate();
                }

                if (RewardsUIInstance != null)
                {
                    GameObject.Destroy(RewardsUIInstance);
                }

                if (RewardWheelUIInstance != null)
                {
                    GameObject.Destroy(RewardWheelUIInstance);
                }

                RefreshAfterTimerElapsed();
            }
        }
    }

    /// <summary>
    /// Picks a canvas: the front end's, then the game's, then any Canvas in the scene. The prefab
    /// is parented with worldPositionStays false so it keeps its own local layout. Returns null
    /// when no canvas exists, and the caller's stored reference then stays null.
    /// </summary>
    public GameObject InstantiateUI(GameObject prefab)
    {
        Canvas canvas = null;
        if (FrontEnd.Instance)
        {
            canvas = FrontEnd.Instance.FrontEndCanvas;
        }
        else if (Game.Instance)
        {
            canvas = Game.Instance.MainCanvas;
        }
        else
        {
            canvas = GameObject.FindObjectOfType<Canvas>();
        }

        if (canvas)
        {
            GameObject obj = GameObject.Instantiate<GameObject>(prefab);
            obj.transform.SetParent(canvas.transform, false);
            return obj;
        }

        return null;
    }

    /// <summary>
    /// Caches the pop-up component; eventPopUp stays null if either the canvas or the component is
    /// missing.
    /// </summary>
    private void InstantiateEventPopUp()
    {
        GameObject obj = InstantiateUI(eventPopUpPrefab);
        if (obj)
        {
            eventPopUp = obj.GetComponent<GuildWarEventPopUp>();
        }
    }

    /// <summary>
    /// Only the GuildWarBattle mode counts as a guild war game.
    /// </summary>
    public bool IsValidGameMode(DungeonFlow.EGameMode gameMode)
    {
        return gameMode == DungeonFlow.EGameMode.GuildWarBattle;
    }

    /// <summary>
    /// Coroutine that applies one pull response. It first downloads any event objects that must be
    /// created or replaced and instantiates them, then copies each server field into its property,
    /// rebuilds the donor, reschedules local notifications, refreshes the battle log and finally
    /// runs the caller's action. Keys missing from data mostly reset values to -1, null or false,
    /// but a few leave the old value alone.
    /// </summary>
    private IEnumerator OnPulled(Dictionary<string, object> data, Action action, bool connecting_ui)
    {
        bool loading_error = false;

        // active event
        {
            // default loader
            OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
            // A missing key gives a null id, which makes an existing event in that slot be
            // destroyed.
            string active_event_id = data.ContainsKey("activeGuildWarEvent") ? data["activeGuildWarEvent"].ToString() : null;
            // Only slots that need a new event object add its on-demand resource to the shared
            // loader, so one download covers all three slots.
            if (GetEventObjectManagementAction(ACTIVE_EVENT, active_event_id) == EventObjectManagementAction.Create ||
                GetEventObjectManagementAction(ACTIVE_EVENT, active_event_id) == EventObjectManagementAction.Replace)
            {
                OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(active_event_id);
                if (ocr != null)
                {
                    loader.AddReference(ocr, null);
                }
            }

            // event to announce
            string event_to_announce_id = data.ContainsKey("guildWarEventToAnnounce") ? data["guildWarEventToAnnounce"].ToString() : null;
            if (GetEventObjectManagementAction(EVENT_TO_ANNOUNCE, event_to_announce_id) == EventObjectManagementAction.Create ||
                GetEventObjectManagementAction(EVENT_TO_ANNOUNCE, event_to_announce_id) == EventObjectManagementAction.Replace)
            {
                OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(event_to_announce_id);
                if (ocr != null)
                {
                    loader.AddReference(ocr, null);
                }
            }

            // prev event
            string previous_event_id = data.ContainsKey("previousGuildWarEvent") ? data["previousGuildWarEvent"].ToString() : null;
            if (GetEventObjectManagementAction(PREVIOUS_EVENT, previous_event_id) == EventObjectManagementAction.Create ||
                GetEventObjectManagementAction(PREVIOUS_EVENT, previous_event_id) == EventObjectManagementAction.Replace)
            {
                OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(previous_event_id);
                if (ocr != null)
                {
                    loader.AddReference(ocr, null);
                }
            }

            // The loader is polled once per frame. If Update reports failure, the session's state
            // machine gets DownloadFailed and the coroutine stops, so none of the later steps run,
            // including the overlay pop and the action.
            loader.Load();
            while (!loader.HasLoaded)
            {
                if (!loader.Update())
                {
                    // error
                    Session session = Singleton<Session>.Instance;
                    StateMachine sm = session.GetComponent<StateMachine>();
                    sm.SendEvent("DownloadFailed");
                    loading_error = true;
                    yield break;
                }
                if (loader.HasLoaded)
                {
                    break;
                }
                // wait
                yield return new WaitForEndOfFrame();
            }

            // Slots are updated only after the loader finishes, because CreateEventObjectIfNeeded
            // instantiates from the loaded references.
            CreateEventObjectIfNeeded(ACTIVE_EVENT, active_event_id);
            CreateEventObjectIfNeeded(EVENT_TO_ANNOUNCE, event_to_announce_id);
            CreateEventObjectIfNeeded(PREVIOUS_EVENT, previous_event_id);
        }

        // register brags
        if (ActiveGuildWarEvent != null && BragManager.Instance != null)
        {
            // The active event's brag is registered with BragManager on every pull that has an
            // active event.
            BragManager.Instance.RegisterBrag(ActiveGuildWarEvent.eventBrag);
        }

        // rank
        if (data.ContainsKey("rank"))
        {
            // The value is parsed through its string form, so both integer and string JSON values
            // are accepted.
            Rank = Convert.ToInt64(data["rank"].ToString());
        }
        else 
        {
            // e.g. guild war event in progress but player not signed up and hasn't seen PVP before
            Rank = -1;
        }

        // A present but null eventScore is treated the same as a missing one.
        if(data.ContainsKey("eventScore") && data["eventScore"] != null)
        {
            EventScore = Convert.ToInt64(data["eventScore"].ToString());
        }
        else
        {
            EventScore = -1;
        }

        // current war and corresponding guilds
        if (data.ContainsKey("currentWar"))
        {
            // The guilds, members and scores keys must come with currentWar, since they are read
            // without checks. If participant and guild counts differ, SetUpCurrentWar leaves
            // CurrentGuildWar deserialised but with no guilds attached.
            SetUpCurrentWar(data["currentWar"].ToString(),
                            data["guilds"].ToString(),
                            data["members"].ToString(),
                            data["scores"].ToString());
        }
        else
        {
            // Only CurrentGuildWar is cleared; CachedGuildWar keeps the last war seen.
            CurrentGuildWar = null;
        }

        // signed up for the event
        if (data.ContainsKey("signedUp"))
        {
            // A direct cast, so the JSON value must be a boolean.
            SignedUp = (bool)data["signedUp"];
        }
        else
        {
            SignedUp = false;
        }

        // battle keys
        if (data.ContainsKey("battleKeys"))
        {
            Singleton<Session>.Instance.Player.BattleKeys = Convert.ToInt32(data["battleKeys"]);
        }
        // player joined guild during event and has not used his one battle key
        if (data.ContainsKey("joinedGuildDuringEvent"))
        {
            JoinedGuildDuringEvent = Convert.ToBoolean(data["joinedGuildDuringEvent"]);
        }

        // number of purchased keys during current war
        if(data.ContainsKey("battleKeysPurchasedCurrentWar"))
        {
            Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar = Convert.ToInt32(data["battleKeysPurchasedCurrentWar"]);
        }

        // battle keys earned for brag
        if(data.ContainsKey("battleKeysAwardedCurrentBrag"))
        {
            // Absence here resets the brag key total to 0. EndBattle compares against this total
            // to detect a newly awarded key.
            Singleton<BragManager>.Instance.TotalBattleKeysAwarded = Convert.ToInt32(data["battleKeysAwardedCurrentBrag"]);
        }
        else
        {
            Singleton<BragManager>.Instance.TotalBattleKeysAwarded = 0;
        }

        // player score
        if (data.ContainsKey("playerScore"))
        {
            // The nested JSON is turned back into text and deserialised into the member score
            // type.
            PlayerScore = JsonConvert.DeserializeObject<GuildWar.GuildWarGuildMemberScore>(data["playerScore"].ToString());
        }
        else
        {
            PlayerScore = null;
        }

        // number of guilds participating
        if (data.ContainsKey("numSignedUpGuilds"))
        {
            NumSignedUpGuilds = Convert.ToInt32(data["numSignedUpGuilds"]);
        }
        else
        {
            NumSignedUpGuilds = 0;
        }

        // seconds to event start
        SecondsToEventStart = data.ContainsKey("secondsToEventStart") ? Convert.ToInt32(data["secondsToEventStart"]) : -1;
        // seconds to event end
        SecondsToEventEnd = data.ContainsKey("secondsToEventEnd") ? Convert.ToInt32(data["secondsToEventEnd"]) : -1;
        // seconds to winners announced
        SecondsToAnnounceWinners = data.ContainsKey("secondsToAnnounceWinners") ? Convert.ToInt32(data["secondsToAnnounceWinners"]) : -1;
        // seconds to next event start
        SecondsToNextEventStart = data.ContainsKey("secondsToNextEventStart") ? Convert.ToInt32(data["secondsToNextEventStart"]) : -1;

        // seconds to next archetype request
        SecondsToNextArchetypeRequest = data.ContainsKey("seconds_to_archetype_request") ? Convert.ToInt32(data["seconds_to_archetype_request"]) : -1;
        // seconds to end of war
        SecondsToEndOfWar = data.ContainsKey("secondsToEndOfWar") ? Convert.ToInt32(data["secondsToEndOfWar"]) : -1;
        // seconds to next war
        SecondsToNextWar = data.ContainsKey("secondsToNextWar") ? Convert.ToInt32(data["secondsToNextWar"]) : -1;

        // archetype requests
        ArchetypeRequests = new List<GuildWar.GuildWarArchetypeRequest>();
        // The list is recreated before the optional deserialisation, so a response without
        // requests empties it.
        if (data.ContainsKey("archetype_requests"))
        {
            ArchetypeRequests = JsonConvert.DeserializeObject<List<GuildWar.GuildWarArchetypeRequest>>(data["archetype_requests"].ToString());
        }

        // donor
        if (data.ContainsKey("donor") && data.ContainsKey("donor_id"))
        {
            string donor_id = data["donor_id"].ToString();
            // A different donor id invalidates the cached donor, but only while the guild war UI
            // is closed. While it is open the old donor stays, and because Donor is still non-null
            // no new donor is built in this pull.
            if (Donor != null && DonorId != donor_id)
            {
                // need to invalidate donor
                if (GuildWarUI.Instance == null || !GuildWarUI.Instance.IsActive())
                {
                    GameObject.Destroy(Donor.gameObject);
                    this.Donor = null;
                    this.DonorId = null;
                }
            }

            // Empty donor or id strings mean no donor. The new Player is created from the
            // matchmaking prefab under this controller, and Donor and DonorId are assigned only
            // after the yield on Deserialize completes.
            if (Donor == null && data["donor"].ToString() != string.Empty && data["donor_id"].ToString() != string.Empty)
            {
                GameObject obj = GameObject.Instantiate<GameObject>(Matchmaking.Instance.playerPrefab.gameObject);
                obj.transform.SetParent(this.transform);
                yield return obj.GetComponent<Player>().Deserialize(data["donor"].ToString());

                Donor = obj.GetComponent<Player>();
                DonorId = donor_id;
            }
        }
        else
        {
            // Without donor data any cached donor object is destroyed and both fields are cleared.
            if (Donor != null)
            {
                GameObject.Destroy(Donor.gameObject);
            }
            this.Donor = null;
            this.DonorId = null;
        }

        if (data.ContainsKey("guildForWarEvent"))
        {
            // Stored on the player; GetLeaderboard uses it as the root guild for relative
            // requests.
            Singleton<Session>.Instance.Player.GuildForWarEvent = data["guildForWarEvent"].ToString(); 
        }

        // local notifications
        {
            // guild wars event to announce
            if (PreviousGuildWarEvent != null || ActiveGuildWarEvent != null)
            {
                if (SecondsToNextEventStart >= announcementSecondsBeforeEventStart)
                {
                    NotificationManager.Instance.AddLocalNotification("guild_wars_event_announce", "GW_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(SecondsToNextEventStart - announcementSecondsBeforeEventStart));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_event_announce");
                }
            }
            else
            {
                NotificationManager.Instance.RemoveLocalNotification("guild_wars_event_announce");
            }

            // guild wars declare
            {
                // The next event start is used when known, otherwise the current event start. When
                // both are -1 the value stays below any non-negative lead, and the notification is
                // removed.
                int secondsToGWEventStart = SecondsToNextEventStart != -1 ? SecondsToNextEventStart : SecondsToEventStart;
                if (secondsToGWEventStart >= secondsBeforeAskingAboutDeclaration)
                {
                    NotificationManager.Instance.AddLocalNotification("guild_wars_declare", "GW_NOTIFICATION_03".Localise(), DateTime.Now.AddSeconds(secondsToGWEventStart - secondsBeforeAskingAboutDeclaration));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_declare");
                }
            }

            // event about to start
            {
                int secondsToGWEventStart = SecondsToNextEventStart != -1 ? SecondsToNextEventStart : SecondsToEventStart;
                if (secondsToGWEventStart >= secondsBeforeStartOfEventNotify)
                {
                    NotificationManager.Instance.AddLocalNotification("guild_wars_event_starting_soon", "GW_NOTIFICATION_04".Localise(), DateTime.Now.AddSeconds(secondsToGWEventStart - secondsBeforeStartOfEventNotify));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_event_starting_soon");
                }
            }

            // event started
            {
                // With an active event, the delay is the notify offset minus the time already
                // spent in the event. With an 86400-second event, 86000 seconds left and an
                // 1800-second offset, 400 have elapsed, so it fires in 1400. Once the offset has
                // passed, time stays 0 and the notification is removed.
                long time = 0;
                if (ActiveGuildWarEvent != null)
                {
                    int eventDuration = (int)ActiveGuildWarEvent.EventDurationSeconds;
                    if (SecondsToEventEnd > (eventDuration - secondsAfterEventStartToNotify))
                    {
                        time = secondsAfterEventStartToNotify - (eventDuration - SecondsToEventEnd);
                    }
                }
                else
                {
                    // Without an active event, the notification is placed the offset after the
                    // known start. If no start is known, time stays 0.
                    int secondsToGWEventStart = SecondsToNextEventStart != -1 ? SecondsToNextEventStart : SecondsToEventStart;
                    if (secondsToGWEventStart >= 0)
                    {
                        time = secondsToGWEventStart + secondsAfterEventStartToNotify;
                    }
                }

                if (time > 0)
                {
                    NotificationManager.Instance.AddLocalNotification("guild_wars_started", "GW_NOTIFICATION_05".Localise(), DateTime.Now.AddSeconds(time));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_started");
                }
            }

            // next war starting
            if (ActiveGuildWarEvent != null && GuildController.Instance.PlayerGuild != null && SignedUp)
            {
                // Scheduled only if the next war starts before the event ends. With 7200 seconds
                // to the next war, a 600-second lead and 50000 to event end, it fires in 6600.
                if (SecondsToNextWar > secondsToNotifyAboutNextWar && SecondsToNextWar < SecondsToEventEnd)
                {
                    NotificationManager.Instance.AddLocalNotification(
                        "guild_wars_new_war_starting_soon",
                        "GW_NOTIFICATION_06".Localise(),
                        DateTime.Now.AddSeconds(SecondsToNextWar - secondsToNotifyAboutNextWar)
                    );
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_new_war_starting_soon");
                }
            }

            // new war started
            if (ActiveGuildWarEvent != null && GuildController.Instance.PlayerGuild != null && SignedUp)
            {
                // In cooldown it fires the offset after the next war starts. Otherwise it fires
                // only if the current war is still inside its first offset seconds: a 3600-second
                // war with 3500 left and a 300-second offset has 100 elapsed, so it fires in 200.
                if (IsCooldownTime() || (SecondsToEndOfWar > ActiveGuildWarEvent.warDurationSeconds - secondsAfterWarStartedToNotify))
                {
                    long elapsed_time = ActiveGuildWarEvent.warDurationSeconds - SecondsToEndOfWar;

                    long scheduled_time = (IsCooldownTime()) ? SecondsToNextWar + secondsAfterWarStartedToNotify : secondsAfterWarStartedToNotify - elapsed_time;

                    NotificationManager.Instance.AddLocalNotification("guild_wars_new_war_started", "GW_NOTIFICATION_07".Localise(), DateTime.Now.AddSeconds(scheduled_time));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_new_war_started");
                }
                
            }

            // war about to end
            if (ActiveGuildWarEvent != null && GuildController.Instance.PlayerGuild != null && SignedUp)
            {
                // Fires the lead before war end: with 1800 seconds left and a 300-second lead it
                // fires in 1500. It is removed once less than the lead remains.
                if (SecondsToEndOfWar > secondsBeforeWarEndToNotify)
                {
                    NotificationManager.Instance.AddLocalNotification("guild_wars_war_ending", "GW_NOTIFICATION_08".Localise(), DateTime.Now.AddSeconds(SecondsToEndOfWar - secondsBeforeWarEndToNotify));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_war_ending");
                }
            }

            // archetype request
            if (ActiveGuildWarEvent != null && GuildController.Instance.PlayerGuild != null && SignedUp)
            {
                // The reminder is scheduled only if the cooldown ends before the war does.
                if (SecondsToNextArchetypeRequest > 0 && SecondsToNextArchetypeRequest < SecondsToEndOfWar)
                {
                    // An open request is one from this player that still lacks a donor or an
                    // archetype; a player with such a request gets no reminder.
                    GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && (x.donorId == null || x.archetypeId == null));
                    if (request == null)
                    {
                        NotificationManager.Instance.AddLocalNotification("guild_wars_archetype_request", "GW_NOTIFICATION_11".Localise(), DateTime.Now.AddSeconds(SecondsToNextArchetypeRequest));
                    }
                    else
                    {
                        NotificationManager.Instance.RemoveLocalNotification("guild_wars_archetype_request");
                    }
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_archetype_request");
                }
            }

            // guild rewards available
            if (ActiveGuildWarEvent != null && GuildController.Instance.PlayerGuild != null && SignedUp)
            {
                // Scheduled before the announcement time of the next event: with 200000 seconds to
                // the next start, an 86400 announcement lead and 3600 for rewards, it fires in
                // 110000.
                if (SecondsToNextEventStart >= 0)
                {
                    long scheduled_time = SecondsToNextEventStart - announcementSecondsBeforeEventStart - secondsBeforeNotifyingAboutRewards;
                    NotificationManager.Instance.AddLocalNotification("guild_wars_rewards", "GW_NOTIFICATION_12".Localise(), DateTime.Now.AddSeconds(scheduled_time));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("guild_wars_rewards");
                }
            }

        }

        // update ui if needed
        if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive() &&
            GuildWarUI.Instance.CrestIconsLoaded() &&
            GuildWarUI.Instance.SM.CurrentState == "Battlelog")
        {
            // The battle log is rebuilt only when the UI is open on that state and its crest icons
            // have loaded.
            GuildWarUI.Instance.SetupBattlelog();
        }

        // report back
        if (!loading_error && action != null && connecting_ui)
        {
            // The pop matches the push made in Pull, which happens under the same action and
            // connecting_ui condition. The loading_error branch exits earlier, so this is reached
            // only after a full load.
            Singleton<ConnectingUI>.Instance.Pop();
            action.Invoke();
        }
    }

    /// <summary>
    /// Returns Destroy when the server no longer sends an id but the slot is filled, Create for a
    /// new id into an empty slot, Replace when the ids differ, and None otherwise. An unknown
    /// target_id finds no old object, so any id yields Create.
    /// </summary>
    private EventObjectManagementAction GetEventObjectManagementAction(int target_id, string new_id)
    {
        GuildWarEvent old_object = null;
        EventObjectManagementAction action = EventObjectManagementAction.None;

        switch (target_id)
        {
            case ACTIVE_EVENT:
                old_object = this.ActiveGuildWarEvent;
                break;
            case EVENT_TO_ANNOUNCE:
                old_object = this.GuildWarEventToAnnounce;
                break;
            case PREVIOUS_EVENT:
                old_object = this.PreviousGuildWarEvent;
                break;
        }

        if (new_id == null)
        {
            if (old_object != null)
            {
                action = EventObjectManagementAction.Destroy;
            }
        }
        else
        {
            if (old_object == null)
            {
                action = EventObjectManagementAction.Create;
            }
            else if (old_object.Id != new_id)
            {
                action = EventObjectManagementAction.Replace;
            }
        }

        return action;
    }

    /// <summary>
    /// Applies the same decision as GetEventObjectManagementAction. It destroys the old GameObject
    /// and empties the slot, then instantiates the already loaded prefab as a child, assigns it to
    /// the slot and has it instantiate its rewards.
    /// </summary>
    private void CreateEventObjectIfNeeded(int target_id, string new_id)
    {
        GuildWarEvent old_object = null;

        switch (target_id)
        {
            case ACTIVE_EVENT:
                old_object = this.ActiveGuildWarEvent;
                break;
            case EVENT_TO_ANNOUNCE:
                old_object = this.GuildWarEventToAnnounce;
                break;
            case PREVIOUS_EVENT:
                old_object = this.PreviousGuildWarEvent;
                break;
        }

        bool destroy_object = false;
        bool create_object = false;

        if (new_id == null)
        {
            if (old_object != null)
            {
                destroy_object = true;
            }
        }
        else
        {
            if (old_object == null)
            {
                create_object = true;
            }
            else if (old_object.Id != new_id)
            {
                destroy_object = true;
                create_object = true;
            }
        }

        if (destroy_object)
        {
            // Unity defers the actual destruction to the end of the frame, but the slot is cleared
            // straight away.
            UnityEngine.Object.Destroy(old_object.gameObject);

            switch (target_id)
            {
                case ACTIVE_EVENT:
                    this.ActiveGuildWarEvent = null;
                    old_object = this.ActiveGuildWarEvent;
                    break;
                case EVENT_TO_ANNOUNCE:
                    this.GuildWarEventToAnnounce = null;
                    old_object = this.GuildWarEventToAnnounce;
                    break;
                case PREVIOUS_EVENT:
                    this.PreviousGuildWarEvent = null;
                    old_object = this.PreviousGuildWarEvent;
                    break;
            }
        }

        if (create_object)
        {
            OnDemandConfigResource resource = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<GuildWarEvent>(new_id);
            // If the resource did not load, nothing is created; after a Replace the slot is then
            // left empty.
            if (resource != null && resource.GetReference() != null)
            {
                // objects
                GuildWarEvent prefab = resource.GetReference().GetComponent<GuildWarEvent>();
                GameObject new_event_object = GameObject.Instantiate<GameObject>(prefab.gameObject);
                new_event_object.transform.SetParent(this.transform);

                switch (target_id)
                {
                    case ACTIVE_EVENT:
                        this.ActiveGuildWarEvent = new_event_object.GetComponent<GuildWarEvent>();
                        old_object = this.ActiveGuildWarEvent;
                        break;
                    case EVENT_TO_ANNOUNCE:
                        this.GuildWarEventToAnnounce = new_event_object.GetComponent<GuildWarEvent>();
                        old_object = this.GuildWarEventToAnnounce;
                        break;
                    case PREVIOUS_EVENT:
                        this.PreviousGuildWarEvent = new_event_object.GetComponent<GuildWarEvent>();
                        old_object = this.PreviousGuildWarEvent;
                        break;
                }

                // old_object now refers to the new instance, so rewards are instantiated for the
                // event just created.
                old_object.InstantiateRewards();
            }
        }
    }

    /// <summary>
    /// Queries the geteventdata endpoint with no follow-up action; the timer callbacks use it when
    /// the guild war UI is closed.
    /// </summary>
    public void PullEventData()
    {
        this.Pull(string.Format("v1/guildwars/geteventdata?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey), null, true);
    }

    /// <summary>
    /// Queries the full get endpoint. Callers pass an action to run after OnPulled has applied the
    /// response.
    /// </summary>
    public void Pull(Action action = null, bool connecting_ui = true)
    {
        this.Pull(string.Format("v1/guildwars/get?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey), action, connecting_ui);
    }
    
    /// <summary>
    /// Shared request path: it pushes the connecting overlay only when there is an action to report
    /// back to, and creates the event pop-up before sending so that a response can use it. The
    /// callback parses the body into a dictionary and starts OnPulled on this component.
    /// </summary>
    private void Pull(string uri, Action action, bool connecting_ui)
    {
        if (action != null && connecting_ui)
        {
            Singleton<ConnectingUI>.Instance.Push();
        }

        if (eventPopUp == null)
        {
            InstantiateEventPopUp();
        }

        HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(uri)), HTTPMethods.Get, (HTTPRequest originalRequest, HTTPResponse response) =>
        {
            APPDebug.Log(APPDebug.Category.GUILD, "PullGuildWars results:");
            APPDebug.Log(APPDebug.Category.GUILD, response.DataAsText);

            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            StartCoroutine(OnPulled(data, action, connecting_ui));
            
        });
        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Gate for showing the event pop-up on its own. The order is: guilds unlocked, some event
    /// present, no onboarding or card opening in progress, no fragments onboarding, and not blocked
    /// by the daily calendar or a gacha session. Then either the previous event's winners are known
    /// and spins remain, or this is a qualifying session and the pop-up has not yet been shown.
    /// </summary>
    public void PresentPeriodicAnnouncement()
    {
        if(!GuildController.Instance.IsUnlocked())
        {
            return;
        }

        // gw event has been announced    ActiveGuildWarEvent != null && SecondsToAnnounceWinners > 0
        // current gw event in progress   ActiveGuildWarEvent != null && SecondsToEventEnd > 0 && SecondsToAnnounceWinners == 0

        // nothing to announce!!!!!!!
        if (GuildWarEventToAnnounce == null && ActiveGuildWarEvent == null && PreviousGuildWarEvent == null)
        {
            APPDebug.Log("No active war event or guild war event to announce right now");
            return;
        }

        // don't show when greeter/boss/starter onboarding are shown
        if (EvoOnboardingUI.Instance != null && EvoOnboardingUI.Instance.PlayerCurrentlyOnOnboarding() ||
            (CardOpeningUI.Instance && CardOpeningUI.Instance.SM.CurrentState != "Inactive"))
        {
            return;
        }

        // don't show when FTUE props are being handled
        if (Session.Instance.Player.PlayerCurrentlyOnFragmentsOnboarding())
        {
            return;
        }

        // The daily calendar and the gacha session number block the pop-up only while winners are
        // pending or an event is being announced.
        if ((Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners > 0) ||
            Singleton<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
        {
            // don't show if daily login calendar is being shown, or we're on session number forbidden for guild war announcement
            if ((DailyLoginUI.Instance != null && DailyLogin.Instance.CanShowDailyLoginCalendar()) ||
                Session.Instance.SessionNumber % Shop.Instance.showGachaEveryNSessions == 0)
            {
                return;
            }
        }

        // A previous event with the winners timer stopped leads to the rewards view, and only
        // while spins remain.
        if (Singleton<GuildWarController>.Instance.PreviousGuildWarEvent != null && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners == -1)
        {
            // time to view rewards
            if (GetRemainingSpins() > 0)
            {
                ShowEventPopUp();
            }
        }
        else if (!HasShownPeriodicAnnouncement && Session.Instance.SessionNumber % showAnnouncementEveryNSessions == 0)
        {
            ShowEventPopUp();
            HasShownPeriodicAnnouncement = true;
        }
    }

    /// <summary>
    /// Chooses the pop-up screen in priority order: the main screen for a running or announced
    /// event, the end-of-event screen while winners are pending, and the winners screen for a
    /// previous event.
    /// </summary>
    public void ShowEventPopUp()
    {
        if (!GuildController.Instance.IsUnlocked())
        {
            return;
        }

        // nothing to announce!!!!!!!
        if (GuildWarEventToAnnounce == null && ActiveGuildWarEvent == null && PreviousGuildWarEvent == null)
        {
            APPDebug.Log("No active or past war event or guild war event to announce right now");
            return;
        }

        if (eventPopUp != null)
        {
            if ((Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null && Singleton<GuildWarController>.Instance.SecondsToEventEnd > 0) ||
                Singleton<GuildWarController>.Instance.GuildWarEventToAnnounce != null)
            {
                eventPopUp.SM.SendEvent("ShowMainScreen");
            }
            else if (Singleton<GuildWarController>.Instance.ActiveGuildWarEvent != null && Singleton<GuildWarController>.Instance.SecondsToAnnounceWinners > 0)
            {
                eventPopUp.SM.SendEvent("ShowEndOfEvent");
            }
            else if (Singleton<GuildWarController>.Instance.PreviousGuildWarEvent != null)
            {
                eventPopUp.SM.SendEvent("ShowWinnersAnnounced");
            }
            else
            {
                APPDebug.LogError("No announcement to show!");
            }
        }
        else
        {
            APPDebug.LogError("Event Pop Up not instantiated!");
        }
    }

    /// <summary>
    /// Builds CurrentGuildWar from four JSON strings and attaches to each participant its Guild,
    /// that guild's member list and, if present, its scores. The member list must exist for every
    /// matched guild id, because it is read without a check. CachedGuildWar points to the same
    /// object so that EndBattle still has the war id after a later pull clears CurrentGuildWar.
    /// </summary>
    private bool SetUpCurrentWar(string guild_war, string guilds, string members, string scores)
    {
        CurrentGuildWar = JsonConvert.DeserializeObject<GuildWar>(guild_war);
        CachedGuildWar = CurrentGuildWar;

        List<Guild> guild_list = JsonConvert.DeserializeObject<List<Guild>>(guilds);
        Dictionary<string, List<GuildMember>> members_list = JsonConvert.DeserializeObject<Dictionary<string, List<GuildMember>>>(members);
        Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>> scores_list = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, GuildWar.GuildWarGuildMemberScore>>>(scores);

        // Counts must match before any linking is done; otherwise false is returned with
        // participants unlinked.
        if (CurrentGuildWar.participants.Count != guild_list.Count)
        {
            APPDebug.LogError("Mismatch between participants in war and number of guilds returned. Participants: " + CurrentGuildWar.participants.Count + " Guilds: " + guild_list.Count);
            return false;
        }

        for (int i = 0; i < guild_list.Count; ++i)
        {
            foreach (GuildWar.GuildWarParticipant participant in CurrentGuildWar.participants)
            {
                if (guild_list[i].id == participant.guildId)
                {
                    participant.guild = guild_list[i];
                    participant.guild.SetMembers(members_list[participant.guildId]);
                    if (scores_list.ContainsKey(participant.guildId))
                    {
                        participant.scores = scores_list[participant.guildId];
                    }
                    break;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Passed to Pull as the follow-up action, so the UI opens only after fresh data has been
    /// applied.
    /// </summary>
    private void OpenGuildWarUI()
    {
        if (GuildWarUI.Instance && SignedUp)
        {
            GuildWarUI.Instance.SM.SendEvent("Activate");
        }
    }

    /// <summary>
    /// Both branches pull first; signed-up players in a running event get the guild war UI,
    /// everyone else gets the event pop-up.
    /// </summary>
    public void ShowBattlelog()
    {
        if (ThereIsAnActiveGuildWarEvent() && SignedUp)
        {
            Pull(OpenGuildWarUI);
        }
        else
        {
            Pull(ShowEventPopUp);
        }
    }

    /// <summary>
    /// True when guilds are unlocked and any of the three event slots is filled.
    /// </summary>
    public bool ShouldShowGuildWarsSideButton()
    {
        return GuildController.Instance.IsUnlocked() && (ActiveGuildWarEvent != null || GuildWarEventToAnnounce != null || PreviousGuildWarEvent != null);
    }

    /// <summary>
    /// The event object alone is not enough; its end countdown must still be positive, so a timer
    /// stopped at -1 counts as no active event.
    /// </summary>
    public bool ThereIsAnActiveGuildWarEvent()
    {
        return ActiveGuildWarEvent != null && SecondsToEventEnd > 0; 
    }

    public bool ThereIsAPreviousGuildWarEvent()
    {
        return PreviousGuildWarEvent != null;
    }

    /// <summary>
    /// War time is a running event with time left in the current war.
    /// </summary>
    public bool IsWarTime()
    {
        if (!ThereIsAnActiveGuildWarEvent())
            return false;
        return SecondsToEndOfWar > 0;
    }

    /// <summary>
    /// Cooldown is a running event whose war has ended (timer at 0 or -1) while the next war is
    /// still counting down.
    /// </summary>
    public bool IsCooldownTime()
    {
        if (!ThereIsAnActiveGuildWarEvent())
            return false;
        return SecondsToEndOfWar <= 0 && SecondsToNextWar > 0;
    }

    /// <summary>
    /// Reports a finished battle with win flag, health, turns, opponent, war id, the player's own
    /// archetypes, any donated one and a completed brag. The response updates the brag and score
    /// results, key and guild point totals, and then quests, analytics and the overlay. The final
    /// Pull runs action once fresh state has arrived. With no guild, the action runs at once and
    /// nothing is sent.
    /// </summary>
    public void EndBattle(bool win, int health, int turns, Action action)
    {
        if (GuildController.Instance.PlayerGuild == null)
        {
            APPDebug.LogError("GuildWarController - EndBattle: Player has left the Guild!!");
            if (action != null)
                action();
            return ;
        }

        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "guild_war_battle_end";
        cmd.args.Add("guildId", GuildController.Instance.PlayerGuild.id);
        cmd.args.Add("opponentId", GuildController.Instance.opponentPlayer.playerId);
        cmd.args.Add("win", win);
        cmd.args.Add("health", health);
        cmd.args.Add("turns", turns);
        // Uses CachedGuildWar so the war id is still available if a pull after the battle cleared
        // CurrentGuildWar.
        cmd.args.Add("war", CachedGuildWar.id);

        List<string> own_archetypes = new List<string>();
        string donated_archetype = null;
        // A team archetype whose parent Player is not the session player counts as donated; if
        // several do, the last one found is sent.
        foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
        {
            if (member.Archetype == null)
            {
                continue;
            }
            if (member.Archetype.GetComponentInParent<Player>() == Session.Instance.Player)
            {
                own_archetypes.Add(member.Archetype.Id);
            }
            else
            {
                donated_archetype = member.Archetype.Id;
            }
        }
        cmd.args.Add("own_archetypes", own_archetypes);

        if(donated_archetype != null)
        {
            cmd.args.Add("donated_archetype", donated_archetype);
        }

        if (BragManager.Instance.IsBragCompleted(EventBragId))
        {
            cmd.args.Add("bragId", EventBragId);
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = (object response) =>
            {
                APPDebug.Log(APPDebug.Category.INFO, "Server  response: " + response);

                JArray jresponse = response as JArray;
                JObject resp = jresponse[0]["resp"] as JObject;
                if (resp != null)
                {
                    // The brag and brag card bonuses are optional response fields. Their absence
                    // resets the matching flag and score to false and 0.
                    bool success = (bool)resp["success"];
                    if (success)
                    {
                        // brag
                        JToken brag;
                        if(!resp.TryGetValue("brag_bonus", out brag))
                        {
                            currentBattleDidCompleteBrag = false;
                            currentBattleBragScore = 0;
                        }
                        else
                        {
                            currentBattleDidCompleteBrag = true;
                            currentBattleBragScore = (int)brag;
                        }

                        // brag cards
                        JToken brag_card;
                        if(!resp.TryGetValue("brag_card_bonus", out brag_card))
                        {
                            currentBattleDidUseBragCard = false;
                            currentBattleBragCardScore = 0;
                        }
                        else
                        {
                            currentBattleDidUseBragCard = true;
                            currentBattleBragCardScore = (int)brag_card;
                        }

                        // my score in medal calculation
                        currentBattlePlayerScore = (int)resp["score"];

                        // change battle keys first
                        SpendBattleKeyOnClient();

                        JToken total_guild_points_earned;
                        if(resp.TryGetValue("totalGuildPointsEarned", out total_guild_points_earned))
                        {
                            APPDebug.Log("totalGuildPointsEarned: " + (int)total_guild_points_earned);
                            Session.Instance.Player.TotalGuildPointsEarned = (int)total_guild_points_earned;
                        }

                        JToken guild_points_balance;
                        if(resp.TryGetValue("guildPointsBalance", out guild_points_balance))
                        {
                            APPDebug.Log("guildPointsBalance: " + (int)guild_points_balance);
                            Session.Instance.Player.GuildPointsBalance = (int)guild_points_balance;
                        }

                        // should match server value
                        Session.Instance.Player.BattleKeys = (int)resp["battleKeys"];

                        if (BragManager.Instance.IsBragCompleted(EventBragId))
                        {
                            // Check Extra battle key for brag
                            // we need to check server value against current awarded value to determine if we got more or it's just sync
                            BragManager.Instance.WasAwardedBattleKey = (BragManager.Instance.TotalBattleKeysAwarded == (int)resp["totalAwarded"]) ? false : true;
                            BragManager.Instance.TotalBattleKeysAwarded = (int)resp["totalAwarded"];
                        }
                    }
                    else
                    {
                        APPDebug.LogError("Couldn't end current battle!!");
                    }
                }

                // Quests and analytics are told of the result even when the response was missing
                // or reported failure.
                if (win)
                {
                    Singleton<QuestManager>.Instance.OnGuildWarBattleWin();

                    Analytics.OnGuildWarBattleWin();
                }
                else
                {
                    Singleton<QuestManager>.Instance.OnGuildWarBattleLose();

                    Analytics.OnGuildWarBattleLose();
                }

                Singleton<ConnectingUI>.Instance.Pop();

                // Pull with an action pushes the overlay again and pops it in OnPulled before
                // running the action.
                Pull(action);

                return true;
            };
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    /// <summary>
    /// Signs the player's guild up for the event. On success SignedUp is set locally and action
    /// runs; on failure only an error is logged, and the action is skipped.
    /// </summary>
    public void EventSignUp(Action action = null)
    {
        if (GuildController.Instance.PlayerGuild == null)
        {
            APPDebug.LogError("GuildWarController - Sign up: Can't sign up if player doesn't belong to a guild!!");
            return;
        }

        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "guild_war_event_sign_up";
        cmd.args.Add("guildId", GuildController.Instance.PlayerGuild.id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = (object response) =>
            {
                APPDebug.Log(APPDebug.Category.INFO, "Server  response: " + response);

                JArray jresponse = response as JArray;
                JObject resp = jresponse[0]["resp"] as JObject;
                bool success = (bool)resp["success"];
                if (success)
                {
                    SignedUp = true;
                    if (action != null)
                    {
                        action();
                    }
                }
                else
                {
                    APPDebug.LogError("Couldn't sign up for the event!!");
                }

                return true;
            };
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    /// <summary>
    /// OnWin and OnLose only fix the win flag for EndBattle.
    /// </summary>
    public void OnWin(int health, int turns, Action action)
    {
        this.EndBattle(true, health, turns, action);
    }
    
    public void OnLose(int health, int turns, Action action)
    {
        this.EndBattle(false, health, turns, action);
    }

    /// <summary>
    /// Looks for the player in each participant's attached guild member list, so SetUpCurrentWar
    /// must have linked the guilds. Returns null when there is no war or no match.
    /// </summary>
    public Guild GetPlayerGuild(string player_id)
    {
        if (CurrentGuildWar == null)
        {
            APPDebug.LogError("Trying to get a player's guild when there's no current war");
            return null;
        }

        foreach (GuildWar.GuildWarParticipant participant in CurrentGuildWar.participants)
        {
            int member_index = participant.guild.members.FindIndex(x => x.playerId == player_id);
            if (member_index >= 0)
            {
                return participant.guild;
            }
        }

        APPDebug.LogError("Player doesn't belong to the your guild or the opponent's");
        return null;
    }

    /// <summary>
    /// Returns an empty string when the player is in neither guild. Otherwise the member exists,
    /// because GetPlayerGuild found it by the same id test.
    /// </summary>
    public string GetPlayerName(string player_id)
    {
        Guild guild = GetPlayerGuild(player_id);
        if (guild == null)
        {
            return "";
        }

        GuildMember member = guild.members.Find(x => x.playerId == player_id);
        return member.name;
    }

    /// <summary>
    /// Compares the guild's member count with the minimum set by the event that GetRelevantEvent
    /// picks.
    /// </summary>
    public bool GuildHasNumberOfPlayersRequired()
    {
        if (GuildController.Instance.PlayerGuild == null)
        {
            APPDebug.LogError("Player doesn't belong to a guild!");
            return false;
        }

        GuildWarEvent evt = GetRelevantEvent();
        if (evt == null)
        {
            APPDebug.LogError("No active event or event to announce!");
            return false;
        }
            
        return GuildController.Instance.PlayerGuild.members.Count >= evt.minPlayersGuild;
    }

    /// <summary>
    /// Priority is active event, then event to announce, then previous event; null when all three
    /// are empty.
    /// </summary>
    public GuildWarEvent GetRelevantEvent()
    {
        if (ActiveGuildWarEvent != null)
            return ActiveGuildWarEvent;
        if (GuildWarEventToAnnounce != null)
            return GuildWarEventToAnnounce;
        return PreviousGuildWarEvent;
    }

    /// <summary>
    /// The stored instance is null if no canvas was found; the timer callbacks check for that
    /// before destroying it.
    /// </summary>
    public void InstantiateRewardsUI()
    {
        RewardsUIInstance = InstantiateUI(rewardsUIPrefab);
    }

    public GameObject InstantiateRewardWheelUI()
    {
        RewardWheelUIInstance = InstantiateUI(rewardWheelUIPrefab);

        return RewardWheelUIInstance;
    }

    /// <summary>
    /// Fetches the player's guild member ranking. RankWithinGuild and GuildMembersRanks reset to -1
    /// and null when their keys are missing, and action runs after both are set.
    /// </summary>
    public void GetGuildRank(Action action = null)
    {
        string str = string.Format("v1/guildwars/getmyguildmembersrange?player={0}&sessionKey={1}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey);

        HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(str)), HTTPMethods.Get, (HTTPRequest originalRequest, HTTPResponse response) =>
        {
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            if (data.ContainsKey("rankWithinGuild"))
            {
                RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
            }
            else
            {
                RankWithinGuild = -1;
            }

            if (data.ContainsKey("ranks"))
            {
                GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
            }
            else
            {
                GuildMembersRanks = null;
            }

            if (action != null)
            {
                action();
            }
        });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Same as GetGuildRank but for any guild id, and only the opponent ranks list is filled.
    /// </summary>
    public void GetOpponentGuildRank(string guild_id, Action action = null)
    {
        string str = string.Format("v1/guildwars/getguildmembersrange?player={0}&sessionKey={1}&guildId={2}", Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.SessionKey, guild_id);

        HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(str)), HTTPMethods.Get, (HTTPRequest originalRequest, HTTPResponse response) =>
        {
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            if (data.ContainsKey("ranks"))
            {
                OpponentGuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
            }
            else
            {
                OpponentGuildMembersRanks = null;
            }

            if (action != null)
            {
                action();
            }
        });

        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// RankWithinGuild is used as a zero-based index: with 5 entries, 2 returns the third and 5
    /// returns null. It returns null as well when no ranks are loaded.
    /// </summary>
    public GuildRankingEntry GetRankInfo()
    {
        if (GuildMembersRanks != null && RankWithinGuild >= 0 && RankWithinGuild < GuildMembersRanks.Count)
        {
            return GuildMembersRanks[RankWithinGuild];
        }

        
        return null;
    }

    /// <summary>
    /// Prefers the pulled player score and falls back to the ranking entry. Negative counts are
    /// reported as 0, and 0 is also returned when neither source is loaded.
    /// </summary>
    public int GetRemainingSpins()
    {
        if (PlayerScore != null)
        {
            return PlayerScore.numSpinsRemaining >= 0 ? PlayerScore.numSpinsRemaining : 0;
        }
        else
        {
            // Retrieve rankings if player score not available yet (timing issue)
            GuildRankingEntry rankingEntry = GetRankInfo();
            if (rankingEntry != null)
            {
                return rankingEntry.remainingSpins >= 0 ? rankingEntry.remainingSpins : 0;
            }
        }

        return 0;
    }

    /// <summary>
    /// Only the player score copy is lowered, without a floor; GetRemainingSpins clamps the result
    /// at 0.
    /// </summary>
    public void OnSpinPerformed()
    {
        if(PlayerScore != null)
        {
            PlayerScore.numSpinsRemaining -= 1;
        }
    }

    /// <summary>
    /// Maps the guild's event rank to a tier through the relevant event, then to that tier's
    /// rewards. An unknown rank of -1 or no event gives null.
    /// </summary>
    public GuildWarEventRewardsTier GetGuildRewardsTier()
    {
        GuildWarEvent eventGWT = GetRelevantEvent();
        if (eventGWT != null && Rank != -1)
        {
            int tierNumber = eventGWT.GetTierForRank((int)Rank);
            return eventGWT.GetRelevantRewardsTier(tierNumber);
        }

        return null;
    }
    
    /// <summary>
    /// Same lookup as GetGuildRewardsTier, but it returns the tier number, or -1 when rank or event
    /// is unknown.
    /// </summary>
    public int GetGuildRewardsTierNumber()
    {
        GuildWarEvent eventGWT = GetRelevantEvent();
        if (eventGWT != null && Rank != -1)
        {
            int tierNumber = eventGWT.GetTierForRank((int)Rank);
            return tierNumber;
        }

        return -1;
    }

    public GuildWarEventRewardsTier GetRewardsTier(int tier)
    {
        GuildWarEvent eventGWT = GetRelevantEvent();
        if (eventGWT != null)
        {
            return eventGWT.GetRelevantRewardsTier(tier);
        }

        return null;
    }

    /// <summary>
    /// Requests a leaderboard window of numLeaderboardEntries rows. Absolute requests start at
    /// LeaderboardRankToShow; relative ones send -2 with rootGuild set to the player's war guild,
    /// and fall back to absolute when that guild is unknown. The response also overwrites Rank.
    /// </summary>
    public void GetLeaderboard(int numLeaderboardEntries, bool relative_to_guild = false, Action action = null)
    {
        if (GuildWarUI.Instance == null)
        {
            APPDebug.LogError("GuildWarUI is not instantiated!");
            return;
        }

        if (relative_to_guild && Singleton<Session>.Instance.Player.GuildForWarEvent == null)
        {
            relative_to_guild = false;
        }

        int rank = LeaderboardRankToShow;
        if (relative_to_guild)
        {
            rank = -2; // ROOT guild
        }

        string str = string.Format("v1/guildwars/getrange?player={0}&sessionKey={1}&start={2}&count={3}",
                                                Singleton<Session>.Instance.PlayerId,
                                                Singleton<Session>.Instance.SessionKey,
                                                rank,
                                                numLeaderboardEntries);
        if(relative_to_guild)
        {
            // request from the point it is seen from my guild
            str += "&rootGuild=" + Singleton<Session>.Instance.Player.GuildForWarEvent;
        }

        HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(str)), HTTPMethods.Get, (HTTPRequest originalRequest, HTTPResponse response) =>
        {
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);
            
            if (data.ContainsKey("rank"))
            {
                Rank = Convert.ToInt64(data["rank"].ToString());
            }
            else
            {
                Rank = -1;
            }

            if (data.ContainsKey("leaderboardEntries"))
            {
                LeaderboardEntries = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["leaderboardEntries"].ToString());
            }
            else
            {
                LeaderboardEntries = null;
            }
            
            if (action != null)
            {
                action();
            }
        });
        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Sends the quit command with any donated archetype in the team. No validate callback is set,
    /// so the response is not handled here.
    /// </summary>
    public void OnQuit()
    {
        CommandManager.Command cmd = new CommandManager.Command();

        cmd.cmd = "guid_war_battle_quit";

        string donated_archetype = null;
        foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
        {
            if (member.Archetype != null && member.Archetype.GetComponentInParent<Player>() != Session.Instance.Player)
            {
                donated_archetype = member.Archetype.Id;
            }
        }

        if (donated_archetype != null)
        {
            cmd.args.Add("donated_archetype", donated_archetype);
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }
    
    /// <summary>
    /// Gem price per key used by PurchaseBattleKeys.
    /// </summary>
    public int battleKeyGemsCost;

    /// <summary>
    /// Cooldown in seconds that RequestArchetype starts locally after a successful request, cast to
    /// int.
    /// </summary>
    public long archetypeRequestCooldown;
    public int maxArchetypeDonationsPerWar;

    /// <summary>
    /// Both key costs are only carried through the config in this class.
    /// </summary>
    public int useDonatedArchetypeKeyCost;
    public int battleKeyCost;

    /// <summary>
    /// Shown expandable in the inspector. LoadConfig replaces it entirely.
    /// </summary>
    [Inspect]
    [Expandable]
    public ElementalAbilityDictionary elementalBuffs;

    public int minSpinsPerGuildMember;
    public int maxSpinsPerGuildMember;
    public int numSpinsContributedPerMember;

    /// <summary>
    /// Offsets in seconds used by OnPulled to place each local notification relative to event and
    /// war timers.
    /// </summary>
    public long secondsAfterEventStartToNotify;
    public long secondsBeforeNotifyingAboutRewards;
    public long secondsBeforeAskingAboutDeclaration;
    public long secondsBeforeStartOfEventNotify;
    public long secondsAfterWarStartedToNotify;
    public long secondsToNotifyAboutNextWar;
    public long secondsBeforeWarEndToNotify;
    /// <summary>
    /// Cut-off read by CanBuyBattleKeys.
    /// </summary>
    public long secondsBeforeWarEndPurchasingNotPermitted;

    /// <summary>
    /// Formats the remaining cooldown as a TimeSpan into the localised text: 3725 seconds is shown
    /// as 01:02:05. RequestArchetype passes the method itself rather than a finished string.
    /// </summary>
    private string NextRequestString()
    {
        TimeSpan t = new TimeSpan(0, 0, SecondsToNextArchetypeRequest);
        return string.Format("GW_REQUEST_HERO_DENIED_WAIT_REQUEST".Localise(), t);
    }

    /// <summary>
    /// Refuses a new request when the player already has an open request, holds a received
    /// archetype not yet used, or is still in cooldown. Otherwise it sends the request and, on
    /// success, records the returned request and starts the cooldown locally.
    /// </summary>
    public void RequestArchetype()
    {
        GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && (x.donorId == null || x.archetypeId == null));
        if(request != null)
        {
            Singleton<MessageBoxManager>.Instance.Enqueue(
                "GW_REQUEST_HERO_DENIED_ACTIVE_REQUEST".Localise(),
                true,
                new List<MessageBox.ButtonData>
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }
            );
        }
        else
        {
            request = ArchetypeRequests.Find(x => x.requesterId == Singleton<Session>.Instance.PlayerId && x.donorId != null && x.archetypeId != null && x.used == false);
            if(request != null)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue(
                    "GW_REQUEST_HERO_DENIED_HAVE_HERO".Localise(),
                    true,
                    new List<MessageBox.ButtonData>
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                    }
                );
            }
            else
            {
                if (SecondsToNextArchetypeRequest > 0)
                {
                    Singleton<MessageBoxManager>.Instance.Enqueue(
                        NextRequestString,
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        },
                        () =>
                        {
                            return SecondsToNextArchetypeRequest <= 0;
                        }
                    );
                }
                else
                {
                    CommandManager.Command cmd = new CommandManager.Command();

                    cmd.cmd = "guild_war_request_archetype";

                    CommandManager.Packet packet = new CommandManager.Packet();
                    packet.commands.Add(cmd);
                    packet.validate = (object response) =>
                    {
                        JArray jresponse = response as JArray;
                        JObject resp = jresponse[0]["resp"] as JObject;

                        bool success = (bool)resp["success"];
                        if (success)
                        {
                            GuildWar.GuildWarArchetypeRequest request2 = JsonConvert.DeserializeObject<GuildWar.GuildWarArchetypeRequest>(resp["request"].ToString());
                            ArchetypeRequests.Add(request2);
                            // The local cooldown starts here, without waiting for the next pull to
                            // supply the server's timer.
                            this.SecondsToNextArchetypeRequest = (int)archetypeRequestCooldown;

                            // update ui if needed
                            if (GuildWarUI.Instance != null && GuildWarUI.Instance.IsActive() &&
                                GuildWarUI.Instance.SM.CurrentState == "Battlelog")
                            {
                                // actionIndex is a fresh zero so the new entry is added as a
                                // single log action.
                                int actionIndex = 0;
                                GuildWarUI.Instance.AddArchetypeRequestLog(request2, ref actionIndex);
                            }
                        }

                        return true;
                    };
                    Singleton<CommandManager>.Instance.AddPacket(packet);
                }
            }
        }
    }

    /// <summary>
    /// Archetype ids from every current request where this player is the donor; a new list is built
    /// on each read.
    /// </summary>
    public List<string> DonatedArchetypes
    {
        get
        {
            List<string> list = new List<string>();
            List<GuildWar.GuildWarArchetypeRequest> subList = ArchetypeRequests.FindAll(x => x.donorId == Singleton<Session>.Instance.PlayerId);
            foreach (GuildWar.GuildWarArchetypeRequest request in subList)
            {
                list.Add(request.archetypeId);
            }
            return list;
        }
    }

    /// <summary>
    /// Sends the donation. On success the matching request is found by the timestamp the server
    /// returns, and donor and archetype are filled in locally; with duplicate timestamps the first
    /// match is updated.
    /// </summary>
    public void DonateArchetype(string requester_id, string archetype_id)
    {
        CommandManager.Command cmd = new CommandManager.Command();

        cmd.cmd = "guild_war_donate_archetype";
        cmd.args.Add("requester", requester_id);
        cmd.args.Add("archetype", archetype_id);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);
        packet.validate = (object response) =>
        {
            JArray jresponse = response as JArray;
            JObject resp = jresponse[0]["resp"] as JObject;

            bool success = (bool)resp["success"];
            if (success)
            {
                long timestamp = (long)resp["request_timestamp"];
                GuildWar.GuildWarArchetypeRequest request = ArchetypeRequests.Find(x => x.timeStamp == timestamp);
                if(request != null)
                {
                    request.donorId = Singleton<Session>.Instance.PlayerId;
                    request.archetypeId = archetype_id;
                }
            }

            return true;
        };
        Singleton<CommandManager>.Instance.AddPacket(packet);
    }

    /// <summary>
    /// The log sizes and the points reset interval are only carried through the config in this
    /// class.
    /// </summary>
    public int maxBattleLogEntries;

    public int maxDonationLogEntries;

    public int guildPointsResetInterval;

    /// <summary>
    /// Leaving the guild is blocked for signed-up players while an event is announced or winners
    /// are pending.
    /// </summary>
    public bool LeavingGuildForbidden
    {
        get
        {
            return GuildWarController.Instance.SignedUp && (GuildWarController.Instance.GuildWarEventToAnnounce != null || GuildWarController.Instance.SecondsToAnnounceWinners > 0);
        }
    }

    /// <summary>
    /// Deleting the guild is blocked for signed-up players while a previous event is held.
    /// </summary>
    public bool DeletingGuildForbidden
    {
        get
        {
            return GuildWarController.Instance.SignedUp && (GuildWarController.Instance.PreviousGuildWarEvent != null);
        }
    }

    /// <summary>
    /// Changing member positions is blocked for signed-up players while an active event object
    /// exists, whatever its timers say.
    /// </summary>
    public bool ChangingMemberPositionForbidden
    {
        get
        {
            return GuildWarController.Instance.SignedUp && GuildWarController.Instance.ActiveGuildWarEvent != null;
        }
    }

    /// <summary>
    /// Fetches the event winners along with the player's rank and guild ranking. The overlay and
    /// pullingWinners keep a second call from overlapping, and action runs after all four values
    /// have been set.
    /// </summary>
    public void GetEventWinners(Action action = null)
    {
        if (GuildWarUI.Instance == null)
        {
            APPDebug.LogError("GuildWarUI is not instantiated!");
            return;
        }

        if (pullingWinners)
        {
            return;
        }
        
        pullingWinners = true;
        Singleton<ConnectingUI>.Instance.Push();

        string str = string.Format("v1/guildwars/getwinners?player={0}&sessionKey={1}",
                                        Singleton<Session>.Instance.PlayerId,
                                        Singleton<Session>.Instance.SessionKey);

        HTTPRequest request = new HTTPRequest(new System.Uri(Singleton<Session>.Instance.GetUri(str)), HTTPMethods.Get, (HTTPRequest originalRequest, HTTPResponse response) =>
        {
            Singleton<ConnectingUI>.Instance.Pop();
            Dictionary<string, object> data = JsonConvert.DeserializeObject<Dictionary<string, object>>(response.DataAsText);

            if (data.ContainsKey("rank"))
            {
                Rank = Convert.ToInt64(data["rank"].ToString());
            }
            else
            {
                Rank = -1;
            }

            if (data.ContainsKey("eventWinners"))
            {
                EventWinners = JsonConvert.DeserializeObject<List<LeaderboardEntry>>(data["eventWinners"].ToString());
            }
            else
            {
                EventWinners = null;
            }
            
            if(data.ContainsKey("rankWithinGuild"))
            {
                RankWithinGuild = Convert.ToInt32(data["rankWithinGuild"].ToString());
            }
            else 
            {
                RankWithinGuild = -1;
            }

            if (data.ContainsKey("ranks"))
            {
                GuildMembersRanks = JsonConvert.DeserializeObject<List<GuildRankingEntry>>(data["ranks"].ToString());
            }
            else
            {
                GuildMembersRanks = null;
            }

            pullingWinners = false;

            if (action != null)
            {
                action();
            }
        });
        Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// True only when the pop-up exists and reports itself active.
    /// </summary>
    public bool IsEventPopUpActive()
    {
        return eventPopUp != null && eventPopUp.Active;
    }

    /// <summary>
    /// eventPopUp must exist, since it is deactivated without a check. The reward wheel is
    /// destroyed only if one was created.
    /// </summary>
    public void DeactivateEventPopUpAndRewardWheel()
    {
        eventPopUp.Deactivate();

        if (RewardWheelUIInstance != null)
        {
            GameObject.Destroy(RewardWheelUIInstance);
        }
    }
}
