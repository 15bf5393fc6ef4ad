using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static StartHelpers;

// The guild jobs of shared/survey/guild.md section 1, each from the GuildController call the game makes, against the server stand-in.
public class GuildJobTests
{
	static GuildController Guilds { get { return GuildController.Instance; } }
	static GameServer.World World { get { return GameServer.Server.World; } }

	// G2: a pull fills the guild's members (the leader) and the cooldowns the server gives.
	[Fact]
	public void PullLoadsTheMembersAndCooldowns()
	{
		Boot(() =>
		{
			Create("Wolves");
			Pull();
			GuildMember leader = Guilds.PlayerGuild.members.Single();
			Assert.Equal(Session.Instance.PlayerId, leader.playerId);
			Assert.Equal(EGuildPosition.Leader, leader.position);
			Assert.Equal(5, Guilds.BoosterDonationsLeft);
			Assert.True(Guilds.SecondsToNextGiftPointsInterval > 0);
		});
	}

	// G4 + G5: a guild found by name is joined; the pull after the join makes it the player's guild.
	[Fact]
	public void SearchedGuildIsJoined()
	{
		Boot(() =>
		{
			OtherGuild("g1", "Ravens");
			System.Collections.Generic.List<Guild> found = null;
			Guilds.SearchForGuild("Rav", false, "English", 0, 100, l => found = l);
			Until(() => found != null);
			Guild ravens = found.Single();
			bool joined = false;
			Guilds.JoinGuild(ravens, () => joined = true);
			Until(() => joined);
			Assert.Equal("g1", Guilds.PlayerGuild.id);
			Assert.Equal("g1", World.Players[Session.Instance.PlayerId].GuildId);
		});
	}

	// G11: leaving clears the guild at once and on the server.
	[Fact]
	public void LeaveGuildTakesThePlayerOut()
	{
		Boot(() =>
		{
			Create("Wolves");
			Guilds.LeaveGuild();
			Assert.Null(Guilds.PlayerGuild);
			Until(() => World.Players[Session.Instance.PlayerId].GuildId == null);
			Assert.Null(World.Players[Session.Instance.PlayerId].GuildId);
		});
	}

	// G14: a booster request goes to the chat list and to the server with its element; the server's id is kept.
	[Fact]
	public void BoosterRequestIsSentAndGetsItsId()
	{
		Boot(() =>
		{
			Guild guild = Create("Wolves");
			Guilds.RequestBoosters(Card.ECardElement.Fire);
			GuildBoosterCardRequest request = Guilds.BoosterRequestChatItems.Single().Request;
			Until(() => request.id != null);
			JObject args = Sent("guild_request_booster_card");
			Assert.Equal("Fire", (string)args["element"]);
			Assert.Equal(guild.id, (string)args["guildId"]);
		});
	}

	// G8: a player found by the invite search is invited to the leader's guild.
	[Fact]
	public void LeaderInvitesAFoundPlayer()
	{
		Boot(() =>
		{
			Guild guild = Create("Wolves");
			Pull();
			OtherPlayer("p2", null);
			System.Collections.Generic.List<PlayerInfo> found = null;
			Guilds.SearchForPlayers("", "English", 0, l => found = l);
			Until(() => found != null);
			Guilds.SendInvite(guild, found.Single());
			JObject args = Sent("guild_invite");
			Assert.Equal("p2", (string)args["invitedPlayer"]);
			Assert.Equal(guild.id, (string)args["guildId"]);
		});
	}

	// W1: a war pull takes the player's battle keys and sign-up from the server, then calls back.
	[Fact]
	public void WarPullLoadsBattleKeys()
	{
		Boot(() =>
		{
			lock (World) World.Players[Session.Instance.PlayerId].Data["battleKeys"] = 4;
			bool pulled = false;
			GuildWarController.Instance.Pull(() => pulled = true);
			Until(() => pulled);
			Assert.Equal(4, Session.Instance.Player.BattleKeys);
			Assert.False(GuildWarController.Instance.SignedUp);
		});
	}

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

	static Guild Create(string name)
	{
		lock (World) World.Players[Session.Instance.PlayerId].Data["gold"] = Guilds.createGuildCost; // its price, here and on the server
		Session.Instance.Player.Gold = Guilds.createGuildCost;
		bool created = false;
		Guilds.CreateGuild(new Guild(name) { motto = "Howl" }, () => created = true);
		Until(() => created);
		return Guilds.PlayerGuild;
	}

	static void Pull()
	{
		bool pulled = false;
		Guilds.Pull(() => pulled = true);
		Until(() => pulled);
	}

	static void Boot(Action job)
	{
		Play("GuildJobTests", job);
	}
}
