using System;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// progressB jobs reached from the map that need the start's map content and screens (example/MapScreens.cs), each from the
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

	// J15: the board shows the offered bounty; a tap on its card opens the team window, and dispatching the hero sends
	// begin_bounty and shows the bounty running.
	[Fact]
	public void AHeroIsDispatchedOnABounty()
	{
		Boot(prefs, () => Server.World.BountyIds.Add("first_bounty"));
		BountiesUI.Instance.ShowUI();
		Until(() => Cards().Length == 1);
		Cards()[0].GetComponent<Button>().onClick.Invoke();
		Assert.True(FrontEnd.Instance.teamOrderWindow.IsOpen());
		Assert.Equal("first_bounty", BountiesUI.Instance.ChosenBounty.GetComponent<BountyButton>().BountyId);
		FrontEnd.Instance.teamOrderWindow.AddArchetypeToTeam(Session.Instance.Player.Archetypes[0]);
		BountiesUI.Instance.DispatchButton.onClick.Invoke();
		JObject data = (JObject)Sent("begin_bounty")["begin_bounty_data"];
		Assert.Equal("first_bounty", (string)data["bountyId"]);
		Until(() => BountyManager.Instance.ActiveBounties.Count == 1 && Cards().Length == 1);
		Assert.Contains(Session.Instance.Player.Archetypes[0].Id, BountyManager.Instance.UnavailableArchetypes);
	}
}
