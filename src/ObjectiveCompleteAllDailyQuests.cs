using UnityEngine;

/// <summary>
/// Counts the other daily quests completed today; DailyQuestsUI sets quantity to their number.
/// </summary>
public class ObjectiveCompleteAllDailyQuests : ObjectiveBase
{
	public override string Description
	{
		get
		{
			return "Complete all daily quests".Localise("QS_COMPLETE_ALL_DAILY_QUESTS");
		}
	}

	public int OnDailyQuestCompleted()
	{
		return AddProgress(1);
	}

	/// <summary>
	/// The daily quest board that shows this objective has no go button for it.
	/// </summary>
	public override void Go()
	{
	}
}
