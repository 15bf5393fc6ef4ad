/*
 * Collects gameplay, economy, loading, tutorial and navigation events as string-keyed dictionaries
 * and passes them to the analytics client returned by KongregateAPI.GetAPI() through LogEvent. A
 * battle is tracked across several calls in one shared payload. OnPlayStarts creates it, the
 * reward accumulators and OnHeroCastCard add to it while it is open, and OnPlayEnds sends it with
 * a companion loadouts event and then clears it. The win and lose handlers copy the play id into
 * lastPlayId before ending the play, so the reward event fired later can carry that id; the reward
 * event then clears it. Economy events share one builder that turns currency deltas and item
 * counts into fixed currency fields plus a semicolon-separated resources summary. GetCommonProps
 * separately assembles player-wide properties and caches them in PlayerPrefs.
 */
using System;
using System.Collections.Generic;
using UnityEngine.SocialPlatforms;
using Newtonsoft.Json;

/// <summary>
/// High-level hooks for analytics events, sent through the Kongregate API.
///
/// Named analytics commands, these simply send a hook name plus a payload
/// attached with variables regarding the context of the command. Context can
/// be anything, an ability, reward, event modifier, player action etc.
/// </summary>
public static class Analytics
{
    // id of last play, important for reward messages
    private static string lastPlayId;

    /// <summary>
    /// Orders card usages by count, highest first. It is created the first time OnPlayEnds needs it
    /// and reused after that through the ?? assignment.
    /// </summary>
    private static Comparison<CardUsage> cardUsageComparer;
    private static Predicate<Card> cardFilter;

    #region Public Methods
    //this payload gets written to at all points of play start and end, which then decides to post or not
    // payload of an ongoing play, not saved to disk so cannot resume in case of app crash
    private static Dictionary<string, object> currentPlayPayload = null;

    /// <summary>
    /// When no API object is available the event is dropped, not queued, so events raised before
    /// the client exists are lost. For economy_transactions a missing play_id key is added with a
    /// null value, so every such event carries the field. This writes into the dictionary the
    /// caller passed in.
    /// </summary>
    public static void LogEvent(string name, Dictionary<string, object> payload)
    {
        if (KongregateAPI.GetAPI() != null)
        {
            if (name == "economy_transactions")
            {
                if (!payload.ContainsKey("play_id"))
                {
                    payload["play_id"] = null;
                }
            }

            // The payload dictionary is handed over as is; any keys the caller set, including the
            // play_id added above, go with it.
            KongregateAPI.GetAPI().Analytics.AddEvent(name, payload);
        }
    }

    /// <summary>
    /// Starts from the last cached copy, so any field not refreshed in this call keeps its stored
    /// value. It then overwrites the sign-in fields and merges the A/B test strings. While the
    /// front end is showing, it also refreshes player, arena, gauntlet, tutorial and guild stats.
    /// Without a Session it returns after the sign-in and A/B defaults.
    /// </summary>
    public static Dictionary<string, object> GetCommonProps()
    {
        Dictionary<string, object> commonProps = new Dictionary<string, object>();

        // The cached JSON is written at the end of this method only when every data source was
        // present. The values read here are therefore the last complete snapshot, not a partial
        // one.
        if (UnityEngine.PlayerPrefs.HasKey("common_props"))
        {
            commonProps = JsonConvert.DeserializeObject<Dictionary<string, object>>(UnityEngine.PlayerPrefs.GetString("common_props"));
        }

        // The sign-in id and alias are recomputed on every call rather than taken from the cache.
        // Both are null whenever the local user is not authenticated.
        commonProps["google_play_services_id"] = UnityEngine.Social.localUser.authenticated ? UnityEngine.Social.localUser.id : null;
        commonProps["google_play_services_alias"] = UnityEngine.Social.localUser.authenticated ? UnityEngine.Social.localUser.userName : null;

        // Both A/B keys are made to exist so that the indexer reads and string casts below never
        // hit a missing key.
        if (!commonProps.ContainsKey("ab_test"))
        {
            commonProps["ab_test"] = null;
        }
        if (!commonProps.ContainsKey("ab_test_active"))
        {
            commonProps["ab_test_active"] = null;
        }

        // With no session, only the cached values, sign-in fields and A/B defaults are returned,
        // and nothing is persisted.
        if (Session.Instance == null)
        {
            return commonProps;
        }

        // If the patch manager or its test table is absent, both A/B fields keep whatever the
        // cache held.
        if (ConfigPatchManager.Instance != null && ConfigPatchManager.Instance.Tests != null)
        {
            if (ConfigPatchManager.Instance.Tests.Count == 0)
            {
                commonProps["ab_test_active"] = null;
            }
            else
            {
                // ab_test_active is rebuilt from scratch on each call from the current tests.
                // ab_test is cumulative: earlier entries are parsed into abTestExisting and kept,
                // and only tests not seen before are appended.
                commonProps["ab_test_active"] = string.Empty;
                Dictionary<string, string> abTestExisting = new Dictionary<string, string>();
                if (commonProps["ab_test"] == null)
                {
                    commonProps["ab_test"] = string.Empty;
                }
                else
                {
                    // Stored entries are "test,group" pairs joined by ';'. A piece that does not
                    // split into exactly two parts is skipped. Example: "t1,a;bad;t2,b" yields
                    // t1→a and t2→b.
                    char[] splitdelim = { ';' };
                    string[] split = ((string)commonProps["ab_test"]).Split(splitdelim);
                    foreach (string kv in split)
                    {
                        char[] splitdelim1 = { ',' };
                        string[] kvsplit = kv.Split(splitdelim1);
                        if (kvsplit.Length == 2)
                        {
                            abTestExisting[kvsplit[0]] = kvsplit[1];
                        }
                    }
                }
                // Example: cached ab_test "t1,a" with current tests {t1: b, t2: c} gives
                // ab_test_active "t1,b;t2,c" and ab_test "t1,a;t2,c". Because t1 is already
                // recorded, its stored group is not replaced.
                foreach (string key in ConfigPatchManager.Instance.Tests.Keys)
                {
                    // noitfaction format is test1,group1;test2,group2;test4,group4
                    if (commonProps["ab_test_active"] != string.Empty)
                    {
                        // The separator goes before every entry except the first, so the string
                        // never starts or ends with ';'.
                        commonProps["ab_test_active"] = ((string)commonProps["ab_test_active"]) + ";";
                    }
                    commonProps["ab_test_active"] = ((string)commonProps["ab_test_active"]) + (string.Format("{0},{1}", key, ConfigPatchManager.Instance.Tests[key]));
                    // test format is currently oldboring or testnewstuff each separated by semicolon
                    if (!abTestExisting.ContainsKey(key))
                    {
                        if (commonProps["ab_test"] != string.Empty)
                        {
                            commonProps["ab_test"] = ((string)commonProps["ab_test"]) + ";";
                        }
                        // New tests are appended after all previously stored entries, so the
                        // oldest recorded test stays first in ab_test.
                        commonProps["ab_test"] = ((string)commonProps["ab_test"]) + (string.Format("{0},{1}", key, ConfigPatchManager.Instance.Tests[key]));
                    }
                }
            }
        }

        // server_player_id is written only when known; otherwise any cached value is left in
        // place.
        if (Session.Instance.PlayerId != null)
        {
            commonProps["server_player_id"] = Session.Instance.PlayerId;
        }

        // The stats below are refreshed only while the state machine reports "FrontEnd". In any
        // other state, such as during a battle, the values cached by the last front-end call are
        // returned instead.
        if (GameFlow.Instance != null && GameFlow.Instance.GetComponent <StateMachine>().CurrentState == "FrontEnd")
        {
            //we have a player object present
            if (Session.Instance.Player != null)
            {
                commonProps["hard_currency_balance"] = Session.Instance.Player.Gems;
                commonProps["soft_currency_balance"] = Session.Instance.Player.Gold;
                commonProps["soft_currency_2_balance"] = Session.Instance.Player.RaidKeys;
                commonProps["current_pve_energy"] = Session.Instance.Player.Stamina;
                commonProps["max_pve_energy"] = Session.Instance.Player.MaxStamina;
                // Levels are sent one higher than the stored value, so a FameLevel of 0 is
                // reported as player_level 1.
                commonProps["player_level"] = Session.Instance.Player.FameLevel + 1;
                commonProps["game_username"] = Session.Instance.Player.PlayerName;
                commonProps["current_hero_level_cap"] = Session.Instance.Player.ArchetypeLevelCap;
                // Scans every hero for the highest Level. With no heroes the result stays 0 and is
                // reported as 1. Example: levels 4, 9 and 2 give max_hero_level 10.
                int highestHeroLevel = 0;
                foreach (Archetype archetype in Session.Instance.Player.Archetypes)
                {
                    if (archetype.Level > highestHeroLevel)
                    {
                        highestHeroLevel = archetype.Level;
                    }
                }
                commonProps["max_hero_level"] = highestHeroLevel + 1;
                commonProps["hard_currency_bought"] = Session.Instance.Player.TotalGemsBought;
                commonProps["hard_currency_spent"] = Session.Instance.Player.TotalGemsSpent;
                commonProps["hard_currency_earned"] = Session.Instance.Player.TotalGemsEarned;
                commonProps["soft_currency_bought"] = Session.Instance.Player.TotalGoldBought;
                commonProps["soft_currency_spent"] = Session.Instance.Player.TotalGoldSpent;
                commonProps["soft_currency_earned"] = Session.Instance.Player.TotalGoldEarned;
                commonProps["soft_currency_2_spent"] = Session.Instance.Player.TotalRaidKeysSpent;
                commonProps["soft_currency_2_earned"] = Session.Instance.Player.TotalRaidKeysEarned;
                commonProps["num_pve_played"] = Session.Instance.Player.TotalCampaignDungeonsEntered;
                commonProps["num_pve_won"] = Session.Instance.Player.TotalCampaignDungeonsWon;
                commonProps["guild_points_earned"] = Session.Instance.Player.TotalGuildPointsEarned;
                commonProps["guild_points_balance"] = Session.Instance.Player.GuildPointsBalance;
                commonProps["premium_time_remaining"] = Session.Instance.Player.PremiumTimeRemaining;
                commonProps["premium_time_gifted"] = Session.Instance.Player.TotalPremiumTimeGifted;
                commonProps["server_version"] = Session.Instance.Player.LastServerVersion;
            }

            // Event name, type and leaderboard fields are reset on every front-end refresh. They
            // therefore describe only an event running now, never one left over in the cache.
            commonProps["special_event_names"] = null;
            commonProps["special_event_types"] = null;

            //we don't want to post this unless we're actually loaded
            commonProps["leaderboard_score"] = 0;
            commonProps["leaderboard_rank"] = null;

            if (Pit.Instance != null)
            {
                // Arena energy and battle totals are refreshed only when the Pit singleton exists;
                // otherwise the cached numbers stay.
                commonProps["current_pvp_energy"] = Pit.Instance.Stamina;
                commonProps["max_pvp_energy"] = Pit.Instance.MaxStamina;
                commonProps["num_pvp_played"] = Pit.Instance.TotalPitBattles;
                commonProps["num_pvp_won"] = Pit.Instance.TotalPitWins;
                if (Pit.Instance.CurrentEvent != null)
                {
                    commonProps["special_event_names"] = Pit.Instance.CurrentEvent.eventName.Localise();
                    commonProps["special_event_types"] = "PVP_LTE";
                    // Score and rank are filled only when the player's registered event is the one
                    // currently running; otherwise they stay 0 and null.
                    if (Pit.Instance.PlayerEvent != null && Pit.Instance.CurrentEvent.Id == Pit.Instance.PlayerEvent.Id)
                    {
                        commonProps["leaderboard_score"] = Pit.Instance.Score;
                        commonProps["leaderboard_rank"] = Pit.Instance.PlayerEventRank;
                    }
                }
            }

            if (Catacombs.Instance != null)
            {
                // The gauntlet's remaining attempts and daily attempts are reported as current and
                // maximum special energy.
                commonProps["current_pve_special_energy"] = Catacombs.Instance.AttemptsLeft;
                commonProps["max_pve_special_energy"] = Catacombs.Instance.dailyAttempts;
                commonProps["num_pve_special_played"] = Catacombs.Instance.TotalCatacombsDungeonsEntered;
                commonProps["num_pve_special_won"] = Catacombs.Instance.TotalCatacombsDungeonsWon;
            }

            if (Onboarding.OnboardingManager.Instance != null)
            {
                commonProps["tutorial_completed"] = Onboarding.OnboardingManager.Instance.OnboardingComplete;
            }

            // guild_id is set to null explicitly when there is no guild, so an earlier guild id
            // does not carry over from the cache.
            if (GuildController.Instance != null && GuildController.Instance.PlayerGuild != null)
            {
                commonProps["guild_id"] = GuildController.Instance.PlayerGuild.id;
            }
            else
            {
                commonProps["guild_id"] = null;
            }

            // Guild war energy is reported only while a guild war event is active and a player
            // exists; otherwise it is null.
            commonProps["pvp_guild_energy"] = null;
            if(GuildWarController.Instance != null && GuildWarController.Instance.ActiveGuildWarEvent != null && Session.Instance.Player != null)
            {
                commonProps["pvp_guild_energy"] = Session.Instance.Player.BattleKeys;
            }
        }
        // dont post stats before server is loaded, continue leaving dummy value in these cases
        if (Session.Instance != null && Session.Instance.Player != null && Catacombs.Instance != null && Pit.Instance != null && GuildController.Instance != null && ConfigPatchManager.Instance != null && ConfigPatchManager.Instance.Tests != null)
        {
            // The whole dictionary, including the sign-in and A/B fields, is serialised. It
            // becomes the starting point for the next call and for calls made while no session
            // exists.
            string result = JsonConvert.SerializeObject(commonProps);
            UnityEngine.PlayerPrefs.SetString("common_props", result);
            // PlayerPrefs.Save flushes the cache to disk right away instead of waiting for the
            // application to quit.
            UnityEngine.PlayerPrefs.Save();
        }

        return commonProps;
    }

    /// <summary>
    /// Replaces the shared play payload with a new one keyed by a fresh GUID play_id. A play that
    /// was started but never ended is discarded without being sent. Callers pass null for map or
    /// mastery fields when a mode has none, and difficulty is stored as a string. Pit.Instance must
    /// exist because its event state is read without a null check.
    /// </summary>
    private static void OnPlayStarts(string mode,
        int pve_energy_used,
        int pvp_energy_used,
        int pve_special_energy_used,
        string map_name,
        object map_number,
        int mission_number,
        object mastery_number,
        bool is_pvp,
        bool auto_battle,
        int difficulty = 0,
        string defender_guild_id = null)
    {
        currentPlayPayload = new Dictionary<string, object>();
        currentPlayPayload.Add("play_id", Guid.NewGuid().ToString());
        currentPlayPayload.Add("mode", mode);
        currentPlayPayload.Add("pve_energy_used", pve_energy_used);
        currentPlayPayload.Add("pvp_energy_used", pvp_energy_used);
        currentPlayPayload.Add("pve_special_energy_used", pve_special_energy_used);
        currentPlayPayload.Add("map_name", map_name);
        currentPlayPayload.Add("map_number", map_number);
        currentPlayPayload.Add("mission_number", mission_number);
        currentPlayPayload.Add("mastery_number", mastery_number);
        currentPlayPayload.Add("is_pvp", is_pvp);
        currentPlayPayload.Add("is_auto_battle", auto_battle);
        currentPlayPayload.Add("difficulty", difficulty.ToString());
        // The gauntlet timestamp key is created as null here so every play_ends event carries it.
        // OnPlayEnds fills it only for gauntlet plays.
        currentPlayPayload.Add("gauntlet_attempt_timestamp", null);
        currentPlayPayload.Add("defender_guild_id", defender_guild_id);

        // leaderboard_change temporarily holds the starting rank, and only when the player is in
        // the running arena event. OnPlayEnds replaces it with the difference between the ranks.
        if (Pit.Instance.CurrentEvent != null && Pit.Instance.PlayerEvent != null && Pit.Instance.CurrentEvent.Id == Pit.Instance.PlayerEvent.Id)
        {
            currentPlayPayload.Add("leaderboard_change", Pit.Instance.PlayerEventRank);
        }

        // currentPlayPayload stays assigned after this send. Later handlers keep adding end data,
        // reward totals and card usage to it until OnPlayEnds clears it.
        LogEvent("play_starts", currentPlayPayload);
    }

    /// <summary>
    /// Finishes the open play. It adds the end type and rank change, fills the gauntlet time, and
    /// builds a separate loadouts payload from the player team and the recorded card usage. It then
    /// removes the raw card lists, sends play_ends followed by loadouts, and clears the payload.
    /// Calling it a second time, or with no play open, does nothing.
    /// </summary>
    private static void OnPlayEnds(string end_type)
    {
        //if payload is null we've already processed the play end
        if (currentPlayPayload != null)
        {
            // end_type is added with Add, which needs a fresh key. That holds because every
            // payload comes from OnPlayStarts and is cleared at the end.
            currentPlayPayload.Add("end_type", end_type);
            if (Pit.Instance.CurrentEvent != null && Pit.Instance.PlayerEvent != null && Pit.Instance.CurrentEvent.Id == Pit.Instance.PlayerEvent.Id)
            {
                //overwrite event id with event end time if this was a pvp battle
                if (currentPlayPayload.ContainsKey("is_pvp") && (bool)currentPlayPayload["is_pvp"])
                {
                    currentPlayPayload["event_id"] = Pit.Instance.PlayerEvent.EventEnd;
                }
                if (currentPlayPayload.ContainsKey("leaderboard_change"))
                {
                    // Example: rank 50 recorded at start and rank 42 now give leaderboard_change
                    // -8. Moving up the board makes the value negative.
                    currentPlayPayload["leaderboard_change"] = Pit.Instance.PlayerEventRank - ((int)currentPlayPayload["leaderboard_change"]);
                }
                else
                {
                    // The player is in the running event but no starting rank was recorded, so the
                    // change is reported as 0.
                    currentPlayPayload["leaderboard_change"] = 0;
                }
            }
            else
            {
                // Outside a running arena event the change is always 0, whatever the mode.
                currentPlayPayload["leaderboard_change"] = 0;
            }

            if (currentPlayPayload.ContainsKey("mode") && (string)currentPlayPayload["mode"] == "pve_gauntlet")
            {
                if (Catacombs.Instance != null && Catacombs.Instance.CurrentAttempt != null)
                {
                    // CurrentAttempt.timeStamp is read as milliseconds since the Unix epoch in
                    // UTC. DateTime.ToString uses the current culture, so the text layout follows
                    // the device settings.
                    DateTime origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    DateTime time = origin.AddMilliseconds(Catacombs.Instance.CurrentAttempt.timeStamp);
                    currentPlayPayload["gauntlet_attempt_timestamp"] = time.ToString();
                }
            }

            // loadouts repeats play_id, mode and end_type from play_ends so the two events can be
            // joined.
            Dictionary<string, object> loadoutPayload = new Dictionary<string, object>();
            loadoutPayload["play_id"] = currentPlayPayload["play_id"];
            loadoutPayload["mode"] = currentPlayPayload["mode"];
            loadoutPayload["end_type"] = currentPlayPayload["end_type"];
            if (DungeonFlow.Instance != null && DungeonFlow.Instance.PlayerTeam != null && DungeonFlow.Instance.PlayerTeam.Members != null)
            {
                // The hero_N index here counts only non-null team members in team order, as in
                // OnHeroCastCard.
                int playerTeamIndex = 0;
                foreach (CombatTeamMember member in DungeonFlow.Instance.PlayerTeam.Members)
                {
                    if (member != null && member.Archetype != null)
                    {
                        // Keys follow the pattern hero_0, hero_0_type, hero_0_level, hero_0_class
                        // and hero_0_cards, one set per counted member.
                        string archetypePrefix = string.Format("hero_{0}", playerTeamIndex);
                        loadoutPayload[archetypePrefix] = member.Archetype.name.Replace("(Clone)", string.Empty);
                        // The hero type is the first entry of the archetype's elements list, so
                        // that list must be non-empty.
                        loadoutPayload[archetypePrefix + "_type"] = member.Archetype.elements[0].ToString();
                        // The level is sent one-based, as in the common props.
                        loadoutPayload[archetypePrefix + "_level"] = member.Archetype.Level + 1;
                        loadoutPayload[archetypePrefix + "_class"] = member.Archetype.archetypeClass.ToString();
                        if (currentPlayPayload.ContainsKey(archetypePrefix + "_cards"))
                        {
                            List<CardUsage> cardList = currentPlayPayload[archetypePrefix + "_cards"] as List<CardUsage>;
                            // The list held in the play payload is sorted in place, highest count
                            // first. List.Sort is not stable, so cards with equal counts may come
                            // out in either order.
                            cardList.Sort(cardUsageComparer ?? (cardUsageComparer = (x, y) =>
                            {
                                if (x.count < y.count)
                                {
                                    return 1;
                                }
                                else if (x.count > y.count)
                                {
                                    return -1;
                                }
                                else
                                {
                                    return 0;
                                }
                            }
                            ));
                            // Example: usages Heal (evo 0, level 2, count 1) and Fireball (evo 1,
                            // level 5, count 3) become "Fireball,1,5,3;Heal,0,2,1". The fields
                            // come from CardUsage.ToString. A hero who cast nothing gets no _cards
                            // key.
                            loadoutPayload[archetypePrefix + "_cards"] = string.Empty;
                            foreach (CardUsage card in cardList)
                            {
                                if ((string)loadoutPayload[archetypePrefix + "_cards"] != string.Empty)
                                {
                                    loadoutPayload[archetypePrefix + "_cards"] = loadoutPayload[archetypePrefix + "_cards"] + ";";
                                }
                                loadoutPayload[archetypePrefix + "_cards"] = loadoutPayload[archetypePrefix + "_cards"] + card.ToString();
                            }
                        }
                        playerTeamIndex++;
                    }
                }
            }

            // The raw List<CardUsage> values are removed so they are not serialised into
            // play_ends. Keys are cleared for indices below the archetype count, or below 20 when
            // no ArchetypeManager exists.
            int archetypeCount = ArchetypeManager.Instance != null ? ArchetypeManager.Instance.archetypes.Count : 20;
            for (int i = 0; i < archetypeCount; i++)
            {
                currentPlayPayload.Remove(string.Format("hero_{0}_cards", i));
            }

            // play_ends is sent before loadouts. Clearing the payload afterwards stops reward
            // accumulation and makes any repeated end call do nothing.
            LogEvent("play_ends", currentPlayPayload);
            LogEvent("loadouts", loadoutPayload);
            currentPlayPayload = null;
        }
    }

    /// <summary>
    /// Counts a campaign entry and opens a play for it. A null sequence or dungeon returns before
    /// anything is counted. Difficulty, stamina cost and star state are read through the
    /// DungeonFlow, Session and DungeonManager singletons, which must exist at this point.
    /// </summary>
    public static void OnCampaignStart(DungeonSequence s, DungeonBase d, bool auto_battle, bool raid = false)
    {
        if (s == null)
        {
            return;
        }
        if (d == null)
        {
            return;
        }
        //use star state at start as mastery field is filled at play end
        int oldStars = 0;
        // Each difficulty keeps its stars as three bits of one mask: 1, 2, 4 for normal; 8, 16, 32
        // for elite; 64, 128, 256 for epic. Later checks overwrite earlier ones, so the highest
        // set bit of that difficulty wins. Example: normal with mask 3 gives 2, while elite with
        // mask 12 gives 1, because bit 4 belongs to normal. Any other difficulty leaves 0.
        switch (DungeonFlow.Instance.Difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                if ((Session.Instance.Player.GetDungeonStars(d) & 1) > 0)
                {
                    oldStars = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 2) > 0)
                {
                    oldStars = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 4) > 0)
                {
                    oldStars = 3;
                }
                break;
            case DungeonBase.EDungeonDifficulty.ELITE:
                if ((Session.Instance.Player.GetDungeonStars(d) & 8) > 0)
                {
                    oldStars = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 16) > 0)
                {
                    oldStars = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 32) > 0)
                {
                    oldStars = 3;
                }
                break;
            case DungeonBase.EDungeonDifficulty.EPIC:
                if ((Session.Instance.Player.GetDungeonStars(d) & 64) > 0)
                {
                    oldStars = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 128) > 0)
                {
                    oldStars = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 256) > 0)
                {
                    oldStars = 3;
                }
                break;
        }
        // The entry counter is raised before the play opens, so the next front-end refresh of
        // GetCommonProps reports it.
        Session.Instance.Player.TotalCampaignDungeonsEntered++;
        int staminaCost = s.GetStaminaCost(DungeonFlow.Instance.Difficulty);
        // A dungeon-level override replaces the sequence's cost for the chosen difficulty.
        if (d.overrideStaminaCost)
        {
            staminaCost = d.staminaCost;
        }
        // Fields passed: the sequence name without "(Clone)" as map name, the sequence index as
        // map number, the dungeon's index within the sequence as mission number, and the starting
        // stars as mastery. Arena and special energy are 0, and is_pvp is false.
        OnPlayStarts(raid ? "pve_raid" : "pve_campaign", staminaCost, 0, 0,s.name.Replace("(Clone)", string.Empty), DungeonManager.Instance.GetDungeonSequenceIndex(s), s.GetDungeonIndex(d), oldStars, false, auto_battle, (int)DungeonFlow.Instance.Difficulty);
    }

    /// <summary>
    /// A raid is started and finished in one call. The play is opened as "pve_raid" without auto
    /// battle, its id is kept for OnRaidRewards, and it is ended as a win at once.
    /// </summary>
    public static void OnCampaignRaid(DungeonSequence s, DungeonBase d)
    {
        OnCampaignStart(s, d, false, true);
        if (currentPlayPayload != null)
        {
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("win");
    }

    public static void OnCampaignWin(DungeonBase d)
    {
        // The win counter rises before the null check, so a win is counted even when no dungeon is
        // given. In that case the method returns before the play is ended.
        Session.Instance.Player.TotalCampaignDungeonsWon++;
        if (d == null)
        {
            return;
        }
        //use star state at end as mastery field reflects star state at end as well, disregarding the state at start
        int starsNow = 0;
        // Uses the same bit layout as OnCampaignStart, read after the win, so mastery_number
        // reports the stars held at the end.
        switch (DungeonFlow.Instance.Difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                if ((Session.Instance.Player.GetDungeonStars(d) & 1) > 0)
                {
                    starsNow = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 2) > 0)
                {
                    starsNow = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 4) > 0)
                {
                    starsNow = 3;
                }
                break;
            case DungeonBase.EDungeonDifficulty.ELITE:
                if ((Session.Instance.Player.GetDungeonStars(d) & 8) > 0)
                {
                    starsNow = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 16) > 0)
                {
                    starsNow = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 32) > 0)
                {
                    starsNow = 3;
                }
                break;
            case DungeonBase.EDungeonDifficulty.EPIC:
                if ((Session.Instance.Player.GetDungeonStars(d) & 64) > 0)
                {
                    starsNow = 1;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 128) > 0)
                {
                    starsNow = 2;
                }
                if ((Session.Instance.Player.GetDungeonStars(d) & 256) > 0)
                {
                    starsNow = 3;
                }
                break;
        }
        // The play id must be copied before OnPlayEnds, which clears the payload.
        // OnCampaignRewards later attaches this id to the reward event.
        if (currentPlayPayload != null)
        {
            currentPlayPayload["mastery_number"] = starsNow;
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("win");
    }

    /// <summary>
    /// The play id is kept on a loss too. It stays in lastPlayId until one of the reward handlers
    /// consumes it.
    /// </summary>
    public static void OnCampaignLose()
    {
        if (currentPlayPayload != null)
        {
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("lose");
    }

    /// <summary>
    /// Arena plays are tracked only while an arena event runs; without one, nothing is counted or
    /// opened. One arena energy is recorded, and the mission number is the count of completed
    /// milestones at the start.
    /// </summary>
    public static void OnPitStart(bool auto_battle)
    {
        if (Pit.Instance.CurrentEvent == null)
        {
            return;
        }
        Pit.Instance.TotalPitBattles++;
        // Map name, map number and mastery are null for arena plays, and is_pvp is true.
        OnPlayStarts("pvp_arena", 0, 1, 0, null, null, Pit.Instance.GetComponent<MilestoneRewardsController>().CompletedMilestones, null, true, auto_battle);
    }

    /// <summary>
    /// The win counter depends only on Pit existing. The payload fields need both an open play and
    /// Pit.
    /// </summary>
    public static void OnPitWin(int opponent_rank, int opponent_score)
    {
        if (Pit.Instance != null)
        {
            Pit.Instance.TotalPitWins++;
        }
        if (currentPlayPayload != null && Pit.Instance != null)
        {
            // The milestone count is read again after the battle, overwriting the value captured
            // at start.
            currentPlayPayload["mission_number"] = Pit.Instance.GetComponent<MilestoneRewardsController>().CompletedMilestones;
            if (Pit.Instance.Opponent != null)
            {
                currentPlayPayload["defender_id"] = Pit.Instance.Opponent.playerId;
                if (Pit.Instance.Opponent.player != null)
                {
                    // An empty guild id is turned into null, so the field is either a real id or
                    // null.
                    currentPlayPayload["defender_guild_id"] = string.IsNullOrEmpty(Pit.Instance.Opponent.player.PlayerGuildId) ? null : Pit.Instance.Opponent.player.PlayerGuildId;
                }
                else
                {
                    currentPlayPayload["defender_guild_id"] = null;
                }
            }
            // Opponent score and rank come from the caller and are set even when no Opponent
            // object exists.
            currentPlayPayload["defender_leaderboard_score"] = opponent_score;
            currentPlayPayload["defender_leaderboard_rank"] =  opponent_rank;
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("win");
    }

    /// <summary>
    /// Records the opponent exactly as OnPitWin does, but leaves the arena win counter unchanged.
    /// </summary>
    public static void OnPitLose(int opponent_rank, int opponent_score)
    {
        if (currentPlayPayload != null && Pit.Instance != null)
        {
            currentPlayPayload["mission_number"] = Pit.Instance.GetComponent<MilestoneRewardsController>().CompletedMilestones;
            if (Pit.Instance.Opponent != null)
            {
                currentPlayPayload["defender_id"] = Pit.Instance.Opponent.playerId;
                if (Pit.Instance.Opponent.player != null)
                {
                    currentPlayPayload["defender_guild_id"] = string.IsNullOrEmpty(Pit.Instance.Opponent.player.PlayerGuildId) ? null : Pit.Instance.Opponent.player.PlayerGuildId;
                }
                else
                {
                    currentPlayPayload["defender_guild_id"] = null;
                }
            }
            currentPlayPayload["defender_leaderboard_score"] = opponent_score;
            currentPlayPayload["defender_leaderboard_rank"] = opponent_rank;
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("lose");
    }

    /// <summary>
    /// Requires an active attempt. The gauntlet level becomes the map number and the dungeon index
    /// the mission number, with one special energy used and no map name or mastery.
    /// </summary>
    public static void OnCatacombsEnter(bool auto_battle)
    {
        if (Catacombs.Instance.CurrentAttempt == null)
        {
            return;
        }
        Catacombs.Instance.TotalCatacombsDungeonsEntered++;
        OnPlayStarts("pve_gauntlet", 0, 0, 1, null, Catacombs.Instance.Level, Catacombs.Instance.DungeonIndex, null, false, auto_battle);
    }

    /// <summary>
    /// The gauntlet win counter rises only when Catacombs exists. The play id is kept for
    /// OnCatacombsRewards.
    /// </summary>
    public static void OnCatacombsBeatDungeon()
    {
        if (Catacombs.Instance != null)
        {
            Catacombs.Instance.TotalCatacombsDungeonsWon++;
        }

        if (currentPlayPayload != null)
        {
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("win");
    }

    public static void OnCatacombsBeatFloor()
    {
    }

    /// <summary>
    /// Keeps the play id, then ends the gauntlet play as "lose".
    /// </summary>
    public static void OnCatacombsLose()
    {
        if (currentPlayPayload != null)
        {
            lastPlayId = currentPlayPayload["play_id"] as string;
        }
        OnPlayEnds("lose");
    }

    public static void OnCatacombsCollectRewards()
    {
        if (Catacombs.Instance.CurrentAttempt == null)
        {
            return;
        }
    }

    /// <summary>
    /// Ends the open play as "surrender" without keeping its id. A reward event fired afterwards
    /// gets whatever lastPlayId already held, or null.
    /// </summary>
    public static void OnQuitBattle()
    {
        OnPlayEnds("surrender");
    }

    #region GuildWar

    /// <summary>
    /// The opponent's guild id is passed as is, so an empty id stays empty here, unlike the arena
    /// handlers. defender_id is added after OnPlayStarts because the payload exists only from that
    /// point.
    /// </summary>
    public static void OnGuildWarBattleStart()
    {
        string otherGuildId = null;
        if (GuildController.Instance != null && GuildController.Instance.opponentPlayer != null && GuildController.Instance.opponentPlayer.player != null)
        {
            otherGuildId = GuildController.Instance.opponentPlayer.player.PlayerGuildId;
        }
        // Guild war plays use no energy fields, map, mission or difficulty, and are flagged as pvp
        // without auto battle.
        OnPlayStarts("Guild Wars", 0, 0, 0, null, null, 0, null, true, false, 0, otherGuildId);
        if (currentPlayPayload != null && GuildController.Instance != null && GuildController.Instance.opponentPlayer != null)
        {
            currentPlayPayload["defender_id"] = GuildController.Instance.opponentPlayer.playerId;
        }
    }

    /// <summary>
    /// Guild war ends do not keep the play id, so no reward event is tied to these plays.
    /// </summary>
    public static void OnGuildWarBattleWin()
    {
        OnPlayEnds("win");
    }

    public static void OnGuildWarBattleLose()
    {
        OnPlayEnds("lose");
    }

    #endregion

    public static void OnGiveMaterialReward(CraftingMaterial material, int quantity, string giver)
    {
    }

    public static void OnPurchaseMaterial(CraftingMaterial material, int quantity)
    {
    }

    public static void OnGiveFeederCardReward(FeederCard card, int quantity, string giver)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnGiveWildcardReward(Wildcard card, int quantity, string giver)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnPurchaseFeederCard(FeederCard card)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnGiveCardReward(Card card, int quantity, string giver)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnPurchaseCard(Card card)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnGivePitKeyReward(int quantity, string source)
    {
    }

    /// <summary>
    /// Adds to a running total on the open play; gems granted while no play is open are not
    /// recorded. Example: 20 then 30 gems during one battle give hard_currency_change 50. The
    /// source argument is ignored.
    /// </summary>
    public static void OnGiveGemReward(int quantity, string source)
    {
        if (currentPlayPayload != null)
        {
            if (!currentPlayPayload.ContainsKey("hard_currency_change"))
            {
                currentPlayPayload["hard_currency_change"] = 0;
            }
            // The key is created as 0 just above, so the int cast here always finds a boxed int.
            int currency_change = (int)currentPlayPayload["hard_currency_change"] + quantity;
            currentPlayPayload["hard_currency_change"] = currency_change;
        }
    }

    /// <summary>
    /// Gold accumulates into soft_currency_change on the open play, in the same way as the gem
    /// total.
    /// </summary>
    public static void OnGiveGoldReward(int quantity, string source)
    {
        if (currentPlayPayload != null)
        {
            if (!currentPlayPayload.ContainsKey("soft_currency_change"))
            {
                currentPlayPayload["soft_currency_change"] = 0;
            }
            int currency_change = (int)currentPlayPayload["soft_currency_change"] + quantity;
            currentPlayPayload["soft_currency_change"] = currency_change;
        }
    }

    /// <summary>
    /// Fragments accumulate into soft_currency_3_change. This key is named the same as the fragment
    /// field the economy builder produces.
    /// </summary>
    public static void OnGiveFragmentReward(int quantity, string source)
    {
        if (currentPlayPayload != null)
        {
            if (!currentPlayPayload.ContainsKey("soft_currency_3_change"))
            {
                currentPlayPayload["soft_currency_3_change"] = 0;
            }
            int currency_change = (int)currentPlayPayload["soft_currency_3_change"] + quantity;
            currentPlayPayload["soft_currency_3_change"] = currency_change;
        }
    }

    public static void OnGiveDungeonKeyReward(int quantity, string source)
    {
    }

    /// <summary>
    /// Raid tickets accumulate into soft_currency_2_change, the same field the economy builder uses
    /// for raid keys.
    /// </summary>
    public static void OnGiveRaidTicketReward(int quantity, string source)
    {
        if (currentPlayPayload != null)
        {
            if (!currentPlayPayload.ContainsKey("soft_currency_2_change"))
            {
                currentPlayPayload["soft_currency_2_change"] = 0;
            }
            int currency_change = (int)currentPlayPayload["soft_currency_2_change"] + quantity;
            currentPlayPayload["soft_currency_2_change"] = currency_change;
        }
    }

    public static void OnGiveFameReward(int quantity, string source)
    {
    }

    public static void OnGiveExperienceReward(List<Archetype> archetypes, int quantity, string source)
    {
    }

    #region economy

    public static void OnUpgradeCard(Card card, Dictionary<string, int> feeder_cards, Dictionary<string, int> cards, int gold, int experience)
    {
        if (card == null)
        {
            return;
        }
        // The upgraded card is listed with count 1, and the gold cost is sent as negative soft
        // currency.
        Dictionary<FeederCard, int> feeder_card_map = new Dictionary<FeederCard, int>();
        Dictionary<Card, int> cards_map = new Dictionary<Card, int>();
        cards_map[card] = 1;
        // Example: upgrading with 300 gold gives soft_currency_change -300 and a one-card
        // resources summary.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gold, -gold } },
                                                                            cards_map,
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Card Menu";
        payload["type"] = "Upgrade Card";
        LogEvent("economy_transactions", payload);
    }

    public static void OnLevelUpCard(Card card, int previous_level)
    {
        if (card == null)
        {
            return;
        }
    }

    public static void OnArchetypeHire(Archetype a, int cost)
    {
        if (a == null)
        {
            return;
        }
    }

    public static void OnArchetypeTrain(Archetype a, int cost)
    {
        if (a == null)
        {
            return;
        }
        // Training records only the gold cost, as a negative soft currency change, with an empty
        // resources summary.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gold, -cost } },
                                                                            new Dictionary<Card, int>(),
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Hero Menu";
        payload["type"] = "Train Hero";
        LogEvent("economy_transactions", payload);
    }

    public static void OnArchetypeUnlockAbility(Archetype a, ArchetypeAbility ability, int gold_cost, CraftingMaterial material, int material_cost)
    {
        if (a == null || ability == null)
        {
            return;
        }
        // Gold and the spent material are both negative. Example: 500 gold and 3 of a material
        // give soft_currency_change -500 and a summary entry starting "-3,".
        Dictionary<string, object> payload;
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        rewards.Add(Reward.RewardType.Gold, -gold_cost);
        payload = BuildEconomyPayloadFromRewards(rewards,
                                                                       new Dictionary<Card, int>(),
                                                                       new Dictionary<FeederCard, int>(),
                                                                       new Dictionary<CraftingMaterial, int>() { { material, -material_cost } },
                                                                       new Dictionary<Wildcard, int>(),
                                                                       new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Hero Menu";
        payload["type"] = "Upgrade Skill";
        LogEvent("economy_transactions", payload);
    }

    public static void OnArchetypeUpgradeAbility(Archetype a, ArchetypeAbility ability, int gold_cost, CraftingMaterial material, int material_cost)
    {
        if (a == null || ability == null)
        {
            return;
        }
    }

    // apothecary train
    public static void OnTrainEvolutionArtisan(int cost)
    {
        // Only the gold cost is recorded; no card or material entries are produced.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gold, -cost } },
                                                                            new Dictionary<Card, int>(),
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Apothecary Dialog";
        payload["type"] = "Train Artisan";
        LogEvent("economy_transactions", payload);
    }

    // apothecary evolve
    public static void OnEvolveCard(Card card, int cost, Dictionary<EvolutionTarget, Dictionary<string, int>> materials)
    {
        if (card == null)
        {
            return;
        }
        Dictionary<CraftingMaterial, int> material_map = new Dictionary<CraftingMaterial, int>();
        Dictionary<Card, int> cards_map = new Dictionary<Card, int>();
        // The evolved card is listed once with a count of 1, beside the negative gold cost.
        cards_map[card] = 1;
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gold, -cost } },
                                                                            cards_map,
                                                                            new Dictionary<FeederCard, int>(),
                                                                            material_map,
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Apothecary Dialog";
        payload["type"] = "Evolve Card";
        LogEvent("economy_transactions", payload);
    }

    // legendary merge
    public static void OnMergeLegendary(Card legendary, Card sr)
    {
        if (legendary == null || sr == null)
        {
            return;
        }
        // Both cards are listed with count 1 and no currency change. If the same card object is
        // passed twice, it appears once, because dictionary keys merge.
        Dictionary<Card, int> cards_map = new Dictionary<Card, int>();
        cards_map[legendary] = 1;
        cards_map[sr] = 1;
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(),
                                                                            cards_map,
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["context_of_offer"] = "Legendary Merge UI";
        payload["type"] = "Merge Card";
        LogEvent("economy_transactions", payload);
    }



    public static void OnBuyCatacombsKey(int gems)
    {
        // Buying a gauntlet key spends gems and is recorded as one unit of special energy gained.
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gems, -gems } },
                                                                            new Dictionary<Card, int>(),
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        payload["pve_special_energy_change"] = 1;
        payload["context_of_offer"] = "Enter Battle Dialog";
        payload["type"] = "Out of pve_special_energy";
        LogEvent("economy_transactions", payload);
    }

    public static void OnRefillDungeonStamina(int gems, int stamina)
    {
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gems, -gems } },
                                                                            new Dictionary<Card, int>(),
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        // The stamina granted is sent as pve_energy_change next to the negative gem cost.
        payload["pve_energy_change"] = stamina;
        payload["context_of_offer"] = "Enter Battle Dialog";
        payload["type"] = "Out of pve_energy";
        LogEvent("economy_transactions", payload);
    }

    public static void OnRefillPitStamina(int gems, int stamina)
    {
        Dictionary<string, object> payload = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gems, -gems } },
                                                                            new Dictionary<Card, int>(),
                                                                            new Dictionary<FeederCard, int>(),
                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                            new Dictionary<Wildcard, int>(),
                                                                            new Dictionary<PremiumTimeItem, int>());
        // The arena stamina granted is sent as pvp_energy_change next to the negative gem cost.
        payload["pvp_energy_change"] = stamina;
        payload["context_of_offer"] = "Enter Battle Dialog";
        payload["type"] = "Out of pvp_energy";
        LogEvent("economy_transactions", payload);
    }
    #endregion
    public static void OnArchetypeLevelUp(Archetype a)
    {
    }

    public static void OnFameLevelUp()
    {
        // new_level is one-based, matching player_level in the common props.
        LogEvent("player_level_ups", new Dictionary<string, object>()
        {
            {"new_level", Session.Instance.Player.FameLevel + 1 },
        });
    }
    #region reward helpers

    /// <summary>
    /// Wraps a single giver in a list and uses the ReceivedRewardsManager overload.
    /// </summary>
    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(string giver)
    {
        return BuildEconomyPayloadFromRewards(new List<string>() { giver });
    }
    
    // take rewards particular to this event, and build a payload for it, to attach to an economy transaction event
    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(Dictionary<Reward.RewardType, int> rewards,
                                                            Dictionary<Card, int> cards,
                                                            Dictionary<FeederCard, int> feeders,
                                                            Dictionary<CraftingMaterial, int> materials,
                                                            Dictionary<Wildcard, int> wildcards,
                                                            Dictionary<PremiumTimeItem, int> premiumTimeItems)
    {

        // All four currency fields are always present, defaulting to 0. Callers such as
        // OnPurchaseStoreItem and OnCompleteBounty rely on this when they cast them to int.
        Dictionary<string, object> payload = new Dictionary<string, object>();

        // init 4 main currencies to 0
        payload["hard_currency_change"] = 0;
        payload["soft_currency_change"] = 0;
        payload["soft_currency_2_change"] = 0;
        payload["soft_currency_3_change"] = 0;
        // Only Gems, Gold, RaidKey and Fragments map to currency fields. Other reward types in the
        // dictionary do not appear in the payload.
        if (rewards.ContainsKey(Reward.RewardType.Gems))
        {
            payload["hard_currency_change"] = rewards[Reward.RewardType.Gems];
        }
        if (rewards.ContainsKey(Reward.RewardType.Gold))
        {
            payload["soft_currency_change"] = rewards[Reward.RewardType.Gold];
        }
        if (rewards.ContainsKey(Reward.RewardType.RaidKey))
        {
            payload["soft_currency_2_change"] = rewards[Reward.RewardType.RaidKey];
        }
        if (rewards.ContainsKey(Reward.RewardType.Fragments))
        {
            payload["soft_currency_3_change"] = rewards[Reward.RewardType.Fragments];
        }

        //build a resources summary of all reward that are not 4 main currencies
        string resources_summary = string.Empty;
        // Each card gives six comma fields: count, name without "(Clone)", rarity, "action_card",
        // evolution level and level. Example: one Rare Fireball at evo 1, level 5 gives
        // "1,Fireball,Rare,action_card,1,5". Negative counts mean items spent.
        foreach (Card key in cards.Keys)
        {
            if (resources_summary != string.Empty)
            {
                resources_summary = resources_summary + ";";
            }
            resources_summary += string.Format("{0},{1},{2},{3},{4},{5}",
                                                cards[key],
                                                key.name.Replace("(Clone)", string.Empty),
                                                key.CardRarity.ToString(),
                                                "action_card",
                                                key.EvolutionLevel,
                                                key.Level);
        }

        // Categories are appended in a fixed order: cards, feeders, wildcards, materials, then
        // premium time. Each entry after the first is preceded by ';'.
        foreach (FeederCard key in feeders.Keys)
        {
            if (resources_summary != string.Empty)
            {
                resources_summary = resources_summary + ";";
            }
            // Feeders keep the six-column shape with empty evolution and level fields, for example
            // "2,Name,Common,feeder_card,,".
            resources_summary += string.Format("{0},{1},{2},{3},,", feeders[key], key.name.Replace("(Clone)", string.Empty), key.rarity.ToString(), "feeder_card");
        }

        foreach (Wildcard key in wildcards.Keys)
        {
            if (resources_summary != string.Empty)
            {
                resources_summary = resources_summary + ";";
            }
            // Wildcard entries have only four fields and no trailing empty columns.
            resources_summary += string.Format("{0},{1},{2},{3}", wildcards[key], key.name.Replace("(Clone)", string.Empty), key.rarity.ToString(), "wildcard");
        }

        foreach (CraftingMaterial key in materials.Keys)
        {
            if (resources_summary != string.Empty)
            {
                resources_summary = resources_summary + ";";
            }
            // A material type other than the three handled below leaves the type column empty.
            string m_type = string.Empty;
            if (key.materialType == CraftingMaterial.MaterialType.EvolutionMaterial)
            {
                m_type = "evo_material";
            }
            else if (key.materialType == CraftingMaterial.MaterialType.HeroCrystal)
            {
                m_type = "hero_crystal";
            }
            else if (key.materialType == CraftingMaterial.MaterialType.HeroRune)
            {
                m_type = "hero_rune";
            }
            // Materials use the six-column shape with the two trailing columns empty, like
            // feeders.
            resources_summary += string.Format("{0},{1},{2},{3},,", materials[key], key.name.Replace("(Clone)", string.Empty), key.rarity.ToString(), m_type);
        }

        foreach (PremiumTimeItem key in premiumTimeItems.Keys)
        {
            if (resources_summary != string.Empty)
            {
                resources_summary = resources_summary + ";";
            }
            // Premium time puts the duration, a space and the unit name in the third column, where
            // other entries have rarity. The entry has four fields in all.
            resources_summary += string.Format("{0},{1},{2},{3}", premiumTimeItems[key], key.name.Replace("(Clone)", string.Empty), key.duration + " " + key.unit.ToString(), "premiumTime");
        }
        // With no item entries the summary is an empty string, not null.
        payload["resources_summary"] = resources_summary;

        return payload;
    }

    private static Dictionary<string, object> BuildEconomyPayloadFromRewards(List<string> givers)
    {
        // Each category is fetched for the same givers from ReceivedRewardsManager, so the payload
        // reflects whatever that manager has recorded under those names.
        return BuildEconomyPayloadFromRewards(ReceivedRewardsManager.Instance.GetRewards(givers),
                                              ReceivedRewardsManager.Instance.GetCardRewards(givers),
                                              ReceivedRewardsManager.Instance.GetFeederCardRewards(givers),
                                              ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(givers),
                                              ReceivedRewardsManager.Instance.GetWildcardRewards(givers),
                                              ReceivedRewardsManager.Instance.GetPremiumTimeRewards(givers));
    }
    #endregion

    // called when a quest chord is completed from quest complete pane
    public static void OnQuestComplete(Quest quest)
    {
        if (quest == null)
        {
            return;
        }
        // Quest rewards are read from what was received under the "quest" giver. The type names
        // the quest without "(Clone)".
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards("quest");
        props["context_of_offer"] = "Quest Complete Dialog";
        props["type"] = "Reward " + quest.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", props);
    }

    // called when a chapter is completed from quest complete pane after quests
    public static void OnChapterComplete(Chapter chapter)
    {
        if (chapter == null)
        {
            return;
        }
        // Chapter rewards are read from the "chapter" giver.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards("chapter");
        props["context_of_offer"] = "Chapter Complete Dialog";
        props["type"] = "Reward " + chapter.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", props);
    }

    // called when battle complete dialog opens with a victory
    public static void OnCampaignRewards()
    {
        // Consumes lastPlayId once: it is attached and then cleared, so a later reward event gets
        // a null play_id unless another play ended in between.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new List<string>() { "dungeon" });
        props["context_of_offer"] = "Battle Complete Dialog";
        props["type"] = "Reward pve_campaign";
        if (lastPlayId != null)
        {
            props["play_id"] = lastPlayId;
            lastPlayId = null;
        }
        else
        {
            props["play_id"] = null;
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnCampaignAdStarts()
    {
        // Ad start events carry no play id or currency fields; is_optional is always true here.
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("ad_type", "Rewarded Video");
        props.Add("is_optional", true);
        props.Add("context_of_offer", "Dungeon Selection Screen");
        Analytics.LogEvent("ad_start", props);
    }

    public static void OnCampaignAdEnds()
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        // The reward text comes from the loot multiplier; a multiplier of 2 gives "loot x 2".
        props.Add("reward", string.Format("loot x {0}", Session.Instance.Player.incentivisedVideoLootMultiplier));
        props.Add("ad_type", "Rewarded Video");
        props.Add("context_of_offer", "Dungeon Selection Screen");
        Analytics.LogEvent("ad_end", props);
    }

    public static void OnBountiesAdStarts()
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("ad_type", "Rewarded Video");
        props.Add("is_optional", true);
        props.Add("context_of_offer", "Bounties Screen");
        Analytics.LogEvent("ad_start", props);
    }

    public static void OnBountiesAdEnds()
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        props.Add("reward", string.Format("increased bounty loot"));
        props.Add("ad_type", "Rewarded Video");
        props.Add("context_of_offer", "Bounties Screen");
        Analytics.LogEvent("ad_end", props);
    }

    public static void OnAppStart()
    {
        // Seconds since startup are scaled to milliseconds and truncated, so 3.25 s becomes 3250.
        OnAppStart((Int32)(UnityEngine.Time.realtimeSinceStartup * 1000.0f));
    }

    #region Loading Payload
    private static Dictionary<string, object> GetLoadingEndsPayload()
    {
        // All three summary fields start as null and stay null when no player is loaded.
        Dictionary<string, object> props = new Dictionary<string, object>();
        props["inventory"] = null;
        props["inventory_action"] = null;
        props["apothecary"] = null;

        if (Session.Instance != null && Session.Instance.Player != null)
        {
            // Wildcards and feeders are counted by name, and each pair is written as "name|count",
            // joined by commas. Example: two wildcards named A and one material B held 5 times
            // give "A|2,B|5".
            Dictionary<string, int> wildCards = new Dictionary<string, int>();
            string inventory = string.Empty;
            foreach (Wildcard wc in Session.Instance.Player.Wildcards)
            {
                string name = wc.name.Replace("(Clone)", string.Empty);
                if (!wildCards.ContainsKey(name))
                {
                    wildCards[name] = 0;
                }
                wildCards[name]++;
            }
            foreach (string name in wildCards.Keys)
            {
                if (inventory.Length != 0)
                {
                    inventory = inventory + ",";
                }
                inventory = inventory + name + "|" + wildCards[name];
            }
            foreach (CraftingMaterial material in Session.Instance.Player.CraftingMaterials)
            {
                if (inventory.Length != 0)
                {
                    inventory = inventory + ",";
                }
                // Materials are not grouped. Each entry of CraftingMaterials adds its own pair,
                // with the quantity taken from GetCraftingMaterial.
                inventory = inventory + material.name.Replace("(Clone)", string.Empty) + "|" + Session.Instance.Player.GetCraftingMaterial(material);
            }
            Dictionary<string, int> feederCards = new Dictionary<string, int>();
            foreach (FeederCard card in Session.Instance.Player.FeederCards)
            {
                string name = card.name.Replace("(Clone)", string.Empty);
                if (!feederCards.ContainsKey(name))
                {
                    feederCards[name] = 0;
                }
                feederCards[name]++;
            }
            foreach (string name in feederCards.Keys)
            {
                if (inventory.Length != 0)
                {
                    inventory = inventory + ",";
                }
                inventory = inventory + name + "|" + feederCards[name];
            }
            props["inventory"] = inventory;
            inventory = string.Empty;
            // Counts cards ready to evolve, by rarity and evolution level: SSR levels 0–4, SR 0–3,
            // R 0–2, U 0–1, and all Commons in one count. The lambdas capture the loop variable i,
            // but FindAll runs inside each iteration, so every count uses that iteration's value.
            List<int> counts = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                counts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.SSRare && x.IsReadyToEvolve && x.EvolutionLevel == i).Count);
            }
            // The string ends up as, for example, "SSR: 0|1|0|0|0;SR: 2|0|0|0; R: 1|0|0; U: 0|0;
            // C: 3;", with a space before R, U and C as written.
            inventory = inventory + string.Format("SSR: {0}|{1}|{2}|{3}|{4};", counts[0], counts[1], counts[2], counts[3], counts[4]);
            counts.Clear();
            for (int i = 0; i < 4; i++)
            {
                counts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.SuperRare  && x.IsReadyToEvolve && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format("SR: {0}|{1}|{2}|{3};", counts[0], counts[1], counts[2], counts[3]);
            counts.Clear();
            for (int i = 0; i < 3; i++)
            {
                counts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Rare && x.IsReadyToEvolve && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format(" R: {0}|{1}|{2};", counts[0], counts[1], counts[2]);
            counts.Clear();
            for (int i = 0; i < 2; i++)
            {
                counts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Uncommon && x.IsReadyToEvolve && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format(" U: {0}|{1};", counts[0], counts[1]);
            counts.Clear();
            counts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Common && x.IsReadyToEvolve).Count);
            inventory = inventory + string.Format(" C: {0};", counts[0]);
            props["apothecary"] = inventory;
            inventory = string.Empty;

            // Counts all cards whatever their readiness, with one more evolution level per rarity
            // than above: SSR 0–5, SR 0–4, R 0–3, U 0–2, C 0–1. Cards above those levels are not
            // counted.
            List<int> totalCounts = new List<int>();
            for (int i = 0; i < 6; i++)
            {
                totalCounts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.SSRare && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format("SSR: {0}|{1}|{2}|{3}|{4}|{5};", totalCounts[0], totalCounts[1], totalCounts[2], totalCounts[3], totalCounts[4], totalCounts[5]);
            totalCounts.Clear();
            for (int i = 0; i < 5; i++)
            {
                totalCounts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.SuperRare && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format("SR: {0}|{1}|{2}|{3}|{4};", totalCounts[0], totalCounts[1], totalCounts[2], totalCounts[3], totalCounts[4]);
            totalCounts.Clear();
            for (int i = 0; i < 4; i++)
            {
                totalCounts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Rare && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format(" R: {0}|{1}|{2}|{3};", totalCounts[0], totalCounts[1], totalCounts[2], totalCounts[3]);
            totalCounts.Clear();
            for (int i = 0; i < 3; i++)
            {
                totalCounts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Uncommon && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format(" U: {0}|{1}|{2};", totalCounts[0], totalCounts[1], totalCounts[2]);
            totalCounts.Clear();
            for (int i = 0; i < 2; i++)
            {
                totalCounts.Add(Session.Instance.Player.Collection.FindAll(x => x.CardRarity == Card.ECardRarity.Common && x.EvolutionLevel == i).Count);
            }
            inventory = inventory + string.Format(" C: {0}|{1};", totalCounts[0], totalCounts[1]);
            props["inventory_action"] = inventory;
        }
        return props;
    }
    /// <summary>
    /// The argument is used directly as the load time in milliseconds, with "app_start" as the
    /// loading type.
    /// </summary>
    public static void OnAppStart(int start_time)
    {
        Dictionary<string, object> props = GetLoadingEndsPayload();
        props["loading_type"] = "app_start";
        props["load_time_ms"] = start_time;
        LogEvent("loading_ends", props);
    }

    public static void OnAppReboot(float start_time)
    {
        Dictionary<string, object> props = GetLoadingEndsPayload();
        props["loading_type"] = "app_reboot";
        // start_time is a realtimeSinceStartup reading in seconds taken when loading began.
        // Example: 10.0 then 12.5 now gives 2500 ms.
        props["load_time_ms"] = (int)((UnityEngine.Time.realtimeSinceStartup - start_time) * 1000.0f);
        LogEvent("loading_ends", props);
    }

    public static void OnAppLoadLevel(float start_time, string level)
    {
        Dictionary<string, object> props = GetLoadingEndsPayload();
        // The level name passed in is used as the loading type.
        props["loading_type"] = level;
        props["load_time_ms"] = (int)((UnityEngine.Time.realtimeSinceStartup - start_time) * 1000.0f);
        LogEvent("loading_ends", props);
    }
    #endregion

    // called when battle complete dialog opens with a victory
    public static void OnPitRewards(string giver)
    {
        // Reads arena rewards from the giver name supplied by the caller, then consumes lastPlayId
        // as OnCampaignRewards does.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(giver);
        props["context_of_offer"] = "Battle Complete Dialog";
        props["type"] = "Reward pvp_arena";
        if (lastPlayId != null)
        {
            props["play_id"] = lastPlayId;
            lastPlayId = null;
        }
        else
        {
            props["play_id"] = null;
        }
        LogEvent("economy_transactions", props);
    }

    // called when battle complete dialog opens with a victory
    public static void OnCatacombsRewards(string giver)
    {
        // Gauntlet rewards use the caller's giver name, and the stored play id is consumed in the
        // same way.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(giver);
        props["context_of_offer"] = "Battle Complete Dialog";
        props["type"] = "Reward pve_gauntlet";
        if (lastPlayId != null)
        {
            props["play_id"] = lastPlayId;
            lastPlayId = null;
        }
        else
        {
            props["play_id"] = null;
        }
        LogEvent("economy_transactions", props);
    }

    // called when battle complete dialog opens with a victory
    public static void OnRaidRewards()
    {
        // Raid rewards combine what was received from both the "dungeon" and "monster" givers.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new List<string>() { "dungeon", "monster" });
        props["context_of_offer"] = "Battle Complete Dialog";
        props["type"] = "Reward pve_raid";
        if (lastPlayId != null)
        {
            props["play_id"] = lastPlayId;
            lastPlayId = null;
        }
        else
        {
            props["play_id"] = null;
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnPurchaseSpecialOffer(SpecialOffer offer)
    {
        // Currency and items come only from rewards recorded under "special_offer"; the offer
        // argument supplies just the name.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new List<string>() { "special_offer" });
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Special Offer " + offer.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", props);
    }

    public static void OnPurchaseGemOffer(GemOffer offer)
    {
        Dictionary<PremiumTimeItem, int> premiumItems = new Dictionary<PremiumTimeItem, int>();
        // A premium time prize, when present, is listed once beside the gems the offer grants,
        // which are sent as a positive gain.
        if (offer.premiumTimePrize != null)
        {
            premiumItems[offer.premiumTimePrize] = 1;
        }
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>()
                                                                          {
                                                                              { Reward.RewardType.Gems, offer.quantity }
                                                                          },
                                                                          new Dictionary<Card, int>(),
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          premiumItems);
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Gem Offer " + offer.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", props);
    }

    public static void OnPurchaseStoreItem(StoreItem item, int gems)
    {
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new List<string>() { "store_item" });
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Store Item " + item.name.Replace("(Clone)", string.Empty);
        // The gem price is subtracted from any gems the item granted. Example: an item granting 50
        // gems for 200 gives -150; one granting none gives -200.
        props["hard_currency_change"] = ((int)props["hard_currency_change"]) - gems;
        LogEvent("economy_transactions", props);
    }

    public static void OnCollectSubscription(GemSubscriptionOffer offer)
    {
        // Each collection records the subscription's gem quantity as a positive gain with an empty
        // resources summary.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>()
                                                                          {
                                                                              { Reward.RewardType.Gems, offer.quantity }
                                                                          },
                                                                          new Dictionary<Card, int>(),
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Gem Subscription Offer " + offer.name.Replace("(Clone)", string.Empty);
        LogEvent("economy_transactions", props);
    }

    public static void OnPullFromGachaBox(GachaBox b, Card c, int quantity)
    {
        // One pull records the box price as negative gems and the pulled card with its quantity.
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gems, -b.dipPrice } };
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(rewards,
                                                                          new Dictionary<Card, int>() { { c, quantity } },
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        // War boxes are tagged as guild wars purchases without the box name; other boxes are
        // tagged with the box name under the shop dialog.
        if (b.warBox)
        {
            props["context_of_offer"] = "Guild";
            props["type"] = "Guild wars gacha";
        }
        else
        {
            props["context_of_offer"] = "Shop Dialog";
            props["type"] = "Gacha box " + b.name.Replace("(Clone)", string.Empty);
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnPullFromGachaBox(GachaBox b, FeederCard c, int quantity)
    {
        Dictionary<string, object> props;
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        rewards.Add(Reward.RewardType.Gems, -b.dipPrice);
        // The pulled feeder card is listed with its quantity beside the negative gem price.
        props = BuildEconomyPayloadFromRewards(rewards,
                                                                         new Dictionary<Card, int>(),
                                                                         new Dictionary<FeederCard, int>() { { c, quantity } },
                                                                         new Dictionary<CraftingMaterial, int>(),
                                                                         new Dictionary<Wildcard, int>(),
                                                                         new Dictionary<PremiumTimeItem, int>());
        if (b.warBox)
        {
            props["context_of_offer"] = "Guild";
            props["type"] = "Guild wars gacha";
        }
        else
        {
            props["context_of_offer"] = "Shop Dialog";
            props["type"] = "Gacha box " + b.name.Replace("(Clone)", string.Empty);
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnPullFromGachaBox(GachaBox b, CraftingMaterial m, int quantity)
    {
        Dictionary<string, object> props;
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        rewards.Add(Reward.RewardType.Gems, -b.dipPrice);
        // The pulled material is listed with its quantity beside the negative gem price.
        props = BuildEconomyPayloadFromRewards(rewards,
                                               new Dictionary<Card, int>(),
                                               new Dictionary<FeederCard, int>(),
                                               new Dictionary<CraftingMaterial, int>() { { m, quantity } },
                                               new Dictionary<Wildcard, int>(),
                                               new Dictionary<PremiumTimeItem, int>());
        if (b.warBox)
        {
            props["context_of_offer"] = "Guild";
            props["type"] = "Guild wars gacha";
        }
        else
        {
            props["context_of_offer"] = "Shop Dialog";
            props["type"] = "Gacha box " + b.name.Replace("(Clone)", string.Empty);
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnPullFromGachaBox(GachaBox b, Wildcard c, int quantity)
    {
        Dictionary<string, object> props;
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        rewards.Add(Reward.RewardType.Gems, -b.dipPrice);
        // The pulled wildcard is listed with its quantity beside the negative gem price.
        props = BuildEconomyPayloadFromRewards(rewards,
                                               new Dictionary<Card, int>(),
                                               new Dictionary<FeederCard, int>(),
                                               new Dictionary<CraftingMaterial, int>(),
                                               new Dictionary<Wildcard, int>() { { c, quantity } },
                                               new Dictionary<PremiumTimeItem, int>());
        if (b.warBox)
        {
            props["context_of_offer"] = "Guild";
            props["type"] = "Guild wars gacha";
        }
        else
        {
            props["context_of_offer"] = "Shop Dialog";
            props["type"] = "Gacha box " + b.name.Replace("(Clone)", string.Empty);
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnPullFromGachaBox(GachaBox b, Reward r)
    {
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        rewards[Reward.RewardType.Gems] = -b.dipPrice;
        // A gem reward is netted against the price. Example: price 300 with a 100-gem reward gives
        // -200. A gold reward of 500 instead gives hard -300 and soft 500.
        if (r.rewardType == Reward.RewardType.Gems)
        {
            rewards[Reward.RewardType.Gems] = rewards[Reward.RewardType.Gems] + r.GetReward();
        }
        else
        {
            rewards[r.rewardType] = r.GetReward();
        }
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(rewards,
                                                                          new Dictionary<Card, int>(),
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        if (b.warBox)
        {
            props["context_of_offer"] = "Guild";
            props["type"] = "Guild wars gacha";
        }
        else
        {
            props["context_of_offer"] = "Shop Dialog";
            props["type"] = "Gacha box " + b.name.Replace("(Clone)", string.Empty);
        }
        LogEvent("economy_transactions", props);
    }

    public static void OnCollectBoosterCardDonations(List<FeederCard> cards)
    {
        // Duplicate donations are grouped by card. Example: [A, A, B] becomes A:2 and B:1.
        Dictionary<FeederCard, int> feeders = new Dictionary<FeederCard, int>();
        foreach (FeederCard card in cards)
        {
            if (!feeders.ContainsKey(card))
            {
                feeders[card] = 0;
            }
            feeders[card]++;
        }
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(),
                                                                          new Dictionary<Card, int>(),
                                                                          feeders,
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Guild Dialog";
        props["type"] = "Guild booster receive";
        LogEvent("economy_transactions", props);
    }

    public static void OnCollectGiftBoxGuild()
    {
        // Guild gift box contents come from the "guild" giver.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards("guild");
        props["context_of_offer"] = "Guild Dialog";
        props["type"] = "Guild gift points box";
        LogEvent("economy_transactions", props);
    }

    public static void OnDonateBoosterCard(FeederCard c)
    {
        Dictionary<FeederCard, int> feeders = new Dictionary<FeederCard, int>();
        // The donated card is listed with -1 and no currency change.
        feeders[c] = -1;
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>(),
                                                                          new Dictionary<Card, int>(),
                                                                          feeders,
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Guild Dialog";
        props["type"] = "Guild booster donate";
        LogEvent("economy_transactions", props);
    }

    public static void OnDailyLoginReward(string giver)
    {
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(giver);
        props["context_of_offer"] = "Daily Login Dialog";
        props["type"] = "Collect daily login";
        LogEvent("economy_transactions", props);
    }

    public static void OnCompleteBounty(string bounty_id)
    {
        // Nothing is logged when the bounty id does not resolve. Otherwise the guaranteed reward
        // is always logged, and the bonus is logged as a second event.
        Bounty b = ConfigResourceManager.Instance.GetResource<Bounty>(bounty_id);
        if (b != null)
        {
            Dictionary<string, object> props = BuildEconomyPayloadFromRewards("bounties");
            props["context_of_offer"] = "Bounty Guaranteed reward dialog";
            props["type"] = "Bounty " + b.name;
            LogEvent("economy_transactions", props);

            Dictionary<string, object> bonusProps = BuildEconomyPayloadFromRewards("bounties_bonus");
            // The bonus event is sent only when hard, soft or soft_2 currency is non-zero, or the
            // resources summary is non-empty. soft_currency_3_change is not part of this check.
            if ((bonusProps.ContainsKey("hard_currency_change") && (int)bonusProps["hard_currency_change"] != 0) ||
                (bonusProps.ContainsKey("soft_currency_change") && (int)bonusProps["soft_currency_change"] != 0) ||
                (bonusProps.ContainsKey("soft_currency_2_change") && (int)bonusProps["soft_currency_2_change"] != 0) ||
                (bonusProps.ContainsKey("resources_summary") && (string)bonusProps["resources_summary"] != string.Empty))
            {
                bonusProps["context_of_offer"] = "Bounty Bonus reward dialog";
                bonusProps["type"] = "Bounty " + b.name;
                LogEvent("economy_transactions", bonusProps);
            }
        }
    }

    public static void OnBuyMaterialPack(int price, Reward.RewardType currency, Dictionary<CraftingMaterial, int> materials, Dictionary<Reward.RewardType, int> extra_rewards)
    {
        // extra_rewards is copied so the caller's dictionary is not changed. The price then
        // overwrites any extra entry in the same currency. Example: an extra Gold 500 with a
        // 100-gold price gives soft_currency_change -100.
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>(extra_rewards);
        rewards[currency] = -price;
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(rewards,
                                                                          new Dictionary<Card, int>(),
                                                                          new Dictionary<FeederCard, int>(),
                                                                          materials,
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Material Menu";
        LogEvent("economy_transactions", props);
    }

    public static void OnBuyCardPack(int price, Reward.RewardType currency, List<Card> cards, List<KeyValuePair<FeederCard, int>> feeders, Dictionary<Reward.RewardType, int> extra_rewards)
    {
        // Cards bought are counted per card object; feeders are summed per feeder, so [(F, 2), (F,
        // 3)] becomes F:5.
        Dictionary<Card, int> cardsNow = new Dictionary<Card, int>();
        foreach (Card card in cards)
        {
            if (!cardsNow.ContainsKey(card))
            {
                cardsNow[card] = 0;
            }
            cardsNow[card]++;
        }
        Dictionary<FeederCard, int> feedersNow = new Dictionary<FeederCard, int>();
        foreach (KeyValuePair<FeederCard, int> feeder in feeders)
        {
            if (!feedersNow.ContainsKey(feeder.Key))
            {
                feedersNow.Add(feeder.Key, 0);
            }
            feedersNow[feeder.Key] += feeder.Value;
        }
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>(extra_rewards);
        rewards[currency] = -price;
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(rewards,
                                                                          cardsNow,
                                                                          feedersNow,
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Cards Menu";
        LogEvent("economy_transactions", props);
    }

    public static void OnBuyPremiumTime(int price, Reward.RewardType currency, PremiumTimeItem item)
    {
        Dictionary<string, object> props;
        Dictionary<Reward.RewardType, int> rewards = new Dictionary<Reward.RewardType, int>();
        // The premium time item is listed once, with the price negative in the chosen currency.
        rewards.Add(currency, -price);
        props = BuildEconomyPayloadFromRewards(rewards,
                                               new Dictionary<Card, int>(),
                                               new Dictionary<FeederCard, int>(),
                                               new Dictionary<CraftingMaterial, int>(),
                                               new Dictionary<Wildcard, int>(),
                                               new Dictionary<PremiumTimeItem, int>() { { item, 1 } });
        props["context_of_offer"] = "Shop Dialog";
        props["type"] = "Premium Time";
        LogEvent("economy_transactions", props);
    }

    public static void OnSellCards(List<Card> cards)
    {
        Dictionary<Reward.RewardType, int> rewards = ReceivedRewardsManager.Instance.GetRewards(new List<string>() { "card_sale" });
        Dictionary<Card, int> sold_cards = ReceivedRewardsManager.Instance.GetCardRewards(new List<string>() { "card_sale" });
        Dictionary<FeederCard, int> feeders = ReceivedRewardsManager.Instance.GetFeederCardRewards(new List<string>() { "card_sale" });
        Dictionary<CraftingMaterial, int> materials = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(new List<string>() { "card_sale" });
        Dictionary<Wildcard, int> wildcards = ReceivedRewardsManager.Instance.GetWildcardRewards(new List<string>() { "card_sale" });
        Dictionary<PremiumTimeItem, int> premium = new Dictionary<PremiumTimeItem, int>();

        // Starts from what the "card_sale" giver recorded and subtracts one per sold card.
        // Example: selling two copies of the same card, with no card rewards, gives -2 for it.
        foreach (Card card in cards)
        {
            if (!sold_cards.ContainsKey(card))
            {
                sold_cards[card] = 0;
            }
            sold_cards[card]--;
        }

        // Premium time is always empty for sales, while the currencies, feeders, materials and
        // wildcards come from the sale rewards.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(rewards, sold_cards, feeders, materials, wildcards, premium);
        props["context_of_offer"] = "Card Menu";
        props["type"] = "Sell Card";
        LogEvent("economy_transactions", props);
    }
    #endregion
    #region Tutorial

    /// <summary>
    /// step_number counts completed onboarding steps that are flagged analyticsStep and share this
    /// step's tutorial type. Ids that do not resolve to a step are skipped. It is stored as a float
    /// so sub-steps can add fractions.
    /// </summary>
    private static Dictionary<string, object> GetOnboardingStepPayload(Onboarding.OnboardingStep s)
    {
        Dictionary<string, object> props = new Dictionary<string, object>();
        props["tutorial_type"] = s.tutorialType;
        props["description"] = s.tutorialDescription;
        int analytics_steps = 0;
        foreach (string step in Session.Instance.Player.CompletedOnboardingSteps)
        {
            Onboarding.OnboardingStep resabr = ConfigResourceManager.Instance.GetResource<Onboarding.OnboardingStep>(step);
            if (resabr!=null && resabr.analyticsStep && resabr.tutorialType==s.tutorialType)
            {
                analytics_steps++;
            }
        }
        props["step_number"] = (float)analytics_steps;
        props["is_final"] = s.isFinal;
        return props;
    }

    public static void OnCompleteOnboardingSubStep(Onboarding.OnboardingStep s, int sub_step_index, string sub_step_description)
    {
        // Once the whole step is complete, its sub-steps are no longer reported.
        if (Session.Instance.Player.HasCompletedOnboardingStep(s))
        {
            return;
        }
        Dictionary<string, object> props = GetOnboardingStepPayload(s);
        props["description"] = (string)props["description"] + "_" + sub_step_description;
        // Sub-steps add (index + 1) / 100. Example: 3 counted steps with sub_step_index 1 give
        // 3.02, and index 0 gives 3.01.
        props["step_number"] = ((float)props["step_number"]) + ((float)(sub_step_index + 1) / 100.0f);
        // Sub-steps are never final, even when the parent step is.
        props["is_final"] = false;
        LogEvent("tutorial_step_ends", props);
    }

    public static void OnCompleteOnboardingStep(Onboarding.OnboardingStep s)
    {
        // The full step is sent without checking whether it was already completed, using the
        // step's own is_final flag.
        LogEvent("tutorial_step_ends", GetOnboardingStepPayload(s));
    }
    #endregion

    #region Navigation

    /// <param name="name">nav_element_name = name of nav element</param>
    /// <param name="sub_name">sub_nav_element_name = sub_name of nav element</param>
    /// <param name="origin">origin = what UI component or action they were on prior</param>
    /// <param name="result">result = what UI/nav action a button etc does</param>
    public static void OnNavAction(string name, string sub_name, string origin, string result)
    {
        // Navigation events carry only these four fields and no common or play data.
        Dictionary<string, object> props = new Dictionary<string, object>();
        props["nav_element_name"] = name;
        props["sub_nav_element_name"] = sub_name;
        props["origin"] = origin;
        props["result"] = result;
        LogEvent("nav_actions", props);
    }

    public static void OnNavAction(string name, string origin, string result)
    {
        // Passes null as the sub-element name.
        OnNavAction(name, null, origin, result);
    }

    #endregion

    #region Gold

    public static void OnGoldConversion(string mode, int gold, int gems)
    {
        // Gems spent are negative and gold gained positive. Example: converting 10 gems into 1000
        // gold gives hard -10 and soft 1000.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>() { { Reward.RewardType.Gems, -gems },
                                                                                                                            { Reward.RewardType.Gold, gold }},
                                                                                                                            new Dictionary<Card, int>(),
                                                                                                                            new Dictionary<FeederCard, int>(),
                                                                                                                            new Dictionary<CraftingMaterial, int>(),
                                                                                                                            new Dictionary<Wildcard, int>(),
                                                                                                                            new Dictionary<PremiumTimeItem, int>());
        props["context_of_offer"] = "Gold Conversion Dialog";
        // Any mode other than "single" is reported as a multi conversion.
        props["type"] = mode == "single" ? "single convert" : "multi convert";
        LogEvent("economy_transactions", props);
    }

    #endregion

    public static void OnGuildWarSpinRewards()
    {
        // Guild war spin rewards come from the "guild_war_reward" giver.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards("guild_war_reward");
        props["context_of_offer"] = "Guild";
        props["type"] = "Guild Wars rewards";
        LogEvent("economy_transactions", props);
    }

    #region Quest Payload

    public static void OnGettingNewDailyQuest(string mission_id, string category)
    {
        // A new daily mission has no currency fields; LogEvent adds play_id as null because this
        // is an economy transaction.
        Dictionary<string, object> props = new Dictionary<string, object>();
        props["context_of_offer"] = string.Format("Quest category {0}", category);
        props["type"] = "New daily mission";
        props["mission_id"] = mission_id;
        props["completed"] = false;
        LogEvent("economy_transactions", props);
    }

    public static void OnDailyQuestCompleted(string mission_id, string category)
    {
        // Collects every reward category received under the "quest" giver, the same result as the
        // single-giver overload with "quest".
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(ReceivedRewardsManager.Instance.GetRewards(new List<string>() { "quest" }),
                                              ReceivedRewardsManager.Instance.GetCardRewards(new List<string>() { "quest" }),
                                              ReceivedRewardsManager.Instance.GetFeederCardRewards(new List<string>() { "quest" }),
                                              ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(new List<string>() { "quest" }),
                                              ReceivedRewardsManager.Instance.GetWildcardRewards(new List<string>() { "quest" }),
                                              ReceivedRewardsManager.Instance.GetPremiumTimeRewards(new List<string>() { "quest" }));
        props["context_of_offer"] = string.Format("Quest category {0}", category);
        props["type"] = "Daily mission rewards";
        props["mission_id"] = mission_id;
        props["completed"] = true;
        LogEvent("economy_transactions", props);
    }

    #endregion

    public static void OnCraftingWildcard(Wildcard wc, int gold, int gems, List<Card> cards, List<Wildcard> wildcards)
    {
        // Each consumed card subtracts one. Consumed wildcards are subtracted from what the
        // "crafting" giver recorded, so a wildcard both recorded and consumed once is listed with
        // count 0.
        Dictionary<Card, int> card_used = new Dictionary<Card, int>();
        Dictionary<Wildcard, int> wildcards_used = ReceivedRewardsManager.Instance.GetWildcardRewards(new List<string>() { "crafting" });
        foreach (Card card in cards)
        {
            if (!card_used.ContainsKey(card))
            {
                card_used[card] = 0;
            }
            card_used[card]--;
        }
        foreach (Wildcard c in wildcards)
        {
            if (!wildcards_used.ContainsKey(c))
            {
                wildcards_used[c] = 0;
            }
            wildcards_used[c]--;
        }

        // Both the gem and gold costs are sent as negative values.
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>()
                                                                          {
                                                                              { Reward.RewardType.Gems, -gems },
                                                                              { Reward.RewardType.Gold, -gold },
                                                                          },
                                                                          card_used,
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          wildcards_used,
                                                                          new Dictionary<PremiumTimeItem, int>());

        // The crafted wildcard's rarity is used as the context of the offer.
        props["context_of_offer"] = wc.rarity.ToString();
        props["type"] = "Crafting";
        LogEvent("economy_transactions", props);
    }

    public static void OnGuildWarBuyKeys(int keys, int gems)
    {
        Dictionary<string, object> props = BuildEconomyPayloadFromRewards(new Dictionary<Reward.RewardType, int>()
                                                                          {
                                                                              { Reward.RewardType.Gems, -gems },
                                                                          },
                                                                          new Dictionary<Card, int>(),
                                                                          new Dictionary<FeederCard, int>(),
                                                                          new Dictionary<CraftingMaterial, int>(),
                                                                          new Dictionary<Wildcard, int>(),
                                                                          new Dictionary<PremiumTimeItem, int>());
        // Keys bought are sent as pvp_guild_energy_change next to the negative gem cost.
        props["pvp_guild_energy_change"] = keys;
        props["context_of_offer"] = "Guild";
        props["type"] = "Guild wars keys";
        LogEvent("economy_transactions", props);
    }

    #region cards used
    public static void OnHeroCastCard(Archetype a, Card c)
    {
        // Card usage is recorded only while a player team exists and a play is open; casts at
        // other times are not kept.
        if (DungeonFlow.Instance == null || DungeonFlow.Instance.PlayerTeam == null || DungeonFlow.Instance.PlayerTeam.Members == null)
        {
            return;
        }

        if (a == null || c == null || currentPlayPayload == null)
        {
            return;
        }

        // Empty slots and slots with no hero are skipped; a hero outside the team is not counted.
        CombatTeamMember member = DungeonFlow.Instance.PlayerTeam.Members.Find(x => x != null && x.Archetype != null && x.Archetype.Id == a.Id);
        if (member != null)
        {
            // The key uses the hero's index among the team members with an archetype.
            int playerTeamIndex = DungeonFlow.Instance.PlayerTeam.Members.FindAll(x => x != null && x.Archetype != null).IndexOf(member);
            // This key name must match the hero_N_cards lookup in OnPlayEnds, which counts members
            // the same way.
            string archetypePrefix = string.Format("hero_{0}_cards", playerTeamIndex);
            if (!currentPlayPayload.ContainsKey(archetypePrefix))
            {
                // The list is created on the first cast, so only heroes who cast something get an
                // entry.
                currentPlayPayload[archetypePrefix] = new List<CardUsage>();
            }
            List<CardUsage> cardList = currentPlayPayload[archetypePrefix] as List<CardUsage>;
            string card_name = c.name.Replace("(Clone)", string.Empty);
            // Usages are grouped by card name, level and evolution level, so the same card at
            // another level counts separately. Example: Fireball at level 5 cast twice and at
            // level 6 once gives two entries with counts 2 and 1.
            CardUsage card_count = cardList.Find(x => x.card == card_name && x.level == c.Level && x.evoLevel == c.EvolutionLevel);

            if (card_count == null)
            {
                card_count = new CardUsage();
                card_count.card = card_name;
                card_count.count = 0;
                card_count.level = c.Level;
                card_count.evoLevel = c.EvolutionLevel;
                cardList.Add(card_count);
            }
            card_count.count++;
        }
    }

    #region Card Usage

    // holds on to each card the player used in a battle, for sending as payload to the loadouts event
    private class CardUsage
    {
        /// <summary>
        /// Starts at 0 when an entry is created and rises by one per cast; OnPlayEnds sorts entries
        /// by it, highest first.
        /// </summary>
        public int count;
        public string card;
        public int level;
        public int evoLevel;

        /// <summary>
        /// Writes card, evoLevel, level, count, which differs from the field order. This is the
        /// per-entry format inside the loadouts hero_N_cards string.
        /// </summary>
        public override string ToString()
		{
            return string.Format("{0},{1},{2},{3}", card, evoLevel, level, count);
		}
    }

    #endregion
    #endregion
}
