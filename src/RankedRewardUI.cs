/*
 * Fills one ranked reward tile: a localised title, tier size text from the current Pit event's
 * ranked rewards, elements shown only for the current tier, and a desaturation of 0 for the
 * current tier or inactiveDesat for the others.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class RankedRewardUI : MilestoneRewardUI
{
	public List<GameObject> onlyVisibleWhenCurrent;
	public TextMeshProUGUI tierSize;
	public UIDesaturate desaturate;

	public bool isCurrent { get; set; }

	public override void Populate()
	{
		var reward = MilestoneReward as RankedReward;
		if (reward)
		{
			title.text = reward.title.Localise();

			if (Pit.Instance && Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards)
			{
				tierSize.text = Pit.Instance.CurrentEvent.RankedRewards.GetTierSizeString(reward);
			}
		}

		foreach (var go in onlyVisibleWhenCurrent)
		{
			go.SetActive(isCurrent);
		}

		PopulateRewards();

		var desat = isCurrent ? 0 : inactiveDesat;

		desaturate.AddMissingDefaultStateItems();
		desaturate.SetDesaturation(desat);

		// Rewards are populated before the child scans, so the new card buttons and reward items
		// are desaturated too. Any RewardUI without a UIDesaturate gets one added.
		PopulateCardRewards();
		var cards = GetComponentsInChildren<CardButton>();
		foreach (var c in cards)
		{
			c.Desaturate = true;
			c.DesaturateAmount = desat;
		}
		var rewards = GetComponentsInChildren<RewardUI>();
		foreach (var r in rewards)
		{
			var d = r.GetComponent<UIDesaturate>();
			if (d == null)
			{
				d = r.gameObject.AddComponent<UIDesaturate>();
			}
			d.SetDesaturation(desat);
		}
	}
}
