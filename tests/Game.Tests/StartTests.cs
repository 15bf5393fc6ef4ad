using System.Linq;
using Xunit;
using static StartHelpers;

public class StartTests
{
	// The boot of example/ against the server stand-in: a new device goes CheckConnectivity .. New .. LoggedIn and GameFlow
	// LoadPlayer -> FrontEnd; a second start on the same PlayerPrefs file finds the device and loads the same player.
	[Fact]
	public void ANewDeviceReachesTheFrontEndAndASecondStartLoadsTheSamePlayer()
	{
		string prefs = NewPrefs("StartTests");
		StartServer();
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
			Stop(prefs);
		}
	}

	// One start to the front end on the running server; gives the player id.
	static string Boot(string prefs)
	{
		Setup(prefs);
		ToFrontEnd();
		return Session.Instance.PlayerId;
	}
}
