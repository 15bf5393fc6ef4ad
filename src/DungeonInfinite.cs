using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Infinite dungeons create the dungeon as you're in it
/// </summary>
public class DungeonInfinite : DungeonBase
{
	/// <summary>
	/// One weighted entry of the creature pool. Probability is a relative weight, not a fraction,
	/// since GetRandomCombatant normalises by the pool's sum.
	/// </summary>
	[Serializable]
	public class CreaturePoolEntry
	{
		public DungeonBase.CombatantData combatant = new DungeonBase.CombatantData();
		public float Probability;

		public override string ToString ()
		{
			var s = String.Format("{0} Prob={1}",
			                      combatant.ToString(),
			                      Probability);
			return s;
		}
	}
	/// <summary>
	/// Serialised form of a pool entry: the combatant is stored by resource Id and resolved again
	/// in LoadConfig.
	/// </summary>
	protected class CreaturePoolEntryConfig
	{
		public DungeonBase.CombatantDataConfig combatant = new DungeonBase.CombatantDataConfig ();
		public float probablity;
	}
	protected class DungeonInfiniteConfig : DungeonBaseConfig
	{
		public List<CreaturePoolEntryConfig> creaturePool = new List<CreaturePoolEntryConfig> ();
		public int increaseLevelEveryNRooms;
		public int numRooms;
	}
    // cached rooms generated for this dungeon at runtime
    private List<DungeonBase.Room> BuiltRooms;
    public List<CreaturePoolEntry> CreaturePool;
    public int IncreaseLevelEveryNRooms;
    
    
    
    public int NumRooms;
    
	/// <summary>
	/// The derived config must be created before base.GetConfig fills the shared fields, so the
	/// cast below never yields null.
	/// </summary>
	public override void GetConfig (ref ConfigBase o)
	{
		o = new DungeonInfiniteConfig ();
		base.GetConfig (ref o);
		DungeonInfiniteConfig v = o as DungeonInfiniteConfig;
		v.numRooms = this.NumRooms;
		v.increaseLevelEveryNRooms = this.IncreaseLevelEveryNRooms;
		foreach (CreaturePoolEntry item in this.CreaturePool) {
			CreaturePoolEntryConfig c = new CreaturePoolEntryConfig ();
			// Only logs; the next line still dereferences the null combatant and throws.
			if (item.combatant.combatant == null) {
				APPDebug.LogError("Null combatant in infinite dungeon " + name);
			}
			c.combatant.combatant = item.combatant.combatant.Id;
			c.combatant.maxInRoom = item.combatant.maxInRoom;
			c.probablity = item.Probability;
			c.combatant.levelOffset = item.combatant.levelOffset;
			v.creaturePool.Add(c);
		}
	}

	/// <summary>
	/// Expects o to be a DungeonInfiniteConfig; any other type makes v null and the first field
	/// access throws.
	/// </summary>
	public override void LoadConfig (object o)
	{
		base.LoadConfig (o);
		DungeonInfiniteConfig v = o as DungeonInfiniteConfig;
		this.NumRooms = v.numRooms;
		this.IncreaseLevelEveryNRooms = v.increaseLevelEveryNRooms;
		// Replaces the whole pool, so entries set in the inspector are discarded.
		this.CreaturePool = new List<CreaturePoolEntry> ();
		foreach (CreaturePoolEntryConfig c in v.creaturePool) {
			CreaturePoolEntry item = new CreaturePoolEntry();
			item.combatant.combatant = ConfigResourceManager.Instance.GetResource<Combatant> (c.combatant.combatant);
			item.combatant.maxInRoom = c.combatant.maxInRoom;
			item.Probability = c.probablity;
			item.combatant.levelOffset = c.combatant.levelOffset;
			this.CreaturePool.Add (item);
		}
	}
    
	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<DungeonInfiniteConfig> (this);
		}
	} 

    /// <summary>
    /// IncreaseLevelEveryNRooms is the divisor in LevelIncreaseForRoom, so zero would throw on the
    /// first built room.
    /// </summary>
    void OnValidate()
    {
        if (this.IncreaseLevelEveryNRooms <= 0)
        {
            Debug.LogError("IncreaseLevelEveryNRooms == 0 in DungeonInfinite " + this, this);
        }
    }

    protected override void Reset()
    {
        base.Reset();
        // Keeps the divisor valid from the start for freshly added components.
        IncreaseLevelEveryNRooms = 1;
    }
    
    /// <summary>
    /// Patches are applied before any room is built, so rooms use the patched pool and counts.
    /// </summary>
    void Awake()
    {
        ApplyConfigPatches();
        BuiltRooms = new List<Room>();
    }
    
    /// <summary>
    /// Clear rooms from last session
    /// </summary>
    public void ClearBuiltRooms()
    {
        if (BuiltRooms != null)
            BuiltRooms.Clear();
    }
    
    /// <summary>
    /// Extend the enemy level range, for displaying e.g. creature infos
    /// </summary>
    public override KeyValuePair<int, int> EnemiesLevelRange
    {
        get
        {
            // Each pool entry's offset is measured from the base minimum. Example: base range (5,
            // 8), offsets -2 and 4 give (3, 9).
            var range = base.EnemiesLevelRange;
            int baseMinimum = range.Key;
            // critters in pool can modify the level range for this dungeon 
            foreach (var combatant in CreaturePool)
            {
                if (combatant.combatant.levelOffset + baseMinimum < range.Key)
                {
                    range = new KeyValuePair<int, int>(
                        combatant.combatant.levelOffset + baseMinimum, range.Value);
                }
                else if (combatant.combatant.levelOffset + baseMinimum > range.Value)
                {
                    range = new KeyValuePair<int, int>(
                        range.Key, combatant.combatant.levelOffset + baseMinimum);
                }
            }
            return range;
        }
    }
    
    /// <summary>
    /// Append critters in the pool's weaknesses
    /// </summary>
    public override List<Card.ECardElement> EnemyWeaknesses
    {
        get
        {
            // Distinct stops an element shared by several pool creatures from being listed twice.
            List<Card.ECardElement> l = new List<Card.ECardElement>();
            foreach (var combatant in CreaturePool)
            {
                l.AddRange(combatant.combatant.combatant.WeakAgainstElements);
            }
            return l.Distinct().ToList();
        }
    }
    
    /// <summary>
    /// Extend with the elements of critters in the pool
    /// </summary>
    public override List<Card.ECardElement> EnemyElements
    {
        get
        {
            List<Card.ECardElement> l = new List<Card.ECardElement>();
            foreach (var combatant in CreaturePool)
            {
                l.AddRange(combatant.combatant.combatant.Elements);
            }
            return l.Distinct().ToList();
        }
    }
    
    /// <summary>
    /// Increase level from base on combatants at this room
    /// </summary>
    private int LevelIncreaseForRoom(int i)
    {
        return i / IncreaseLevelEveryNRooms;
    }
    
    /// <summary>
    /// Build a room for this dungeon, leveled for the given level
    /// </summary>
	public Room BuildRoom (int i)
	{
		Room room = new Room ();
		
		room.combatants = new List<CombatantData> ();
		
		int increaseForRoom = LevelIncreaseForRoom(i);
		
		for (int j = 0; j < 2; j++) {
			var combatant = new CombatantData();
			var c = GetRandomCombatant ();

			// Redraws until the per-room cap allows it. The room stays short when the caps allow
			// no pool entry.
			if (!CreaturePool.Exists(x => CanAdd(x.combatant, room)))
				break;
			while (!CanAdd(c, room)) {
				c = GetRandomCombatant ();
			}

			// The combatant and its levelOffset, raised by the room's level increase, are copied;
			// maxInRoom is not carried into the room.
			combatant.combatant = c.combatant;
            combatant.levelOffset = c.levelOffset + increaseForRoom;
			room.combatants.Add (combatant);
		}
		
		BuiltRooms.Add (room);
		
		return room;
	}

	/// <summary>
	/// maxInRoom of zero or less means no limit. Otherwise matches are counted by Id, and slots
	/// with a missing combatant are ignored.
	/// </summary>
	private bool CanAdd (DungeonBase.CombatantData c, DungeonBase.Room room)
	{
		if (c.maxInRoom > 0) {
			int sameInRoom = 0;
			for (int i = 0; i < room.combatants.Count; i++) {
				if (room.combatants [i].combatant && c.combatant &&
                    room.combatants [i].combatant.Id == c.combatant.Id) {
					sameInRoom++;
				}
			}
			return sameInRoom < c.maxInRoom;
		} else {
			return true;
		}
	}
    
    /// <summary>
    /// Wighted random, by normalizing sum of weights, picking a random value and walking towards 0
    /// </summary>
    public DungeonBase.CombatantData GetRandomCombatant()
    {
        // Example: weights 1, 3 give a total of 4; a draw of 2.5 passes the first entry (1.5 left)
        // and lands on the second.
        float totalProbabilityOfCreatures = 0f;
        foreach (var entry in CreaturePool)
            totalProbabilityOfCreatures += entry.Probability;
        
        float rand = totalProbabilityOfCreatures * UnityEngine.Random.value;
        foreach (var entry in CreaturePool)
        {
            rand -= entry.Probability;
            if (rand <= 0f)
                return entry.combatant;
        }
        // Fallback for float rounding leaving rand just above zero; an empty pool throws here.
        return CreaturePool[CreaturePool.Count - 1].combatant;
    }

    #region implementation
    public override int GetRoomCount()
    {
        return NumRooms;
    }

    /// <summary>
    /// Get a cached or fresh room, built for index i
    /// </summary>
    public override Room GetRoom(int i)
    {
        // An index past the cache builds a new room and appends it, even if the index skips ahead.
        if (BuiltRooms.Count <= i)
        {
            return BuildRoom(i);
        }
        return BuiltRooms[i];
    }
    
    public override List<Combatant> GetCombatantPrefabs()
    {
        // Prefabs can repeat when the same creature appears in several entries.
        List<Combatant> l = new List<Combatant>();
        foreach (var combatant in this.CreaturePool)
        {
            l.Add(combatant.combatant.combatant);
            AddPrefabsFromCards(ref l, combatant.combatant.combatant);
        }
        return l;
    }
    #endregion
}
