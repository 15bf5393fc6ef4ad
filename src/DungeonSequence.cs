/*
 * Describes one chain of dungeons: their order, the stamina each difficulty costs, the dungeon
 * that must be completed to open the chain and the onboarding step that closes it. It saves and
 * loads these as a config record that refers to dungeons and steps by Id. Awake applies config
 * patches when the object wakes. The remaining members answer display and progress questions, such
 * as which dungeon is current, a dungeon's position as a Roman numeral and whether the sequence
 * belongs to the active challenge, reading progress from the Session player.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Onboarding;
using AdvancedInspector;

public class DungeonSequence : MonoBehaviour, IConfigResource
{
    /// <summary>
    /// The dungeons, the lock dungeon and the close step are stored by Id; an empty dungeonLock
    /// string means no lock.
    /// </summary>
    private class DungeonSequenceConfig : ConfigBase
    {
		public string dungeonSequenceName;
        public string loreTag;
		public string sceneName;
        public int staminaCost;
        public int eliteStaminaCost;
        public int epicStaminaCost;
        public bool singlePlayer;
        public bool closeWhenComplete;
        public string dungeonLock;
        public string stepClose;
        [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public Card.ECardElement element;
        public bool amethystSequence;
        public List<string> dungeons = new List<string>();
        public bool lockHighestDifficulty;
        public bool useOwnColour;
    }

	public string dungeonSequenceName;
    public bool singlePlayer;
    public int staminaCost;
    public int eliteStaminaCost;
    public int epicStaminaCost;
    public DungeonBase dungeonLock;
    public OnboardingStep stepClose;

    public Card.ECardElement element;
    public bool amethystSequence;
    public bool lockHighestDifficulty;
    
    public bool useOwnColour;
    [Inspect("UseOwnColour")]
    public Color colour;
    
    public string sceneName;
    public List<DungeonBase> dungeons;
    
    [SerializeField]
    private ConfigId configId;
    
    /// <summary>
    /// Derived rather than stored; for example, a name of Caves gives Caves_LORE.
    /// </summary>
    public string loreTag
    {
        get
        {
            return dungeonSequenceName + "_LORE";
        }
    }

    /// <summary>
    /// Covers positions 1 to 20 only. Beyond that, callers fall back to an empty string or to plain
    /// digits.
    /// </summary>
    private Dictionary<int, string> romans = new Dictionary<int, string> { { 1, "I" }, { 2, "II"}, { 3, "III" }, { 4, "IV" }, { 5, "V" }, { 6, "VI" }, { 7, "VII" }, { 8, "VIII" }, { 9, "IX" },
                                            { 10, "X" }, { 11, "XI" }, { 12, "XII" }, { 13, "XIII" }, { 14, "XIV" }, { 15, "XV" }, { 16, "XVI" }, { 17, "XVII" }, { 18, "XVIII" }, { 19, "XIX" },              
                                            { 20, "XX" } };   

    /// <summary>
    /// The Inspect attribute on colour names this method, tying colour's display to useOwnColour.
    /// </summary>
    private bool UseOwnColour()
    {
        return useOwnColour;
    }

    public void GetConfig(ref ConfigBase o)
    {
        o = new DungeonSequenceConfig();
        DungeonSequenceConfig c = o as DungeonSequenceConfig;
		c.dungeonSequenceName = this.dungeonSequenceName;
		c.sceneName = this.sceneName;
        c.staminaCost = this.staminaCost;
        c.eliteStaminaCost = this.eliteStaminaCost;
        c.epicStaminaCost = this.epicStaminaCost;
        c.singlePlayer = this.singlePlayer;

        // A missing lock is written as an empty string, which LoadConfig reads back as no lock.
        if (this.dungeonLock != null)
        {
            c.dungeonLock = this.dungeonLock.Id;
        }
        else
        {
            c.dungeonLock = string.Empty;
        }

        c.stepClose = ConfigBase.Save(stepClose);
 
        c.element = element;
        c.amethystSequence = amethystSequence;

        // List order is kept, since position drives both unlocking and the numerals.
        foreach (DungeonBase d in dungeons)
        {
            c.dungeons.Add(d.Id);
        }
        c.lockHighestDifficulty = lockHighestDifficulty;
        c.useOwnColour = useOwnColour;
    }

    public void LoadConfig(object o)
    {
        DungeonSequenceConfig c = o as DungeonSequenceConfig;
		this.dungeonSequenceName = c.dungeonSequenceName;
		this.sceneName = c.sceneName;
        this.staminaCost = c.staminaCost;
        this.eliteStaminaCost = c.eliteStaminaCost;
        this.epicStaminaCost = c.epicStaminaCost;
        this.singlePlayer = c.singlePlayer;
        // Cleared first, so an Id that cannot be resolved leaves the sequence unlocked rather than
        // keeping an earlier lock.
        this.dungeonLock = null;
        if (c.dungeonLock != string.Empty)
        {
            DungeonBase d = ConfigResourceManager.Instance.GetResource<DungeonBase>(c.dungeonLock);
            if (d != null)
            {
                dungeonLock = d;
            }
            else
            {
                APPDebug.LogError("Cannot find dungeon with ID " + c.dungeonLock);
            }
        }
        
        stepClose = ConfigBase.Load<OnboardingStep>(c.stepClose);
        
        element = c.element;
        amethystSequence = c.amethystSequence;
        // Dungeon Ids that do not resolve are logged and skipped, so the loaded list can be
        // shorter than the saved one, with later positions shifting down.
        dungeons.Clear();
        foreach (string dId in c.dungeons)
        {
            DungeonBase d = ConfigResourceManager.Instance.GetResource<DungeonBase>(dId);
            if (d != null)
            {
                dungeons.Add(d);
            }
            else
            {
                APPDebug.LogError("Cannot find dungeon group with ID " + dId);
            }
        }
        lockHighestDifficulty = c.lockHighestDifficulty;
        useOwnColour = c.useOwnColour;
    }

    public void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null)
        {
            ConfigPatchManager.Instance.ApplyConfigPatches<DungeonSequenceConfig>(this);
        }
    }
    

    public string Id
    {
        get
        {
            return (configId == null) ? null : configId.Value;
        }
    }

    public void ResetId()
    {
        configId = new ConfigId();
        configId.ResetValue();
    }

    void Reset()
    {
        ResetId();
    }

    /// <summary>
    /// Patches are applied as soon as the object wakes, before any Start reads these values.
    /// </summary>
    void Awake()
    {
        ApplyConfigPatches();
    }

    /// <summary>
    /// Return the stamina cost for a certain difficulty.
    /// </summary>
    /// <param name="difficulty">The difficulty of the dungeon </param>
    /// <returns>The stamina cost to enter the dungeon</returns>
    public int GetStaminaCost(DungeonBase.EDungeonDifficulty difficulty)
    {
        // Any other difficulty value costs 0.
        switch (difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                return staminaCost;
            case DungeonBase.EDungeonDifficulty.ELITE:
                return eliteStaminaCost;
            case DungeonBase.EDungeonDifficulty.EPIC:
                return epicStaminaCost;
            default:
                return 0;
        }
    }
    

    /// <summary>
    /// The first dungeon the player has not completed, or the last one once all are completed. Last
    /// throws on an empty list, so the sequence needs at least one dungeon.
    /// </summary>
    public DungeonBase CurrentDungeon
    {
        get {
            foreach (DungeonBase d in dungeons)
            {
                if (!Session.Instance.Player.HasCompletedDungeon(d))
                {
                    return d;
                }
            }    
            return dungeons.Last();
        }
    }

    /// <summary>
    /// Checks only the THREE flag, the third normal star; returns the last dungeon when every
    /// dungeon has it.
    /// </summary>
    public DungeonBase GetFirstNonThreeStarred
    {
        get
        {
            foreach (DungeonBase d in dungeons)
            {
                if (!Session.Instance.Player.HasDungeonStar(d, DungeonManager.EDungeonStars.THREE))
                {
                    return d;
                }
            }
            return dungeons.Last();
        }
    }

    public string GetDisplayName()
    {
        return string.Format("{0}", dungeonSequenceName.Localise());
    }

    // Return the assigned Roman numberals for the specific dungeon sub level within the sequence
    public string GetRomanNumerals(DungeonBase dungeon)
    {
        // Stays 0 when the dungeon's Id is not found. Position 0 has no numeral, so that case
        // returns an empty string, as do positions past 20.
        int index = 0;
        for (int i = 0; i < dungeons.Count; i++)
        {
            if (dungeons[i].Id == dungeon.Id)
            {
                index = i + 1;
                break;
            }
        }

        if (romans.ContainsKey(index))
        {
            return romans[index];
        }

        return string.Empty;

    }
    
    public string GetDisplayName(DungeonBase dungeon, DungeonBase.EDungeonDifficulty difficulty)
    {
        // IndexOf matches by object, not Id. A dungeon not in the list gets position 0 and shows
        // as "0 - name"; position 3 gives "III - name", and position 21 falls back to digits as
        // "21 - name".
        int index = dungeons.IndexOf(dungeon) + 1;
        string name = dungeon.DungeonNameWithDifficulty(difficulty);
        if (romans.ContainsKey(index))
        {
            return string.Format("{0} - {1}", romans[index], name);
        }
        else
        {
            return string.Format("{0} - {1}", index, name);
        }
       
    }

    public Card.ECardElement GetDominantElement()
    {
        return element;
    }

    public int GetDungeonIndex(DungeonBase d)
    {
        // Matches by Id, so another instance of the same dungeon is also found; returns -1 when
        // the dungeon is absent.
        DungeonBase found = dungeons.Find(x => x.Id == d.Id);
        return found == null ? -1 : dungeons.IndexOf(found);
    }

    public bool IsChallengeDungeonSequence
    {
        get
        {
            // Compares Ids, so any instance carrying the challenge sequence's Id counts.
            return Challenges.Instance != null && Challenges.Instance.ActiveChallenge != null && Challenges.Instance.ActiveChallenge.DungeonSequence.Id == this.Id;
        }
    }
}
