/*
 * Keeps the player's quest state: a configured catalogue of quest templates, sets of completed
 * quest ids, and the live quests, which are cloned templates parented under this object's
 * transform and read back through ActiveQuests. Awake creates the id sets, so it must run before
 * Initialise. Initialise then restores saved progress and calls ActivateNewQuestsIfNeeded, which
 * keeps asking GetNextQuest (fed by GetAvailableQuests through GetQuestPool) for a quest until
 * none qualifies. Completing a quest records its id, queues a server command whose reply can
 * activate more quests and grant daily rewards, and destroys the live copy. Gameplay events are
 * forwarded to every live quest, and chapter progress is worked out from the count of completed
 * regular quests.
 */
using System;
using System.IO.Compression;
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class QuestManager : Singleton<QuestManager>, IConfigResource {
    /// <summary>
    /// Saved to and restored from the config along with the per-category limits below.
    /// </summary>
    public int maxActiveQuests;
    /// <summary>
    /// Indexed by (int)Quest.ECategory. GetAvailableQuests drops a category's quests once that
    /// category's live, uncompleted, non-onboarding quests reach this entry; with an entry of 2 and
    /// two such live quests, no third quest of that category is offered.
    /// </summary>
    [CollectionAttribute(typeof(Quest.ECategory))]
    public int[] maxQuestsOfCategory;

    /// <summary>
    /// Templates only: live quests are clones of these, and completion is tracked by their Id. Ids
    /// not found here are looked up in DailyQuests instead.
    /// </summary>
    public List<Quest> quests;
	/// <summary>
	/// Sorted by index in Awake, so the chapter properties add up each chapter's quests count in
	/// chapter order.
	/// </summary>
	public List<Chapter> chapters;
    public Sprite defaultQuestIcon;
    [CollectionAttribute(typeof(Quest.ECategory))]
    public Sprite[] questCategoryIcons;
    public Onboarding.OnboardingStep unlockAchievementTabOnboardingStep;

    /// <summary>
    /// Backs Id; it stays null until ResetId assigns one.
    /// </summary>
    [SerializeField] ConfigId configId;

    /// <summary>
    /// Ids of every completed quest, daily ones included. It is created in Awake, so nothing can
    /// add to it before that.
    /// </summary>
    public HashSet<string> CompletedQuests { get; set; }
    /// <summary>
    /// Only regular quests go in here, and the chapter properties read only its Count.
    /// </summary>
    public HashSet<string> CompletedChapterQuests { get; set; }

    /// <summary>
    /// Serialisable mirror of the settings, with quests stored as ids and the onboarding step as a
    /// saved id, because the live fields hold object references.
    /// </summary>
    private class QuestManagerConfig : ConfigBase {
        public int maxActiveQuests;
        public int[] maxQuestsOfCategory;
        public List<string> quests = new List<string>();
        public string unlockAchievementTabOnboardingStepId;
    }

    /// <summary>
    /// Replaces whatever o held with a new config. The per-category array is assigned, not cloned,
    /// so the config and this component share the same array instance.
    /// </summary>
    public void GetConfig(ref ConfigBase o) {
        o = new QuestManagerConfig();
        QuestManagerConfig config = o as QuestManagerConfig;

        config.maxActiveQuests = maxActiveQuests;
        config.maxQuestsOfCategory = maxQuestsOfCategory;
        quests.ForEach(x => config.quests.Add(x.Id));
        config.unlockAchievementTabOnboardingStepId = ConfigBase.Save(unlockAchievementTabOnboardingStep);
    }

    /// <summary>
    /// Assumes o is a QuestManagerConfig. The quest list is rebuilt in the saved order, and ids the
    /// resource manager cannot resolve are logged and skipped, so the list can end up shorter than
    /// the saved one.
    /// </summary>
    public void LoadConfig(object o) {
        QuestManagerConfig config = o as QuestManagerConfig;

        maxActiveQuests = config.maxActiveQuests;
        maxQuestsOfCategory = config.maxQuestsOfCategory;

        quests.Clear();
        foreach (string id in config.quests) {
            var res = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(id);
            if (res != null) {
                quests.Add(res);
            } else {
                APPDebug.LogError("Failed to find quest with ID " + id);
            }
        }

        unlockAchievementTabOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(config.unlockAchievementTabOnboardingStepId);
    }

    /// <summary>
    /// Null when no ConfigId has been assigned yet.
    /// </summary>
    public string Id {
        get { return configId != null ? configId.Value : null; }
    }

    public void ResetId() {
        configId = new ConfigId();
        configId.ResetValue();
    }

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives each new
    /// component a fresh id.
    /// </summary>
    void Reset() {
        ResetId();
    }

    /// <summary>
    /// Does nothing when no patch manager instance exists.
    /// </summary>
    public void ApplyConfigPatches() {
        if (ConfigPatchManager.Instance != null) {
            ConfigPatchManager.Instance.ApplyConfigPatches<QuestManagerConfig>(this, false);
        }
    }

    /// <summary>
    /// Completed ids are restored first, so the later activation steps see them: the pool leaves
    /// them out, and ActivateQuest(string) refuses them. An id found neither in the catalogue nor
    /// in DailyQuests is logged and not recorded.
    /// </summary>
    public void Initialise(Dictionary<string, Quest.Persistence> active_quests, List<string> completed_quests) {
        if (completed_quests != null) {

            foreach (string quest_id in completed_quests) {

                Quest q = quests.Find(x => x.Id == quest_id);

                if (q == null) {
                    q = Singleton<DailyQuests>.Instance.GetQuest(quest_id);
                }

                if (q == null) {
                    APPDebug.LogError("Cannot find quest with id " + quest_id);
                } else {
                    CompletedQuests.Add(quest_id);

                    // Only regular quests feed chapter progress.
                    if (q.IsRegularQuest()) {
                        CompletedChapterQuests.Add(quest_id);
                    }
                }
            }
        }

        // Saved active quests are rebuilt from their persistence data, then free slots are filled
        // with new quests, and last the card-count handler runs so the restored quests see the
        // current state.
        if (active_quests != null) {
            foreach (var kv in active_quests) {
                ActivateQuest(kv.Value);
            }
        }

        ActivateNewQuestsIfNeeded();

        OnRefreshCardCount();
    }

    /// <summary>
    /// Each pass activates one quest and makes it a child of this transform, so the next
    /// GetAvailableQuests call drops it from the pool. The loop ends when GetNextQuest returns
    /// null. The loop condition uses Unity's object-to-bool test.
    /// </summary>
    void ActivateNewQuestsIfNeeded() {
        for (Quest quest = GetNextQuest(); quest; quest = GetNextQuest()) {
            if (quest != null) {
                ActivateQuest(quest);
            }
        }
    }

    /// <summary>
    /// The id sets must exist before the base singleton setup and the config patches run.
    /// </summary>
    protected override void Awake() {
        CompletedQuests = new HashSet<string>();
        CompletedChapterQuests = new HashSet<string>();

        base.Awake();
        ApplyConfigPatches();

        // Sorts ascending by index, e.g. indexes 3,1,2 become 1,2,3.
        chapters.Sort((x,y) => x.index - y.index);
    }

    /// <summary>
    /// When a callback is given, the connecting UI is pushed here and popped once the server
    /// replies. The id is recorded straight away, without waiting for the reply.
    /// </summary>
    public void CompleteQuest(Quest q, Action action = null) {
        if (action != null) {
            ConnectingUI.Instance.Push();
        }

        CompletedQuests.Add(q.Id);

        // Daily and other non-regular quests count as completed but do not advance chapters.
        if (q.IsRegularQuest()) {
            CompletedChapterQuests.Add(q.Id);
        }

        Onboarding.OnboardingManager.Instance.SendEvent("QuestComplete");

        CommandManager.Command cmd = new CommandManager.Command {
            cmd = "complete_quest"
        };

        cmd.args.Add("quest", q.Id);

        CommandManager.Packet pkt = new CommandManager.Packet();
        pkt.commands.Add(cmd);
        // Expects the reply to be an array whose first element holds a "resp" object.
        pkt.validate = delegate (System.Object response) {
            if (action != null) {
                ConnectingUI.Instance.Pop();
            }

            APPDebug.Log(APPDebug.Category.Server, "Server  response: " + response);

            JArray array = response as JArray;
            JObject resp = array[0]["resp"] as JObject;

            JToken activated;
            // These quests go through ActivateQuest(string), which clones them but neither calls
            // OnActivate nor sends an activate_quest command.
            if (resp.TryGetValue("activatedQuests", out activated)) {
                List<string> a = JsonConvert.DeserializeObject<List<string>>(resp["activatedQuests"].ToString());
                foreach (string quest in a) {
                    ActivateQuest(quest);
                }
            }

            JToken reward_ids;
            // Reward ids are matched against DailyQuests rewards. Entries of randomRewardIds are
            // used from the front, one for each random reward set in reward order: with rewards
            // [A,B] both random and ids [x,y], A gets x and B gets y. Once the list is empty, null
            // is passed.
            if (resp.TryGetValue("dailyQuestRewards", out reward_ids)) {
                List<string> rewards = JsonConvert.DeserializeObject<List<string>>(resp["dailyQuestRewards"].ToString());
                List<RewardContainer> all_rewards = Singleton<DailyQuests>.Instance.GetAllRewards();
                List<string> random_reward_ids = JsonConvert.DeserializeObject<List<string>>(resp["randomRewardIds"].ToString());
                foreach (string r in rewards) {
                    RewardContainer cont = all_rewards.Find(x => x.Id == r);
                    if (cont) {
                        string random_reward_id = null;
                        if (cont.IsRandomRewardSet() && random_reward_ids.Count > 0) {
                            random_reward_id = random_reward_ids[0];
                            random_reward_ids.RemoveAt(0);
                        }

                        // On-demand card rewards are not given out here.
                        if (cont.IsOnDemandCard()) {
                        } else {
                            cont.GiveReward("quest", false, null, random_reward_id);
                        }
                    } else {
                        APPDebug.LogError("Couldn't find daily quest reward with id: " + r);
                    }
                }
            }

            // The caller's callback runs only after the activations and rewards have been applied.
            if (action != null) {
                action();
            }

            return true;
        };

        CommandManager.Instance.AddPacket(pkt);

        // q must be the live clone, not a template. Unity defers Destroy to the end of the frame,
        // so the refill below still sees this child in ActiveQuests. Its id is already in
        // CompletedQuests, though, so it is not counted against its category cap.
        GameObject.Destroy(q.gameObject);

        // Go on to the next quest, if there is one
        ActivateNewQuestsIfNeeded();
    }


    /// <summary>
    /// Sorts available quests into onboarding quests and per-category lists. A category's list is
    /// created when its first quest is found, so every list in the dictionary starts non-empty.
    /// </summary>
    void GetQuestPool(
        ref List<Quest> onboarding_quests,
        ref Dictionary<Quest.ECategory,List<Quest>> categorised_quests
    ) {
        var available = GetAvailableQuests();
        foreach (Quest q in available) {
            if (q.OnboardingQuest) {
                onboarding_quests.Add(q);
            } else {
                if (categorised_quests.ContainsKey(q.questCategory)) {
                    categorised_quests[q.questCategory].Add(q);
                } else {
                    categorised_quests[q.questCategory] = new List<Quest> { q };
                }
            }
        }
    }


    /// <summary>
    /// Counts live uncompleted non-onboarding quests per category. The pool then starts from
    /// uncompleted templates and is narrowed by several filters in turn: already live, prerequisite
    /// quests, dungeon, onboarding step, archetype levels, fame, and finally the category caps.
    /// </summary>
    List<Quest> GetAvailableQuests() {
        List<Quest> active_quests = ActiveQuests;
        int[] num_active = new int[15];
        foreach (Quest q in active_quests) {
            if (!CompletedQuests.Contains(q.Id) && !q.OnboardingQuest) {
                num_active[(int)q.questCategory]++;
            }
        }

        // Keep ones we've not completed
        List<Quest> q_pool = quests.FindAll(x => !CompletedQuests.Contains(x.Id));

        // Quests already active
        q_pool.RemoveAll( x => active_quests.Find( y => y.Id == x.Id ) != null );

		// Prerequisites
        q_pool.RemoveAll(x => {
            bool has_prereqs = true;

            // Every prerequisite quest must be completed; a quest with none passes.
            foreach (var prereq in x.prerequisiteQuests) {
                if (!CompletedQuests.Contains(prereq.Id)) {
                    has_prereqs = false;
                }
            }

            return !has_prereqs;
		});

		// If true then does *not* enforce quest prerequisites
		bool eGodModePlayTesting = false;

        // With the flag false as set above, all of these player-state filters run.
        if (!eGodModePlayTesting) {
			// Dungeon prerequisites...
	        q_pool.RemoveAll(x =>
	            x.prerequisiteDungeon != null &&
	            !Singleton<Session>.Instance.Player.HasCompletedDungeon(x.prerequisiteDungeon)
	        );

			// Onboarding step prerequisites...
	        q_pool.RemoveAll(x => {
	            if (x.prerequisiteOnboardingStep != null) {
	                if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(x.prerequisiteOnboardingStep)) {
	                    return true;
	                }
	            }
	            return false;
	        });

	        // A quest that lists archetypes needs the player to own each one at
	        // prerequisiteArchetypeLevel or higher; one missing or lower-level archetype removes
	        // it.
	        q_pool.RemoveAll(x => {
	            if (x.prerequisiteArchetypes.Count == 0) {
	                return false;
	            }

	            foreach (Archetype ax in x.prerequisiteArchetypes) {
	                Archetype match = Singleton<Session>.Instance.Player.Archetypes.Find(y => y.Id == ax.Id);
	                if (match == null || match.Level < x.prerequisiteArchetypeLevel) {
	                    return true;
	                }
	            }

	            return false;
	        });

	        q_pool.RemoveAll(x => x.fameLevelRequired > Singleton<Session>.Instance.Player.FameLevel);
	    }

        // Onboarding quests ignore the category caps. Any other quest is dropped once its
        // category's live count has reached its limit.
        q_pool.RemoveAll(x => {
            if (x.OnboardingQuest) {
                return false;
            }

            if (num_active[(int)x.questCategory] >= maxQuestsOfCategory[(int)x.questCategory]) {
                return true;
            }

            return false;
        });

        return q_pool;
    }

    /// <summary>
    /// The first available onboarding quest in pool order always wins. Otherwise categories are
    /// visited in dictionary enumeration order. For any category other than HeroUnlockAbility, a
    /// random quest from the first non-empty category is returned. A HeroUnlockAbility category
    /// whose filtered list ends up empty falls through to the next category. Null means nothing
    /// qualifies.
    /// </summary>
    Quest GetNextQuest() {
        // Check onboarding pool first
        var onboarding_quests = new List<Quest>();
        var categorised_quests = new Dictionary<Quest.ECategory,List<Quest>>();

        GetQuestPool(ref onboarding_quests, ref categorised_quests);

        if (onboarding_quests.Count > 0) {
            return onboarding_quests[0];
        }

        // Check categorised pool
        if (categorised_quests.Count > 0) {
            foreach (var kv in categorised_quests) {
                if (kv.Value.Count > 0) {

                    if (kv.Key == Quest.ECategory.HeroUnlockAbility) {
                        // Get a quest of this category which is currently active
                        Quest active_quest = null;
                        {
                            // Takes the first live, uncompleted, non-onboarding ability quest, if
                            // there is one.
                            var active_quests = ActiveQuests;
                            foreach (var x in active_quests) {
                                if (!CompletedQuests.Contains(x.Id)
                                    && !x.OnboardingQuest
                                    && x.questCategory == Quest.ECategory.HeroUnlockAbility) {
                                    active_quest = x;
                                    break;
                                }
                            }
                        }

                        List<Quest> ability_quests = kv.Value;

                        // First, remove any not-yet-available quests
                        ability_quests.RemoveAll(
                            (x) => {
                                if (x.archetype) {
                                    var match = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        ax => ax.Id == x.archetype.Id
                                    );
                                    return (match == null);
                                }
                                return true;
                            }
                        );

                        if (ability_quests.Count > 0) {
                            // Sort exhaustively by level. This ensures we always prioritise
                            // lower-level

                            ability_quests.Sort((x, y) => {
                                if (x.archetype && y.archetype) {
                                    var a = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        ax => ax.Id == x.archetype.Id
                                    );
                                    var b = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        ax => ax.Id == y.archetype.Id
                                    );
                                    if (a && b) {
                                        return a.Level - b.Level;
                                    }
                                }
                                return 0;
                            });

                            int target_level = -1;

                            // f shows where the active quest's archetype level sits between the
                            // lowest and highest levels in the sorted list. With levels 2 to 10
                            // and an active level of 4, f is 0.25, so the target becomes the
                            // highest level, 10. With an active level of 8, f is 0.75, so the
                            // target becomes the lowest level, 2.
                            if (active_quest && active_quest.archetype) {
                                // Currently running an ability quest - we want to schedule one
                                // that's closest to the archetype level (so it can progress)
                                // but we also don't want to go too high of a level above
                                // the last one that's completed
                                //
                                // Do we have two ability quests: for the archetypes we're
                                // currently questing on? Choose the one with a level closer
                                // to our own...

                                var aa = Singleton<Session>.Instance.Player.Archetypes.Find(
                                    x => x.Id == active_quest.archetype.Id
                                );
                                int aa_lvl = aa.Level;

                                APPDebug.Log("Got an active quest - archetype is level " + aa_lvl);

                                var q_aa = Singleton<Session>.Instance.Player.Archetypes.Find(
                                    x => x.Id == ability_quests[0].archetype.Id
                                );
                                var q_bb = Singleton<Session>.Instance.Player.Archetypes.Find(
                                    x => x.Id == ability_quests[ability_quests.Count - 1].archetype.Id
                                );
                                int level_first = q_aa.Level;
                                int level_last = q_bb.Level;

                                // The numerator is cast so the division is done in floating point
                                // rather than integer arithmetic.
                                float f = (float)(aa_lvl - level_first) / (level_last - level_first);
                                bool low_guy = f < 0.5f;

                                APPDebug.Log (
                                    string.Format("f={0} low_guy={1}",
                                    f,
                                    low_guy
                                ));
                                if (low_guy) {
                                    aa = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        x => x.Id == ability_quests[ability_quests.Count - 1].archetype.Id
                                    );
                                    target_level = aa.Level;
                                } else {
                                    aa = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        x => x.Id == ability_quests[0].archetype.Id
                                    );
                                    target_level = aa.Level;
                                }

                            } else {
                                // No active ability quest - we want to schedule one with the
                                // lowest-level, unlocked, archetype
                                var a = Singleton<Session>.Instance.Player.Archetypes.Find(
                                    x => x.Id == ability_quests[0].archetype.Id
                                );
                                // After the sort, index 0 holds the quest whose archetype has the
                                // lowest level.
                                target_level = a.Level;
                                APPDebug.Log("No active quest - lets give back a low level one... Level=" + target_level);
                            }

                            // target_level comes from a quest in this list, so at least that quest
                            // matches. Every quest whose archetype has exactly that level is
                            // eligible, and one is picked at random.
                            var eligible_quests = new List<Quest>();
                            {
                                foreach (var aq in ability_quests) {
                                    var match = Singleton<Session>.Instance.Player.Archetypes.Find(
                                        x => x.Id == aq.archetype.Id
                                    );
                                    if (match && (match.Level == target_level)) {
                                        eligible_quests.Add(aq);
                                    }
                                }
                            }

                            if (eligible_quests.Count > 0) {
                                APPDebug.Log("Choosing from a pool of " + eligible_quests.Count);
                                foreach (var q in eligible_quests) {
                                    APPDebug.Log(q.LocalisedQuestName);
                                }
                                // UnityEngine.Random.Range with ints excludes the upper bound, so
                                // the index stays within range.
                                return eligible_quests[UnityEngine.Random.Range(0, eligible_quests.Count)];
                            }
                        }
                    } else {
                        return kv.Value[UnityEngine.Random.Range(0, kv.Value.Count)];
                    }
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Looks in the catalogue first, then in DailyQuests, and refuses completed ids. Cloning the
    /// template under this transform is what makes it live. OnActivate and any server command are
    /// left to the callers.
    /// </summary>
    public Quest ActivateQuest(string quest_id) {
        Quest q = quests.Find(x => x.Id == quest_id);
        if (q == null) {
            q = Singleton<DailyQuests>.Instance.GetQuest(quest_id);
        }

        if (q == null) {
            APPDebug.LogError("Cannot find quest with id " + quest_id);
            return null;
        }

        if (CompletedQuests.Contains(quest_id)) {
            APPDebug.Log ("Trying to activate a quest we've already completed - bailing out");
            return null;
        }

        GameObject go = GameObject.Instantiate(q.gameObject);
        go.transform.SetParent(transform);

        Quest instance = go.GetComponent<Quest>();
        if (instance && instance.activateOnboardingStep) {
            Onboarding.OnboardingManager.Instance.UnlockStep(instance.activateOnboardingStep);
        }

        return instance;
    }

    // From persistence store
    void ActivateQuest(Quest.Persistence persistence) {
		Quest q = ActivateQuest(persistence.configId);
        if (q != null) {
			q.CopyFromPersistence(persistence);
            q.OnActivate();
        }
    }

    // Fresh quest
    void ActivateQuest(Quest quest) {
		Quest q = ActivateQuest(quest.Id);
        if (q != null) {

            CommandManager.Command cmd = new CommandManager.Command {
                cmd = "activate_quest"
            };

            cmd.args.Add("quest", quest.Id);

            CommandManager.Packet pkt = new CommandManager.Packet();
            pkt.commands.Add(cmd);
            pkt.validate = delegate (System.Object response) {
				APPDebug.Log(APPDebug.Category.Server, "Server  response: " + response);
                return true;
            };

            CommandManager.Instance.AddPacket(pkt);
            q.OnActivate();
        }
    }

    /// <summary>
    /// Builds a new list on every call from this transform's children, so each child is expected to
    /// carry a Quest. Children destroyed earlier this frame are still included.
    /// </summary>
    public List<Quest> ActiveQuests {
        get {
            List<Quest> l = new List<Quest>();
            foreach (Transform child in transform) {
                l.Add(child.GetComponent<Quest>());
            }
            return l;
        }
    }

    /// <summary>
    /// True if any live quest is complete, meaning a reward is waiting, or has not been seen yet.
    /// </summary>
    public bool HasRewardToCollectOrUnseenQuest() {
        foreach (Quest q in ActiveQuests) {
            if (q.Complete || !q.Seen) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Like the check above, but only completed non-daily quests count.
    /// </summary>
    public bool HasRegularRewardToCollect() {
        foreach (Quest q in ActiveQuests) {
            if (q.Complete && !q.IsDailyQuest()) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True if any live quest names this step as its activation step.
    /// </summary>
    public bool ShouldOnboardingStepActivate(Onboarding.OnboardingStep step) {
        foreach (Quest q in ActiveQuests) {
            if (q.activateOnboardingStep == step) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The combat events are forwarded only when both combatants pass Unity's object-to-bool test.
    /// </summary>
    public void OnKill(Combatant killer, Combatant c) {
        if (killer && c) {
            ActiveQuests.ForEach(x => x.OnKill(killer, c));
        }
    }

    public void OnDealDamage(Combatant dealer, int amount, Combatant c) {
        if (dealer && c) {
            ActiveQuests.ForEach(x => x.OnDealDamage(dealer, amount, c));
        }
    }

    public void OnHeal(Combatant healer, int amount, Combatant c) {
        if (healer && c) {
            ActiveQuests.ForEach(x => x.OnHeal(healer, amount, c));
        }
    }

    public void OnShield(Combatant shielder, int amount, Combatant c) {
        if (shielder && c) {
            ActiveQuests.ForEach(x => x.OnShield(shielder, amount, c));
        }
    }

    /// <summary>
    /// Completing a dungeon can satisfy a dungeon prerequisite, so the free slots are refilled
    /// afterwards.
    /// </summary>
    public void OnDungeonComplete(DungeonBase d, bool raided = false) {
        ActiveQuests.ForEach(x => x.OnDungeonComplete(d, raided));
        ActivateNewQuestsIfNeeded();
    }

    public void OnCollectGold(int gold) {
        ActiveQuests.ForEach(x => x.OnCollectGold(gold));
    }

    public void OnRefreshCardCount() {
        ActiveQuests.ForEach(x => x.OnRefreshCardCount());
    }

    public void OnCollectStars(DungeonBase d, int stars) {
        ActiveQuests.ForEach(x => x.OnCollectStars(d, stars));
    }

    /// <summary>
    /// Calls with zero or negative levels are ignored.
    /// </summary>
    public void OnUpgradeCard(Card card, int levels) {
        if (levels > 0) {
            ActiveQuests.ForEach(x => x.OnUpgradeCard(card, levels));
        }
    }

    public void OnCollectCraftingMaterial(CraftingMaterial m, int amount) {
        ActiveQuests.ForEach(x => x.OnCollectCraftingMaterial(m, amount));
    }

    public void OnEvolveCard(Card card) {
        ActiveQuests.ForEach(x => x.OnEvolveCard(card));
    }

    public void OnPutCardInDeck(Card card) {
        ActiveQuests.ForEach(x => x.OnPutCardInDeck(card));
    }

    public void OnUnlockAbility(Archetype archetype, ArchetypeAbility ability) {
        ActiveQuests.ForEach(x => x.OnUnlockAbility(archetype, ability));
    }

    public void OnUpgradeAbility(Archetype archetype, ArchetypeAbility ability) {
        ActiveQuests.ForEach(x => x.OnUpgradeAbility(archetype, ability));
    }

    /// <summary>
    /// A higher archetype level can satisfy archetype prerequisites and change ability quest
    /// choices, so slots are refilled.
    /// </summary>
    public void OnArchetypeLevelUp(Archetype archetype) {
        ActiveQuests.ForEach(x => x.OnArchetypeLevelUp(archetype));
        ActivateNewQuestsIfNeeded();
    }

    public void OnBeatCatacombsWave(int wave, int level) {
        ActiveQuests.ForEach(x => x.OnBeatCatacombsWave(wave, level));
    }

    public void OnBeatCatacombsDungeon(int dungeon , int level) {
        ActiveQuests.ForEach(x => x.OnBeatCatacombsDungeon(dungeon, level));
    }

    public void OnAddFeederCard(FeederCard c) {
        ActiveQuests.ForEach(x => x.OnAddFeederCard(c));
    }

    public void OnAddWildcard(Wildcard c) {
        ActiveQuests.ForEach(x => x.OnAddWildcard(c));
    }

    public void OnPitVictory() {
        ActiveQuests.ForEach(x => x.OnPitVictory());
    }

    public void OnPitDefeat() {
        ActiveQuests.ForEach(x => x.OnPitDefeat());
    }

    /// <summary>
    /// A new archetype can unlock archetype-gated and ability quests, so slots are refilled.
    /// </summary>
    public void OnHireArchetype(Archetype a) {
        ActiveQuests.ForEach(x => x.OnHireArchetype(a));
        ActivateNewQuestsIfNeeded();
    }

    public void OnTrainEvolutionArtisan() {
        // Quests receive this event through their OnRefreshApothecaryMaster handler.
        ActiveQuests.ForEach(x => x.OnRefreshApothecaryMaster());
    }

    public void OnSetPlayerName() {
        ActiveQuests.ForEach(x => x.OnSetPlayerName());
    }

    public void OnBuyCardPack() {
        ActiveQuests.ForEach(x => x.OnBuyCardPack());
    }

    public void OnCollectCatacombsReward(int level, int dungeon) {
        APPDebug.Log("OnCollectCatacombsReward: " + level + " " + dungeon);
        // Note that the argument order here is level then dungeon.
        ActiveQuests.ForEach(x => x.OnCollectCatacombsReward(level, dungeon));
    }

    public void OnTrainArchetype(Archetype a) {
        ActiveQuests.ForEach(x => x.OnTrainArchetype(a));
    }
    public void OnSellCard(Card c) {
        ActiveQuests.ForEach(x => x.OnSellCard(c));
    }

    public void OnConvertGold(bool multi_use) {
        ActiveQuests.ForEach(x => x.OnConvertGold(multi_use));
    }


	//---------------------------------------
	// Guild Quest stuff...
	//

	public void OnJoinGuild() {
		ActiveQuests.ForEach (x => x.OnJoinGuild());
	}

	public void OnRequestBoostersGuild(Card.ECardElement element) {
		ActiveQuests.ForEach (x => x.OnRequestBoostersGuild(element));
	}

	public void OnDonateBoostersGuild() {
		ActiveQuests.ForEach (x => x.OnDonateBoostersGuild());
	}

	public void OnCollectGiftBoxGuild() {
		ActiveQuests.ForEach (x => x.OnCollectGiftBoxGuild());
	}

	public void OnBountyCompleted(string bountyId, List<Archetype> archetypes) {
		ActiveQuests.ForEach (x => x.OnBountyCompleted (bountyId, archetypes));
	}

	public void OnBountyStarted(string bountyId, List<Archetype> archetypes) {
		ActiveQuests.ForEach (x => x.OnBountyStarted(bountyId, archetypes));
	}

	public void OnGuildWarBattleWin() {
		ActiveQuests.ForEach (x => x.OnGuildWarBattleWin ());
	}

	public void OnGuildWarBattleLose() {
		ActiveQuests.ForEach (x => x.OnGuildWarBattleLose ());
	}

	public void OnBonusLootActivated() {
		ActiveQuests.ForEach (x => x.OnBonusLootActivated());
	}

	public void OnDoubleLootActivated() {
		ActiveQuests.ForEach(x => x.OnDoubleLootActivated());
	}

	public void OnFreePackOpened() {
		ActiveQuests.ForEach(x => x.OnFreePackOpened());
	}

	public void OnDailyQuestCompleted() {
		ActiveQuests.ForEach(x => x.OnDailyQuestCompleted());
	}

	/// <summary>
	/// Walks the chapters adding up their quest counts and returns the first chapter whose running
	/// total is still above the completed count. With chapters of 5 and 8 quests and 7 completed, 7
	/// &lt; 5 fails and 7 &lt; 13 holds, so the second chapter is returned. Once every chapter is
	/// done it returns null.
	/// </summary>
	public Chapter CurrentChapter {
		get {
			int count = 0;
			for (int i = 0; i < chapters.Count; ++i) {
				count += chapters [i].quests;
				if (CompletedChapterQuests.Count < count) {
					return chapters [i];
				}
			}
			return null;
		}
	}

	/// <summary>
	/// Zero-based, with the same running-total walk as CurrentChapter: 7 completed with chapters of
	/// 5 and 8 gives 1. When every chapter is done it returns chapters.Count.
	/// </summary>
	public int CurrentChapterNumber {
		get {
			int chapterIndex = 0;
			int count = 0;
			for (int i = 0; i < chapters.Count; ++i) {
				count += chapters [i].quests;
				if (CompletedChapterQuests.Count < count) {
					return chapterIndex;
				}
				++chapterIndex;
			}
			return chapterIndex;
		}
	}

	/// <summary>
	/// The fraction done in the current chapter: with 7 completed and chapters of 5 and 8, it gives
	/// (7 - 5) / 8 = 0.25. It returns 0 when every chapter is done or no chapters exist.
	/// </summary>
	public float CurrentChapterProgress {
		get {
			int count = 0;
			for (int i = 0; i < chapters.Count; ++i) {
				if (CompletedChapterQuests.Count < count + chapters [i].quests) {
					return (float)(CompletedChapterQuests.Count - count) / (float)chapters [i].quests;
				}
				count += chapters [i].quests;
			}
			return 0;
		}
	}
}
