using System;
using System.Collections.Generic;
using System.Linq;
using GameServer;
using Newtonsoft.Json.Linq;
using Prime31;
using UnityEngine;
using Xunit;
using static StartHelpers;

public class MetaJobTests : IDisposable
{
	readonly string prefs = NewPrefs("MetaJobTests");

	// J4: a shop pull takes the server's clock as the shop's baseline and hands back to its caller.
	[Fact]
	public void AShopPullSyncsTheServerClock()
	{
		Boot();
		bool pulled = false;

		Shop.Instance.Pull(() => pulled = true);
		Until(() => pulled);
		Assert.InRange(Shop.Instance.ServerTimeSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());
	}

	// J21: a gold reward given in the front end adds its gold to the player and is tallied under its giver for the "rewards received" screen.
	[Fact]
	public void AGoldRewardIsGivenAndTalliedUnderItsGiver()
	{
		Player player = Boot();
		new GameObject("ReceivedRewardsManager").AddComponent<ReceivedRewardsManager>();
		Reward reward = new GameObject("Reward").AddComponent<Reward>();
		reward.rewardType = Reward.RewardType.Gold;
		reward.baseAmountOffset = 30;
		int gold = player.Gold;

		reward.GiveReward("special_offer");

		Assert.Equal(gold + 30, player.Gold);
		Assert.Equal(30, ReceivedRewardsManager.Instance.GetRewards(new List<string> { "special_offer" })[Reward.RewardType.Gold]);
	}

	// The new device's boot to the front end; gives the loaded player.
	Player Boot()
	{
		StartHelpers.Boot(prefs);
		return Session.Instance.Player;
	}

	static void Frames(int n) { Example.Run(n); }

	public void Dispose()
	{
		GoogleIAB.PurchasesSucceedForTest = false;
		Stop(prefs);
	}
}
