using System;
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
			QuestFromStartTests.Name("Ada"); // the profile's change-name button and the keyboard
			Frames(45);
			Assert.True(quest.Complete);
			var record = (JObject)ServerPlayer()["quests"];
			Assert.Equal(new[] { quest.Id }, record.Properties().Select(x => x.Name).ToArray());
			Assert.Equal(1, (int)record[quest.Id]["objectives"][quest.GetComponent<ObjectiveBase>().Id]["progress"]);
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
