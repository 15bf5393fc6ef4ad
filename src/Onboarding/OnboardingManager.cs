/*
 * Runs the onboarding (tutorial) flow. It turns configured step prefabs into child objects, keeps
 * a list of the live ones, and routes game events, map-lock queries and message lookups to them.
 * Initialise must run before any event, lookup or unlock. It creates the active-step list and the
 * string table, then adds each step. Only after that does it resolve forced and follow-on unlocks,
 * because unlocking searches this object's children by name. Completing a step records it on the
 * player, unlocks the steps that follow it, and sends a server command. That command's response
 * grants container rewards and then runs the caller's callback.
 */
using UnityEngine;
using System.Collections;
using TMPro;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using UnityEngine.UI;
using AdvancedInspector;

namespace Onboarding
{
    public class OnboardingManager : Singleton<OnboardingManager>, IConfigResource
    {
        #region Strings

        /// <summary>
        /// NumOnboardingStrings is the last member, so its value equals the number of members
        /// before it (here 2).
        /// </summary>
        public enum EOnboardingString
        {
            HighLevelCardFeed,
            RareCardFeed,
            
            NumOnboardingStrings
        }

        [System.Serializable]
        public class OnboardingString
        {
            [Inspect]
            public string Text;
        }

        [System.Serializable]
        public class OnboardingStringDictionary : UDictionary<string, OnboardingString>
        {

        }

        /// <summary>
        /// Maps a string key to an onboarding string. It is created in Initialise; HasString,
        /// GetString, AddString and RemoveString use it without a null check, so they must not run
        /// before Initialise.
        /// </summary>
        private Dictionary<string, OnboardingString> activeStrings;

        #endregion

        /// <summary>
        /// Steps that Initialise always instantiates active, unless the player has already
        /// completed them.
        /// </summary>
        public List<OnboardingStep> steps;
        /// <summary>
        /// Steps that Initialise instantiates but keeps inactive unless QuestManager says they
        /// should activate now. The inactive copies stay as children so UnlockStep can find them
        /// later.
        /// </summary>
        public List<OnboardingStep> unlockedSteps;

        public GameObject ModalOnboardingPrefab;
        public GameObject ConversationUIPrefab;

        /// <summary>
        /// The Collection attribute ties each narrator array to OnboardingStep.ENarrator, so each
        /// narrator's icon, colour, name and offset sit at that narrator's position.
        /// </summary>
        [Collection(typeof(OnboardingStep.ENarrator))]
		public Sprite[] NarratorIconSmall;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public Sprite[] NarratorIcon;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public Sprite[] NarratorBanner;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public Color[] NarratorTextColor;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public Color[] NarratorBubbleTint;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public Color[] NarratorBodyTextColor;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public string[] NarratorName;

		[Collection(typeof(OnboardingStep.ENarrator))]
		public int[] CharacterHorizontalOffset;

        public GameObject HighlightPrefab;

        /// <summary>
        /// ShouldAllowRating uses this with numArchetypesToAllowRating as the fallback rule: the
        /// player must have completed this dungeon and own at least that many archetypes.
        /// </summary>
        public DungeonBase dungeonToAllowRating;
        public int numArchetypesToAllowRating;

        /// <summary>
        /// Category string passed to every GiveReward call made by this class.
        /// </summary>
        public static string rewardCategory = "onboarding";

        public ConversationUI ActiveConversation { get; set; }
        public OnboardingMessageUI ActiveMessage { get; set; }

        public bool SkipOnboarding { get { return false; } }
        public bool SkipTrainingGround { get { return false; } }

        #region Config
        /// <summary>
        /// Serialised form of the manager. Steps and the dungeon are stored by their ids, not by
        /// reference.
        /// </summary>
        private class OnboardingManagerConfig : ConfigBase
        {
            public List<string> steps = new List<string>();
            public List<string> unlockedSteps = new List<string>();
            public string dungeonToAllowRatingId;
            public int numArchetypesToAllowRating;
        };

        /// <summary>
        /// Replaces o with a new config and fills it with the ids of every step in both lists, in
        /// list order.
        /// </summary>
        public void GetConfig(ref ConfigBase o)
        {
            o = new OnboardingManagerConfig();

            OnboardingManagerConfig config = o as OnboardingManagerConfig;
            foreach (OnboardingStep step in steps)
            {
                config.steps.Add(step.Id);
            }

            foreach (OnboardingStep unlockedStep in unlockedSteps)
            {
                config.unlockedSteps.Add(unlockedStep.Id);
            }

            config.dungeonToAllowRatingId = ConfigBase.Save(dungeonToAllowRating);
            config.numArchetypesToAllowRating = numArchetypesToAllowRating;
        }

        /// <summary>
        /// Resolves each stored id through ConfigResourceManager, after clearing the current lists.
        /// Ids that do not resolve are logged and dropped, so a list can come back shorter than the
        /// saved one.
        /// </summary>
        public void LoadConfig(object o)
        {
            OnboardingManagerConfig config = o as OnboardingManagerConfig;
            steps.Clear();
            foreach (string stepId in config.steps)
            {
                OnboardingStep step = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(stepId);
                if (step != null)
                {
                    steps.Add(step);
                }
                else
                {
                    APPDebug.LogError(APPDebug.Category.Onboarding, "Failed to find OnboardingStep with ID " + stepId);
                }
            }

            unlockedSteps.Clear();
            foreach (string unlockedStep in config.unlockedSteps)
            {
                OnboardingStep step = Singleton<ConfigResourceManager>.Instance.GetResource<OnboardingStep>(unlockedStep);
                if (step != null)
                {
                    unlockedSteps.Add(step);
                }
                else
                {
                    APPDebug.LogError(APPDebug.Category.Onboarding, "Failed to find OnboardingStep with ID " + unlockedStep);
                }
            }

            dungeonToAllowRating = ConfigBase.Load<DungeonBase>(config.dungeonToAllowRatingId);
            numArchetypesToAllowRating = config.numArchetypesToAllowRating;
        }


        [SerializeField]
        private ConfigId configId = null;
        /// <summary>
        /// Null until ResetId has created a ConfigId.
        /// </summary>
        public string Id
        {
            get
            {
                return configId == null ? null : configId.Value;
            }
        }

        /// <summary>
        /// Unity calls Reset when the component is first added or reset in the editor, so every new
        /// manager gets a fresh id.
        /// </summary>
        public void ResetId()
        {
            configId = new ConfigId();
            configId.ResetValue();
        }

        private void Reset()
        {
            ResetId();
        }

        #endregion

        /// <summary>
        /// Lists what SkipTrainingGround marks as done: steps set as completed, and dungeons
        /// credited with stars and completion.
        /// </summary>
        [System.Serializable]
        public class SkipData
        {
            public List<OnboardingStep> steps;
            public List<DungeonBase> dungeons;
            public List<Quest> quests;
        };

        public List<Archetype> SkipArchetypes;
        public List<DungeonBase> SkipDungeons;

        public SkipData trainingGroundSkip;

        /// <summary>
        /// One reusable UI instance per prefab name, filled by GetPooledUI.
        /// </summary>
        private Dictionary<string, GameObject> PooledUIObjects;

        protected override void Awake()
        {
            PooledUIObjects = new Dictionary<string, GameObject>();
            base.Awake();

            // Config patches are applied after base setup and after the pool exists.
            ApplyConfigPatches();
        }

        public void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<OnboardingManagerConfig>(this, false);
            }
        }

        public void Initialise()
        {
            // Grants each SkipArchetypes archetype the player lacks. Each SkipDungeons entry that
            // belongs to a dungeon sequence gets 7 stars and is reported as complete; entries
            // found in no sequence are ignored.
            if (SkipOnboarding)
            {
                foreach (Archetype archetype in SkipArchetypes)
                {
                    if (!Session.Instance.Player.HasArchetype(archetype))
                    {
                        Session.Instance.Player.AddArchetype(archetype, false, "add_archetype");
                    }
                }

                foreach (DungeonBase d in SkipDungeons)
                {
                    DungeonSequence sequence = null;
                    foreach (DungeonSequence s in DungeonManager.Instance.dungeonSequences)
                    {
                        if (s.dungeons.Contains(d as Dungeon))
                        {
                            sequence = s;
                        }
                    }

                    if (sequence)
                    {
                        int stars = 7;
                        Session.Instance.Player.AddDungeonStars(d, stars);
                        QuestManager.Instance.OnCollectStars(d, stars);
                        Session.Instance.Player.OnDungeonComplete(sequence, d, true);
                    }
                }
            }

            // Created before any AddStep call, because AddStep appends to it.
            activeSteps = new List<OnboardingStep>();

            // Same granting pattern as above, but driven by trainingGroundSkip. Its steps are
            // marked complete before the AddStep loops below, so AddStep then skips them.
            if (SkipTrainingGround)
            {
                foreach (Archetype archetype in SkipArchetypes)
                {
                    if (!Session.Instance.Player.HasArchetype(archetype))
                    {
                        Session.Instance.Player.AddArchetype(archetype, false, "add_archetype");
                    }
                }

                foreach (OnboardingStep s in trainingGroundSkip.steps)
                {
                    Session.Instance.Player.SetOnboardingStepAsComplete(s);
                }

                foreach (DungeonBase d in trainingGroundSkip.dungeons)
                {
                    DungeonSequence sequence = null;
                    foreach (DungeonSequence s in DungeonManager.Instance.dungeonSequences)
                    {
                        if (s.dungeons.Contains(d as Dungeon))
                        {
                            sequence = s;
                        }
                    }

                    if (sequence)
                    {
                        int stars = 7;
                        Session.Instance.Player.AddDungeonStars(d, stars);
                        QuestManager.Instance.OnCollectStars(d, stars);
                        Session.Instance.Player.OnDungeonComplete(sequence, d, true);
                    }
                }
            }

            activeStrings = new Dictionary<string, OnboardingString>();
            // Everything is instantiated before the unlock passes below run, because UnlockStep
            // only finds steps that already exist as children.
            foreach (OnboardingStep s in steps)
            {
                AddStep(s, true);
            }

            foreach(OnboardingStep s in unlockedSteps)
            {
                if(QuestManager.Instance.ShouldOnboardingStepActivate(s))
                {
                    AddStep(s, true);
                }
                else
                {
                    AddStep(s, false);
                }
            }
            
            // Handles a completed step whose companion steps are still open: those companions are
            // unlocked and forced to activate.
            foreach (OnboardingStep s in steps)
            {
                CheckForMustAlsoCompleteSteps(s);
            }

            foreach (OnboardingStep s in unlockedSteps)
            {
                CheckForMustAlsoCompleteSteps(s);
            }

            // Re-unlocks the follow-ons of steps completed in earlier sessions, because the
            // inactive copies created above would otherwise never activate.
            foreach (OnboardingStep s in steps)
            {
                if (Session.Instance.Player.HasCompletedOnboardingStep(s) && s.FollowOnSteps != null)
                {
                    foreach (OnboardingStep f in s.FollowOnSteps)
                    {
                        UnlockStep(f.name);
                    }
                }
            }

            foreach (OnboardingStep s in unlockedSteps)
            {
                if (Session.Instance.Player.HasCompletedOnboardingStep(s) && s.FollowOnSteps != null)
                {
                    foreach (OnboardingStep f in s.FollowOnSteps)
                    {
                        UnlockStep(f.name);
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing for a step the player has completed. It also does nothing when the step
        /// names a requiredActiveStep that the player has completed. Otherwise it clones the prefab
        /// under this object. Only an active clone registers its strings and joins activeSteps; an
        /// inactive one waits for UnlockStep.
        /// </summary>
        public void AddStep(OnboardingStep step, bool active)
        {
            if(SkipOnboarding)
            {             
                return;
            }

            bool hasCompleteStep = Session.Instance.Player.HasCompletedOnboardingStep(step);

            if (!hasCompleteStep)
            {
                if (step.requiredActiveStep == null || !Session.Instance.Player.HasCompletedOnboardingStep(step.requiredActiveStep))
                {
                    GameObject newStep = Instantiate(step.gameObject);
                    newStep.SetActive(active);
                    newStep.transform.SetParent(transform);
                    if (active)
                    {
                        OnboardingStep newStepStep = newStep.GetComponent<OnboardingStep>();
                        if (newStepStep)
                        {
                            newStepStep.AddStrings();
                            activeSteps.Add(newStepStep);
                        }
                    }
                }
            }   
        }

        /// <summary>
        /// Acts only on a completed step. Each MustAlsoCompleteSteps entry that is still open is
        /// unlocked by name. If a matching child exists, its ForceActivation is set.
        /// </summary>
        public void CheckForMustAlsoCompleteSteps(OnboardingStep step)
        {
            if (Session.Instance.Player.HasCompletedOnboardingStep(step))
            {
                foreach (OnboardingStep s in step.MustAlsoCompleteSteps)
                {
                    if (!Session.Instance.Player.HasCompletedOnboardingStep(s))
                    {
                        OnboardingStep newStep = UnlockStep(s.name);
                        if (newStep != null)
                        {
                            newStep.ForceActivation = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Unlocks by the step's object name, so it finds the child cloned from that prefab.
        /// </summary>
        public void UnlockStep(OnboardingStep step)
        {
            UnlockStep(step.name);
        }

        /// <summary>
        /// Matches names by prefix, because Unity names a clone "&lt;prefab name&gt;(Clone)". The
        /// first child in hierarchy order whose name starts with the given name is activated, has
        /// its strings added and joins activeSteps. It returns that child's step component, or null
        /// when no child matches.
        /// </summary>
        public OnboardingStep UnlockStep(string name)
        {
            foreach (Transform child in transform)
            {
                if (child.gameObject.name.StartsWith(name))
                {
                    child.gameObject.SetActive(true);
                    APPDebug.Log(APPDebug.Category.Onboarding, "Activating step: " + child);

                    OnboardingStep s = child.GetComponent<OnboardingStep>();
                    if (s)
                    {
                        s.AddStrings();
                        activeSteps.Add(s);
                    }

                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// The live steps that events are sent to. Destroyed entries compare equal to null and are
        /// removed in Update.
        /// </summary>
        private List<OnboardingStep> activeSteps;

        /// <summary>
        /// Returns every live step of type T, in list order; the result is empty if there are none.
        /// </summary>
        public List<T> GetSteps<T>() where T : OnboardingStep
        {
            List<T> l = new List<T>();
            for (int i = 0; i < activeSteps.Count; i++)
            {
                T step = activeSteps[i] as T;
                if (step != null)
                {
                    l.Add(step);
                }
            }

            return l;
        }

        /// <summary>
        /// Returns the first live step of type T, or null.
        /// </summary>
        public T GetStep<T>() where T : OnboardingStep
        {
            for (int i = 0; i < activeSteps.Count; i++)
            {
                T step = activeSteps[i] as T;
                if (step != null)
                {
                    return step;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches only interfaces: the type must equal one of the interfaces the step's class
        /// implements, so passing a class type never matches. It returns the first match or null.
        /// </summary>
        public Object GetStep(System.Type t)
        {
            for (int i = 0; i < activeSteps.Count; i++)
            {
                OnboardingStep step = activeSteps[i];
                if (step == null)
                {
                    continue;
                }
                foreach (System.Type st in step.GetType().GetInterfaces())
                {
                    if (st == t)
                    {
                        return step;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Reports whether any active step accepted the event. The || short-circuits, so once one
        /// step returns true, later steps are not called. With steps [A, B] and A accepting, B
        /// never sees e.
        /// </summary>
        public bool SendEvent(string e)
        {
            bool sent = false;
            for (int i = 0; i < activeSteps.Count; i++)
            {
                OnboardingStep s = activeSteps[i];
                if (s != null && s.gameObject != null && s.gameObject.activeSelf)
                {
                    sent = sent || s.SendEvent(e);
                }
            }

            return sent;
        }

        /// <summary>
        /// Unlike SendEvent, this delivers e to every active step whatever each one returns.
        /// </summary>
        public void SendEventToAll(string e)
        {
            for (int i = 0; i < activeSteps.Count; i++)
            {
                OnboardingStep s = activeSteps[i];
                if (s != null && s.gameObject != null && s.gameObject.activeSelf)
                {
                    s.SendEvent(e);
                }
            }
        }

        /// <summary>
        /// Returns false as soon as a live step says it still needs to complete on e. With no live
        /// steps it returns true.
        /// </summary>
        public bool HasCompleted(string e)
        {
            bool completed = true;
            for (int i = 0, n = activeSteps.Count; i < n; i++)
            {
                var s = activeSteps[i];
                if (s && s.NeedsToComplete(e))
                {
                    // this step is in WIP
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A location is locked if any active step that implements IDisableMapItems disables it.
        /// </summary>
        public bool IsMapLocationLocked(FrontEnd.MapLocation l)
        {
            for (int i = 0; i < activeSteps.Count; i++)
            {
                OnboardingStep s = activeSteps[i];
                if (s != null && s.gameObject != null && s.gameObject.activeSelf)
                {
                    IDisableMapItems disable = s as IDisableMapItems;
                    if (disable != null && disable.IsDisabled(l))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        void Update()
        {
            int outSize = 0;
            if (activeSteps != null)
            {
                outSize = activeSteps.Count;
            }

            int newSize = 0;
            if (activeSteps != null)
            {
                // Iterates backwards so that RemoveAt does not shift entries that are still to be
                // checked.
                for (int i = activeSteps.Count - 1; i >= 0; i--)
                {
                    if (activeSteps[i] == null)
                    {
                        activeSteps.RemoveAt(i);
                    }
                }

                newSize = activeSteps.Count;
            }
        }

        /// <summary>
        /// False before Initialise has created the list. It becomes true once every live step has
        /// been destroyed and pruned. Inactive unlocked copies are not in the list, so they do not
        /// count.
        /// </summary>
        public bool OnboardingComplete
        {
            get
            {
                return activeSteps != null && activeSteps.Count == 0;
            }
        }

        /// <summary>
        /// action runs only after the server responds, and after any on-demand cards have loaded.
        /// </summary>
        public void CompleteStep(OnboardingStep s, System.Action action = null)
        {
            // Clears the dungeon-sequence cache before the duplicate check, so it is cleared even
            // for a step that is already complete.
            DungeonManager.Instance.CachedOpenDungeonSequences = null;

            // A second call for the same step returns here, so rewards and the server command are
            // not repeated.
            if (Session.Instance.Player.HasCompletedOnboardingStep(s))
            {
                return;
            }

            if (s.analyticsStep)
            {
                Analytics.OnCompleteOnboardingStep(s);
            }

            Session.Instance.Player.SetOnboardingStepAsComplete(s);

            // find follow ons
            if (s.FollowOnSteps != null)
            {
                foreach (OnboardingStep f in s.FollowOnSteps)
                {
                    UnlockStep(f.name);
                }
            }

            // give reward
            List<string> reward_container_ids = new List<string>();
            // A step that carries RewardContainer components gets no local rewards. Only the
            // container ids go to the server, and the server's response decides which containers
            // are granted. For example, containers A and B send rewards [] and reward_containers
            // [A, B].
            RewardContainer[] rewards = s.GetComponents<RewardContainer>();
            foreach (RewardContainer r in rewards)
            {
                reward_container_ids.Add(r.Id);
            }
            
            List<string> reward_ids = new List<string>();
            // Without containers, sorted Reward components are granted locally and their ids are
            // reported. Feeder-card and crafting-material rewards are granted too, but their ids
            // are not reported.
            if (reward_container_ids.Count == 0)
            {
                List<Reward> sortedRewards = Reward.GetSortedRewards(s);
                foreach (Reward r in sortedRewards)
                {
                    r.GiveReward(rewardCategory, false, true);
                    reward_ids.Add(r.Id);
                }

                FeederCardReward[] feederCardRewards = s.GetComponents<FeederCardReward>();
                foreach (FeederCardReward f in feederCardRewards)
                {
                    f.GiveReward(rewardCategory);
                }

                CraftingMaterialReward[] craftingMaterialRewards = s.GetComponents<CraftingMaterialReward>();
                foreach (CraftingMaterialReward c in craftingMaterialRewards)
                {
                    c.GiveReward(rewardCategory);
                }
            }

            CommandManager.Command c_onboarding_step = new CommandManager.Command();
            c_onboarding_step.cmd = "complete_onboarding_step";
            c_onboarding_step.args.Add("onboarding_step", s.Id);
            c_onboarding_step.args.Add("rewards", reward_ids);
            c_onboarding_step.args.Add("reward_containers", reward_container_ids);
           
            CommandManager.Packet p = new CommandManager.Packet();
            p.commands.Add(c_onboarding_step);            
            // Parses the first response element's "resp" object. It reads "addedcards" into card
            // records by re-serialising each token, and "completeonboardingrewardcontainers" into
            // the ids of the containers to grant.
            p.validate = delegate(object response)
            {
                JArray jArray = response as JArray;
                JObject resp_data = jArray [0] ["resp"] as JObject;
                JArray _added_cards = resp_data ["addedcards"] as JArray;
                List<Card.CardPersistence> added_cards =  new List<Card.CardPersistence>();
                foreach(JToken token in _added_cards)
                {
                    added_cards.Add(JsonConvert.DeserializeObject<Card.CardPersistence>(JsonConvert.SerializeObject(token)));            
                }

                List<string> completed_reward_container_ids = JsonConvert.DeserializeObject<List<string>>(resp_data["completeonboardingrewardcontainers"].ToString());
                List<OnDemandCard> onDemandCardsToLoad = new List<OnDemandCard>();
                foreach(string reward_container_id in completed_reward_container_ids)
                {
                    RewardContainer reward = Singleton<ConfigResourceManager>.Instance.GetResource<RewardContainer>(reward_container_id);
                    if(reward == null)
                    {
                        APPDebug.LogError("Reward container with id: " + reward_container_id + " not found");
                        continue;
                    }
                    // A container whose on-demand card is not loaded is granted later, by a
                    // coroutine, once that card has loaded. Any other container is granted at once
                    // with the added cards.
                    if(reward.IsOnDemandCard() && !reward.onDemandCard.IsLoaded)
                    {
                        StartCoroutine(RewardOnDemandCard(reward, added_cards));
                        onDemandCardsToLoad.Add(reward.onDemandCard);
                    }
                    else
                    {
                        reward.GiveReward(rewardCategory, false, added_cards);
                    }
                }

                APPDebug.Log(APPDebug.Category.Onboarding, "Server response: " + response);
                
                // If any card is still loading, the callback is deferred until all of them are
                // loaded; otherwise it runs right away.
                if(onDemandCardsToLoad.Count > 0)
                {
                    StartCoroutine(WaitUntilAllCardsLoaded(onDemandCardsToLoad, action));
                }
                else
                {
                    if (action != null)
                    {
                        action();
                    }
                }

                return true;
            };

            CommandManager.Instance.AddPacket(p);
        }

        /// <summary>
        /// Yields on the card load, then grants the container's reward with the server's added
        /// cards.
        /// </summary>
        IEnumerator RewardOnDemandCard(RewardContainer reward, List<Card.CardPersistence> added_cards)
        {
            yield return reward.onDemandCard.Load(this);
            reward.GiveReward(rewardCategory, false, added_cards);
        }

        /// <summary>
        /// Shows the connecting overlay while it waits. It checks the cards in order, once per
        /// frame, until each one reports loaded, then hides the overlay and runs the callback.
        /// </summary>
        IEnumerator WaitUntilAllCardsLoaded(List<OnDemandCard> cards, System.Action action)
        {
            ConnectingUI.Instance.Push();
            foreach(OnDemandCard card in cards)
            {
                while(!card.IsLoaded)
                {
                    yield return new WaitForEndOfFrame();
                }
            }
            ConnectingUI.Instance.Pop();
            if(action != null)
            {
                action();
            }
        }

        #region Strings

        public bool HasString(string key)
        {
            return activeStrings.ContainsKey(key);
        }

        /// <summary>
        /// Returns null for an unknown key.
        /// </summary>
        public OnboardingString GetString(string key)
        {
            if (activeStrings.ContainsKey(key))
            {
                return activeStrings[key];
            }

            return null;
        }

        /// <summary>
        /// Dictionary.Add throws on a key that is already present, so the same key cannot be added
        /// twice without removing it first.
        /// </summary>
        public void AddString(string key, OnboardingString str)
        {
            activeStrings.Add(key, str);
        }

        /// <summary>
        /// Removing a key that is absent does nothing.
        /// </summary>
        public void RemoveString(string key)
        {
            if (activeStrings.ContainsKey(key))
            {
                activeStrings.Remove(key);
            }
        }

        #endregion

        /// <summary>
        /// Scans the active children directly rather than activeSteps, so it also checks steps that
        /// were unlocked but never added to that list.
        /// </summary>
        public bool IsShowingOnboardingMessage()
        {
            for (int i = 0; i < transform.childCount; i++)
            {
                Transform c = transform.GetChild(i);
                if (c.gameObject.activeSelf)
                {
                    OnboardingStep step = c.GetComponent<OnboardingStep>();
                    if (step && step.IsShowingOnboardingMessage())
                        return true;
                }
            }

            return false;
        }

        #region FirstTimeRating

        /// <summary>
        /// Invoke calls the method by its name after delay seconds, so that name string must keep
        /// matching the method.
        /// </summary>
        public void PromptForRatingIfAppropriate(float delay)
        {
            Invoke("ImmediatePromptForRatingIfAppropriate", delay);
        }

        /// <summary>
        /// Shows a prompt only if the player flag is set, no prompt exists yet, and the rules allow
        /// one. The prompt is placed on the front-end canvas.
        /// </summary>
        public void ImmediatePromptForRatingIfAppropriate()
        {
            if (Session.Instance.Player.ShowRatingPrompt && RatingPrompt.Instance == null && ShouldAllowRating())
            {
                GameObject newPrompt = Instantiate(Globals.Instance.ratingPromptPrefab);
                newPrompt.transform.SetParent(FrontEnd.Instance.FrontEndCanvas.transform, false);
            }
        }

        /// <summary>
        /// Sending "AllowRatingPrompt" asks the live steps first, and any step that accepts it
        /// allows the prompt. Otherwise the dungeon rule applies. For example, with a threshold of
        /// 3, a player who completed the dungeon and owns 3 archetypes qualifies.
        /// </summary>
        public bool ShouldAllowRating()
        {
            if (SendEvent("AllowRatingPrompt"))
            {
                return true;
            }

            if (dungeonToAllowRating)
            {
                if (Session.Instance.Player.HasCompletedDungeon(dungeonToAllowRating)
                    && Session.Instance.Player.Archetypes.Count >= numArchetypesToAllowRating)
                {
                    return true;
                }
            }

            return false;
        }


        /// <summary>
        /// Keyed by prefab name, so prefabs that share a name share one instance. A pooled instance
        /// is reactivated and returned. A new one is not parented here, so the caller has to place
        /// it.
        /// </summary>
        public GameObject GetPooledUI(GameObject prefab)
        {
            if(PooledUIObjects.ContainsKey(prefab.name))
            {
                GameObject popup = PooledUIObjects[prefab.name];
                popup.SetActive(true);
                return popup;
            }

            GameObject newPopup = Instantiate(prefab);
            PooledUIObjects[prefab.name] = newPopup;
            return newPopup;
        }

        /// <summary>
        /// Keeps the instance in the pool, parented under this object and inactive, so the next
        /// GetPooledUI for that name reuses it.
        /// </summary>
        public void ReturnPooledUI(GameObject instance)
        {
            instance.transform.SetParent(transform, false);
            instance.SetActive(false);
        }

        #endregion

        #region For strings fix

        /// <summary>
        /// Compares steps by config Id rather than by reference, because the live entries are
        /// clones of the configured prefabs.
        /// </summary>
        public bool IsStepActive(OnboardingStep step)
        {
            return activeSteps.FindIndex(x => x.Id == step.Id) > -1;
        }
        #endregion
    }
}
