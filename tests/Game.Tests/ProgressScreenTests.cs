using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The progress jobs that need screens and content of the start (example/ProgressScreens.cs), each from the handler the front end calls.
[Collection("Engine")]
public class ProgressScreenTests : IDisposable
{
	readonly string prefs = Path.Combine(Path.GetTempPath(), "ProgressScreenTests-" + Guid.NewGuid().ToString("N") + ".json");
	readonly StringWriter errors = new StringWriter();
	readonly TextWriter stderr = Console.Error;

	public ProgressScreenTests()
	{
		for (int i = 0; ; i++)
		{
			try { GameServer.Server.Start(); break; }
			catch (System.Net.HttpListenerException) when (i < 120) { GameServer.Server.Stop(); System.Threading.Thread.Sleep(500); }
		}
		Engine.Reset();
		Console.SetError(errors);
	}

	public void Dispose()
	{
		Console.SetError(stderr);
		Engine.Reset();
		GameServer.Server.Stop();
		File.Delete(prefs);
	}

	// Boots a new device to the front end (configure() sets the first scene's managers before the boot).
	void Boot(Action configure = null)
	{
		Example.Setup(prefs);
		QuestManager.Instance.maxQuestsOfCategory = new int[(int)Quest.ECategory.Num];
		if (configure != null) configure();
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		Example.Run(45);
	}

	static void Until(Func<bool> done)
	{
		var clock = Stopwatch.StartNew();
		Example.Run(0, () => done() || clock.Elapsed.TotalSeconds > 20);
		Assert.True(done());
	}

	static string State(Component c) { return c.GetComponent<StateMachine>().CurrentState; }

	static JObject ServerPlayer() { return GameServer.Server.World.Players.Values.Single().Data; }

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
		File.WriteAllText("/tmp/integ3_err.txt", errors.ToString()); Assert.DoesNotContain("Exception", errors.ToString());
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
		GameServer.Server.World.Players.Values.Single().Pit["stamina"] = 3;
		MapLocation arena = WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.KingsArena);
		arena.SendMessage("OnMouseUp");
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Assert.Equal(3, Pit.Instance.Stamina);
		File.WriteAllText("/tmp/integ3_err.txt", errors.ToString()); Assert.DoesNotContain("Exception", errors.ToString());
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
