/*
 * Base for quest objectives: each stores a target quantity and a Progress count, and subclasses
 * add handlers that feed game events into AddProgress plus a Description and a Go action that
 * leads the player toward the goal. Progress is saved and restored through the Persistence class,
 * while quantity, description override and brag settings round-trip through ObjectiveConfig so
 * that ConfigPatchManager can patch them in Awake. An attached brag is registered with BragManager
 * in Start and must be deregistered through DeregisterBrag when the quest is removed.
 */
using UnityEngine;
using System;

public abstract class ObjectiveBase : MonoBehaviour, IConfigResource
{
    public int Progress { get; set; }
    public int quantity;
    /// <summary>
    /// The inspector attributes make IsDailyQuest and UsesBrag the conditions for these fields.
    /// </summary>
    [AdvancedInspector.Inspect("IsDailyQuest")]
    public bool withBrag;
    [AdvancedInspector.Inspect("UsesBrag")]
    public BragBase brag;
    
    [HideInInspector]
    public static string LINE_BREAK = "\n";

    [SerializeField]
    ConfigId configId;

    public string OverrideDescription;

    public abstract string Description { get; }

    public abstract void Go();

    public class Persistence
    {
        /** The Progress on this objective  */
        public int progress;

        /** The config Id of the objective */
        public string configId;

        public override string ToString()
        {
            return string.Format("Objective persistence:\nConfigId:{0}\nProgress:{1}", configId, progress);
        }
    }

    public Persistence GetPersistence()
    {
        return new Persistence { progress = Progress, configId = Id };
    }

    public void CopyFromPersistence(Persistence p)
    {
        // Only progress is copied; the stored configId is left for the caller to match.
        Progress = p.progress;
    }

    protected class ObjectiveConfig : ConfigBase
    {
        public int quantity;
        public string overrideDescription;
        public bool withBrag;
        public string bragId;
    }

    public virtual void GetConfig(ref ConfigBase o)
    {
        if (o == null)
            o = new ObjectiveConfig();

        ObjectiveConfig config = o as ObjectiveConfig;
        config.quantity =  quantity;
        // A null override is saved as an empty string.
        config.overrideDescription = OverrideDescription == null ? string.Empty : OverrideDescription;
        config.withBrag = withBrag;
        config.bragId = ConfigBase.Save(brag);
    }

    public virtual void LoadConfig(System.Object o)
    {
        ObjectiveConfig config = o as ObjectiveConfig;
        quantity = config.quantity;
        OverrideDescription = config.overrideDescription;
        withBrag = config.withBrag;
        brag = ConfigBase.Load<BragBase>(config.bragId);
    }

    #region IHasConfigId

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

    protected virtual void Reset()
    {
        ResetId();
    }
    #endregion

    protected virtual void Awake()
    {
        ApplyConfigPatches();
    }

    public virtual void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
            ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveConfig>(this);
    }

    protected bool IsDailyQuest()
    {
        Quest quest = GetComponent<Quest>();
        if (quest)
        {
            return quest.IsDailyQuest();
        }

        return false;
    }

    protected bool UsesBrag()
    {
        // A brag applies only to objectives on a daily quest.
        return IsDailyQuest() && withBrag;
    }

    void Start()
    {
        if (withBrag && brag != null)
        {
            BragManager.Instance.RegisterDailyQuestBrag(brag);
        }
    }

    /// <summary>
    /// Gets if this objective is complete.
    /// </summary>
    /// <returns><c>true</c>, if the objective is complete, <c>false</c> otherwise.</returns>
    public bool Complete { get { return Progress >= quantity; } }

    /**
     * Add progress, valid amounts are between 0 and (quantity - Progress)
     */
    public int AddProgress(int amount = 1)
    {
        // Zero or negative amounts return 0 and change nothing.
        if (amount > 0)
        {
            int prev_progress = Progress;
            Progress += amount;
            if (Progress > quantity)
                Progress = quantity; //clamp progress to quantity required

            // Quantity 5, Progress 4, amount 3: Progress is clamped to 5, the toast shows 4 to 5,
            // and 1 is returned; with Progress already at 5, no toast and 0.
            if (Progress > prev_progress)
            {
                if(ToastNotifier.Instance)
                    ToastNotifier.Instance.AddToast(this, prev_progress, Progress);

                return Progress - prev_progress;
            }
        }
        return 0;
    }

	public void DeregisterBrag() {
        if (withBrag && brag != null)
        {
            BragManager.Instance.DeregisterDailyQuestBrag(brag);
        }
    }

    public bool IsValidToDisplayProgressNotification()
    {
        // Notifications wait while progress events are showing or a dungeon run is in its
        // DungeonCrawling state.
        if (ProgressEvents.Instance.IsShowing())
        {
            return false;
        }

        if (DungeonCompletion.Instance != null)
        {
            StateMachine dungeonCompletionStateMachine = DungeonCompletion.Instance.GetComponent<StateMachine>();

            if (dungeonCompletionStateMachine != null && dungeonCompletionStateMachine.CurrentState == "DungeonCrawling")
            {
                return false;
            }
        }

        return true;
    }

    public void SetUpTeam()
    {
        // Links the team order window to this objective's quest, and only while the window is
        // open.
        if (FrontEnd.Instance.teamOrderWindow.IsOpen())
        {
            Quest quest = GetComponent<Quest>();

            if (quest)
            {
                FrontEnd.Instance.teamOrderWindow.Quest = quest;
            }
        }
    }

    protected Archetype GetRequiredPartyArchetype()
    {
        Archetype requiredArchetype = null;

        // Returns the first player archetype that matches the quest's class, element or specific
        // id requirement; any other requirement, or no match, gives null.
        if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeClass)
        {
            requiredArchetype = Session.Instance.Player.Archetypes.Find(x => x.archetypeClass == GetComponent<Quest>().archetypeClass);
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.ArchetypeElement)
        {
            requiredArchetype = Session.Instance.Player.Archetypes.Find(x => x.elements.Contains(GetComponent<Quest>().archetypeElement));
        }
        else if (GetComponent<Quest>().partyRequirement == Quest.PartyRequirement.SpecificArchetype)
        {
            requiredArchetype = Session.Instance.Player.Archetypes.Find(x => x.Id == GetComponent<Quest>().archetype.Id);
        }

        return requiredArchetype;
    }
}
