/*
 * Defines one configurable mission component: inspector fields say what counts toward it (a Type,
 * a target quantity, an optional hero class, and ally, monster or card filters), and game code
 * reports events through the On handlers. Each handler checks the mission type and the filters,
 * then passes an amount to AddProgress, which caps progress at quantity and queues an
 * add_mission_progress command carrying only the increase. GetConfig and LoadConfig copy the
 * settings to and from the nested MissionConfig, and Awake applies config patches through that
 * same type. Progress alone is saved and restored through Persistence, and CollectReward asks the
 * server to pay out the attached Reward components before destroying the mission object.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>
/// The method named in each Inspect attribute below is a predicate over this mission's own
/// settings, so a dependent field is tied to the setting it depends on.
/// </summary>
[AdvancedInspector(InspectDefaultItems = true)]
public class Mission : MonoBehaviour, IConfigResource
{
    public string missionName;
    public Type missionType;

    /// <summary>
    /// Target amount. Complete is true once progress reaches it, and AddProgress never lets
    /// progress pass it. Its unit depends on the type: kills, dungeons, gold, damage, healing,
    /// shield, matching cards or upgrade levels.
    /// </summary>
    public int quantity;

    /// <summary>
    /// The initialisers give 0 and false, but Reset sets 1.0 and true when the component is added
    /// or reset in the editor.
    /// </summary>
    public float probability = 0f;
    public bool repeatable = false;

	/// <summary>
	/// When set, IsCorrectHeroClass(Combatant) accepts only actors whose archetype class equals
	/// archetypeClass, OnRefreshCardCount counts only that class's collection, and Description adds
	/// the class name as a prefix.
	/// </summary>
	public bool classSpecific;
    [Inspect("IsClassSpecific")]
    public Archetype.Class archetypeClass;

    /// <summary>
    /// Used only by Heal and Shield missions, where IsCorrectAllyClass uses it to filter the
    /// target.
    /// </summary>
    [Inspect("CanUseAlly")]
    public bool ally;

    [Inspect("IsAlly")]
    public bool allyClassSpecific;

    [Inspect("IsAllyClassSpecific")]
    public Archetype.Class allyArchetypeClass;

    [Inspect("IsMonsterMission")]
    public MonsterInfo.MonsterInfoData monsterData;
    
    [Inspect("IsHaveCardsMission")]
    public MissionParametersHaveCards haveCardsData;
    
    [Inspect("IsUpgradeCardsMission")]
    public MissionParametersUpgradeCards upgradeCardsData;

	bool IsClassSpecific()
	{
		return classSpecific;
	}

    bool IsMonsterMission()
    {
        return missionType == Type.Kill;
    }

    bool IsHaveCardsMission()
    {
        return missionType == Type.HaveCards;
    }

    bool IsUpgradeCardsMission()
    {
        return missionType == Type.UpgradeCards;
    }

    /// <summary>
    /// Heal and Shield are the two types whose events pass a target that the ally filter can check.
    /// </summary>
    bool CanUseAlly()
    {
        return missionType == Type.Heal || missionType == Type.Shield;
    }

    /// <summary>
    /// Each ally setting depends on the one above it, so allyArchetypeClass matters only when the
    /// type allows allies and both ally and allyClassSpecific are set.
    /// </summary>
    bool IsAlly()
    {
        return CanUseAlly() && ally;
    }

    bool IsAllyClassSpecific()
    {
        return IsAlly() && allyClassSpecific;
    }

    public int Progress
    {
        get
        {
            return progress;
        }
    }

    public enum Type
    {
        CompleteDungeon,
        CollectGold,
        Kill,
        HaveCards,
        UpgradeCards,
        DealDamage,
        Heal,
        Shield
    }

    /// <summary>
    /// Holds only progress and the config id. Settings come back from config, and
    /// CopyFromPersistence restores progress alone.
    /// </summary>
    public class Persistence
    {
        public int progress = 0;
        public string configId = null;
        public override string ToString()
        {
            return string.Format("Mission persistence:\nConfigId:{0}\nProgress:{1}", configId, progress);
        }
    }

    public Persistence GetPersistence()
    {
        var p = new Persistence();
        p.progress = progress;
        p.configId = Id;
        return p;
    }

    /// <summary>
    /// Serialised form of a mission's settings. StringEnumConverter writes the two class fields as
    /// enum names instead of numbers, and rewards holds the Id of each Reward component on the same
    /// object.
    /// </summary>
    class MissionConfig : ConfigBase
    {
        public string missionName;
        public Type missionType;
        public int quantity;
        public bool classSpecific;

        [JsonConverter(typeof(StringEnumConverter))]
        public Archetype.Class archetypeClass;
        public bool repeatable;
        public float probability;
        public bool ally;
        public bool allyClassSpecific;

        [JsonConverter(typeof(StringEnumConverter))]
        public Archetype.Class allyArchetypeClass;

        public MonsterInfo.MonsterInfoData monsterData;
        public MissionParametersHaveCards haveCardsData;
		public MissionParametersUpgradeCards upgradeCardsData;
        public List<string> rewards = new List<string>();
    }

    /// <summary>
    /// Replaces whatever o referred to with a new MissionConfig on every call. Reward ids are added
    /// in the order GetComponents returns them.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new MissionConfig();
        var c = o as MissionConfig;
        c.missionName = this.missionName;
        c.missionType = this.missionType;
        c.quantity = this.quantity;
        c.classSpecific = this.classSpecific;
        c.archetypeClass = this.archetypeClass;
        c.repeatable = this.repeatable;
        c.probability = this.probability;
        c.ally = this.ally;
        c.allyClassSpecific = this.allyClassSpecific;
        c.allyArchetypeClass = this.allyArchetypeClass;
        c.monsterData = this.monsterData;
        c.haveCardsData = this.haveCardsData;
        c.upgradeCardsData = this.upgradeCardsData;
        foreach (var r in GetComponents<Reward>())
        {
            c.rewards.Add(r.Id);
        }
    }

    /// <summary>
    /// Expects a MissionConfig. Progress, configId and rewards are left as they are.
    /// </summary>
    public void LoadConfig(object o)
    {
        var c = o as MissionConfig;
        missionName = c.missionName;
        missionType = c.missionType;
        quantity = c.quantity;
        classSpecific = c.classSpecific;
        archetypeClass = c.archetypeClass;
        ally = c.ally;
        allyClassSpecific = c.allyClassSpecific;
        allyArchetypeClass = c.allyArchetypeClass;
        monsterData = c.monsterData;
        haveCardsData = c.haveCardsData;
        upgradeCardsData = c.upgradeCardsData;
        repeatable = c.repeatable;
        probability = c.probability;
    }

    [SerializeField]
    ConfigId configId;

    /// <summary>
    /// Null when no ConfigId has been assigned, otherwise its Value. This is the id sent in server
    /// commands and stored in Persistence.
    /// </summary>
    public string Id
    {
        get
        {
            return configId == null ? null : configId.Value;
        }
    }

    /// <summary>
    /// Gives the mission a new Id. Any Persistence captured earlier still carries the old one.
    /// </summary>
    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
        probability = 1.0f;
        repeatable = true;
    }

    /// <summary>
    /// Patches are applied when the component wakes. They are skipped when no ConfigPatchManager
    /// instance exists.
    /// </summary>
    void Awake()
    {
        ApplyConfigPatches();
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<MissionConfig>(this, false);
        }
    }

    /// <summary>
    /// Because AddProgress caps progress at quantity, progress equals quantity once this is true.
    /// With a quantity of 0 or less, the mission is complete from the start.
    /// </summary>
    public bool Complete
    {
        get
        {
            return progress >= quantity;
        }
    }

    public void CopyFromPersistence(Persistence p)
    {
        progress = p.progress;
    }

    
    bool IsCorrectHeroClass()
    {
        if (classSpecific) {
            return true;
        } else {
            return true;
        }
    }

    /// <summary>
    /// For class-specific missions, a null combatant or one without an Archetype fails the check.
    /// Otherwise any actor passes.
    /// </summary>
    bool IsCorrectHeroClass(Combatant c)
    {
        if (classSpecific) {
            if (c && c.Archetype && c.Archetype.archetypeClass == archetypeClass) return true;
            else return false;
        }
        else
        {
            return true;
        }
    }

	/// <summary>
	/// With ally off, any target passes. With an ally class required, the target's archetype class
	/// must match. Otherwise the target must have Faction 0.
	/// </summary>
	bool IsCorrectAllyClass(Combatant c)
	{
		if (ally) {
			if (allyClassSpecific) {
				if (c && c.Archetype && c.Archetype.archetypeClass == allyArchetypeClass) return true;
				else return false;
			} else {
				return c.Faction == 0;
			}
		} else {
			return true;
		}
	}

	/// <summary>
	/// Targets without a MonsterInfo component never count. The rest must match monsterData.
	/// </summary>
	bool IsCorrectMonsterType(Combatant c)
    {
        var mi = c.GetComponent<MonsterInfo>();
        if (mi && monsterData.Match(mi.Data)) return true;
        else return false;
    }

    int progress = 0;
    /// <summary>
    /// Each qualifying kill adds exactly 1.
    /// </summary>
    public void OnKill(Combatant killer, Combatant c)
    {
        if (missionType == Type.Kill && IsCorrectHeroClass(killer) && IsCorrectMonsterType(c)) {
            AddProgress(1);
        }
    }

    /// <summary>
    /// The dungeon argument is not examined, and each qualifying call adds 1.
    /// </summary>
    public void OnDungeonComplete( DungeonBase d )
    {
        if (missionType == Type.CompleteDungeon && IsCorrectHeroClass()) {
            AddProgress(1);
        }
    }

    /// <summary>
    /// Adds the gold amount itself, so a quantity of 500 is met by any set of pickups that sum to
    /// 500.
    /// </summary>
    public void OnCollectGold(int amount)
    {
        if (missionType == Type.CollectGold && IsCorrectHeroClass()) {
            AddProgress(amount);
        }
    }

    /// <summary>
    /// Damage counts only against targets that match monsterData, the same filter used for kills.
    /// </summary>
    public void OnDealDamage( Combatant dealer, int amount, Combatant c )
    {
        if ( missionType == Type.DealDamage && IsCorrectHeroClass(dealer) && IsCorrectMonsterType(c) )
        {
            AddProgress( amount );
        }
    }

    /// <summary>
    /// Healing counts by amount. The healer must pass the hero class check and the target must pass
    /// the ally filter.
    /// </summary>
    public void OnHeal( Combatant healer, int amount, Combatant c )
    {
        if ( missionType == Type.Heal && IsCorrectHeroClass(healer) && IsCorrectAllyClass(c) )
        {
            AddProgress( amount );
        }
    }

    /// <summary>
    /// Works the same way as OnHeal, but for shield amounts.
    /// </summary>
    public void OnShield( Combatant shielder, int amount, Combatant c )
    {
        if ( missionType == Type.Shield && IsCorrectHeroClass(shielder) && IsCorrectAllyClass(c) )
        {
            AddProgress( amount );
        }
    }

    public void OnRefreshCardCount()
    {
        if ( missionType == Type.HaveCards )
        {
            var total_amount = 0;
            var cards = (List<Card>) null;

            // Class-specific missions count only that class's collection. A null list counts as
            // zero cards.
            if( IsClassSpecific() )
            {
                cards = Singleton<Session>.Instance.Player.GetCollection( archetypeClass );
            }
            else
            {
                cards = Singleton<Session>.Instance.Player.Collection;
            }

            if( cards != null )
            {
                foreach( var card in cards )
                {
                    if( haveCardsData.Match(card) )
                    {
                        total_amount++;
                    }
                }
            }

            // With progress at 3 and 5 matching cards, this adds 2. If the count later drops to 1,
            // the difference is negative and AddProgress ignores it, so progress never goes down.
            AddProgress( total_amount - progress ); // Replace progress, not add progress.
        }
    }

	/// <summary>
	/// Each matching upgrade adds its level count, so a card raised 2 levels adds 2.
	/// </summary>
	public void OnUpgradeCard( Card card, int levels )
	{
		if ( missionType == Type.UpgradeCards )
		{
			var total_amount = progress;
			if ( upgradeCardsData.Match(card) )
			{
				total_amount += levels;
			}

			// The difference is levels when the card matches upgradeCardsData and 0 otherwise. A zero
			// difference is ignored by AddProgress.
			AddProgress ( total_amount - progress );
		}
	}

    /// <summary>
    /// Progress stays frozen until the BeginNewCardsTutorial onboarding step is completed, and only
    /// positive amounts count. The capped result is compared with the old value, so at 8 of 10 an
    /// amount of 5 stores 10 and reports 2, while a complete mission reports nothing.
    /// </summary>
    void AddProgress( int amount )
    {
        if (Onboarding.OnboardingManager.Instance.HasCompleted("BeginNewCardsTutorial") && amount > 0) {
            int previous_progress = progress;
            progress = progress + amount;
            if (progress > quantity) progress = quantity;
            if (progress > previous_progress) {
                OnMissionProgress(previous_progress, progress);
            }
        }
    }

    /// <summary>
    /// Sends the increase, not the new total, as the progress argument. The validate callback only
    /// logs the response and returns true.
    /// </summary>
    void OnMissionProgress(int previous_progress, int new_progress)
    {
        if (ToastNotifier.Instance) {
            
        }
        var command = new CommandManager.Command();
        command.cmd = "add_mission_progress";
        command.args.Add("mission",Id);
        command.args.Add("progress",new_progress-previous_progress);
        var packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = delegate(object response)
        {
            APPDebug.Log(APPDebug.Category.Mission, "Server  response: " + response);

            return true;			
        };

		CommandManager.Instance.AddPacket(packet);
    }

    /// <summary>
    /// For the four amount-based types, returns false while ProgressEvents is showing or while the
    /// DungeonCompletion state machine is in DungeonCrawling. Every other type and state returns
    /// true.
    /// </summary>
    public bool IsValidToDisplayProgressNotification()
    {
        if (
            missionType == Type.CollectGold||
            missionType == Type.DealDamage||
            missionType == Type.Heal||
            missionType == Type.Shield
        )
        {
            if (ProgressEvents.Instance.IsShowing()) {
                return false;
            }

            if (
                DungeonCompletion.Instance
            )
            {
                var state_machine = DungeonCompletion.Instance.GetComponent<StateMachine>();
                if (state_machine && state_machine.CurrentState == "DungeonCrawling")
                {
                    return false;
                }
            }
        }

        return true;
    }

    //Creates the string description of the mission based on the parameters
    //of the mission and adds specific data to make the mission name descriptive
    public string Description
    {
        get {
            string desc = string.Empty;
            switch (missionType) {
                case Type.Kill:
                break;
                case Type.CompleteDungeon:
                    desc = string.Format(StringExtension.Localise("MISSION_COMPLETE_QUESTS"),quantity);
                    break;
                case Type.CollectGold:
                    desc = string.Format(StringExtension.Localise("MISSION_COLLECT_GOLD"),quantity);
                    break;
                case Type.HaveCards:
                    desc = haveCardsData.GetMissionDescription(quantity);
                    break;
                case Type.UpgradeCards:
                    desc = upgradeCardsData.GetMissionDescription(quantity);
                    break;
                case Type.DealDamage:
                break;
                case Type.Heal:
                    // Heal and Shield each pick one of three strings: a specific ally class (class
                    // name, then quantity), any ally, or no ally.
                    if (ally) {
                        if (allyClassSpecific) {
                            desc = string.Format(StringExtension.Localise("MISSION_HEAL_ALLY_CLASS"), Archetype.GetArchetypeClassString(allyArchetypeClass), quantity);
                        } else {
                            desc = string.Format(StringExtension.Localise("MISSION_HEAL_ALLY"), quantity);
                        }
                    } else {
                        desc = string.Format(StringExtension.Localise("MISSION_HEAL"), quantity);
                    }
                    break; 
                case Type.Shield:
                    if (ally) {
                        if (allyClassSpecific) {
                            desc = string.Format(StringExtension.Localise("MISSION_SHIELD_ALLY_CLASS"), Archetype.GetArchetypeClassString(allyArchetypeClass), quantity);
                        } else {
                            desc = string.Format(StringExtension.Localise("MISSION_SHIELD_ALLY"), quantity);
                        }
                    } else {
                        desc = string.Format(StringExtension.Localise("MISSION_SHIELD"), quantity);
                    }
                    break;
                default:
                    desc = string.Empty;
                break;
            }
			// Add the class specifier if this is a class specific mission
			if (classSpecific) {
                // The prefix uses the player's own archetype of that class. If the player has
                // none, the description is returned without a prefix.
                var a = Singleton<Session>.Instance.Player.GetArchetype(archetypeClass);
                if (a)
                {
    				var classString = StringExtension.Localise(a.archetypeName) + ": ";
    				desc = classString + desc;
                }
			}
            return desc;
        }
    }

    /// <summary>
    /// CollectReward sets this before it queues the request. On success, the object is then
    /// destroyed.
    /// </summary>
    public bool Collecting
    {
        get;
        set;
    }

    /// <summary>
    /// Rewards are granted only inside the validate callback, after the server responds. Until
    /// then, only Collecting shows that a request is pending.
    /// </summary>
    public void CollectReward()
    {
        Collecting = true;

        var command = new CommandManager.Command();
        command.cmd = "collect_mission_rewards";
        command.args.Add("mission",Id); //Get id associated with mission
        var packet = new CommandManager.Packet();
        packet.commands.Add(command);
        packet.validate = delegate(object response)
        {
            APPDebug.Log(APPDebug.Category.Mission, "Server  response: " + response);
            Onboarding.OnboardingManager.Instance.SendEvent("CollectMissionReward");
            foreach (var r in GetComponents<Reward>())
            {
                r.GiveReward("mission", false, true);
            }

            // Detaching first takes the object out of its parent's hierarchy at once, even though
            // Destroy only takes effect later in the frame.
            gameObject.transform.SetParent(null);
            Object.Destroy(gameObject);

            // The missions UI is sent Reload after the rewards are given, and only when it has a
            // MissionsUI component.
            MissionsUI mui = FrontEnd.Instance.missions.GetComponent<MissionsUI>();
            if (mui != null)
            {
            	mui.GetComponent<StateMachine>().SendEvent("Reload");
            }

            return true;
        };

        CommandManager.Instance.AddPacket(packet);
    }
}
