/*
 * Tracks the player's bounties on the client. Pull fetches the server's bounty state and rebuilds
 * the available, active, cooldown and bonus-video collections. CollectBounty, RefreshBounties and
 * WatchIncentivisedVideo send commands whose validate callbacks apply the results. A server clock,
 * ServerTimeSeconds, is set by each pull and advanced locally by a per-second callback, and every
 * remaining-time and cooldown calculation subtracts from it. Bounty definitions are instantiated
 * from config on demand and cached as children of this object until the next pull clears them,
 * while the unlock settings come through GetConfig, LoadConfig and config patches applied in
 * Awake.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using BestHTTP;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using UnityEngine;

public class BountyManager : Singleton<BountyManager>, IConfigResource
{
    /// <summary>
    /// Minimum player fame level before bounties unlock; it is saved and loaded through
    /// BountyManagerConfig and checked in IsUnlocked.
    /// </summary>
    public int FameLevelRequired;
    /// <summary>
    /// The player must own this archetype for bounties to unlock; it is stored in config as a
    /// reference string via ConfigBase.Save and restored with ConfigBase.Load.
    /// </summary>
    public Archetype BountyOnboardingArchetype;
    /// <summary>
    /// Seconds until the server offers new bounties; Pull sets it and UpdateRemainingDuration
    /// decrements it locally, so it can go negative between pulls.
    /// </summary>
    public long TimeUntilNewBounties { get; private set; }

    /// <summary>
    /// Bounty instances from the last pull's availableBounties list, leaving out ids that did not
    /// resolve to a Bounty resource.
    /// </summary>
    public List<Bounty> AvailableBounties { get; private set; }
    /// <summary>
    /// Raw active-bounty records from the server; a record's completion time is its startTime plus
    /// the matching Bounty's duration.
    /// </summary>
    public List<Bounty.ActiveBountyData> ActiveBounties { get; private set; }
    public List<Bounty.BountyArchetypeCooldown> BountyArchetypeCooldowns { get; private set; }
    /// <summary>
    /// Bounty ids whose bonus-loot video has been watched; it is replaced on each pull that
    /// includes the key and extended locally by WatchIncentivisedVideo.
    /// </summary>
    public HashSet<string> BountyIdsWithBonusVideoWatched { get; private set; }
    /// <summary>
    /// Server clock in seconds, overwritten by Pull and advanced by IncrementServerTimeSeconds
    /// between pulls; every remaining-time calculation in this class subtracts it from a
    /// server-side timestamp.
    /// </summary>
    public long ServerTimeSeconds { get; private set; }
    /// <summary>
    /// Reset to false at the start of each pull response and recomputed only when that pull has no
    /// available bounties.
    /// </summary>
    public bool HasAnyCompletedBounties { get; private set; }
    /// <summary>
    /// Archetype ids currently assigned to an active bounty, rebuilt from every active record's
    /// archetypeIds when a pull includes activeBounties.
    /// </summary>
    public HashSet<string> UnavailableArchetypes { get; private set; }

    /// <summary>
    /// Set on each per-second tick and consumed by Update, so the bounties UI timer is refreshed at
    /// most once per frame and only while the UI is open; while the UI is closed the flag stays set
    /// until it opens.
    /// </summary>
    bool NewBountiesTimerIsDirty = false;

    /// <summary>
    /// True when either list has entries; the null checks cover any access before Awake has created
    /// the lists.
    /// </summary>
    public bool HasAnyBountiesToShow {
        get { return (AvailableBounties != null && AvailableBounties.Count > 0) || (ActiveBounties != null && ActiveBounties.Count > 0); }
    }

    /// <summary>
    /// Serialised form of the two unlock settings, filled by GetConfig and read by LoadConfig.
    /// </summary>
    public class BountyManagerConfig : ConfigBase
    {
        public int fameLevelRequired;
        public string bountyOnboardingArchetype;
    }

    [SerializeField]
    ConfigId configId;
    /// <summary>
    /// Null until a ConfigId has been assigned; ResetId creates one.
    /// </summary>
    public string Id { get { return configId == null ? null : configId.Value; } }
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }
    /// <summary>
    /// Creates the config object when the caller passes null, so the ref parameter always comes
    /// back filled with the current unlock settings.
    /// </summary>
    public void GetConfig(ref ConfigBase configBase)
    {
        if (configBase == null)
        {
            configBase = new BountyManagerConfig();
        }

        BountyManagerConfig config = configBase as BountyManagerConfig;

        config.fameLevelRequired = FameLevelRequired;
        config.bountyOnboardingArchetype = ConfigBase.Save(BountyOnboardingArchetype);
    }
    /// <summary>
    /// Reverse of GetConfig; the archetype reference string is resolved back into an Archetype
    /// resource.
    /// </summary>
    public void LoadConfig(System.Object configBase)
    {
        BountyManagerConfig config = configBase as BountyManagerConfig;

        FameLevelRequired = config.fameLevelRequired;
        BountyOnboardingArchetype = ConfigBase.Load<Archetype>(config.bountyOnboardingArchetype);
    }
    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, giving each new
    /// instance a fresh config id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

    public void ApplyConfigPatches()
    {
        // Skipped when no patch manager exists, which leaves the serialized values in place.
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<BountyManagerConfig>(this, false);
        }
    }

    public bool IsUnlocked()
    {
        // Both conditions must hold: fame at or above FameLevelRequired and ownership of the
        // onboarding archetype.
        return Session.Instance.Player.FameLevel >= FameLevelRequired && Session.Instance.Player.HasArchetype(BountyManager.Instance.BountyOnboardingArchetype);
    }

    protected override void Awake()
    {
        base.Awake();

        // Overrides the serialized unlock settings with any config patches as soon as the
        // singleton wakes.
        ApplyConfigPatches();

        ServerTimeSeconds = 0;
        TimeUntilNewBounties = 0;

        AvailableBounties = new List<Bounty>();
        ActiveBounties = new List<Bounty.ActiveBountyData>();
        BountyArchetypeCooldowns = new List<Bounty.BountyArchetypeCooldown>();
        UnavailableArchetypes = new HashSet<string>();
        BountyIdsWithBonusVideoWatched = new HashSet<string>();

        // A RealtimeManager added to this object drives both timers; each registered callback
        // receives a count of elapsed seconds, which keeps TimeUntilNewBounties and
        // ServerTimeSeconds moving between pulls.
        RealtimeManager realtimeManager = gameObject.AddComponent<RealtimeManager>();
        realtimeManager.Add(UpdateRemainingDuration);
        realtimeManager.Add(IncrementServerTimeSeconds);
    }

    void IncrementServerTimeSeconds(int seconds)
    {
        ServerTimeSeconds += seconds;
    }

    /// <summary>
    /// Destroys every cached Bounty instance so the next GetBounty call re-instantiates it from
    /// config. Detaching before Destroy matters because Unity defers destruction to the end of the
    /// frame; without it, GetComponentsInChildren in GetBounty, called later in the same Pull
    /// callback, would still find the doomed instances.
    /// </summary>
    void ClearBountyCache()
    {
        foreach (var child in GetComponentsInChildren<Bounty>())
        {
            child.transform.SetParent(null);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Returns a cached child Bounty with the given id, or instantiates one from its config
    /// resource and parents it here so later calls reuse it; returns null when no resource matches.
    /// </summary>
    public Bounty GetBounty(string bountyId)
    {
        var bounty = gameObject.GetComponentsInChildren<Bounty>().FirstOrDefault(x => x.Id == bountyId);

        if (bounty == null)
        {
            var loaded = ConfigResourceManager.Instance.GetResource<Bounty>(bountyId);
            if (loaded)
            {
                bounty = Instantiate(loaded);
                if (bounty)
                {
                    bounty.gameObject.transform.SetParent(gameObject.transform);
                }
            }
        }

        return bounty;
    }

    /// <summary>
    /// Consumes the dirty flag set by UpdateRemainingDuration once per frame, and only while
    /// BountiesUI is open.
    /// </summary>
    public void Update()
    {
        if (NewBountiesTimerIsDirty && BountiesUI.Instance && BountiesUI.Instance.IsOpen)
        {
            BountiesUI.Instance.UpdateRemainingDuration();
            NewBountiesTimerIsDirty = false;
        }
    }

    /// <summary>
    /// Formats the remaining cooldown as a TimeSpan built from whole seconds; for example, 2600
    /// seconds becomes 00:43:20 in the localised message next to the archetype's localised name.
    /// </summary>
    public string GetArchetypeCooldownString(Archetype archetype)
    {
        TimeSpan remainingCooldownTimeSpan = new TimeSpan(0, 0, (int)GetArchetypeCooldown(archetype));
        return string.Format("DAILY_LOGIN_BOUNTIES_HERO_TIRED".Localise(), archetype.archetypeName.Localise(), remainingCooldownTimeSpan);
    }

    /// <summary>
    /// True only when the archetype's id is in UnavailableArchetypes, that is, when one of the
    /// active bounties uses it; cooldowns are not considered here.
    /// </summary>
    public bool IsArchetypeOnBounty(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0)
        {
            return UnavailableArchetypes.Any(x => x == archetype.Id);
        }
        
        return false;
    }

    /// <summary>
    /// An archetype is available when it is not on an active bounty and its cooldown has run out. A
    /// remaining cooldown of zero or less counts as finished, and an archetype with no cooldown
    /// record gets 0 from GetArchetypeCooldown.
    /// </summary>
    public bool IsArchetypeAvailable(Archetype archetype)
    {
        if (UnavailableArchetypes != null && UnavailableArchetypes.Count > 0 &&
            UnavailableArchetypes.Contains(archetype.Id))
        {
            return false;
        }

        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            return GetArchetypeCooldown(archetype) <= 0;
        }

        return true;
    }

    /// <summary>
    /// Remaining cooldown is start plus duration minus the server clock: start 1000, duration 3600
    /// and server time 2000 give 2600 seconds. The value turns negative once the cooldown has
    /// passed, and 0 is returned when the archetype has no record.
    /// </summary>
    public long GetArchetypeCooldown(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (cooldown != null)
            {
                long cooldownEndTime = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                long remainingCooldownTime = cooldownEndTime - ServerTimeSeconds;
                return remainingCooldownTime;
            }
        }
        return 0;
    }

    /// <summary>
    /// Fraction of the cooldown still left, running from 1 down to 0: with 2600 of 3600 seconds
    /// remaining it returns about 0.72. Expired or missing cooldowns return 0.
    /// </summary>
    public float GetArchetypeCooldownPercent(Archetype archetype)
    {
        if (BountyArchetypeCooldowns != null && BountyArchetypeCooldowns.Count > 0)
        {
            Bounty.BountyArchetypeCooldown cooldown = BountyArchetypeCooldowns.FirstOrDefault(x => x.archetypeId == archetype.Id);
            if (cooldown != null)
            {
                long cooldownEndTime = cooldown.cooldownStartTime + cooldown.cooldownDuration;
                long remainingCooldownTime = cooldownEndTime - ServerTimeSeconds;
                if (remainingCooldownTime <= 0)
                {
                    return 0;
                }
                else
                {
                    return (float)remainingCooldownTime / (float)cooldown.cooldownDuration;
                }
            }
        }
        return 0.0f;
    }

    /// <summary>
    /// Each archetype claims at most one matching element from a working copy of the list, and the
    /// boost is the per-element share times the number of claimed elements. For example, a 30
    /// percent maximum over 3 heroes gives 10 per match, so two matches return 20; with a 25
    /// percent maximum the share is about 8.33, and two matches truncate to 16.
    /// </summary>
    public int GetPercentageBoostForHeroElements(List<Card.ECardElement> elements, List<Archetype> archetypes, int numberOfHeroesRequired)
    {
        // Copied so the removals below do not change the caller's list; how far the copy shrinks
        // is what counts the matches.
        List<Card.ECardElement> tempElements = new List<Card.ECardElement>(elements);
        float maximumBonusPerElement = BountyLoot.Instance.MaximumBonusLootPercentage / (float)numberOfHeroesRequired;

        foreach (var archetype in archetypes)
        {
            int index = 0;
            bool matchedElement = false;
            // Only the archetype's first element is used for matching.
            Card.ECardElement elementThatBeatsHeroElement = Combatant.GetElementBeatenBy(archetype.elements[0]);
            while (index < tempElements.Count)
            {
                if (tempElements[index] == elementThatBeatsHeroElement)
                {
                    matchedElement = true;
                    break;
                }
                ++index;
            }

            if (matchedElement && index < tempElements.Count)
            {
                tempElements.RemoveAt(index); //remove it from the list so that if there are archetypes with the same element, they don't match to the same card element.
            }
        }

        // Each removal above is one match, so the difference in size is the match count.
        int numberOfMatches = elements.Count - tempElements.Count;

        return (int)(maximumBonusPerElement * numberOfMatches);
    }

    /// <summary>
    /// Returns the bonus of the first configured range that contains the level, or 0 when no range
    /// does or BountyLoot is missing.
    /// </summary>
    public int GetPercentageBoostForHeroLevel(int level)
    {
        int fameCap = Session.Instance.Player.fameLevelCap;
        // Levels are clamped to between 1 and twice the player's fame level cap, so with a cap of
        // 30 a level of 75 is looked up as 60.
        level = Mathf.Clamp(level, 1, fameCap * 2);

        if (BountyLoot.Instance)
        {
            foreach (var range in BountyLoot.Instance.BonusLootPercentageRanges)
            {
                if (level <= range.maximumLevel && level >= range.minimumLevel)
                {
                    return range.bonusLootPercentage;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Fetches the full bounty state with a GET request and rebuilds the local collections in the
    /// response callback. A loading overlay is pushed and popped only when a callback is supplied.
    /// Each section of the response is applied only when its key is present, so a missing key
    /// leaves the previous values in place.
    /// </summary>
    public void Pull(Action onPulled = null)
    {
        if (onPulled != null)
        {
            ConnectingUI.Instance.Push();
        }

        var path = string.Format("v1/player/bounties?player={0}&sessionKey={1}",
                                  Session.Instance.PlayerId, Session.Instance.SessionKey);

        HTTPRequest webrequest = new HTTPRequest(new Uri(Session.Instance.GetUri(path)), HTTPMethods.Get, (request, response) =>
        {
            if(onPulled != null)
            {
                ConnectingUI.Instance.Pop();
            }

            // Cached Bounty instances are thrown away so the ids in this response resolve to fresh
            // copies from config.
            ClearBountyCache();
            HasAnyCompletedBounties = false;

            APPDebug.Log(APPDebug.Category.SERVER_CONNECTIVITY, "Pull Bounties results:");
            APPDebug.Log(APPDebug.Category.SERVER_CONNECTIVITY, response.DataAsText);

            Dictionary<string, System.Object> responseData = JsonConvert.DeserializeObject<Dictionary<string, System.Object>>(response.DataAsText);
            if (responseData.ContainsKey("serverTimeSeconds"))
            {
                // Json.NET deserialises whole numbers into a Dictionary<string, object> as boxed
                // long values, which this cast unboxes.
                ServerTimeSeconds = (long)responseData["serverTimeSeconds"];
            }

            int availableBountiesCount = 0;
            if (responseData.ContainsKey("availableBounties"))
            {
                List<string> availableBountyIds = JsonConvert.DeserializeObject<List<string>>(responseData["availableBounties"].ToString());
                AvailableBounties.Clear();
                foreach (string id in availableBountyIds)
                {
                    Bounty bounty = GetBounty(id);
                    if (bounty)
                    {
                        AvailableBounties.Add(bounty);
                    }
                }

                // Counted after unresolved ids are dropped; it stays 0 when the key is absent,
                // which enables the all-bounties-complete notification below.
                availableBountiesCount = AvailableBounties.Count;
            }

            if (responseData.ContainsKey("activeBounties"))
            {
                ActiveBounties.Clear();
                ActiveBounties = JsonConvert.DeserializeObject<List<Bounty.ActiveBountyData>>(responseData["activeBounties"].ToString());

                //add notification if no available bounties and all active bounties
                if (availableBountiesCount == 0)
                {
                    // Finds the latest completion time across active bounties and flags any bounty
                    // that has already finished. For example, with server time 5000 and bounties
                    // finishing at 4800 and 6200, HasAnyCompletedBounties becomes true and the
                    // notification is scheduled 1200 seconds from now.
                    long latestBountyCompleteTime = 0;
                    foreach (var bountyData in ActiveBounties)
                    {
                        var bounty = GetBounty(bountyData.bountyId);
                        if (bounty)
                        {
                            long completionTime = bountyData.startTime + bounty.Duration.TimeInSeconds;
                            if (completionTime > latestBountyCompleteTime)
                            {
                                latestBountyCompleteTime = completionTime;
                            }
                            if (completionTime <= ServerTimeSeconds)
                            {
                                HasAnyCompletedBounties = true;
                            }
                        }
                    }

                    // Skipped when no active bounty resolved or when all of them have already
                    // finished.
                    if (latestBountyCompleteTime > 0 && latestBountyCompleteTime >= ServerTimeSeconds)
                    {
                        long remainingTime = latestBountyCompleteTime - ServerTimeSeconds;
                        NotificationManager.Instance.AddLocalNotification("all_bounties_complete",
                            "DAILY_LOGIN_BOUNTIES_NOTIFICATION_02".Localise(),
                            DateTime.Now.AddSeconds(remainingTime));
                    }
                }
                else
                {
                    // While bounties are still on offer the all-complete notification no longer
                    // applies, so any scheduled one is cancelled.
                    NotificationManager.Instance.RemoveLocalNotification("all_bounties_complete");
                }

                // Rebuilt from scratch so that archetypes from finished or collected bounties
                // become free again.
                UnavailableArchetypes.Clear();
                foreach (var activeBountyData in ActiveBounties)
                {
                    foreach (string archetypeId in activeBountyData.archetypeIds)
                    {
                        UnavailableArchetypes.Add(archetypeId);
                    }
                }
            }

            if (responseData.ContainsKey("bountyArchetypeCooldowns"))
            {
                BountyArchetypeCooldowns.Clear();
                BountyArchetypeCooldowns = JsonConvert.DeserializeObject<List<Bounty.BountyArchetypeCooldown>>(responseData["bountyArchetypeCooldowns"].ToString());
            }

            if (responseData.ContainsKey("timeUntilNewBounties"))
            {
                TimeUntilNewBounties = (long)responseData["timeUntilNewBounties"];
                // The new-bounties notification is scheduled only while there is room for more
                // active bounties; otherwise any existing one is cancelled.
                if (TimeUntilNewBounties > 0 && ActiveBounties.Count < BountyLoot.Instance.MaximumNumberOfBounties)
                {
                    NotificationManager.Instance.AddLocalNotification("bounties_cooldown",
                        "DAILY_LOGIN_BOUNTIES_NOTIFICATION_03".Localise(),
                        DateTime.Now.AddSeconds(TimeUntilNewBounties));
                }
                else
                {
                    NotificationManager.Instance.RemoveLocalNotification("bounties_cooldown");
                }
            }

            if (responseData.ContainsKey("bountyIdsWithBonusVideoWatched"))
            {
                BountyIdsWithBonusVideoWatched.Clear();
                BountyIdsWithBonusVideoWatched = JsonConvert.DeserializeObject<HashSet<string>>(responseData["bountyIdsWithBonusVideoWatched"].ToString());
            }

            // The caller's callback runs only after every collection has been updated.
            if (onPulled != null)
            {
                onPulled();
            }

            // Refreshes the bounties UI timers whenever its state machine is in any state other
            // than Inactive.
            if (BountiesUI.Instance != null && BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
            {
                BountiesUI.Instance.UpdateRemainingDuration();
            }
        });

        HTTPRequestManager.Instance.AddRequest(webrequest, true);
    }

    /// <summary>
    /// Sends a command recording that the bonus-loot video was watched for the bounty the UI
    /// currently holds. On validation the id is added locally and the UI adds the bonus percentage.
    /// The overlay push and pop and the callback happen only when a callback is given.
    /// </summary>
    public void WatchIncentivisedVideo(Action onWatched = null)
    {
        if (onWatched != null)
        {
            ConnectingUI.Instance.Push();
        }

        CommandManager.Command command = new CommandManager.Command()
        {
            cmd = "watch_incentivised_video",
            args = { { "bountyId", BountiesUI.Instance.BonusLootVideoBountyId }, },
        };

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = delegate(System.Object response) {
            BountyIdsWithBonusVideoWatched.Add(BountiesUI.Instance.BonusLootVideoBountyId);
            BountiesUI.Instance.AddBonusVideoPercentage();

            if (onWatched != null)
            {
                ConnectingUI.Instance.Pop();
                onWatched.Invoke();
            }
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Sends a complete_bounty command. The validate callback reads the server's reward ids and
    /// dropped cards, grants the rewards, shows them, and reports the completion to analytics and
    /// quests. The loading overlay is always pushed here and is popped at the start of validation.
    /// </summary>
    public void CollectBounty(string bountyId)
    { 
        ConnectingUI.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();
        CommandManager.Command command1 = new CommandManager.Command()
        {
            cmd = "complete_bounty",
            args = { { "bountyId", bountyId } },
        };

        packet.commands.Add(command1); 
        packet.validate = delegate(System.Object response) { 
            ConnectingUI.Instance.Pop();

            APPDebug.Log(APPDebug.Category.COMMANDS, "Server response: " + response);

            Onboarding.OnboardingManager.Instance.SendEventToAll("CollectBounty");

            // The response is an array whose first element holds the command result under resp.
            JArray responseArray = response as JArray;
            JObject resp = responseArray[0]["resp"] as JObject;

            // Any local notification keyed by this bounty id is cancelled because the bounty is
            // being collected.
            NotificationManager.Instance.RemoveLocalNotification(bountyId);

            string guaranteedRewardId = (string)resp["guaranteedRewardContainerId"];
            string bonusRewardId = (string)resp["bonusRewardContainerId"];
            bool isBonusRandom = (bool)resp["isBonusRandom"];
            string bonusRandomRewardId = (string)resp["bonusRandomRewardId"];

            // Each dropped card is round-tripped through JSON to turn the token into a
            // CardPersistence; this list is handed to GiveReward for card containers.
            JArray cardsGiven = resp["cardsGiven"] as JArray;
            List<Card.CardPersistence> cardsdDropped = new List<Card.CardPersistence>();
            foreach (var cardJToken in cardsGiven)
            {
                cardsdDropped.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(cardJToken)));
             }

            List<RewardContainer> rewardContainers = new List<RewardContainer>();
            List<RewardContainer> guaranteedRewards = new List<RewardContainer>();
            List<RewardContainer> bonusRewards = new List<RewardContainer>();
            List<MonoBehaviour> createdOnTheFlyComponents = new List<MonoBehaviour>(); //never used to give rewards, but used to show a representation of the random reward

            //rewards are handled differently depending on if it's a random or non-random reward
            //for non-random rewards, we're using the bonus reward list to accumulate the rewards. This is only for legacy reasons. We could just as easily use the guaranteed reward list.
            //for random rewards we create an on the fly Reward component that wraps up the actual reward (for instance, a crafting material)
            //for cards, we create an on the fly reward component that wraps up a feeder card, or a battle card
            //the reason we do this is so that the UI code (which only needs to handle a RewardContainer) can handle the different reward generically.
            //once the ui is shown, these monobehaviours are destroyed so they're just temporary conversion representations. This means we can
            //add new design to the chain (like rarity) without touching the UI.
            
            if (guaranteedRewardId != null && guaranteedRewardId.Length > 0)
            {
                RewardContainer guaranteedReward = ConfigResourceManager.Instance.GetResource<RewardContainer>(guaranteedRewardId);
                guaranteedRewards.Add(guaranteedReward);
            }
            // The bonus goes straight into the list when neither the container nor the server
            // marks it random; otherwise a temporary container is built to describe the server's
            // random pick.
            if (bonusRewardId != null && bonusRewardId.Length > 0)
            {
                RewardContainer bonusReward = ConfigResourceManager.Instance.GetResource<RewardContainer>(bonusRewardId);

                //non-random reward set case
                if (!bonusReward.IsRandomRewardSet() && !isBonusRandom)
                {
                    bonusRewards.Add(bonusReward);
                }
                else
                {
                    //random rarity reward set
                    RandomRewardSet.RewardSetType type = bonusReward.randomRewardSet.RewardSet;

                    //we also create a reward container on the fly. Because this is only used for showing a reward to a UI (so we can call GetIcon etc), we destroy it after the Reward reder is used.
                    RewardContainer onTheFlyRewardContainer = gameObject.AddComponent<RewardContainer>();
                    createdOnTheFlyComponents.Add(onTheFlyRewardContainer);

                    switch (type)
                    {
                        case RandomRewardSet.RewardSetType.EvolutionMaterial:
                        case RandomRewardSet.RewardSetType.HeroRune:
                        case RandomRewardSet.RewardSetType.HeroCrystal:

                            //create a temporary reward
                            Reward onTheFlyReward = gameObject.AddComponent<Reward>();
                            createdOnTheFlyComponents.Add(onTheFlyReward);

                            onTheFlyReward.rewardType = Reward.RewardType.CraftingMaterial;
                            onTheFlyReward.craftingMaterial = ConfigResourceManager.Instance.GetResource<CraftingMaterial>(bonusRandomRewardId);
                            // For crafting materials the set's quantity becomes the reward's base
                            // amount, while the container keeps the bonus container's own
                            // quantity.
                            onTheFlyReward.baseAmountOffset = bonusReward.randomRewardSet.Quantity;

                            //fill out the container
                            onTheFlyRewardContainer.type = RewardContainerType.Reward;
                            onTheFlyRewardContainer.basicReward = onTheFlyReward;
                            onTheFlyRewardContainer.quantity = bonusReward.quantity;
                            break;

                        case RandomRewardSet.RewardSetType.BoosterCard:

                            FeederCard onTheFlyFeederCard = ConfigResourceManager.Instance.GetResource<FeederCard>(bonusRandomRewardId);

                            onTheFlyRewardContainer.type = RewardContainerType.FeederCard;
                            onTheFlyRewardContainer.feederCard = onTheFlyFeederCard;
                            // Booster cards multiply the set quantity by the container quantity,
                            // so a set of 3 in a container of 2 shows 6.
                            onTheFlyRewardContainer.quantity = bonusReward.randomRewardSet.Quantity * bonusReward.quantity;

                            break;

                        case RandomRewardSet.RewardSetType.BattleCard:

                            // A non-null on-demand config means the id names an on-demand card;
                            // otherwise the id is looked up as a regular Card.
                            var onDemandCardConfig = ConfigResourceManager.Instance.GetResource<OnDemandConfigResource.OnDemandConfigResourceConfig>(bonusRandomRewardId);

                            //it's not an on demand card...
                            if (onDemandCardConfig == null)
                            {
                                Card onTheFlyCard = ConfigResourceManager.Instance.GetResource<Card>(bonusRandomRewardId);

                                onTheFlyRewardContainer.type = RewardContainerType.Card;
                                onTheFlyRewardContainer.card = onTheFlyCard;
                            }
                            else
                            {
                                //it's an on demand *card config*
                                OnDemandCard onTheFlyOnDemandCard = new OnDemandCard();
                                onTheFlyOnDemandCard.Initialise(onDemandCardConfig);

                                onTheFlyRewardContainer.type = RewardContainerType.OnDemandCard;
                                onTheFlyRewardContainer.onDemandCard = onTheFlyOnDemandCard;
                            }

                            onTheFlyRewardContainer.quantity = bonusReward.randomRewardSet.Quantity * bonusReward.quantity;
                            break;
                    }

                    bonusRewards.Add(onTheFlyRewardContainer);
                }
            }

            // dish out the bonus rewards immediately
            if (bonusRewards.Count > 0)
            {
                // GiveReward runs only for containers not flagged as random reward sets, and the
                // dropped cards are passed only to card containers.
                foreach (RewardContainer bonusReward in bonusRewards)
                {
                    if (!bonusReward.IsRandomRewardSet())
                    {
                        bonusReward.GiveReward("bounties_bonus", false,
                            bonusReward.IsCard() ? cardsdDropped : null);
                    }
                }
            }
            
            // store and dish out the guaranteed rewards after the animation
            if (guaranteedRewards.Count > 0)
            {
                foreach (RewardContainer guaranteedReward in guaranteedRewards)
                {
                    if (!guaranteedReward.IsRandomRewardSet())
                    {
                        guaranteedReward.GiveReward("bounties", false,
                            guaranteedReward.IsCard() ? cardsdDropped : null);
                    }
                }

                // Rewards are shown only when a guaranteed reward exists, with the bonus rewards
                // passed along for display. The temporary components are destroyed right after
                // this call, but Unity defers Destroy to the end of the frame.
                BountiesUI.Instance.ShowRewards(guaranteedRewards, bonusRewards);
                
            }

            //we've now built up a bunch of temp MonoBehaviours just for showing rewards that were sent down the wire. Destroy them
            createdOnTheFlyComponents.ForEach(x => Destroy(x));
            
            Analytics.OnCompleteBounty(bountyId);

            // Collects the player's archetypes that were on this bounty, using the active-bounty
            // records from the last pull, and passes them to the quest system; ids the player does
            // not own are skipped.
            List<Archetype> completedBountyArchetypes = new List<Archetype>();
            foreach (Bounty.ActiveBountyData bountyData in ActiveBounties)
            {
                if (bountyData.bountyId == bountyId)
                {
                    foreach (string archetypeId in bountyData.archetypeIds)
                    {
                        Archetype archetype = Session.Instance.Player.Archetypes.Find(x => x.Id == archetypeId);
                        if (archetype)
                        {
                            completedBountyArchetypes.Add(archetype);
                        }
                    }
                }
            }
            QuestManager.Instance.OnBountyCompleted(bountyId, completedBountyArchetypes);

            return true; 
        };

        CommandManager.Instance.AddPacket(packet); 
    }

    /// <summary>
    /// Asks the server to refresh the offered bounties for gems. When resp.success is false,
    /// validation returns false and nothing local changes; otherwise the deducted gems are applied
    /// locally and the bounties UI is rebuilt.
    /// </summary>
    public void RefreshBounties(Action onRefreshed = null)
    {
        if (onRefreshed != null)
        {
            ConnectingUI.Instance.Push();
        }

        CommandManager.Packet packet = new CommandManager.Packet();
        CommandManager.Command command1 = new CommandManager.Command()
        {
            cmd = "refresh_bounties",
        };

        packet.commands.Add(command1);
        packet.validate = delegate (System.Object response) {
            APPDebug.Log(APPDebug.Category.COMMANDS, "Server response: " + response);
            JArray responseArray = response as JArray;

            JObject resp = responseArray[0]["resp"] as JObject;

            if (!(bool)resp["success"])
            {
                if (onRefreshed != null)
                {
                    ConnectingUI.Instance.Pop();
                }

                return false;
            }
            else
            {
                int gemsDeducted = (int)resp["gemsDeducted"];
                // Mirrors the server's charge: deducting 50 gems takes 200 gems down to 150 and
                // adds 50 to TotalGemsSpent.
                Session.Instance.Player.Gems -= gemsDeducted;
                Session.Instance.Player.TotalGemsSpent += gemsDeducted;
            }

            if (onRefreshed != null)
            {
                ConnectingUI.Instance.Pop();
            }

            BountiesUI.Instance.ClearUI();
            BountiesUI.Instance.ShowUI();
            
            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// Remaining time is start plus the bounty duration minus the server clock, clamped at 0 once
    /// the bounty has finished; for example, start 1000, duration 600 and server time 1400 give
    /// 200. Returns false with -1 when the bounty id does not resolve.
    /// </summary>
    public bool TryCalculateRemainingTime(string bountyId, long startTime, out long remainingTime)
    {
        var bounty = GetBounty(bountyId);
        if (bounty)
        {
            long completionTime = startTime + bounty.Duration.TimeInSeconds;
            remainingTime = completionTime - ServerTimeSeconds;
            remainingTime = remainingTime <= 0 ? 0 : remainingTime;
            return true;
        }
        remainingTime = -1;
        return false;
    }

    /// <summary>
    /// Per-second tick from RealtimeManager. The UI is rebuilt only on the tick that crosses zero:
    /// from 3 with 5 elapsed the value becomes -2, and because -2 + 5 &gt; 0 the rebuild happens,
    /// while the next tick, starting at -2, does not trigger it.
    /// </summary>
    public void UpdateRemainingDuration(int elapsedSeconds)
    {
        NewBountiesTimerIsDirty = true;
        TimeUntilNewBounties -= elapsedSeconds;
        if (TimeUntilNewBounties + elapsedSeconds > 0 && TimeUntilNewBounties <= 0)
        {
            if (BountiesUI.Instance && BountiesUI.Instance.IsOpen)
            {
                BountiesUI.Instance.ClearUI();
                BountiesUI.Instance.ShowUI();
            }
        }
    }

    /// <summary>
    /// Checks run in order: locked bounties never alert, and otherwise an unfinished bounty
    /// onboarding step, available bounties or completed bounties each raise the alert.
    /// </summary>
    public bool ShouldShowAlert()
    {
        if (!IsUnlocked())
        {
            return false;
        }

        if (!Session.Instance.Player.HasCompletedOnboardingStep(BountyLoot.Instance.BountyOnboardingStep))
        {
            return true;
        }

        if (AvailableBounties != null && AvailableBounties.Count > 0)
        {
            return true;
        }

        if (HasAnyCompletedBounties)
        {
            return true;
        }

        return false;
    }
}
