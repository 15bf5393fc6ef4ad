using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

// The guild jobs of shared/survey/guild.md section 1 that start on the guild screens, each from the handler a tap calls.
[Collection("Engine")]
public class GuildScreenTests
{
	static GuildController Guilds { get { return GuildController.Instance; } }
	static GuildUI UI { get { return GuildUI.Instance; } }
	static GameServer.World World { get { return GameServer.Server.World; } }
	static string Me { get { return Session.Instance.PlayerId; } }

	// G1: tapping the guild on the map opens GuildUI on the player's guild: its hub with a row per member.
	[Fact]
	public void GuildTapOpensThePlayersGuild()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
			Run(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			Assert.Equal("OpenGuild", UI.SM.CurrentState);
			Assert.Equal("Ravens", UI.guildInfo.Guild.name);
			Run(() => false, 2);
			Assert.Equal(2, UI.guildInfo.guildMemberList.GetComponentsInChildren<GuildMemberButton>().Length);
		});
	}

	// G5: without a guild the screen lists the guilds to join; the join button of a row joins it and opens it.
	[Fact]
	public void JoinButtonOfAListedGuildJoinsIt()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", "p2");
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
			Run(() => UI.SM.CurrentState == "JoinGuild");
			GuildButton row = UI.guildList.GetComponentsInChildren<GuildButton>().Single();
			Assert.Equal("Ravens", row.title.text);
			row.joinButton.onClick.Invoke();
			Run(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			Assert.Equal("g1", World.Players[Me].GuildId);
			Assert.Equal("g1", UI.guildInfo.Guild.id);
		});
	}

	// G7: the leader edits the guild in Manage; Save sends the edit with the new membership type.
	[Fact]
	public void ManageThenSaveSendsTheEdit()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens", Me, "p2");
			World.Players[Me].Data["guildPosition"] = "Leader";
			FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Guild);
			Run(() => UI.guildInfo.SM.CurrentState == "GuildHub");
			UI.guildInfo.SM.SendEvent("Manage");
			UI.NextMembershipType();
			UI.guildInfo.SM.SendEvent("Save");
			JObject args = Sent("guild_edit");
			Assert.Equal("g1", (string)args["guildId"]);
			Assert.Equal("Approval", (string)args["access_type"]);
		});
	}

	static void OtherPlayer(string id, string guildId)
	{
		var data = new JObject { ["id"] = id, ["name"] = "Bree", ["fameLevel"] = 1, ["language"] = "English", ["blockInvites"] = false, ["guildPosition"] = "Member" };
		World.Players[id] = new GameServer.PlayerRecord { Id = id, GuildId = guildId, Data = data, Pit = new JObject { ["score"] = 0 } };
	}

	/// <summary>A guild on the server with these members (the player among them by Me; others are made).</summary>
	static void OtherGuild(string id, string name, params string[] members)
	{
		World.Guilds[id] = new JObject { ["id"] = id, ["name"] = name, ["motto"] = "", ["crestBG"] = 0, ["crestIcon"] = 0, ["crestBGColor"] = 0, ["language"] = "English",
			["minFameLevel"] = 0, ["accessType"] = "Open", ["arenaScore"] = 0, ["members"] = new JArray(), ["messages"] = new JArray(), ["joinRequests"] = new JArray() };
		foreach (string m in members)
		{
			if (m == Me) { World.Players[m].GuildId = id; World.Players[m].Data["guildId"] = id; }
			else OtherPlayer(m, id);
		}
	}

	/// <summary>The args of the last command of that name the server got (waiting for it to be sent).</summary>
	static JObject Sent(string cmd)
	{
		Func<JObject> last = () => { lock (World) return World.Commands.LastOrDefault(c => (string)c["cmd"] == cmd); };
		Run(() => last() != null);
		Assert.NotNull(last());
		return (JObject)last()["args"];
	}

	/// <summary>Boots a new device to the front end (as StartTests does), runs the job, and tears down.</summary>
	internal static void Boot(Action job)
	{
		string prefs = Path.Combine(Path.GetTempPath(), "GuildScreenTests-" + Guid.NewGuid().ToString("N") + ".json");
		GuildJobTests.StartServer();
		try
		{
			Engine.Reset();
			Example.Setup(prefs);
			Run(() => Example.Log.Contains("GameFlow: FrontEnd"));
			Example.Run(30);
			job();
		}
		finally
		{
			Engine.Reset();
			GameServer.Server.Stop();
			File.Delete(prefs);
		}
	}

	internal static void Run(Func<bool> done, int frames = 600)
	{
		Example.Run(frames, done);
	}
}
