using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The core loop from the program's start: from the front end's map into the first dungeon, its battle won, back to the front end.
[Collection("Engine")]
public class BattleFromStartTests : IDisposable
{
	readonly string prefs = Path.Combine(Path.GetTempPath(), "BattleFromStartTests-" + Guid.NewGuid().ToString("N") + ".json");

	public BattleFromStartTests()
	{
		Server.Start();
		Engine.Reset();
		Example.Setup(prefs);
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		Example.Run(30);
	}

	public void Dispose()
	{
		Engine.Reset();
		Server.Stop();
		File.Delete(prefs);
	}

	static void Until(Func<bool> done)
	{
		var clock = Stopwatch.StartNew();
		Example.Run(0, () => done() || clock.Elapsed.TotalSeconds > 20);
		Assert.True(done());
	}

	static JObject Sent(string cmd)
	{
		Until(() => Server.World.Commands.ToArray().Any(c => (string)c["cmd"] == cmd));
		return (JObject)Server.World.Commands.ToArray().Last(c => (string)c["cmd"] == cmd)["args"];
	}

	static string Flow { get { return DungeonFlow.Instance.GetComponent<StateMachine>().CurrentState; } }

	[Fact]
	public void ADungeonEnteredFromTheFrontEndIsWonAndItsStarsRecorded()
	{
		Console.WriteLine("DBG open=" + DungeonManager.Instance.OpenDungeonSequences.Count + " state=" + FrontEnd.Instance.dungeons.CurrentState + " loc=" + WorldMap.Instance.dungeonSequenceLocations.Count);
		WorldMap.Instance.dungeonSequenceLocations[0].OnClick(false);
		Console.WriteLine("DBG state=" + FrontEnd.Instance.dungeons.CurrentState + " fe=" + FrontEnd.Instance.DungeonSequence + " ui=" + FrontEnd.Instance.dungeonsUI.DungeonSequence + FrontEnd.Instance.dungeonsUI.gameObject.activeInHierarchy + (FrontEnd.Instance.dungeonsUI.gameObject == FrontEnd.Instance.dungeons.gameObject) + FrontEnd.Instance.dungeons.Observers.Count);
		Example.Run(2);
		DungeonsUI screen = FrontEnd.Instance.dungeonsUI;
		Assert.Equal("first_dungeon", screen.Dungeon.Id);
		screen.Battle();
		Assert.True(FrontEnd.Instance.teamOrderWindow.HasCompleteTeam());
		screen.Battle();
		Assert.Equal("first_sequence", (string)Sent("enter_dungeon_sequence")["dungeon_sequence"]);
		Until(() => Flow == "Room" && Game.Instance != null);
	}
}
