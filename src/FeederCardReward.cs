/*
 * Delivers the feeder cards chosen by the base class roll. For each card it adds the rolled amount
 * to the player, records the card in the received-rewards list under the giver, and reports it to
 * analytics.
 */
using UnityEngine;
using System.Collections.Generic;

public class FeederCardReward : DropRateBasedReward<FeederCard> {
	protected override void GiveReward (string giver, Dictionary<FeederCard, int> rewards)
	{
		foreach (FeederCard f in rewards.Keys)
		{
			Player p = Session.Instance.Player;
			int amount = rewards[f];

			p.AddFeederCard(f, true, amount, false);
			
			ReceivedRewardsManager.Instance.AddFeederCardReward(giver, f, rewards[f]);
			Analytics.OnGiveFeederCardReward(f, rewards[f], giver);
		}
	}
}
