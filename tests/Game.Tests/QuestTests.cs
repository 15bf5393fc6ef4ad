using System.Collections.Generic;
using UnityEngine;
using Xunit;

[Collection("Engine")]
public class QuestTests
{
	// src/MilestoneRewardsController.cs: the milestone bar fills by milestones passed plus the share of the next one,
	// and stays full once the score is past the last milestone instead of shrinking back.
	[Fact]
	public void MilestoneBarFillsAndStaysFullPastTheLastMilestone()
	{
		Engine.Reset();
		var go = new GameObject("Gauntlet");
		var milestones = new List<MilestoneReward>();
		foreach (int score in new[] { 10, 20, 30 })
		{
			var m = new GameObject("Milestone").AddComponent<MilestoneReward>();
			m.score = score;
			milestones.Add(m);
		}
		var controller = go.AddComponent<MilestoneRewardsController>();
		controller.Initialise(milestones, 0, 40, false);

		Assert.Equal(0.5f, controller.GetProgress(15f), 4);
		Assert.Equal(1f, controller.GetProgress(30f), 4);
		Assert.Equal(1f, controller.GetProgress(35f), 4);
	}

	// src/DailyQuests.cs: a daily quest subcategory without rewards gives an empty list, so the board shows no rewards
	// for it instead of failing when the quest is selected.
	[Fact]
	public void DailyQuestSubcategoryWithoutRewardsHasAnEmptyList()
	{
		Engine.Reset();
		var daily = new GameObject("DailyQuests").AddComponent<DailyQuests>();
		daily.dailyQuestRewards = new List<DailyQuests.DailyQuestRewards>();
		for (int i = 0; i <= (int)Quest.ESubcategory.CompleteAll; i++)
			daily.dailyQuestRewards.Add(new DailyQuests.DailyQuestRewards());

		Assert.Empty(daily.GetRewards(Quest.ESubcategory.OpenFreePack));
	}

	// src/ObjectiveTrainArchetype.cs: a training quest with no party requirement counts the training of any hero, so it can
	// be completed.
	[Fact]
	public void TrainingAnyHeroCountsWithoutAPartyRequirement()
	{
		Engine.Reset();
		var go = new GameObject("TrainQuest");
		go.AddComponent<Quest>().partyRequirement = Quest.PartyRequirement.None;
		var objective = go.AddComponent<ObjectiveTrainArchetype>();
		objective.quantity = 1;

		Assert.Equal(1, objective.OnTrainArchetype(new GameObject("Hero").AddComponent<Archetype>()));
		Assert.True(objective.Complete);
	}
}
