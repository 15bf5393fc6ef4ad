/*
 * Defines one quest as a component whose objectives and rewards are sibling components on the same
 * GameObject. GetConfig and LoadConfig convert it to and from the nested QuestConfig, which stores
 * object references as string ids, and Setup applies config patches and caches the objective list.
 * The many On... handlers receive game events, optionally filter them by party or hero rules, and
 * pass them to the matching objective components. Each objective returns a progress delta, and a
 * positive delta goes to OnObjectiveProgress. That method queues a server command, nudges the
 * quest UIs, reports platform achievements and sets DirtyProgress. CollectRewards pays out the
 * rewards and hands the finished quest to QuestManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

using Newtonsoft.Json;
using AdvancedInspector;

using GooglePlayGames;

public class Quest : MonoBehaviour, IConfigResource {

	/// <summary>
	/// Icon casts these values to int to index questManager.questCategoryIcons, so renumbering a
	/// member changes which icon is picked. QuestConfig stores categories by name through
	/// StringEnumConverter, so renaming a member breaks configs that were already saved.
	/// </summary>
	public enum ECategory {
		Uncategorised=0,
		Evolution=1,
		BuildTeam=2,
		Gauntlet=3,
		PowerUpTeam=4,
		HeroUnlockAbility=5,
		HeroChallenge=6,
		Explore=7,
		Removed=8,
		Achievement=9,
		AmethystTrials=10,
		Guilds=11,
		Bounty=12,
		DailyQuestEasy=13,
		DailyQuestHard=14,
		Num=15,
	};

	/// <summary>
	/// Shown in the inspector only for daily quests. Its member name is the string sent to
	/// analytics when a daily quest's rewards are collected.
	/// </summary>
	public enum ESubcategory {
		CompleteDungeons=0,
		CompleteEliteDungeons=1,
		CompleteGauntletDungeons=2,
		WinArenaBattles=3,
		DispatchBounties=4,
		CompleteBounties=5,
		DonateBoostersGuild=6,
		RequestBoostersGuild=7,
		LevelUpCards=8,
		UseGoldHouse=9,
		ActivateBonusLoot=10,
		ActivateDoubleLoot=11,
		PlayGuildWarBattles=12,
		OpenFreePack=13,
		CompleteAll=14,
	};
	public string questName;
	public string description;
	public string rewardCollectTag;
	public Sprite overrideIcon;
	
	[Help("This quest will not be active until prerequisiteQuests are completed")]
	public List<Quest> prerequisiteQuests;
	
	[Help("This quest will not be active until prerequisiteDungeon is completed")]
	public DungeonBase prerequisiteDungeon;

	[Help("This quest will not be active until prerequisiteArchetypes have been hired")]
	public List<Archetype> prerequisiteArchetypes;

	/// <summary>
	/// Inspector predicate: prerequisiteArchetypeLevel is shown only once at least one prerequisite
	/// archetype is listed.
	/// </summary>
	private bool HasPrerequisiteArchetypes()
	{
		return prerequisiteArchetypes.Count > 0;
	}

	[Inspect("HasPrerequisiteArchetypes")][Help("This quest will not be active until prerequisiteArchetypes are ALL at this level (remember to +1!)")]
	public int prerequisiteArchetypeLevel;

	[Help("This quest will not be active until prerequisiteOnboardingStep is completed")]
	public Onboarding.OnboardingStep prerequisiteOnboardingStep;
	
	public float order;

	public int fameLevelRequired;

	/// <summary>
	/// Only meaningful for daily quests, so the inspector hides it for every other category.
	/// </summary>
	[Inspect("IsDailyQuest")]
	public int maxFameLevel;

	public bool MultiPart = false;

	/// <summary>
	/// Inspector predicate that shows PartNumber only for multi-part quests.
	/// </summary>
	private bool IsMultipart()
	{
		return MultiPart;
	}

	[Inspect("IsMultipart")]
	public int PartNumber;

	public bool OnboardingQuest = false;

	public bool ForceCollection;

	/// <summary>
	/// Daily quests take their title from the first cached objective's Description. A daily quest
	/// with no cached objectives (for example before Setup) falls through to the plain localised
	/// questName.
	/// </summary>
	public string LocalisedQuestName {
		get {
			if (IsDailyQuest()) {
				if (objectives.Count > 0) {
					return objectives[0].Description;
				}
			} else if (MultiPart) {
				// For multi-part quests the localised questName is a format string: {0} is
				// PartNumber and, for a specific-archetype quest with an archetype assigned, {1}
				// is that archetype's localised name. With PartNumber 2, a template "Part {0}:
				// {1}" would read "Part 2:" followed by the hero name.
				if ((this.partyRequirement == PartyRequirement.SpecificArchetype) && (this.archetype)) {
					return string.Format(questName.Localise (), PartNumber, archetype.archetypeName.Localise());
				} else {
					return string.Format(questName.Localise (), PartNumber);
				}
			}
			return questName.Localise ();
		}
	}

	/// <summary>
	/// Restored by CopyFromPersistence and set to true by MarkAsSeen.
	/// </summary>
	public bool Seen { get; set; }

	public ECategory questCategory;

	public bool IsAchievement() {
		return (questCategory == Quest.ECategory.Achievement);
	}

	[Inspect("IsDailyQuest")]
	public ESubcategory questSubcategory;

	public bool IsDailyQuest() {
		return ((questCategory == Quest.ECategory.DailyQuestEasy) || (questCategory == Quest.ECategory.DailyQuestHard));
	}

	/// <summary>
	/// Any category that is neither Achievement nor a daily category counts as regular, including
	/// Uncategorised and Removed. CollectRewards and OnObjectiveProgress branch on this.
	/// </summary>
	public bool IsRegularQuest() {
		return (!IsAchievement () && (!IsDailyQuest ()));
	}

	/// <summary>
	/// Selects which of archetypeClass, archetypeElement or archetype the party and hero checks
	/// consult. With None, both IsPartyCorrect overloads and IsHeroCorrect return true, apart from
	/// the null-team and null-list cases in IsPartyCorrect.
	/// </summary>
	public enum PartyRequirement {
		None,
		ArchetypeClass,
		ArchetypeElement,
		SpecificArchetype,
	};

	public PartyRequirement partyRequirement = PartyRequirement.None;
	[Inspect("IsClassSpecific")]
	public Archetype.Class archetypeClass;
	[Inspect("IsElementSpecific")]
	public Card.ECardElement archetypeElement;
	[Inspect("IsArchetypeSpecific")]
	public Archetype archetype;

	/// <summary>
	/// partyRequirementAmount is only edited for class or element requirements in AtLeast mode. In
	/// All mode the amount is ignored.
	/// </summary>
	private bool IsRequirementAmountAtLeast()
	{
		return (IsClassOrElementSpecific() && (requirementAmountType == PartyRequirementAmount.AtLeast));
	}

	private bool IsClassSpecific()
	{
		return (partyRequirement == PartyRequirement.ArchetypeClass);
	}

	private bool IsElementSpecific()
	{
		return (partyRequirement == PartyRequirement.ArchetypeElement);
	}

	private bool IsArchetypeSpecific()
	{
		return (partyRequirement == PartyRequirement.SpecificArchetype);
	}

	private bool IsClassOrElementSpecific()
	{
		return (IsClassSpecific() || IsElementSpecific());
	}

	/// <summary>
	/// All means every party member must match. AtLeast means the number of matching members must
	/// be at least partyRequirementAmount.
	/// </summary>
	public enum PartyRequirementAmount {
		All,
		AtLeast,
	};

	[Inspect("IsClassOrElementSpecific")]
	public PartyRequirementAmount requirementAmountType;

	/// <summary>
	/// Setup clears it and OnObjectiveProgress sets it after each reported delta. The private
	/// setter keeps all changes inside this class.
	/// </summary>
	public bool DirtyProgress{ get; private set;}

	[Inspect("IsRequirementAmountAtLeast")]
	public int partyRequirementAmount;

	[Help("This onboarding step will be activated when the quest becomes active")]
	public Onboarding.OnboardingStep activateOnboardingStep;

	/// <summary>
	/// Flat, JSON-friendly mirror of the quest's settings. References are replaced by ids, and
	/// enums are written by name. The list fields start empty so GetConfig can Add to them
	/// directly.
	/// </summary>
	class QuestConfig : ConfigBase {
		public string questName;
		public string description;
		public string rewardCollectTag;
		public List<string> prerequisiteQuests;
		public string prerequisiteDungeon;

		public List<string> prerequisiteArchetypes = new List<string>();
		public int prerequisiteArchetypeLevel;

		public string prerequisiteOnboardingStep;
		public float order;
		public int fameLevelRequired;
		public int maxFameLevel;
		public List<string> rewards = new List<string>();
		public List<string> objectives = new List<string>();
		public bool onboardingQuest;
		public bool forceCollection;
		public bool multiPart;
		public int partNumber;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public ECategory questCategory;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public ESubcategory questSubcategory;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public PartyRequirement partyRequirement = PartyRequirement.None;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public Archetype.Class archetypeClass;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public Card.ECardElement archetypeElement;
		public string archetype;
		[JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
		public PartyRequirementAmount requirementAmountType;
		public int partyRequirementAmount;
		public string activateOnboardingStep;
	};

	/// <summary>
	/// Saved per-player state. CopyFromPersistence only walks the dictionary's Values and matches
	/// each entry to an objective by its configId, so the dictionary keys themselves are not
	/// consulted there.
	/// </summary>
	public class Persistence {
		public Dictionary<string, ObjectiveBase.Persistence> objectives;
		public bool Seen;
		public string configId;
	}

	/// <summary>
	/// Id reads this field and returns null when it is unset.
	/// </summary>
	[UnityEngine.SerializeField] ConfigId configId;
	
	/// <summary>
	/// Replaces whatever o held with a fresh QuestConfig. Missing references are written as
	/// string.Empty, which LoadConfig treats as "no lookup". The rewards and objectives id lists
	/// are written here but are not read back by LoadConfig.
	/// </summary>
	public void GetConfig (ref ConfigBase o) {
		o = new QuestConfig();
		var q = (o as QuestConfig);
		q.questName = questName;
		q.description = description == null ? string.Empty : description;
		q.rewardCollectTag = rewardCollectTag;
		q.prerequisiteQuests = ConfigBase.Save(prerequisiteQuests);
		q.prerequisiteDungeon = prerequisiteDungeon == null ? string.Empty : prerequisiteDungeon.Id;
		q.prerequisiteOnboardingStep = prerequisiteOnboardingStep == null ? string.Empty : prerequisiteOnboardingStep.Id;
		q.order = order;
		q.fameLevelRequired = fameLevelRequired;
		q.maxFameLevel = maxFameLevel;
		q.onboardingQuest = OnboardingQuest;
		q.forceCollection = ForceCollection;
		q.multiPart = MultiPart;
		q.partNumber = PartNumber;
		q.questCategory = questCategory;
		q.questSubcategory = questSubcategory;
		q.partyRequirement = partyRequirement;
		q.requirementAmountType = requirementAmountType;
		q.archetypeClass = archetypeClass;
		q.archetypeElement = archetypeElement;
		q.archetype = (archetype == null) ? string.Empty : archetype.Id;
		q.partyRequirementAmount = partyRequirementAmount;
		
		// Ids are added in GetComponents order, so the saved order follows the component order on
		// the GameObject.
		foreach (var reward in GetComponents<Reward>()) {
			q.rewards.Add(reward.Id);
		}
		foreach (var objective in GetComponents<ObjectiveBase>()) {
			q.objectives.Add(objective.Id);
		}
		foreach (var prerequisiteArchetype in prerequisiteArchetypes) {
			q.prerequisiteArchetypes.Add(prerequisiteArchetype.Id);
		}
		q.prerequisiteArchetypeLevel = prerequisiteArchetypeLevel;
		q.activateOnboardingStep = ConfigBase.Save(activateOnboardingStep);
	}

	/// <summary>
	/// Expects the object produced by GetConfig's type. Single references are resolved through
	/// ConfigResourceManager. An empty id leaves the current reference untouched rather than
	/// clearing it. A failed lookup logs an error and leaves the field null.
	/// </summary>
	public void LoadConfig (object o) {
		var q = o as QuestConfig;
		questName = q.questName;
		description = q.description;
		rewardCollectTag = q.rewardCollectTag;
		prerequisiteQuests = ConfigBase.Load<Quest>(q.prerequisiteQuests);
		if (q.prerequisiteDungeon != string.Empty) {
			prerequisiteDungeon = ConfigResourceManager.Instance.GetResource<DungeonBase>(q.prerequisiteDungeon);
			if (prerequisiteDungeon == null) {
				APPDebug.LogError("Couldn't find a dungeon with id " + q.prerequisiteDungeon);
			}
		}
		if (q.prerequisiteOnboardingStep != string.Empty) {
			prerequisiteOnboardingStep = ConfigResourceManager.Instance.GetResource<Onboarding.OnboardingStep>(q.prerequisiteOnboardingStep);
			if (prerequisiteOnboardingStep == null) {
				APPDebug.LogError("Couldn't find a dungeon with id " + q.prerequisiteOnboardingStep);
			}
		}
		order = q.order;
		fameLevelRequired = q.fameLevelRequired;
		maxFameLevel = q.maxFameLevel;
		OnboardingQuest = q.onboardingQuest;
		ForceCollection = q.forceCollection;
		MultiPart = q.multiPart;
		PartNumber = q.partNumber;
		questCategory = q.questCategory;
		questSubcategory = q.questSubcategory;
		partyRequirement = q.partyRequirement;
		requirementAmountType = q.requirementAmountType;
		archetypeClass = q.archetypeClass;
		archetypeElement = q.archetypeElement;
		if (q.archetype != string.Empty) {
			archetype = ConfigResourceManager.Instance.GetResource<Archetype>(q.archetype);
			if (archetype == null) {
				APPDebug.LogError("Couldn't find an archetype with id " + q.archetype);
			}
		}
		// Cleared first so that loading replaces the list instead of appending to it. Ids that
		// fail to load are dropped without a log entry.
		prerequisiteArchetypes.Clear();
		foreach (var prerequisiteArchetype in q.prerequisiteArchetypes) {
			var loadedArchetype = ConfigBase.Load<Archetype>(prerequisiteArchetype);
			if (loadedArchetype != null) {
				prerequisiteArchetypes.Add(loadedArchetype);
			}
		}
		prerequisiteArchetypeLevel = q.prerequisiteArchetypeLevel;
		partyRequirementAmount = q.partyRequirementAmount;
		activateOnboardingStep = ConfigBase.Load<Onboarding.OnboardingStep>(q.activateOnboardingStep);
	}
	
	public string Id { get {
		// Null when no ConfigId has been assigned, as on a component whose Reset has not run.
		return configId == null ? null : configId.Value;
	}}
	
	/// <summary>
	/// Gives the quest a fresh ConfigId, so any config or persistence keyed by the old Id will no
	/// longer match it.
	/// </summary>
	public void ResetId () {
		configId = new ConfigId();
		configId.ResetValue();
	}
	/// <summary>
	/// Unity calls Reset when the component is added or reset in the editor. Setting the amount to
	/// 1 means AtLeast starts out requiring a single matching hero.
	/// </summary>
	void Reset () {
		ResetId();
		partyRequirementAmount = 1;
	}
	/// <summary>
	/// Setup runs on Awake, so the objective cache and patches are ready before other components
	/// use the quest.
	/// </summary>
	void Awake () {
		Setup();
	}
	/// <summary>
	/// Cache used by LocalisedQuestName and Progress. Other members query GetComponents on every
	/// call.
	/// </summary>
	private	List<ObjectiveBase> objectives = new List<ObjectiveBase>();
	/// <summary>
	/// Order matters: patches are applied first, then the dirty flag is reset, then the objective
	/// cache is filled. The cache is filled only while it is empty, so objective components added
	/// after the first fill are not cached. A quest with no objectives re-queries on every Setup.
	/// </summary>
	public void Setup() {
		ApplyConfigPatches();
		this.DirtyProgress = false;
		if (objectives.Count==0) {
			objectives = new List<ObjectiveBase>(GetComponents<ObjectiveBase>()); // we need to fill it here because calling GetComponents<>() is slow.
		}
	}
	
	/// <summary>
	/// Skipped when no ConfigPatchManager instance exists yet, so a quest that wakes before the
	/// manager keeps its unpatched values.
	/// </summary>
	public void ApplyConfigPatches() {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<QuestConfig>(this, false);
		}
	}

	/// <summary>
	/// Builds its own list of current components rather than using the cache. Progress is assigned
	/// directly, so no server command is queued and DirtyProgress stays unchanged. Objectives
	/// absent from the saved data keep their current Progress.
	/// </summary>
	public void CopyFromPersistence(Quest.Persistence persistence) {
		List<ObjectiveBase> objectives = new List<ObjectiveBase>(GetComponents<ObjectiveBase>());
		Seen = persistence.Seen;
		
		foreach (var obj_persistence in persistence.objectives.Values) {
			var objective_persistence = obj_persistence;
			var objective = objectives.Find(x => x.Id == objective_persistence.configId);
			// An unmatched saved objective is logged and skipped so the remaining objectives still
			// load.
			if (objective == null) {
				APPDebug.LogError("Cannot find objective with id " + objective_persistence.configId + " in quest with id " + persistence.configId);
				continue;
			}
			objective.Progress = objective_persistence.progress;
		}
	}

	/// <summary>
	/// Returns the party-rule text only when at least one objective is neither an
	/// ObjectiveHaveCards nor an ObjectiveUpgradeCards. With 3 objectives of which 1 is
	/// ObjectiveHaveCards, 1 &lt; 3 and the text is shown. With 2 objectives that are both of those
	/// kinds, 2 &lt; 2 is false and the result is empty. A None requirement also yields an empty
	/// string.
	/// </summary>
	public string GetPartyRequirementDesc() {
		var haveCardsCount = GetComponents<ObjectiveHaveCards>().Length;
		var upgradeCardsCount = GetComponents<ObjectiveUpgradeCards>().Length;
		var totalObjectivesCount = GetComponents<ObjectiveBase>().Length;
		
		if ((haveCardsCount + upgradeCardsCount) < totalObjectivesCount) {
			if (partyRequirement == PartyRequirement.SpecificArchetype) {
				// Each message is localised by key, with the English text as the format string,
				// and then filled in. The text is prefixed with the same sprite tag in every
				// branch.
				return "<sprite=8> " + string.Format("{0} must be in your party".Localise("QS_PARTY_REQUIREMENT_SPECIFIC"), archetype.archetypeName.Localise());
			}
			else if (partyRequirement == PartyRequirement.ArchetypeClass) {
				if (requirementAmountType == PartyRequirementAmount.All) {
					return "<sprite=8> " + string.Format("Your must have only {0} heroes in your party".Localise("QS_PARTY_REQUIREMENT_ALL_CLASS"), Archetype.GetArchetypeClassString(archetypeClass));
				} else if (partyRequirementAmount == 1) {
					return "<sprite=8> " + string.Format("You must have at least a {0} hero in your party".Localise ("QS_PARTY_REQUIREMENT_AT_LEAST_CLASS_SINGULAR"), Archetype.GetArchetypeClassString(archetypeClass));
				} else {
					return "<sprite=8> " + string.Format("You must have at least {0} {1} heroes in your party".Localise ("QS_PARTY_REQUIREMENT_AT_LEAST_CLASS_PLURAL"), partyRequirementAmount, Archetype.GetArchetypeClassString(archetypeClass));
				}
			} else if (partyRequirement == PartyRequirement.ArchetypeElement) {
				if (requirementAmountType == PartyRequirementAmount.All) {
					return "<sprite=8> " + string.Format("Your must have only {0} heroes in your party".Localise ("QS_PARTY_REQUIREMENT_ALL_ELEMENT"), Card.GetElementString(archetypeElement));
				} else if (partyRequirementAmount == 1) {
					return "<sprite=8> " + string.Format("You must have at least a {0} hero in your party".Localise ("QS_PARTY_REQUIREMENT_AT_LEAST_ELEMENT_SINGULAR"), Card.GetElementString(archetypeElement));
				} else {
					return "<sprite=8> " + string.Format("You must have at least {0} {1} heroes in your party".Localise ("QS_PARTY_REQUIREMENT_AT_LEAST_ELEMENT_PLURAL"), partyRequirementAmount, Card.GetElementString(archetypeElement));
				}
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// True when no objective reports Complete == false. A quest with no objective components
	/// therefore counts as complete.
	/// </summary>
	public bool Complete { get {
		return this.GetComponents<ObjectiveBase>().ToList().Find(x=> {return x.Complete==false;}) == null;
	}}

	/// <summary>
	/// Sorted rewards are given first, then each previewable and crafting reward type in turn.
	/// Analytics and the daily-quest notice run before CompleteQuest.
	/// </summary>
	public void CollectRewards(Action action = null) {
		foreach (var r in Reward.GetSortedRewards(gameObject)) {
			r.GiveReward("quest", false, true);
		}

		foreach (var r in GetComponents<PreviewableCardReward>()) {
			r.GiveReward("quest");
		}

		foreach (var r in GetComponents<PreviewableFeederCardReward>()) {
			r.GiveReward("quest");
		}

		foreach (var r in GetComponents<PreviewableCraftingMaterialReward>())
		{
			r.GiveReward("quest");
		}

		foreach (var r in GetComponents<CraftingMaterialReward>())
		{
			r.GiveReward("quest");
		}

		if (IsDailyQuest()) {
			QuestManager.Instance.OnDailyQuestCompleted();
			Analytics.OnDailyQuestCompleted(this.Id, Enum.GetName(typeof(ESubcategory), this.questSubcategory));
		} else {
			Analytics.OnQuestComplete(this);
		}

		// The chapter is captured before CompleteQuest so that a chapter change caused by this
		// completion can be detected afterwards.
		Chapter lastChapter = QuestManager.Instance.CurrentChapter;

		QuestManager.Instance.CompleteQuest(this, action);

		// Only regular quests close the chapter, and it is the previous chapter whose OnComplete
		// is called.
		if (IsRegularQuest() && lastChapter != QuestManager.Instance.CurrentChapter)
			lastChapter.OnComplete();
	}

	/// <summary>
	/// Checks the current DungeonFlow player team. A missing team or member list fails even for a
	/// None requirement.
	/// </summary>
	bool IsPartyCorrect() {

		if (DungeonFlow.Instance.PlayerTeam == null || DungeonFlow.Instance.PlayerTeam.Members == null) {
			return false;
		}

		if (this.partyRequirement == PartyRequirement.SpecificArchetype) {
			var count = DungeonFlow.Instance.PlayerTeam.Members.Find(x=> {return x.Archetype.Id == archetype.Id;});
			return count!=null;
		} else if (this.partyRequirement == PartyRequirement.ArchetypeClass) {
			// Class rule example: 4 members with 3 of the class fails in All mode (3 != 4) and
			// passes in AtLeast mode with amount 2. An empty member list passes All mode, since 0
			// == 0.
			var count = DungeonFlow.Instance.PlayerTeam.Members.FindAll(x=> {return x.Archetype.archetypeClass == archetypeClass;});
			if (requirementAmountType == PartyRequirementAmount.All) {
				return count.Count == DungeonFlow.Instance.PlayerTeam.Members.Count;
			} else {
				return count.Count >= partyRequirementAmount;
			}
		} else if (this.partyRequirement == PartyRequirement.ArchetypeElement) {
			// Element membership comes from each member archetype's combatantPrefab.Elements, not
			// from the live combatant.
			var count = DungeonFlow.Instance.PlayerTeam.Members.FindAll(x=> {return x.Archetype.combatantPrefab.Elements.Contains(archetypeElement);});
			if (requirementAmountType == PartyRequirementAmount.All) {
				return count.Count == DungeonFlow.Instance.PlayerTeam.Members.Count;
			} else {
				return count.Count >= partyRequirementAmount;
			}
		}
		return true;
	}

	/// <summary>
	/// Same rules applied to an explicit archetype list, as used by the bounty handlers. A null
	/// list fails.
	/// </summary>
	bool IsPartyCorrect(List<Archetype> archetypes) {

		if (archetypes == null) {
			return false;
		}

		if (this.partyRequirement == PartyRequirement.SpecificArchetype) {
			Archetype archetype = archetypes.Find(x=> {return x.Id == this.archetype.Id;});
			return archetype != null;
		} else if (this.partyRequirement == PartyRequirement.ArchetypeClass) {
			var count = archetypes.FindAll(x=> {return x.archetypeClass == archetypeClass;});
			if (requirementAmountType == PartyRequirementAmount.All) {
				return count.Count == archetypes.Count;
			} else {
				return count.Count >= partyRequirementAmount;
			}
		} else if (this.partyRequirement == PartyRequirement.ArchetypeElement) {
			var count = archetypes.FindAll(x=> {return x.combatantPrefab.Elements.Contains(archetypeElement);});
			if (requirementAmountType == PartyRequirementAmount.All) {
				return count.Count == archetypes.Count;
			} else {
				return count.Count >= partyRequirementAmount;
			}
		}
		return true;
	}

	/// <summary>
	/// Uses the archetype's prefab for the element test. The private overload lets combat handlers
	/// pass the live combatant instead.
	/// </summary>
	public bool IsHeroCorrect(Archetype a) {
		return IsHeroCorrect(a, a.combatantPrefab);
	}

	/// <summary>
	/// Class and specific-archetype tests always use the archetype. Only the element test looks at
	/// the combatant c.
	/// </summary>
	private bool IsHeroCorrect(Archetype a, Combatant c) {
		if (this.partyRequirement == PartyRequirement.SpecificArchetype) {
			return a.Id == archetype.Id;
		} else if (this.partyRequirement == PartyRequirement.ArchetypeClass) {
			return a.archetypeClass == archetypeClass;
		} else if (this.partyRequirement == PartyRequirement.ArchetypeElement) {
			return c.Elements.Contains(archetypeElement);
		}
		return true;
	}

	/// <summary>
	/// Priority order: overrideIcon, then the archetype icon for a specific-archetype quest, then
	/// the category icon, then the manager's default. Returns null only when there is no
	/// QuestManager.
	/// </summary>
	public Sprite Icon { get {
			if (overrideIcon) {
				return overrideIcon;
			}
			var questManager = QuestManager.Instance;
		if (questManager) {
			if ((this.partyRequirement == Quest.PartyRequirement.SpecificArchetype) && this.archetype) {
				return archetype.archetypeIcon;
				}
			else if (questManager.questCategoryIcons[(int)questCategory] != null) {
					return questManager.questCategoryIcons[(int)questCategory];
				}
			return questManager.defaultQuestIcon;
			}
		return null;
		}}

	/// <summary>
	/// progress is the delta an objective just reported, not its total. The command is queued with
	/// quest and objective ids, and its validate callback logs the response and accepts it.
	/// </summary>
	public void OnObjectiveProgress(ObjectiveBase o, int progress) {
		
		var cmd = new CommandManager.Command();
		cmd.cmd = "add_quest_progress";
		cmd.args.Add("quest", Id);
		cmd.args.Add("objective", o.Id);
		cmd.args.Add("progress", progress);
		var packet = new CommandManager.Packet();
		packet.commands.Add(cmd);
		packet.validate = delegate(System.Object response) {
			APPDebug.Log(APPDebug.Category.NetworkRequest, "Server  response: " + response);
			return true;
		};
		CommandManager.Instance.AddPacket(packet);

		// A completed objective is deregistered from bragging as soon as it finishes.
		if (o.Complete) {
			o.DeregisterBrag();
		}
		// A finished regular quest flags the quest UI to open when a FrontEnd exists. A finished
		// daily quest refreshes the daily list only while that UI is active.
		if (Complete) {
			if (IsRegularQuest () && FrontEnd.Instance) {
				QuestUI.Instance.WantsToOpen = true;
			} else if (IsDailyQuest () && DailyQuestsUI.Instance && DailyQuestsUI.Instance.IsActive()) {
				DailyQuestsUI.Instance.RefreshQuests();
			}
		}

		// Complete is evaluated again here. A finished quest reports its achievement at 100,
		// otherwise the delta is reported as an increment.
		if (this.Complete) {
			CompleteAchievement();
		} else {
			ReportAchievementProgress (progress);
		}

		// Set last, after the command and UI updates, to mark that progress changed since Setup.
		DirtyProgress = true;
	}

	/// <summary>
	/// Maps the quest Id to a platform achievement id. An unmapped quest gives an empty string,
	/// which disables reveal, progress and completion reporting.
	/// </summary>
	private string AchievementId { get { return GooglePlayAchievementsIds.ids.ContainsKey(Id) ? GooglePlayAchievementsIds.ids[Id] : string.Empty; } }

	/// <summary>
	/// Reveals the achievement by reporting 0 progress. It runs only for Achievement quests with an
	/// authenticated local user and a mapped id. The callback only logs.
	/// </summary>
	private void RevealAchievement() {
		if (questCategory == Quest.ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty) {
			Action<bool> revealAchievementCallback = (bool success) => 
			{
				APPDebug.Log(string.Format("Revealing Achievement {2} ({1}): success={0}", success, AchievementId, this.LocalisedQuestName));
			};
			Social.ReportProgress(AchievementId, 0, revealAchievementCallback);
		}
	}

	/// <summary>
	/// Uses the same three guards as RevealAchievement before reporting anything.
	/// </summary>
	private void ReportAchievementProgress(int progress) {
		if (questCategory == Quest.ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty) {
			int totalProgress = 0;
			int totalQuantity = 0;
			foreach (var objective in GetComponents<ObjectiveBase>()) {
				totalProgress += objective.Progress;
				totalQuantity += objective.quantity;
			}
			float percentageProgress = ((float)totalProgress / (float)totalQuantity) * 100;
			Action<bool> reportProgressCallback = (bool success) => 
			{
				APPDebug.Log(string.Format("Report Achievement Progress {2} ({1}): success={0}", success, AchievementId, this.LocalisedQuestName));
			};
			// The achievement is incremented by the delta passed in. If an objective moves from 3
			// to 5, the increment is 2.
			PlayGamesPlatform.Instance.IncrementAchievement(AchievementId, progress, reportProgressCallback);
		}
	}

	/// <summary>
	/// Reports 100 progress, under the same guards as the other achievement calls.
	/// </summary>
	private void CompleteAchievement() {
		if (questCategory == Quest.ECategory.Achievement && Social.localUser.authenticated && AchievementId != string.Empty) {
			Action<bool> finishAchievementCallback = (bool success) => 
			{
				APPDebug.Log(string.Format("Completing Achievement {2} ({1}): success={0}", success, AchievementId, this.LocalisedQuestName));
			};
			Social.ReportProgress(AchievementId, 100, finishAchievementCallback);
		}
	}

	/// <summary>
	/// Mean of each cached objective's Progress/quantity. Objectives at 5/10 and 3/3 give (0.5 + 1)
	/// / 2 = 0.75. No cached objectives gives 0, and the fractions are not clamped.
	/// </summary>
	public float Progress { get {
			float total = 0.0f;
			for (int i = 0; i < objectives.Count; ++i)
				total += (float)objectives [i].Progress / (float)objectives [i].quantity;
			return objectives.Count == 0 ? 0 : total / objectives.Count;
		} }

	/// <summary>
	/// Seen is set before the command is queued, so repeated calls send the command only once.
	/// </summary>
	public void MarkAsSeen() {
		if (!Seen) {
			Seen = true;
			var cmd = new CommandManager.Command();
			cmd.cmd = "see_quest";
			cmd.args.Add("quest", Id);
			var packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			packet.validate = delegate(System.Object response) {
				APPDebug.Log(APPDebug.Category.NetworkRequest, "Server  response: " + response);
				return true;
			};
			CommandManager.Instance.AddPacket(packet);
		}
	}


	/// <summary>
	/// Reveals the achievement, then runs each refresh-style objective against the player's current
	/// state. Gold and crafting materials use an amount of 0 just to trigger their checks, so a
	/// quest that is already satisfied catches up on activation.
	/// </summary>
	public void OnActivate() {
		RevealAchievement();

		OnRefreshCardCount();
		OnCollectGold(0);
		foreach (var m in Singleton<Session>.Instance.Player.CraftingMaterials)
			OnCollectCraftingMaterial(m, 0);
		OnRefreshFeederCardCount();
		OnRefreshArchetypes();
		OnRefreshAbilities();
		OnRefreshStarCount();
		OnRefreshApothecaryMaster();
	}

	/// <summary>
	/// Every handler below follows one pattern: optionally filter by hero or party, ask each
	/// objective of the matching type for a delta, and report only positive deltas. Here the killer
	/// must satisfy the hero rule.
	/// </summary>
	public void OnKill(Combatant killer, Combatant c) {
		if (IsHeroCorrect(killer.Archetype, killer)) {
			foreach (var o in GetComponents<ObjectiveKill>()) {
				int delta = o.OnKill(killer, c);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Requires the current DungeonFlow party to meet the party rule.
	/// </summary>
	public void OnDungeonComplete(DungeonBase d, bool raided) {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveCompleteDungeon>()) {
				int delta = o.OnDungeonComplete(d, raided);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// A zero amount bypasses the party check, which lets OnActivate refresh gold objectives
	/// outside a dungeon.
	/// </summary>
	public void OnCollectGold(int amount) {
		if ((amount == 0) || IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveGold>()) {
				int delta = o.OnCollectGold(amount);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Damage, healing and shielding are filtered by the acting combatant, using its live elements.
	/// </summary>
	public void OnDealDamage(Combatant dealer, int amount, Combatant c) {
		if (IsHeroCorrect(dealer.Archetype, dealer)) {
			foreach (var o in GetComponents<ObjectiveDealDamage>()) {
				int delta = o.OnDealDamage(dealer, amount, c);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnHeal(Combatant healer, int amount, Combatant c) {
		if (IsHeroCorrect(healer.Archetype, healer)) {
			foreach (var o in GetComponents<ObjectiveHeal>()) {
				int delta = o.OnHeal(healer, amount, c);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnShield(Combatant shielder, int amount, Combatant c) {
		if (IsHeroCorrect(shielder.Archetype, shielder)) {
			foreach (var o in GetComponents<ObjectiveShield>()) {
				int delta = o.OnShield(shielder, amount, c);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnRefreshApothecaryMaster() {
		foreach (var o in GetComponents<ObjectiveHaveEvolutionArtisanAtLevel>()) {
			int delta = o.OnRefreshArtisanLevel();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnRefreshCardCount() {
		foreach (var o in GetComponents<ObjectiveHaveCards>()) {
			int delta = o.OnRefreshCardCount();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}
	
	/// <summary>
	/// Card upgrades have no party or hero filter.
	/// </summary>
	public void OnUpgradeCard(Card card, int levels) {
		foreach (var o in GetComponents<ObjectiveUpgradeCards>()) {
			int delta = o.OnUpgradeCard(card, levels);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnCollectCraftingMaterial(CraftingMaterial m, int amount) {
		foreach (var o in GetComponents<ObjectiveCraftingMaterial>()) {
			int delta = o.OnCollectCraftingMaterial(m, amount);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnEvolveCard(Card card) {
		foreach (var o in GetComponents<ObjectiveEvolveCards>()) {
			int delta = o.OnEvolveCard(card);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// The hero filter applies only to ObjectiveUnlockAbility. ObjectiveHaveAbilities objectives
	/// are refreshed for any archetype.
	/// </summary>
	public void OnUnlockAbility(Archetype archetype, ArchetypeAbility ability) {
		if (IsHeroCorrect(archetype)) {
			foreach (var o in GetComponents<ObjectiveUnlockAbility>()) {
				int delta = o.OnUnlockAbility(archetype, ability);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
		foreach (var o in GetComponents<ObjectiveHaveAbilities>()) {
			int delta = o.OnRefreshAbilities();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnUpgradeAbility(Archetype archetype, ArchetypeAbility ability) {
		if (IsHeroCorrect(archetype)) {
			foreach (var o in GetComponents<ObjectiveUpgradeAbility>()) {
				int delta = o.OnUpgradeAbility(archetype, ability);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Both level-up and have-archetype objectives sit behind the hero filter.
	/// </summary>
	public void OnArchetypeLevelUp(Archetype archetype) {
		if (IsHeroCorrect(archetype)) {
			foreach (var o in GetComponents<ObjectiveLevelUpArchetype>()) {
				int delta = o.OnArchetypeLevelUp(archetype);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
			foreach (var o in GetComponents<ObjectiveHaveArchetype>()) {
				int delta = o.OnArchetypeLevelUp(archetype);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Collecting catacombs rewards is not party-gated, unlike beating waves and dungeons below.
	/// </summary>
	public void OnCollectCatacombsReward(int level, int dungeon) {
		foreach (var o in GetComponents<ObjectiveCollectCatacombsReward>()) {
			int delta = o.OnCollectCatacombsRewards(level, dungeon);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// Requires the current DungeonFlow party to meet the party rule.
	/// </summary>
	public void OnBeatCatacombsWave(int wave, int level) {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveReachCatacombsWave>()) {
				int delta = o.OnBeatCatacombsWave(wave, level);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnBeatCatacombsDungeon(int dungeon, int level) {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveBeatCatacombsDungeon>()) {
				int delta = o.OnBeatCatacombsDungeon(dungeon, level);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnAddFeederCard(FeederCard c) {
		foreach (var o in GetComponents<ObjectiveFeederCards>()) {
			int delta = o.OnAddFeederCard(c);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}
	
	public void OnAddWildcard(Wildcard c) {
	}

	void OnRefreshFeederCardCount() {
		foreach (var o in GetComponents<ObjectiveHaveFeederCards>()) {
			int delta = o.OnRefreshFeederCardCount();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// Victories and defeats both go to ObjectivePitFights, and each objective decides what it
	/// counts.
	/// </summary>
	public void OnPitVictory() {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectivePitFights>()) {
				int delta = o.OnPitVictory();
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnPitDefeat() {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectivePitFights>()) {
				int delta = o.OnPitDefeat();
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Event-driven star progress. OnRefreshStarCount below re-reads the current total instead.
	/// </summary>
	public void OnCollectStars(DungeonBase d, int stars) {
		foreach (var o in GetComponents<ObjectiveStars>()) {
			int delta = o.OnCollectStars(d, stars);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnRefreshStarCount() {
		foreach (var o in GetComponents<ObjectiveStars>()) {
			int delta = o.OnRefreshStarCount();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// Re-checks the three ability-related objective types against the current state.
	/// </summary>
	public void OnRefreshAbilities() {
		foreach (var o in GetComponents<ObjectiveUnlockAbility>()) {
			int delta = o.OnRefreshAbilities();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
		foreach (var o in GetComponents<ObjectiveHaveAbilities>()) {
			int delta = o.OnRefreshAbilities();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
		foreach (var o in GetComponents<ObjectiveUpgradeAbility>()) {
			int delta = o.OnRefreshAbilities();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnRefreshArchetypes() {
		foreach (var o in GetComponents<ObjectiveHaveArchetype>()) {
			int delta = o.OnRefreshArchetypes();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnHireArchetype(Archetype a) {
		foreach (var o in GetComponents<ObjectiveArchetype>()) {
			int delta = o.OnHireArchetype(a);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnSetPlayerName() {
		foreach (var o in GetComponents<ObjectiveSetPlayerName>()) {
			int delta = o.OnSetPlayerName();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnBuyCardPack() {
		foreach (var o in GetComponents<ObjectiveBuyCardPack>()) {
			int delta = o.OnBuyCardPack();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnPutCardInDeck(Card card) {
		foreach (var o in GetComponents<ObjectivePutCardInDeck>()) {
			int delta = o.OnPutCardInDeck(card);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnTrainArchetype(Archetype a) {
		foreach (var o in GetComponents<ObjectiveTrainArchetype>()) {
			int delta = o.OnTrainArchetype(a);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnSellCard(Card c) {
		foreach (var o in GetComponents<ObjectiveSellCard>()) {
			int delta = o.OnSellCard(c);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnConvertGold(bool multi_use) {
		foreach (var o in GetComponents<ObjectiveGoldConversion>()) {
			int delta = o.OnConvertGold(multi_use);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnJoinGuild() {
		foreach (var o in GetComponents<ObjectiveJoinAGuild>()) {
			int delta = o.OnJoinGuild();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnRequestBoostersGuild(Card.ECardElement element) {
		foreach (var o in GetComponents<ObjectiveRequestBoostersGuild>()) {
			int delta = o.OnRequestBoostersGuild(element);
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnDonateBoostersGuild() {
		foreach (var o in GetComponents<ObjectiveDonateBoostersGuild>()) {
			int delta = o.OnDonateBoostersGuild();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnCollectGiftBoxGuild() {
		foreach (var o in GetComponents<ObjectiveCollectGiftBoxGuild>()) {
			int delta = o.OnCollectGiftBoxGuild();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// Bounties carry their own archetype list, so the list overload is used instead of the dungeon
	/// team.
	/// </summary>
	public void OnBountyCompleted(string bountyId, List<Archetype> archetypes) {
		if (IsPartyCorrect(archetypes)) {
			foreach (var o in GetComponents<ObjectiveCompleteBounty>()) {
				int delta = o.OnBountyCompleted(bountyId);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnBountyStarted(string bountyId, List<Archetype> archetypes) {
		if (IsPartyCorrect(archetypes)) {
			foreach (var o in GetComponents<ObjectiveStartBounty>()) {
				int delta = o.OnBountyStarted(bountyId);
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	/// <summary>
	/// Guild war results are gated on the current DungeonFlow party.
	/// </summary>
	public void OnGuildWarBattleWin() {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveGuildWarBattles>()) {
				int delta = o.OnGuildWarBattleWin();
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnGuildWarBattleLose() {
		if (IsPartyCorrect()) {
			foreach (var o in GetComponents<ObjectiveGuildWarBattles>()) {
				int delta = o.OnGuildWarBattleLose();
				if (delta > 0)
					OnObjectiveProgress(o, delta);
			}
		}
	}

	public void OnBonusLootActivated() {
		foreach (var o in GetComponents<ObjectiveActivateBonusLoot>()) {
			int delta = o.OnBonusLootActivated();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnDoubleLootActivated() {
		foreach (var o in GetComponents<ObjectiveActivateDoubleLoot>()) {
			int delta = o.OnDoubleLootActivated();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	public void OnFreePackOpened() {
		foreach (var o in GetComponents<ObjectiveOpenFreePack>()) {
			int delta = o.OnFreePackOpened();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}

	/// <summary>
	/// Counts completed daily quests toward ObjectiveCompleteAllDailyQuests objectives.
	/// </summary>
	public void OnDailyQuestCompleted() {
		foreach (var o in GetComponents<ObjectiveCompleteAllDailyQuests>()) {
			int delta = o.OnDailyQuestCompleted();
			if (delta > 0)
				OnObjectiveProgress(o, delta);
		}
	}
}
