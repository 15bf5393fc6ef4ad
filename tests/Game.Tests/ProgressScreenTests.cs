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
		Assert.DoesNotContain("Exception", errors.ToString());
	}
}
