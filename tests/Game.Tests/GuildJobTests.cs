using Newtonsoft.Json.Linq;

// The guild tests' players and guilds, given on the server stand-in (their jobs run from the start in GuildScreenTests and GuildStartTests).
public class GuildJobTests
{
	static GameServer.World World { get { return GameServer.Server.World; } }

	/// <summary>A player of the server who is not the device's (in that guild, or none).</summary>
	internal static void OtherPlayer(string id, string guildId)
	{
		var data = new JObject { ["id"] = id, ["name"] = "Bree", ["fameLevel"] = 1, ["language"] = "English", ["blockInvites"] = false, ["guildPosition"] = "Member" };
		lock (World) World.Players[id] = new GameServer.PlayerRecord { Id = id, GuildId = guildId, Data = data, Pit = new JObject { ["score"] = 0 } };
	}

	/// <summary>A guild on the server with these members (the device's player among them by its id; others are made).</summary>
	internal static void OtherGuild(string id, string name, params string[] members)
	{
		lock (World) World.Guilds[id] = new JObject { ["id"] = id, ["name"] = name, ["motto"] = "", ["crestBG"] = 0, ["crestIcon"] = 0, ["crestBGColor"] = 0, ["language"] = "English",
			["minFameLevel"] = 0, ["accessType"] = "Open", ["arenaScore"] = 0, ["members"] = new JArray(), ["messages"] = new JArray(), ["joinRequests"] = new JArray() };
		foreach (string m in members)
		{
			if (m != Session.Instance.PlayerId) OtherPlayer(m, id);
			else lock (World) { World.Players[m].GuildId = id; World.Players[m].Data["guildId"] = id; }
		}
	}
}
