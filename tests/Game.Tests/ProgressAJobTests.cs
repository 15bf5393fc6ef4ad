using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static StartHelpers;

// The jobs of the progress area (onboarding, quests, daily quests, missions, milestones, progress events), each from its entry
// through src's own code; the server's side is checked on the server stand-in's record of the player.
[Collection("Engine")]
public class ProgressAJobTests
{
	// J1: a tutorial step that completes itself gives its reward, tells the server, and unlocks its follow-on, which a later
	// tutorial event completes.
	[Fact]
	public void TutorialStepCompletesRewardsAndUnlocksItsFollowOn()
	{
		Onboarding.InstantCompleteStep first = null;
		Onboarding.OnboardingReward next = null;
		Play(() =>
		{
			first = Example.Content<Onboarding.InstantCompleteStep>("Welcome");
			Gold(first.gameObject, 50);
			next = Example.Content<Onboarding.OnboardingReward>("Collect");
			next.Identifier = "Collected";
			first.FollowOnSteps.Add(next);
			Onboarding.OnboardingManager.Instance.steps.Add(first);
			Onboarding.OnboardingManager.Instance.unlockedSteps.Add(next);
		}, () =>
		{
			Assert.Equal(50, Session.Instance.Player.Gold);
			Onboarding.OnboardingManager.Instance.SendEvent("Collected");
			Frames(60);
			Assert.Equal(new[] { first.Id, next.Id }, ServerPlayer()["completedOnboardingSteps"].Select(x => (string)x).ToArray());
		});
	}

	// J3: at load the quest manager picks new quests within the category caps and tells the server; a game event then moves the
	// active quest's objective, and the server adds the gain.
	[Fact]
	public void QuestsAreActivatedWithinTheirCapAndProgressReachesTheServer()
	{
		Play(() =>
		{
			QuestManager.Instance.maxQuestsOfCategory[(int)Quest.ECategory.Explore] = 1;
			QuestManager.Instance.quests.Add(NameQuest("Name yourself", 1));
			QuestManager.Instance.quests.Add(NameQuest("Name yourself again", 1));
		}, () =>
		{
			Quest quest = QuestManager.Instance.ActiveQuests.Single();
			QuestManager.Instance.OnSetPlayerName();
			Frames(45);
			Assert.True(quest.Complete);
			var record = (JObject)ServerPlayer()["quests"];
			Assert.Equal(new[] { quest.Id }, record.Properties().Select(x => x.Name).ToArray());
			Assert.Equal(1, (int)record[quest.Id]["objectives"][quest.GetComponent<ObjectiveBase>().Id]["progress"]);
		});
	}

	// J4: collecting a finished quest gives its reward, completes it on the server and activates the quest that waited on it.
	[Fact]
	public void CollectingAQuestGivesItsRewardAndActivatesTheNextQuest()
	{
		Quest first = null, second = null;
		Play(() =>
		{
			QuestManager.Instance.maxQuestsOfCategory[(int)Quest.ECategory.Explore] = 2;
			first = NameQuest("Done", 0);
			Gold(first.gameObject, 30);
			second = NameQuest("Next", 1);
			second.prerequisiteQuests.Add(first);
			QuestManager.Instance.quests.Add(first);
			QuestManager.Instance.quests.Add(second);
		}, () =>
		{
			QuestManager.Instance.ActiveQuests.Single().CollectRewards();
			Frames(45);
			Assert.Equal(30, Session.Instance.Player.Gold);
			Assert.Contains(first.Id, QuestManager.Instance.CompletedQuests);
			Assert.Equal(new[] { second.Id }, QuestManager.Instance.ActiveQuests.Select(x => x.Id).ToArray());
			Assert.Equal(new[] { second.Id }, ((JObject)ServerPlayer()["quests"]).Properties().Select(x => x.Name).ToArray());
		});
	}

	// J6: a quest the player opens is marked as seen, here and on the server.
	[Fact]
	public void AnOpenedQuestIsMarkedAsSeen()
	{
		Play(() =>
		{
			QuestManager.Instance.maxQuestsOfCategory[(int)Quest.ECategory.Explore] = 1;
			QuestManager.Instance.quests.Add(NameQuest("Look", 1));
		}, () =>
		{
			Quest quest = QuestManager.Instance.ActiveQuests.Single();
			quest.MarkAsSeen();
			Frames(45);
			Assert.True((bool)ServerPlayer()["quests"][quest.Id]["Seen"]);
		});
	}

	// J8: with daily quests open, the loaded player's countdown runs out and today's set is asked of the server, whose countdown
	// to the next set then runs.
	[Fact]
	public void DailyQuestsAreRequestedWhenTheCountdownRunsOut()
	{
		Play(() => DailyQuests.Instance.dailyQuestsActive = true, () =>
		{
			var clock = Stopwatch.StartNew(); // the countdown runs on real seconds
			Example.Run(0, () => clock.Elapsed.TotalSeconds > 5 || DailyQuests.Instance.secondsToNextDailyQuests > 1);
			Assert.NotNull(DailyQuests.Instance.todayEasyQuests);
			Assert.True(DailyQuests.Instance.secondsToNextDailyQuests > 1);
		});
	}

	// J9: a mission the server assigned is loaded with the map, gold collected moves it on the server, and collecting it gives
	// its reward and ends it.
	[Fact]
	public void AMissionProgressesAndIsCollected()
	{
		Mission mission = null;
		Play(() =>
		{
			mission = Example.Content<Mission>("Collect gold");
			mission.missionType = Mission.Type.CollectGold;
			mission.quantity = 20;
			Gold(mission.gameObject, 5);
			MissionManager.Instance.missions.Add(mission);
		}, () =>
		{
			((JArray)ServerPlayer()["missions"]).Add(new JObject { ["configId"] = mission.Id, ["progress"] = 0 });
			Session.Instance.Player.PullMissions();
			Frames(15);
			Gold(new GameObject("Chest"), 20).GiveReward("dungeon");
			Frames(45);
			Assert.Equal(20, (int)ServerPlayer()["missions"].Single()["progress"]);
			MissionManager.Instance.CollectReward(mission.Id);
			Frames(45);
			Assert.Equal(25, Session.Instance.Player.Gold);
			Assert.Empty(MissionManager.Instance.ActiveMissions);
			Assert.Empty(ServerPlayer()["missions"]);
		});
	}

	// J11: a progress event added and shown pops up its screen on the front end canvas, handed the event.
	[Fact]
	public void AProgressEventPopsUpOnTheFrontEnd()
	{
		Play(() =>
		{
			// The popup's machine comes first on it, so it has started when the popup's Start sends Activate.
			var machine = Example.Content<StateMachine>("HireHeroPopup");
			GameObject popup = machine.gameObject;
			machine.FSM = popup.GetComponent<PlayMakerFSM>() ?? popup.AddComponent<PlayMakerFSM>();
			machine.FSM.Fsm = new HutongGames.PlayMaker.Fsm { Name = "Popup", StartState = "Inactive", States = new[] { new HutongGames.PlayMaker.FsmState("Inactive",
				new HutongGames.PlayMaker.FsmTransition("Activate", "Active")), new HutongGames.PlayMaker.FsmState("Active") } };
			popup.AddComponent<ProgressEventHireHero>();
			ProgressEvents.Instance.ui = Enumerable.Repeat(popup, 7).ToList();
		}, () =>
		{
			ProgressEvents.Instance.Add(new ProgressEvents.ProgressEventHireHero(Session.Instance.Player.Archetypes[0]));
			ProgressEvents.Instance.Show();
			Frames(3);
			GameObject shown = ProgressEvents.Instance.CurrentEventUI;
			Assert.Equal(FrontEnd.Instance.FrontEndCanvas.transform, shown.transform.parent);
			Assert.Equal("Active", shown.GetComponent<StateMachine>().CurrentState);
		});
	}

	// A quest of the Explore category whose one objective is to set the player's name (quantity times).
	static Quest NameQuest(string name, int quantity)
	{
		Quest q = Example.Content<Quest>(name);
		q.questName = name;
		q.questCategory = Quest.ECategory.Explore;
		var o = q.gameObject.AddComponent<ObjectiveSetPlayerName>();
		o.ResetId();
		o.quantity = quantity;
		return q;
	}

	static Reward Gold(GameObject go, int amount)
	{
		var r = go.AddComponent<Reward>();
		r.ResetId();
		r.rewardType = Reward.RewardType.Gold;
		r.baseAmountOffset = amount;
		return r;
	}

	// Boots a new device to the front end (configure() sets the scene's managers before the boot), then runs job().
	static void Play(Action configure, Action job)
	{
		StartHelpers.Play("ProgressAJobTests", job, () =>
		{
			QuestManager.Instance.maxQuestsOfCategory = new int[(int)Quest.ECategory.Num];
			configure();
		});
	}

	// Runs frames; the command queue goes out once a second.
	static void Frames(int n) { Example.Run(n); }

	static JObject ServerPlayer() { return Record().Data; }
}
