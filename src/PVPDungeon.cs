/*
 * Dungeon with exactly one room, built lazily from DungeonFlow's pit room and reused afterwards.
 * It reports no enemy weaknesses, no enemy elements and no combatant prefabs. Its config adds no
 * fields to the base dungeon config, and patches are applied in Awake.
 */
using UnityEngine;
using System.Collections.Generic;
using AdvancedInspector;

[AdvancedInspector( InspectDefaultItems = true )]
public class PVPDungeon : DungeonBase
{
    private Room room;

    //  METHODS
    public override int GetRoomCount()
    {
        return 1;
    }

    public override Room GetRoom( int i )
    {
        if (room == null)
        {
            // The room is created on the first call and then returned for every index i.
            room = Singleton<DungeonFlow>.Instance.CreatePitRoom();
        }

        return room;
    }

    public override void GetConfig( ref ConfigBase o )
    {
        // o is replaced before base.GetConfig so the base fills a DungeonConfig, which adds no
        // fields of its own.
        o = new DungeonConfig();
        base.GetConfig(ref o);

        DungeonConfig d = o as DungeonConfig;
    }

    public override void LoadConfig( object o )
    {
        base.LoadConfig(o);

        DungeonConfig d = o as DungeonConfig;
    }

    public void ApplyConfigPatches()
    {
        // Patching is skipped when no ConfigPatchManager instance exists.
        if (Singleton<ConfigPatchManager>.Instance != null)
        {
            Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<DungeonConfig>( this, false );
        }
    }

    void Awake()
    {
        ApplyConfigPatches();
    }    

    protected class DungeonConfig : DungeonBaseConfig
    {
        
    }

    public override List<Card.ECardElement> EnemyWeaknesses
    {
        get
        {
            // Each access returns a new empty list, so callers cannot change shared state through
            // it.
            List<Card.ECardElement> elements = new List<Card.ECardElement>();
            
            return elements;
        }
    }

    public override List<Card.ECardElement> EnemyElements
    {
        get
        {
            List<Card.ECardElement> elements = new List<Card.ECardElement>();

            return elements;
        }
    }

    public override List<Combatant> GetCombatantPrefabs()
    {
        return new List<Combatant>();
    }
}
