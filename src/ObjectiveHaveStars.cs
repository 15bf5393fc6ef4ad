/*
 * Recounts the stars a player holds and brings quest progress to that total. Each dungeon's stars
 * are a bitmask read from the player, and CountStars pulls one difficulty's three bits out of it.
 * OnRefreshStarCount picks the scope from type: a location, or every open dungeon, over all
 * difficulties, or else one difficulty for one dungeon or for every dungeon open at it.
 * Description builds a localisation key from the same fields.
 */
using System;
using System.Linq;
using UnityEngine;

public class ObjectiveHaveStars : ObjectiveStars
{
	/// <summary>
	/// Both arguments are ignored; progress comes from a full recount of the player's stored stars.
	/// </summary>
	public override int OnCollectStars(DungeonBase collect_dungeon, int stars)
	{
	    return this.OnRefreshStarCount();
	}

    public override int OnRefreshStarCount()
    {
        int starsCollected = 0;

        // Location mode counts every difficulty of each dungeon; with no location set it spans all
        // sequences.
        if (this.type == ObjectiveStars.EType.Location)
        {
            if (this.location)
            {
                foreach (DungeonBase currentDungeon in this.location.dungeons)
                {
                    foreach (DungeonBase.EDungeonDifficulty currentDifficulty in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                        starsCollected += this.CountStars(Session.Instance.Player.GetDungeonStars(currentDungeon), currentDifficulty);
                }
            }
            else
            {
                foreach (DungeonSequence currentSequence in DungeonManager.Instance.dungeonSequences)
                {
                    foreach (DungeonBase currentDungeon in currentSequence.dungeons)
                    {
                        // Without a location, a dungeon is included only if it is open on NORMAL,
                        // yet all of its difficulties are then counted.
                        if (DungeonManager.Instance.IsDungeonOpen(currentDungeon, DungeonBase.EDungeonDifficulty.NORMAL))
                        {
                            foreach (DungeonBase.EDungeonDifficulty currentDifficulty in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>())
                                starsCollected += this.CountStars(Session.Instance.Player.GetDungeonStars(currentDungeon), currentDifficulty);
                        }
                    }
                }
            }
        }
        else
        {
            // Any other type names a single difficulty, and only that difficulty's bits are
            // counted.
            DungeonBase.EDungeonDifficulty currentDifficulty = this.ConvertDungeonType(this.type);

            if (this.dungeon)
                starsCollected = this.CountStars(Session.Instance.Player.GetDungeonStars(this.dungeon), currentDifficulty);
            else
            {
                foreach (DungeonSequence currentSequence in DungeonManager.Instance.dungeonSequences)
                {
                    foreach (DungeonBase currentDungeon in currentSequence.dungeons)
                    {
                        if (DungeonManager.Instance.IsDungeonOpen(currentDungeon, currentDifficulty))
                            starsCollected += this.CountStars(Session.Instance.Player.GetDungeonStars(currentDungeon), currentDifficulty);
                    }
                }
            }
        }

        // Passes the change from the stored Progress, so progress ends at the recounted total: 7
        // stars counted with Progress 5 passes 2, and an unchanged count passes 0.
        return this.AddProgress(starsCollected - this.Progress);
    }

    /// <summary>
    /// Each difficulty owns three consecutive bits of the mask: NORMAL bits 0-2, ELITE 3-5, EPIC
    /// 6-8; any other difficulty value leaves the offset at 0.
    /// </summary>
    private int CountStars(int stars, DungeonBase.EDungeonDifficulty difficulty)
    {
        int starCount = 0;
        int offset = 0;

        switch (difficulty)
        {
            case DungeonBase.EDungeonDifficulty.NORMAL:
                offset = 0;
                break;

            case DungeonBase.EDungeonDifficulty.ELITE:
                offset = 3;
                break;

            case DungeonBase.EDungeonDifficulty.EPIC:
                offset = 6;
                break;
        }

        // Counts the set bits in the window; for stars 43 (bits 0, 1, 3 and 5) NORMAL gives 2,
        // ELITE 2 and EPIC 0.
        for (int i = offset; i < offset + 3; ++i)
        {
            int mask = 1 << i;
            if ((stars & mask) > 0)
                ++starCount;
        }

        return starCount;
    }

    public override string Description
    {
        get
        {
            if (this.type == ObjectiveStars.EType.Location)
            {
                if (this.location)
                {
                    return string.Format("QS_HAVE_STARS_LOCATION".Localise(), this.quantity, this.location.dungeonSequenceName.Localise());
                }
            }
            else
            {
                string description = string.Empty;
                string difficultyName = string.Empty;
                DungeonBase.EDungeonDifficulty currentDifficulty = this.ConvertDungeonType(this.type);

                if (this.dungeon)
                {
                    // NORMAL uses the bare dungeon key; other difficulties add a suffix, e.g.
                    // ELITE gives QS_HAVE_STARS_DUNGEON_ELITE.
                    if (currentDifficulty != DungeonBase.EDungeonDifficulty.NORMAL)
                        difficultyName = "_" + currentDifficulty.ToString();
                    description = string.Format("QS_HAVE_STARS_DUNGEON{0}", difficultyName);
                    return string.Format(description.Localise(), quantity, dungeon.dungeonName.Localise());
                }
                
                // Without a dungeon the suffix is always added, so NORMAL gives
                // QS_HAVE_STARS_NORMAL.
                difficultyName = "_" + currentDifficulty.ToString();
                description = string.Format("QS_HAVE_STARS{0}", difficultyName);
                return string.Format(description.Localise(), quantity);
            }

            // Reached only in location mode when no location is set.
            return string.Empty;
        }
    }
}
