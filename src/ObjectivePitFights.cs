/// <summary>
/// ObjectivePitFights counts every arena fight, won or lost, and guards Go against heroes on
/// cooldown; subclasses override the two handlers. ObjectivePitPoints instead keeps progress equal
/// to the arena score.
/// </summary>
public class ObjectivePitFights : ObjectiveBase
{
	public virtual int OnPitVictory()
	{
		return AddProgress(1);
	}

	public virtual int OnPitDefeat()
	{
		return AddProgress(1);
	}

	public override string Description
	{
		get
		{
			if (quantity > 1)
				return string.Format("Take part in {0} Arena fights".Localise("QS_ARENA_FIGHTS"), quantity);
			return ("Take part in an Arena fight".Localise("QS_ARENA_FIGHT"));
		}
	}

	public override void Go()
	{
		Quest quest = GetComponent<Quest>();
		// A specific-hero quest whose hero is on arena cooldown only queues a message box, along
		// with a check for the cooldown's end, and does not enter the arena.
		if (quest && quest.partyRequirement == Quest.PartyRequirement.SpecificArchetype && Pit.Instance && Pit.Instance.GetArchetypeCooldown(quest.archetype) > 0)
		{
			MessageBoxManager.Instance.Enqueue(
				()=>{
					return TeamOrderWindow.GetArchetypeCooldownString(quest.archetype);
				},
				true,
				new System.Collections.Generic.List<MessageBox.ButtonData>{new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)},
				()=>{return Pit.Instance.GetArchetypeCooldown(quest.archetype) <= 0;}
				);
			return;
		}
		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.KingsArena);
		Pit.Instance.PitQuest = quest;
	}
}

public class ObjectivePitPoints : ObjectivePitFights
{	
	public override int OnPitVictory()
	{
		// Passes the gap to Pit's score, e.g. score 120 with Progress 100 adds 20.
		return AddProgress(Pit.Instance.Score - Progress);
	}
	
	public override int OnPitDefeat()
	{
		return AddProgress(Pit.Instance.Score - Progress);
	}
	
	public override string Description
	{
		get
		{	
			return string.Format("Reach {0} points in the Arena".Localise("QS_ARENA_POINTS"), quantity);
		}
	}
}
