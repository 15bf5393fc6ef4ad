/*
 * Decides which dungeon sequences and dungeons the player may enter, and totals their stars, from
 * the completed dungeons, onboarding steps and star flags held on the Session player. Start clones
 * each configured sequence under this object. OpenDungeonSequences later reads those children,
 * filters them by lock dungeon and close step, appends any active challenge sequence and caches
 * the result. The other queries walk that open list: GetOpenDungeons applies the per-difficulty
 * unlock chain, and IsDungeonOpen, OpenDungeons and the star methods build on it.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

public class DungeonManager : Singleton<DungeonManager>, IConfigResource
{
    /// <summary>
    /// Each value is one bit, so a dungeon's stars combine into one int. Bits 0-2 are normal, 3-5
    /// elite and 6-8 epic, and GetDungeonSequenceStars relies on that order when it tests bits by
    /// position.
    /// </summary>
    public enum EDungeonStars
    {
        ONE = 0x1,
        TWO = 0x2,
        THREE = 0x4,
        ELITE_ONE = 0x8,
        ELITE_TWO = 0x10,
        ELITE_THREE = 0x20,
        EPIC_ONE = 0x40,
        EPIC_TWO = 0x80,
        EPIC_THREE = 0x100
    }

    /// <summary>
    /// Only sequence Ids are saved.
    /// </summary>
    private class DungeonManagerConfig : ConfigBase
    {
        public List<string> dungeonSequences = new List<string>();
    }

    public List<DungeonSequence> dungeonSequences;

    public bool allDungeonsAvailable;


    [SerializeField]
    private ConfigId configId;

    /// <summary>
    /// Writes the Id of each entry in the serialized list; the active challenge sequence is not in
    /// that list, so it is not saved.
    /// </summary>
    public void GetConfig(ref ConfigBase o)
    {
        o = new DungeonManagerConfig();
        DungeonManagerConfig c = o as DungeonManagerConfig;
        dungeonSequences.ForEach(delegate(DungeonSequence x)
        {
            c.dungeonSequences.Add(x.Id);
        });
    }

    public void LoadConfig(object o)
    {
    }

    /// <summary>
    /// Null until a ConfigId has been assigned, for example by ResetId.
    /// </summary>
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

    /// <summary>
    /// Unity calls Reset when the component is added or reset in the editor, which gives this
    /// manager a fresh Id.
    /// </summary>
    void Reset()
    {
        ResetId();
    }

	/// <summary>
	/// OpenDungeonSequences finds these clones, not the entries of dungeonSequences, among this
	/// object's children. It should be read only after Start has run; before that it would find no
	/// children and cache a list holding at most the challenge sequence.
	/// </summary>
	void Start () 
	{
        foreach (DungeonSequence dungeonSequence in dungeonSequences)
        {
            GameObject gameobject = Instantiate<GameObject>(dungeonSequence.gameObject);
            gameobject.transform.SetParent(this.transform);
        }
    }
    
    /// <summary>
    /// Returns a new list on each call: the serialized sequences, plus the active challenge's
    /// sequence at the end. Indexes below dungeonSequences.Count therefore match the serialized
    /// list.
    /// </summary>
    public List<DungeonSequence> DungeonSequences
    {
        get
        {
            List<DungeonSequence> list = new List<DungeonSequence>(dungeonSequences);
            if (Challenges.Instance != null && Challenges.Instance.ActiveChallenge != null)
            {
                list.Add(Challenges.Instance.ActiveChallenge.dungeonSequence);
            }
            return list;
        }
    }

    /// <summary>
    /// Filled on the first read of OpenDungeonSequences and reused afterwards. Nothing here clears
    /// it, so setting it to null is what makes the next read rebuild it from the player's current
    /// progress.
    /// </summary>
    public List<DungeonSequence> CachedOpenDungeonSequences { get; set; }

    public List<DungeonSequence> OpenDungeonSequences
    {
        get
        {
            // Skips both the filter and the cache, returning every sequence, including the
            // challenge one.
            if (allDungeonsAvailable)
            {
                return DungeonSequences;
            }

            if (CachedOpenDungeonSequences == null)
            {
                CachedOpenDungeonSequences = new List<DungeonSequence>();
                for (int i = 0; i < transform.childCount; ++i)
                {
                    Transform child = transform.GetChild(i);
                    DungeonSequence sequence = child.GetComponent<DungeonSequence>();
                    // A sequence opens when it has no lock dungeon or the player has completed
                    // that dungeon. A sequence with a close step is still dropped once that
                    // onboarding step is completed or onboarding is skipped.
                    if (sequence.dungeonLock == null || Session.Instance.Player.CompletedDungeons.Contains(sequence.dungeonLock.Id))
                    {
                        if (sequence.stepClose != null && (Session.Instance.Player.CompletedOnboardingSteps.Contains(sequence.stepClose.Id) || Onboarding.OnboardingManager.Instance.SkipOnboarding))
                        {
                            continue;
                        }
                        CachedOpenDungeonSequences.Add(sequence);

                    }
                }
                if (Challenges.Instance != null && Challenges.Instance.ActiveChallenge != null)
                {
                    CachedOpenDungeonSequences.Add(Challenges.Instance.ActiveChallenge.DungeonSequence);
                }
            }

            return CachedOpenDungeonSequences;
        }
    }

    /// <summary>
    /// True when the sequence's lock dungeon belongs to some open sequence, so the lock can be
    /// reached; dungeons are matched by object, not by Id.
    /// </summary>
    public bool IsAbleToBeUnlocked(DungeonSequence sequence)
    {
        List<DungeonSequence> OpenSequences = OpenDungeonSequences;
        foreach (DungeonSequence s in OpenSequences)
        {
            foreach (DungeonBase d in s.dungeons)
            {
                if (d == sequence.dungeonLock)
                {
                    return true;
                }
            }
        }
        return false;

    }

    // List of all the open dungeons from all open dungeon sequences
    public List<DungeonBase> OpenDungeons(DungeonBase.EDungeonDifficulty difficulty)
    {
        List<DungeonBase> list = new List<DungeonBase>();

        foreach (DungeonSequence s in OpenDungeonSequences)
        {
            list.AddRange(GetOpenDungeons(s, difficulty));
        }
        return list;
    }

    // List of the open dungeons in the dungeon sequence including zero if there are no open dungeons
    public List<DungeonBase> GetOpenDungeons(DungeonSequence sequence, DungeonBase.EDungeonDifficulty difficulty)
    {
        List<DungeonBase> open = new List<DungeonBase>();
        // Contains matches the sequence object itself, not its Id, so callers must pass an
        // instance held in OpenDungeonSequences; a sequence that is not open yields an empty list.
        if (!OpenDungeonSequences.Contains(sequence))
        {
            return open;
        }

        List<DungeonBase> dungeons = new List<DungeonBase>();
        dungeons.AddRange(sequence.dungeons);

        for(int i = 0; i < dungeons.Count; ++i)
        {
            // With allDungeonsAvailable, every dungeon opens at any difficulty.
            if (allDungeonsAvailable)
            {
                open.Add(dungeons[i]);
                continue;
            }

            // Last dungeon in the sequence
            DungeonBase previousDungeon = dungeons[dungeons.Count - 1];
            // previousDungeon holds the sequence's last dungeon, so completing it is what opens
            // index 0 on elite. Example with three dungeons, all completed and only the first
            // holding ELITE_ONE: ELITE opens indexes 0 and 1, while EPIC opens nothing because the
            // third lacks ELITE_ONE.
            switch (difficulty)
            {
                case DungeonBase.EDungeonDifficulty.NORMAL:
                    // First or previous was completed
                    if (i == 0 || Session.Instance.Player.CompletedDungeons.Contains(dungeons[i - 1].Id))
                    {
                        open.Add(dungeons[i]);
                    }
                    break;

                case DungeonBase.EDungeonDifficulty.ELITE:
                    // This is the first in the sequence and the last dungeon in the sequence was completed
                    // OR This is not the first in the sequence and the previous one has the star in this difficulty
                    if (i == 0 && Session.Instance.Player.CompletedDungeons.Contains(previousDungeon.Id) ||
                        i > 0 && Session.Instance.Player.HasDungeonStar(dungeons[i - 1], EDungeonStars.ELITE_ONE))
                    {
                        open.Add(dungeons[i]);
                    }
                    break;

                case DungeonBase.EDungeonDifficulty.EPIC:
                    // This is the first in the sequence and the last dungeon in the sequence was completed and has an ELITE star
                    // OR This is not the first in the sequence and the previous one has the star in this difficulty
                    if (i == 0 && Session.Instance.Player.CompletedDungeons.Contains(previousDungeon.Id) && Session.Instance.Player.HasDungeonStar(previousDungeon, EDungeonStars.ELITE_ONE) ||
                        i > 0 && Session.Instance.Player.HasDungeonStar(dungeons[i - 1], EDungeonStars.EPIC_ONE))
                    {
                        open.Add(dungeons[i]);
                    }
                    break;

            }
        }

        return open;
    }

    /// <summary>
    /// Matches by Id and recomputes GetOpenDungeons for each open sequence until one of them holds
    /// d.
    /// </summary>
    public bool IsDungeonOpen(DungeonBase d, DungeonBase.EDungeonDifficulty difficulty)
    {
        foreach (DungeonSequence s in OpenDungeonSequences)
        {
            if (GetOpenDungeons(s, difficulty).Find(delegate(DungeonBase x)
            {
                return x.Id == d.Id;
            }) != null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Returns the player's raw star bitmask for d, not a count; returns 0 when d is in no open
    /// sequence.
    /// </summary>
    public int GetDungeonStars(DungeonBase d)
    {
        for (int i = 0; i < OpenDungeonSequences.Count; i++)
        {
            DungeonSequence s = OpenDungeonSequences[i];
            for (int j = 0; j < s.dungeons.Count; j++)
            {
                DungeonBase dungeon = s.dungeons[j];
                if (dungeon.Id == d.Id)
                {
                    return Session.Instance.Player.GetDungeonStars(d);
                }
            }
        }
        return 0;
    }

    /// <summary>
    /// Counts the set star bits across the dungeons of ds and sets total to the number of possible
    /// stars. Example with nine flags per dungeon: masks 0x7 and 0x1 on two dungeons give 4 stars
    /// out of 18. Both are 0 when ds is not open.
    /// </summary>
    public int GetDungeonSequenceStars(DungeonSequence ds, ref int total)
    {
        int stars = 0;
        total = 0;

        int numStarsInSequence = System.Enum.GetValues(typeof(EDungeonStars)).Length;
        if (ds != null)
        {
            // The three highest bits are the epic stars, so subtracting 3 limits the bit loop to
            // normal and elite stars, which is 6 per dungeon.
            if (ds.lockHighestDifficulty)
                numStarsInSequence -= 3;
        }

        for (int i = 0; i < OpenDungeonSequences.Count; i++)
        {
            DungeonSequence s = OpenDungeonSequences[i];

            if (s.Id == ds.Id)
            {
                for (int j = 0; j < s.dungeons.Count; j++)
                {
                    DungeonBase dungeon = s.dungeons[j];
                    int val = Session.Instance.Player.GetDungeonStars(dungeon);
                    total += numStarsInSequence;
                    for (int n = 0; n < numStarsInSequence; n++)
                    {
                        if ((val & (1 << n)) != 0)
                        {
                            stars++;
                        }
                    }
                }

            }
        }

        return stars;

    }

    /// <summary>
    /// Searches DungeonSequences, open or not and including the challenge one, matching the dungeon
    /// by Id; returns null when no sequence contains it.
    /// </summary>
    public DungeonSequence GetSequence(DungeonBase d)
    {
        foreach (DungeonSequence s in DungeonSequences)
        {
            if (s.dungeons.Find(delegate(DungeonBase x)
            {
                return x.Id == d.Id;
            }) != null)
            {
                return s;
            }
        }
        return null;
    }

    /// <summary>
    /// The index refers to DungeonSequences, so a matched challenge sequence gets
    /// dungeonSequences.Count; returns -1 when no Id matches.
    /// </summary>
    public int GetDungeonSequenceIndex(DungeonSequence s)
    {
        DungeonSequence found = DungeonSequences.Find(x => x.Id == s.Id);
        return found == null ? -1 : DungeonSequences.IndexOf(found);
    }
}
