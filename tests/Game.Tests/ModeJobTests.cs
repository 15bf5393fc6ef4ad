using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using static StartHelpers;

// The progress jobs (dungeons, map, bounties, catacombs, challenges, arena), each from the entry the game calls, against a booted
// player and the server stand-in.
[Collection("Engine")]
public class ModeJobTests : IDisposable
{
	readonly string prefs = NewPrefs("ModeJobTests");

	public ModeJobTests()
	{
		Boot(prefs);
	}

	public void Dispose()
	{
		Stop(prefs);
	}

	static string State(Component c) { return c.GetComponent<StateMachine>().CurrentState; }

	// The board, from its place in the tavern, pulls v1/player/bounties, keeps the server's timers and opens its screen (with the
	// start's bounty's card); its back button closes it and the tavern.
	[Fact]
	public void TheBountyBoardOpensWithTheServersTimers()
	{
		OpenTavernPlace(FrontEnd.MapLocation.Bounty);
		Until(() => BountiesUI.Instance.IsOpen);
		Assert.Equal("Active", State(BountiesUI.Instance));
		Assert.True(BountyManager.Instance.TimeUntilNewBounties > 0);
		Assert.Equal("first_bounty", BountiesUI.Instance.BountyList.GetComponentsInChildren<BountyButton>().Single().BountyId);
		Tap(BountiesUI.Instance.BackButton);
		Until(() => !BountiesUI.Instance.IsOpen && !WorldMap.Instance.Tavern);
		Assert.Equal("Inactive", State(BountiesUI.Instance));
	}

	// With no challenge running on the server (the start's taken off), the challenge pull names none, so the map says "coming soon".
	[Fact]
	public void WithNoChallengeRunningTheMapSaysComingSoon()
	{
		lock (Server.World) Server.World.Challenge = null;
		WorldMap.Instance.mapLocations.Single(x => x.location == FrontEnd.MapLocation.Gauntlet).SendMessage("OnMouseUp"); // the challenge's building
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Assert.Null(Challenges.Instance.ActiveChallenge);
	}

	// In an open sequence NORMAL dungeons open one by one as the fights before them are won; ELITE opens once the last is done.
	[Fact]
	public void WinningADungeonOpensTheNextAndTheLastOpensElite()
	{
		var sequence = Example.SetConfigId(new GameObject("Sequence").AddComponent<DungeonSequence>(), "sequence");
		sequence.transform.SetParent(DungeonManager.Instance.transform, false);
		sequence.dungeons = new[] { "first", "second" }.Select(x => (DungeonBase)Example.SetConfigId(new GameObject(x).AddComponent<Dungeon>(), x)).ToList();
		DungeonManager.Instance.CachedOpenDungeonSequences = null;
		Func<DungeonBase.EDungeonDifficulty, string[]> open = d => DungeonManager.Instance.GetOpenDungeons(sequence, d).Select(x => x.Id).ToArray();
		Assert.Equal(new[] { "first" }, open(DungeonBase.EDungeonDifficulty.NORMAL));

		Session.Instance.Player.OnDungeonComplete(sequence, sequence.dungeons[0], false);
		Assert.Equal(new[] { "first", "second" }, open(DungeonBase.EDungeonDifficulty.NORMAL));
		Assert.Empty(open(DungeonBase.EDungeonDifficulty.ELITE));

		Session.Instance.Player.OnDungeonComplete(sequence, sequence.dungeons[1], false);
		Assert.Equal(new[] { "first" }, open(DungeonBase.EDungeonDifficulty.ELITE));
	}
}
