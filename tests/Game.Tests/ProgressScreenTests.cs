using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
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

	// The front end: a quest that completes opens the quest screen, and the map's and screens' every-frame checks run clean.
	[Fact]
	public void ACompletedQuestOpensTheQuestScreenOnACleanFrontEnd()
	{
		Boot(() =>
		{
			QuestManager.Instance.maxQuestsOfCategory[(int)Quest.ECategory.Explore] = 1;
			Quest q = Example.Content<Quest>("Name yourself");
			q.questCategory = Quest.ECategory.Explore;
			Example.Content<ObjectiveSetPlayerName>(q.gameObject).quantity = 1;
			QuestManager.Instance.quests.Add(q);
		});
		QuestManager.Instance.OnSetPlayerName();
		Example.Run(30);
		Assert.Equal("Active", State(QuestUI.Instance));
		Assert.DoesNotContain("Exception", errors.ToString());
	}

	// progressB J1: the new player's map introduces the arena once its fame level is reached: its popup comes up at the arena's
	// building, and the introduction reaches the server.
	[Fact]
	public void TheMapIntroducesTheArenaAtItsBuilding()
	{
		Boot();
		var popup = ProgressEvents.Instance.CurrentEventUI.GetComponent<ProgressEventLocationUI>();
		var ev = (ProgressEvents.ProgressEventLocation)popup.ProgressEvent;
		Assert.Equal(FrontEnd.MapLocation.KingsArena, ev.location);
		Assert.Equal(FrontEnd.MapLocation.KingsArena, ev.locationObject.GetComponent<MapLocation>().location);
		Assert.Equal("Active", State(popup));
		Assert.Contains(Pit.Instance.Id, ServerPlayer()["introducedLocations"].Select(x => (string)x));
	}

	// progressB J2: a tap on the arena's building asks the server for its state and, with no tournament on, says it is closed.
	[Fact]
	public void TappingTheArenaOpensIt()
	{
		Boot();
		lock (GameServer.Server.World) Record().Pit["stamina"] = 3;
		MapLocation arena = WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.KingsArena);
		arena.SendMessage("OnMouseUp");
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Assert.Equal(3, Pit.Instance.Stamina);
		Assert.DoesNotContain("Exception", errors.ToString());
	}

	// progressA J2: once the first dungeon is won and the server asks for a rating, the prompt comes up on the front end.
	[Fact]
	public void TheRatingPromptShowsAfterTheFirstDungeon()
	{
		Boot();
		ServerPlayer()["showRatingPrompt"] = true;
		Session.Instance.Player.PullRateGame();
		Until(() => Session.Instance.Player.ShowRatingPrompt);
		Onboarding.OnboardingManager.Instance.PromptForRatingIfAppropriate(0);
		Example.Run(2);
		Assert.Null(RatingPrompt.Instance);
		var sequence = Example.Content<DungeonSequence>("Sequence");
		Session.Instance.Player.OnDungeonComplete(sequence, Onboarding.OnboardingManager.Instance.dungeonToAllowRating, false);
		Onboarding.OnboardingManager.Instance.PromptForRatingIfAppropriate(0);
		Example.Run(2);
		Assert.Equal(FrontEnd.Instance.FrontEndCanvas.transform, RatingPrompt.Instance.transform.parent);
	}
}
