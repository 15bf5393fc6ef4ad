/*
 * Quest objective counting dungeon completions, optionally limited to one dungeon. The dungeon
 * reference goes into config as a saved string: GetConfig writes it with ConfigBase.Save and
 * LoadConfig restores it with ConfigBase.Load, each after the base class handles its own fields.
 * Go opens the dungeon picker, filtered to the chosen dungeon when there is one.
 */
using UnityEngine;

/// <summary>
/// Counts completed dungeons, raids included; with specificDungeon set only that dungeon counts.
/// </summary>
public class ObjectiveCompleteDungeon : ObjectiveBase
{
	protected class ObjectiveCompleteDungeonConfig : ObjectiveBase.ObjectiveConfig
	{
		public string specificDungeon;
	}

	public DungeonBase specificDungeon;

	public override void GetConfig(ref ConfigBase o)
	{
		// Creates this config type only when the caller passes none, so a config a subclass
		// allocated first is kept and base.GetConfig fills the shared fields.
		if (o == null) o = new ObjectiveCompleteDungeonConfig();

		base.GetConfig(ref o);

		ObjectiveCompleteDungeonConfig c = o as ObjectiveCompleteDungeonConfig;
		c.specificDungeon = ConfigBase.Save(specificDungeon);
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);

		ObjectiveCompleteDungeonConfig c = o as ObjectiveCompleteDungeonConfig;
		specificDungeon = ConfigBase.Load<DungeonBase>(c.specificDungeon);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveCompleteDungeonConfig>(this);
		}
	}

	public override string Description
	{
		get
		{
			if (specificDungeon)
				return string.Format("Complete {0} x{1}".Localise("QS_COMPLETE_SPECIFIC_DUNGEON"), specificDungeon.dungeonName.Localise(), quantity);

			return string.Format("Complete {0} dungeons".Localise("QS_COMPLETE_DUNGEONS"), quantity);
		}
	}

	public int OnDungeonComplete(DungeonBase d, bool raided)
	{
		// Matches by Id rather than by reference, and raided is not read, so a raid counts like a
		// normal clear; a null d counts only when no dungeon is required.
		if (specificDungeon == null || (d != null && d.Id == specificDungeon.Id))
			return AddProgress(1);

		return 0;
	}

	public override void Go()
	{
		if (specificDungeon)
			GoToRelevantDungeonUI.Open(() => { SetUpTeam(); }, (DungeonBase d, DungeonBase.EDungeonDifficulty diff) => d.Id == specificDungeon.Id);
		else
			GoToRelevantDungeonUI.Open(() => { SetUpTeam(); });
	}
}
