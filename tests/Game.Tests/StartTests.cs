using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

public class StartTests
{
	// The boot of example/ against the server stand-in: a new device goes CheckConnectivity .. New .. LoggedIn and GameFlow
	// LoadPlayer -> FrontEnd; a second start on the same PlayerPrefs file finds the device and loads the same player.
	[Fact]
	public void ANewDeviceReachesTheFrontEndAndASecondStartLoadsTheSamePlayer()
	{
		string prefs = Path.Combine(Path.GetTempPath(), "StartTests-" + Guid.NewGuid().ToString("N") + ".json");
		GameServer.Server.Start();
		try
		{
			string first = Boot(prefs);
			Assert.Equal(new[] { "CheckConnectivity", "CheckVersion", "CheckDeviceOnServer", "New", "Login", "LoggedIn" }, States("Session"));
			Assert.Equal(new[] { "Boot", "LoadPlayer", "FrontEnd" }, States("GameFlow"));
			Assert.DoesNotContain("Session got Failure", Example.Log);

			string second = Boot(prefs);
			Assert.Equal(new[] { "CheckConnectivity", "CheckVersion", "CheckDeviceOnServer", "Login", "LoggedIn" }, States("Session"));
			Assert.Equal(new[] { "Boot", "LoadPlayer", "FrontEnd" }, States("GameFlow"));
			Assert.Equal(first, second);
			Assert.Single(GameServer.Server.World.Players);
			// The hero GameFlow gave the new player (ArchetypeManager.initialArchetype) came back with it, so none was added again.
			Assert.Single(GameServer.Server.World.Players.Values.Single().Data["archetypes"]);
		}
		finally
		{
			Engine.Reset();
			GameServer.Server.Stop();
			File.Delete(prefs);
		}
	}

	// One start, bounded by 20 s: runs until GameFlow is in FrontEnd and the front end has been up a second; gives the player id.
	static string Boot(string prefs)
	{
		Engine.Reset();
		Example.Setup(prefs);
		var clock = Stopwatch.StartNew();
		Stopwatch upFor = null;
		Example.Run(0, () =>
		{
			if (upFor == null && Example.Log.Contains("GameFlow: FrontEnd")) upFor = Stopwatch.StartNew();
			return clock.Elapsed.TotalSeconds > 20 || (upFor != null && upFor.Elapsed.TotalSeconds > 1);
		});
		return Session.Instance.PlayerId;
	}

	static string[] States(string machine)
	{
		return Example.Log.Where(x => x.StartsWith(machine + ": ")).Select(x => x.Substring(machine.Length + 2)).ToArray();
	}
}
