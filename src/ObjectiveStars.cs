/*
 * Base class for star objectives aimed at either a dungeon-sequence location or a dungeon at a
 * given difficulty, with type choosing between them. Dungeon and location references are saved in
 * config as strings through ConfigBase.Save and restored with ConfigBase.Load. The star events
 * return 0 here for subclasses to override. Go either sends the player to a matching dungeon or
 * sequence or lets onboarding handle the request.
 */
using UnityEngine;

public abstract class ObjectiveStars : ObjectiveBase
{
	public EType type;

    protected class ObjectiveStarsConfig : ObjectiveConfig
    {
        [Newtonsoft.Json.JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
        public EType type;
        public string dungeon;
        public string location;
    }

	[AdvancedInspector.Inspect("IsDungeon")]
	public Dungeon dungeon;

	[AdvancedInspector.Inspect("IsLocation")]
	public DungeonSequence location;

	/// <summary>
	/// Every type other than Location counts as a dungeon type, so all three difficulties show the
	/// dungeon field.
	/// </summary>
	private bool IsDungeon()
	{
		return !IsLocation();
	}

	private bool IsLocation()
	{
		return type == EType.Location;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null) o = new ObjectiveStarsConfig();
		base.GetConfig(ref o);
		ObjectiveStarsConfig h = (ObjectiveStarsConfig)o;
		h.type = type;
		h.dungeon = ConfigBase.Save(this.dungeon);
		h.location = ConfigBase.Save(this.location);
	}
	
	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		ObjectiveStarsConfig h = (ObjectiveStarsConfig)o;
		type = h.type;
		dungeon = ConfigBase.Load<Dungeon>(h.dungeon);
		location = ConfigBase.Load<DungeonSequence>(h.location);
	}

    public override void ApplyConfigPatches()
    {
        if (ConfigPatchManager.Instance != null) ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveStarsConfig>(this);
    }

	public enum EType
	{
		Location, 
		NormalDungeon, 
		EliteDungeon, 
		EpicDungeon,
	}

    /// <summary>
    /// Location has no difficulty and falls through to NORMAL, as does any unlisted value.
    /// </summary>
    protected DungeonBase.EDungeonDifficulty ConvertDungeonType(EType type)
    {
        switch (type)
        {
            case EType.NormalDungeon:
                return DungeonBase.EDungeonDifficulty.NORMAL;
            case EType.EliteDungeon:
                return DungeonBase.EDungeonDifficulty.ELITE;
            case EType.EpicDungeon:
                return DungeonBase.EDungeonDifficulty.EPIC;
        }

        return DungeonBase.EDungeonDifficulty.NORMAL;
    }

	public virtual int OnRefreshStarCount()
	{
		return 0;
	}

	public virtual int OnCollectStars(DungeonBase collect_dungeon, int stars)
	{
		return 0;
	}

	public override void Go()
	{
		// If SendEvent returns true, the quest UI's state machine receives Quit and no navigation
		// happens.
		if (Onboarding.OnboardingManager.Instance.SendEvent("ObjectiveOpenDungeon"))
		{
            Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		}
		else
		{
			if (type == EType.Location)
			{
				// Unity's bool test on the sequence is false when it is null or destroyed; in that
				// case the general picker opens with SetUpTeam as its callback.
				if (location)
                {
                    // Opens the sequence only if its first dungeon is open on NORMAL, which
                    // requires dungeons to hold at least one entry; otherwise nothing happens.
                    if (Singleton<DungeonManager>.Instance.IsDungeonOpen(location.dungeons[0], DungeonBase.EDungeonDifficulty.NORMAL))
                    {
                        // The sequence is stored on FrontEnd, and OpenDungeon then receives the
                        // value read back from there.
                        FrontEnd.Instance.DungeonSequence = location;
                        Singleton<WorldMap>.Instance.OpenDungeon(FrontEnd.Instance.DungeonSequence, null);
                    }
                }
                else
                {
                    GoToRelevantDungeonUI.Open(() =>
                    {
                        SetUpTeam();
                    });
                }
			}
			else
			{
				DungeonBase.EDungeonDifficulty difficulty = ConvertDungeonType(type);

                // The picker's filter keeps dungeons at the converted difficulty, narrowed to the
                // configured dungeon's Id when one is set.
                if (dungeon)
                {
                    GoToRelevantDungeonUI.Open(() =>
                    {
                        SetUpTeam();
                    },
                        (d, diff) => diff == difficulty && d.Id == dungeon.Id);
                }
                else
                {
                    GoToRelevantDungeonUI.Open(() =>
                    {
                        SetUpTeam();
                    },
                        (d, diff) => diff == difficulty);
                }
			}
		}
	}
}
