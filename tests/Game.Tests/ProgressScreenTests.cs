using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The progress jobs that need screens and content of the start (example/ProgressScreens.cs), each from the handler the front end calls.
[Collection("Engine")]
public class ProgressScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("ProgressScreenTests");
	readonly StringWriter errors = new StringWriter();
	readonly TextWriter stderr = Console.Error;

	public ProgressScreenTests()
	{
		Console.SetError(errors);
	}

	public void Dispose()
	{
		Console.SetError(stderr);
		Stop(prefs);
	}

	// Boots a new device to the front end (configure() sets the first scene's managers before the boot).
	void Boot(Action configure = null)
	{
		StartHelpers.Boot(prefs, () =>
		{
			QuestManager.Instance.maxQuestsOfCategory = new int[(int)Quest.ECategory.Num];
			if (configure != null) configure();
		});
	}

	static string State(Component c) { return c.GetComponent<StateMachine>().CurrentState; }

	static JObject ServerPlayer() { return Record().Data; }

	// The new player's map introduces the arena once its fame level is reached: its popup comes up at the
	// arena's building on the front end's canvas; closed by the back key, the Gauntlet's comes up at its building; the server keeps both.
	[Fact]
	public void TheMapIntroducesTheArenaThenTheGauntletAtTheirBuildings()
	{
		Boot();
		Func<ProgressEvents.ProgressEventLocation> shown = () => (ProgressEvents.ProgressEventLocation)ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventLocationUI>().ProgressEvent;
		var popup = ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventLocationUI>();
		Assert.Equal(FrontEnd.MapLocation.KingsArena, shown().location);
		Assert.Equal(FrontEnd.MapLocation.KingsArena, shown().locationObject.GetComponent<MapLocation>().location);
		Assert.Equal("Active", State(popup));
		Assert.Equal(FrontEnd.Instance.FrontEndCanvas.transform, popup.transform.parent);

		Engine.TapKey(KeyCode.Escape);
		Until(() => ProgressEvents.Instance.CurrentEventUI && ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventLocationUI>() && shown().location != FrontEnd.MapLocation.KingsArena);
		Assert.Equal(FrontEnd.MapLocation.DoomTower, shown().locationObject.GetComponent<MapLocation>().location);
		lock (GameServer.Server.World) Assert.Equal(new[] { "arena", "gauntlet" }, ServerPlayer()["introducedLocations"].Select(x => (string)x).Take(2));
	}

	// The new player's first start: each popup the front end shows (the map's introductions) closes from its own button, and with the
	// last one closed the side buttons, which hide while one shows, come back.
	[Fact]
	public void EachPopupOfTheFirstStartClosesFromItsButton()
	{
		StartHelpers.Boot(prefs);
		var shown = new List<string>();
		while (ProgressEvents.Instance.IsShowing())
		{
			Until(() => ProgressEvents.Instance.CurrentEventUI != null && State(ProgressEvents.Instance.CurrentEventUI.transform) == "Active");
			GameObject popup = ProgressEvents.Instance.CurrentEventUI;
			Assert.False(FrontEnd.Instance.inventorySideButton.activeInHierarchy);
			var location = popup.GetComponent<ProgressEventUI>().ProgressEvent as ProgressEvents.ProgressEventLocation;
			shown.Add(location != null ? location.locationObject.name : popup.name);
			Tap(popup.GetComponentsInChildren<Button>().Single(b => b.name == "Close"));
			Until(() => popup == null);
		}
		Assert.Contains("KingsArena", shown);
		Assert.Contains("Guild", shown);
		Until(() => FrontEnd.Instance.inventorySideButton.activeInHierarchy);
	}

	// From the quest screen's achievements list, its quests tab goes back to the quests; the back button then closes the screen from
	// the achievements list.
	[Fact]
	public void TheAchievementsListGoesBackByItsTabAndClosesByItsBackButton()
	{
		QuestUI quests = OpenAchievements();
		Until(() => State(quests) == "AchievementList" && quests.QuestsTab.activeInHierarchy);
		Tap(quests.QuestsTab.GetComponent<Button>());
		Until(() => State(quests) == "QuestList" && quests.questList.activeInHierarchy && !quests.achievementsList.activeInHierarchy);

		Tap(quests.AchievementTab.GetComponent<Button>());
		Until(() => State(quests) == "AchievementList" && quests.backButton.gameObject.activeInHierarchy);
		Tap(quests.backButton);
		Until(() => State(quests) == "Inactive" && !quests.ui.activeInHierarchy);
	}

	// Boots, closes the map's introductions (which hide the side buttons), opens the quest screen from its side button and taps its
	// achievements tab.
	QuestUI OpenAchievements()
	{
		StartHelpers.Boot(prefs);
		DismissPopups();
		QuestUI quests = QuestUI.Instance;
		Until(() => FrontEnd.Instance.missionsSideButton.activeInHierarchy);
		Tap(FrontEnd.Instance.missionsSideButton.GetComponent<Button>());
		Until(() => State(quests) == "QuestList" && quests.AchievementTab.activeInHierarchy);
		Tap(quests.AchievementTab.GetComponent<Button>());
		return quests;
	}

	static Reward Gold(GameObject go, int amount)
	{
		var r = Example.Content<Reward>(go);
		r.rewardType = Reward.RewardType.Gold;
		r.baseAmountOffset = amount;
		return r;
	}

	// The start's achievement (name yourself) is finished by play, a name typed through the profile's change-name
	// button; the quest screen shows the achievements tab (its tutorial step done at the first front end), where the achievement's
	// row collects it in place: its gold is given, the server completes it, and the list no longer holds it.
	[Fact]
	public void AnAchievementIsCollectedInItsTab()
	{
		StartHelpers.Boot(prefs);
		QuestFromStartTests.Name("Ada");
		QuestUI quests = QuestUI.Instance;
		Until(() => State(quests) == "QuestList" && quests.AchievementTab.activeInHierarchy);
		Tap(quests.AchievementTab.GetComponent<Button>());
		Until(() => State(quests) == "AchievementList" && quests.achievementsList.GetComponentInChildren<AchievementButton>() != null);
		var row = quests.achievementsList.GetComponentInChildren<AchievementButton>();
		Assert.Equal("first_steps", row.Quest.Id);
		int gold = Session.Instance.Player.Gold;
		Tap(row.collectButton);
		Assert.Equal("first_steps", (string)Sent("complete_quest")["quest"]);
		Assert.Equal(gold + 15, Session.Instance.Player.Gold);
		Until(() => { lock (GameServer.Server.World) return ServerPlayer()["completedQuests"].Any(q => (string)q == "first_steps"); });
		Assert.Equal("AchievementList", State(quests));
		Assert.Null(quests.achievementsList.GetComponentInChildren<AchievementButton>());
		Assert.DoesNotContain("Exception", errors.ToString());
	}

	// An unfinished achievement's details (a tap on its row in the tab) show its progress and offer "Go", which takes
	// the player to its place: for a name, the profile.
	[Fact]
	public void AnAchievementsGoButtonOpensItsPlace()
	{
		QuestUI quests = OpenAchievements();
		Until(() => State(quests) == "AchievementList" && quests.achievementsList.GetComponentInChildren<AchievementButton>() != null);
		Tap(quests.achievementsList.GetComponentInChildren<AchievementButton>().GetComponent<Button>());
		Assert.Equal("AchievementDetails", State(quests));
		Assert.Equal("0/1", quests.AchievementProgress.text);
		Tap(quests.AchievementGoButton);
		Until(() => State(PlayerProfileUI.Instance) == "Active");
	}
}
