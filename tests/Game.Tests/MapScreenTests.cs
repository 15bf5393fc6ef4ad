using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// Jobs reached from the map that need the start's map content and screens (example/MapScreens.cs), each from the
// handler the front end calls.
[Collection("Engine")]
public class MapScreenTests : IDisposable
{
	readonly string prefs = NewPrefs("MapScreenTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	static string State(Component c) { return c.GetComponent<StateMachine>().CurrentState; }

	static BountyButton[] Cards() { return BountiesUI.Instance.BountyList.GetComponentsInChildren<BountyButton>(); }

	// The board shows the start's bounty; a tap on its card opens the team window, and dispatching the hero sends
	// begin_bounty and shows the bounty running. Its hour over (the server's record of its start an hour back), the board opened again
	// offers the card's collect button; collecting sends complete_bounty, gives the guaranteed gold the server picked and shows it,
	// then (dismissed) the empty bonus panel.
	[Fact]
	public void AHeroIsDispatchedOnABountyAndItIsCollected()
	{
		Boot(prefs);
		OpenTavernPlace(FrontEnd.MapLocation.Bounty);
		Until(() => Cards().Length == 1);
		Cards()[0].GetComponent<Button>().onClick.Invoke();
		Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
		Assert.Equal("first_bounty", BountiesUI.Instance.ChosenBounty.GetComponent<BountyButton>().BountyId);
		TapHero(Session.Instance.Player.Archetypes[0]);
		BountiesUI.Instance.DispatchButton.onClick.Invoke();
		JObject data = (JObject)Sent("begin_bounty")["begin_bounty_data"];
		Assert.Equal("first_bounty", (string)data["bountyId"]);
		Until(() => BountyManager.Instance.ActiveBounties.Count == 1 && Cards().Length == 1);
		Assert.Contains(Session.Instance.Player.Archetypes[0].Id, BountyManager.Instance.UnavailableArchetypes);
		Assert.False(Cards()[0].CollectButton.gameObject.activeSelf);

		lock (Server.World) Record().Bounties["activeBounties"][0]["startTime"] = (long)Record().Bounties["activeBounties"][0]["startTime"] - 3600;
		Tap(BountiesUI.Instance.BackButton);
		Until(() => !BountiesUI.Instance.IsOpen && !WorldMap.Instance.Tavern && !WorldMap.Instance.TouchCamera.Zooming);
		int gold = Session.Instance.Player.Gold;
		OpenTavernPlace(FrontEnd.MapLocation.Bounty);
		Until(() => Cards().Length == 1 && Cards()[0].CollectButton.gameObject.activeSelf);
		Cards()[0].CollectButton.onClick.Invoke();
		Assert.Equal("first_bounty", (string)Sent("complete_bounty")["bountyId"]);
		Until(() => Session.Instance.Player.Gold == gold + 10);
		lock (Server.World) Assert.Equal(gold + 10, (int)Record().Data["gold"]);
		RewardsReceivedUI shown = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<RewardsReceivedUI>();
		Assert.Equal("BountyRewards(Clone)", shown.name);
		shown.tapToContinue.onClick.Invoke();
		Example.Run(2);
		Assert.Equal(new[] { "BountyNoBonus(Clone)" }, FrontEnd.Instance.FrontEndCanvas.GetComponentsInChildren<RewardsReceivedUI>().Select(x => x.name));
	}

	// With every bounty taken (the player's board on the server cleared) the board shows its cleared card with the start's price
	// of new bounties; its refresh button buys them for that many gems (refresh_bounties), here and on the server, and the board is
	// rebuilt with the server's bounty.
	[Fact]
	public void ClearedBountiesAreRefreshedForGems()
	{
		Boot(prefs);
		lock (Server.World)
		{
			Record().Bounties = JObject.FromObject(new { availableBounties = new string[0], activeBounties = new object[0], bountyArchetypeCooldowns = new object[0], bountyIdsWithBonusVideoWatched = new string[0] });
			Record().Data["gems"] = 50;
		}
		Session.Instance.Player.Gems = 50;
		OpenTavernPlace(FrontEnd.MapLocation.Bounty);
		Until(() => BountiesUI.Instance.BountyList.GetComponentInChildren<ClearedBountiesButton>() != null);
		ClearedBountiesButton cleared = BountiesUI.Instance.BountyList.GetComponentInChildren<ClearedBountiesButton>();
		Assert.Equal("20", cleared.RefreshBountiesCost.text);
		cleared.RefreshBountiesButton.onClick.Invoke();
		Sent("refresh_bounties");
		Until(() => Cards().Length == 1);
		Assert.Equal(30, Session.Instance.Player.Gems);
		lock (Server.World) Assert.Equal(30, (int)Record().Data["gems"]);
		Assert.Equal("first_bounty", Cards()[0].BountyId);
	}

	// A tap on the campaign building opens the campaign view (the building selected, the others leave); a second tap closes it.
	[Fact]
	public void TheCampaignViewOpensAndClosesFromItsBuilding()
	{
		Boot(prefs);
		Func<FrontEnd.MapLocation, Animator> building = l => WorldMap.Instance.mapLocations.Single(x => x.location == l).GetComponent<Animator>();
		building(FrontEnd.MapLocation.Campaign).SendMessage("OnMouseUp");
		Example.Run(5);
		Assert.True(WorldMap.Instance.Campaign);
		Assert.True(building(FrontEnd.MapLocation.Campaign).GetBool("Select"));
		Assert.True(building(FrontEnd.MapLocation.Tavern).GetBool("Dissapear"));
		building(FrontEnd.MapLocation.Campaign).SendMessage("OnMouseUp");
		Example.Run(5);
		Assert.False(WorldMap.Instance.Campaign);
		Assert.True(building(FrontEnd.MapLocation.Campaign).GetBool("Unselect"));
	}

	// A tap on a locked sequence's pin says what unlocks it; one on an open sequence's pin opens the dungeon screen on it in
	// campaign mode.
	[Fact]
	public void ASequencePinSaysWhatUnlocksItOrOpensItsDungeons()
	{
		Boot(prefs);
		DungeonSequenceLocation open = WorldMap.Instance.dungeonSequenceLocations[0], locked = WorldMap.Instance.dungeonSequenceLocations[1];
		locked.SendMessage("OnMouseUp");
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Assert.Equal("Inactive", State(FrontEnd.Instance.dungeons));
		open.SendMessage("OnMouseUp");
		Example.Run(2);
		Assert.Equal("Active", State(FrontEnd.Instance.dungeons));
		Assert.Equal("first_sequence", FrontEnd.Instance.DungeonSequence.Id);
		Assert.Equal(DungeonFlow.EGameMode.Campaign, DungeonFlow.Instance.GameMode);
	}

	// The dungeon screen's info button shows the dungeon's objectives with the stars already won lit, closable by the back button.
	[Fact]
	public void TheObjectivesPopupShowsTheStarsWon()
	{
		Boot(prefs);
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Example.Run(2);
		Session.Instance.Player.AddDungeonStars(FrontEnd.Instance.dungeonsUI.Dungeon, 0x3);
		FrontEnd.Instance.dungeonsUI.infoButton.onClick.Invoke();
		var popup = FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<CampaignObjectivesPopUp>();
		Assert.Equal(new[] { true, true, false }, popup.ObjectiveStars.Select(x => x.gameObject.activeSelf));
		Assert.Equal(new[] { true, true, false }, popup.TopStars.Select(x => x.gameObject.activeSelf));
		Engine.TapKey(KeyCode.Escape);
		Example.Run(4);
		Assert.Null(FrontEnd.Instance.FrontEndCanvas.GetComponentInChildren<CampaignObjectivesPopUp>());
	}

	// The dungeon screen's more-loot button mutes the game for its rewarded video; the ad SDK's stand-in shows none and closes it,
	// so the player's sound comes back and no reward is claimed.
	[Fact]
	public void AMoreLootAdThatDoesNotPlayRestoresTheSound()
	{
		Boot(prefs);
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Example.Run(2);
		Session.Instance.Player.MasterVolume = 0.5f;
		Session.Instance.Player.SaveAudioPreferences();
		FrontEnd.Instance.dungeonsUI.moreLootButton.onClick.Invoke();
		Assert.Equal(0.5f, Session.Instance.Player.MasterVolume);
		Example.Run(10);
		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "watch_incentivised_video");
	}
}
