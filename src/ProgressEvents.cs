/*
 * Collects progress notifications such as fame level-ups, finished missions, unlocked locations,
 * hero level-ups, class and archetype unlocks and hires, and shows them one at a time as UI
 * popups. Add puts events in a pending list. Each Show overload moves the matching events into a
 * first-in-first-out display queue. Update then creates the prefab for the front event's type
 * under whichever canvas exists and hands it the event. The next popup appears only after the
 * current object has been destroyed.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using System.Linq;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems=true)]
public class ProgressEvents : Singleton<ProgressEvents>
{
	/// <summary>
	/// The numeric values index the ui and eventSprites lists, so renumbering or reordering these
	/// entries changes which prefab and sprite each event gets.
	/// </summary>
	public enum EventType
	{
        FameLevel = 0,
		MissionComplete = 1,
        Location = 2,
        ArchetypeLevel = 3,
        ClassUnlocked = 4,
        NewArchetypesUnlocked = 5,
        HireHero = 6,
	}

	public abstract class ProgressEvent
	{
		/// <summary>
		/// Each subclass constructor sets this, and Add, Show and Update all select events by it.
		/// </summary>
		public EventType type;
	}

	public class ProgressEventMissionComplete : ProgressEvent
	{
		public Mission mission;

		public ProgressEventMissionComplete(Mission m)
		{
			mission = m;
			type = EventType.MissionComplete;
		}

		public override string ToString ()
		{
            return string.Format(StringExtension.Localise("PE_MISSION_COMPLETE"), mission.missionName);
		}
	}

    public class ProgressEventLocation : ProgressEvent
	{
        public DungeonSequence dungeon;
        public GameObject locationObject;
        public FrontEnd.MapLocation location;

        /// <summary>
        /// The last world-map entry whose location equals l supplies locationObject, and it stays
        /// null if none matches. Only the four locations in the switch tell the player that a
        /// location was introduced.
        /// </summary>
        public ProgressEventLocation(FrontEnd.MapLocation l)
        {
            location = l;
            type = EventType.Location;
            foreach (var k in Singleton<WorldMap>.Instance.mapLocations)
            {
                if (k.location == l)
                    locationObject = k.gameObject;
            }
            switch (location)
            {
                case FrontEnd.MapLocation.KingsArena: 
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(Pit.Instance.Id); 
                    break;
                case FrontEnd.MapLocation.DoomTower: 
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(Catacombs.Instance.Id); 
                    break;
                case FrontEnd.MapLocation.Guild: 
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(GuildController.Instance.Id); 
                    break;
                case FrontEnd.MapLocation.Gauntlet: 
                    Singleton<Session>.Instance.Player.OnLocationIntroduced(Challenges.Instance.Id); 
                    break;
            }
        }

        /// <summary>
        /// The dungeon is reported as introduced before the scan. Null or destroyed entries, and
        /// entries without a sequence, are skipped so the Id comparison cannot fail.
        /// </summary>
        public ProgressEventLocation(DungeonSequence d)
        {
            Singleton<Session>.Instance.Player.OnLocationIntroduced(d.Id);
            foreach (var k in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
            {
                if (k && k.dungeonSequence && k.dungeonSequence.Id == d.Id)
                    locationObject = k.gameObject;
            }
			dungeon = d;
			type = EventType.Location;
		}

        public override string ToString()
        {
            return StringExtension.Localise("PE_LOCATION_UNLOCKED");
        }
    }

    public class ProgressEventFameLevel : ProgressEvent
    {
        public int level;

        public ProgressEventFameLevel(int l)
        {
            level = l;
            type = EventType.FameLevel;
        }

        public override string ToString()
        {
            // The shown number is level + 1, so an event with level 4 reads as level 5.
            string desc = string.Format(StringExtension.Localise("PE_FAME_LEVEL_UP"), (level + 1 )) ;

            // Key counts at the previous and the new level are compared, and a key line is added
            // only when the count rises.
            int oldKeys = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(level-1);
            int newKeys = Singleton<Session>.Instance.Player.staminaLevels.ComputeLevelValue(level);

            bool newArchetypeSlot = false;
            // A slot counts as new when the requirement list has an entry at the index equal to
            // the player's archetype count, and the current fame level meets it. For example, 2
            // archetypes with requirements [0,0,3,6] and fame 3 gives requirements[2] = 3 <= 3, so
            // this is true.
            if (Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count > Singleton<Session>.Instance.Player.Archetypes.Count
                && Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[Singleton<Session>.Instance.Player.Archetypes.Count] <= Singleton<Session>.Instance.Player.FameLevel)
            {
                newArchetypeSlot = true;
            }

            if (newArchetypeSlot || newKeys > oldKeys)
            {
                // Together with the '\n' that starts each detail line, this leaves a blank line
                // under the heading.
                desc += '\n';

                if (newArchetypeSlot)
                {
                    // slots ends as the last index whose requirement is met, and the loop stops at
                    // the first unmet one. With [0,0,3,6] and fame 4 it ends at 2, so the message
                    // is formatted with 2 and 3. It uses the player's current fame, not this
                    // event's level.
                    int slots = 0;
                    for (int i = 0; i < Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements.Count; ++i)
                    {
                        if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<ArchetypeManager>.Instance.archetypeHireFameLevelRequirements[i])
                            slots = i;
                        else break;
                    }
                    desc += '\n' + string.Format(StringExtension.Localise("PE_FAME_LEVEL_UP_PARTY_SIZE"), slots, (slots + 1));
                }

                if (newKeys > oldKeys)
                    desc += '\n' + string.Format(StringExtension.Localise("PE_FAME_LEVEL_UP_DUNGEON_KEYS"), oldKeys, newKeys);
            }


            return desc;
        }
    }

    public class ProgressEventArchetypeLevel : ProgressEvent
    {
        public int level;
        public Archetype archetype;

        public ProgressEventArchetypeLevel(Archetype a, int l)
        {
            type = EventType.ArchetypeLevel;
            archetype = a;
            level = l;
        }

        public override string ToString()
        {
            // Health at the event level is shown next to health at the following level, with the
            // localised label in front.
            string desc = 
            string.Format(
                          "{2}: {0} <sprite=6> {1}",
                archetype.GetHealth(level),
                archetype.GetHealth(level + 1),
            StringExtension.Localise("TAVERN_HP2"));
            
            return desc;
        }
    }

    public class ProgressEventNewClass : ProgressEvent
    {
        public Archetype.Class archetypeClass;

        public ProgressEventNewClass(Archetype.Class archetype_class)
        {
            type = EventType.ClassUnlocked;
            archetypeClass = archetype_class;
        }
    }

    public class ProgressEventHireHero : ProgressEvent
    {
        public Archetype archetype;
        public ProgressEventHireHero(Archetype a)
        {
            type = EventType.HireHero;
            archetype = a;
        }
    }

    public class ProgressEventNewArchetypesUnlocked : ProgressEvent
    {
        public List<Archetype> Archetypes;

        public ProgressEventNewArchetypesUnlocked(List<Archetype> archetypes)
        {
            type = EventType.NewArchetypesUnlocked;
            // The list is copied, so later changes to the caller's list do not alter this event.
            Archetypes = new List<Archetype>(); Archetypes.AddRange(archetypes);
        }
    }

    /// <summary>
    /// One sprite per EventType, indexed by the enum's numeric value.
    /// </summary>
    [CollectionAttribute(typeof(EventType))]
    public List<Sprite> eventSprites;

    /// <summary>
    /// One prefab per EventType. Each prefab must receive the SetProgressEvent message that Update
    /// sends.
    /// </summary>
    [CollectionAttribute(typeof(EventType))]
    public List<GameObject> ui;

    /// <summary>
    /// events holds the items that are waiting for a Show call, and showQueue holds the items that
    /// are ready to display.
    /// </summary>
    List<ProgressEvent> events = new List<ProgressEvent>();
	Queue<ProgressEvent> showQueue = new Queue<ProgressEvent>();

    GameObject current;

    public GameObject CurrentEventUI { get { return current; } }

    /// <summary>
    /// The popup on screen counts as one, plus everything still queued.
    /// </summary>
    public int ActiveEvents { get { int cur = current == null ? 0 : 1; return showQueue.Count + cur; } }

    public void Add(ProgressEvent p)
    {
        // Only the newest pending fame or archetype level event is kept. An ArchetypeLevel event
        // replaces one for any archetype, not just the same one.
        if((p.type == EventType.ArchetypeLevel || p.type == EventType.FameLevel))
			events.RemoveAll(x => x.type == p.type);

		events.Add(p);
	}

	/// <summary>
	/// The call order fixes the display order, because the queue is first-in-first-out.
	/// </summary>
	public void Show()
	{
		Show (EventType.FameLevel);
        Show(EventType.MissionComplete);
        Show(EventType.Location);
        Show(EventType.ArchetypeLevel);
        Show(EventType.ClassUnlocked);
        Show(EventType.NewArchetypesUnlocked);
        Show(EventType.HireHero);
    }

    public void Show(EventType t)
    {
        foreach(var k in events.FindAll(x => x.type == t))
			showQueue.Enqueue(k);

		events.RemoveAll(x => x.type == t);
	}

    public void Show(System.Func<ProgressEvent, bool> condition)
    {
        foreach (var k in events.FindAll(x => condition(x)))
            showQueue.Enqueue(k);

        // The condition is evaluated separately when enqueuing and when removing, so it must give
        // the same answer both times. Otherwise an event can be shown and still stay pending, or
        // be dropped without being shown.
        events.RemoveAll(x => condition(x));
    }

    public bool IsShowing()
    {
        return showQueue.Count > 0 || current != null;
    }

    public bool HasPending()
    {
        return events.Count > 0;
    }

	/// <summary>
	/// At most one popup is created per frame, and only when none is on screen, since a destroyed
	/// object compares equal to null.
	/// </summary>
	void Update()
	{
		if (current == null && showQueue.Count > 0)
		{
            Canvas parent = null;

            // The front-end canvas takes precedence. If neither canvas exists, the queue simply
            // waits.
            if(Singleton<FrontEnd>.Instance)
            {
                parent = Singleton<FrontEnd>.Instance.FrontEndCanvas;
            } else if(Game.Instance)
            {
                parent = Game.Instance.MainCanvas;
            }

            if (parent != null)
            {
                var showlist = showQueue.ToList();

                // If onboarding accepts the event, the whole queue is discarded, including events
                // of other types.
                if (showlist.Find(x => x.type == EventType.FameLevel) != null
                    && Onboarding.OnboardingManager.Instance.SendEvent("FameLevelUp"))
                {
                    showQueue.Clear();
                } else if (showlist.Find(x => x.type == EventType.ArchetypeLevel) != null
                    && Onboarding.OnboardingManager.Instance.SendEvent("HeroLevelUp"))
                {
                    showQueue.Clear();
                } else { 
                    // The event is dequeued only after its popup has been created and given the
                    // event.
                    var p = showQueue.Peek();
                    current = Instantiate<GameObject>(ui[(int)p.type]);
                    // Passing false keeps the prefab's local layout rather than its world
                    // position.
                    current.transform.SetParent(parent.transform, false);
                    current.SendMessage("SetProgressEvent", p);
                    showQueue.Dequeue();
                }
            }
		}
    }
}
