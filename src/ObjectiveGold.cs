using UnityEngine;

/// <summary>
/// Base for gold objectives; Quest passes every gold gain to OnCollectGold, and 0 when the quest
/// is refreshed.
/// </summary>
public abstract class ObjectiveGold : ObjectiveBase
{
	public virtual int OnCollectGold(int amount)
	{
		return AddProgress(amount);
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(() => { SetUpTeam(); });
	}
}
