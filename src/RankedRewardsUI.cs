/*
 * Builds the ranked rewards screen. Start shows either the player's rank string or an unranked
 * label, then creates one milestone tile per entry in Rewards, which must be assigned before Start
 * runs. It then shifts the content toward the current tier's tile, clamped to the content's edges.
 * Rank and Tier return -1 when the Pit or its current event is missing.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

class RankedRewardsUI : MonoBehaviour
{
	public TextMeshProUGUI currentRank;
	public TextMeshProUGUI unranked;
	public Image rankIcon;
	public Transform milestoneContainer;
	public Transform milestoneContentContainer;
	public GameObject milestonePrefab;
	public Button backButton;
	public Button dimmerButton;
	public ScrollRect scroll;
	public RectTransform frameRect;

	public List<RankedReward> Rewards { get; set; }

	int Tier
	{
		get
		{
			if (Pit.Instance && Pit.Instance.CurrentEvent && Pit.Instance.CurrentEvent.RankedRewards)
			{
				return Pit.Instance.CurrentEvent.RankedRewards.GetTierForRank(Pit.Instance.Rank);
			}
			return -1;
		}
	}

	public int Rank
	{
		get
		{
			if (Pit.Instance)
			{
				return Pit.Instance.Rank;
			}
			return -1;
		}
	}

	void Update()
	{
	}

	void Refresh()
	{
	}

	void Start()
	{
		// title
		if (Rank == -1)
		{
			currentRank.gameObject.SetActive(false);
			rankIcon.gameObject.SetActive(false);
			unranked.gameObject.SetActive(true);
		}
		else
		{
			currentRank.gameObject.SetActive(true);
			rankIcon.gameObject.SetActive(true);
			unranked.gameObject.SetActive(false);
			currentRank.text = Pit.Instance.RankString;
		}

		// milestones
		int currentTier = Tier;
		float tierWidth = 0;
		RectTransform currentTierTransform = null;
		for (int i = 0; i < Rewards.Count; i++)
		{
			var milestone = Rewards[i];
			GameObject go = GameObject.Instantiate(milestonePrefab);
			go.transform.SetParent (milestoneContainer, false);
			var ui = go.GetComponent<RankedRewardUI>();
			ui.MilestoneReward = milestone;
			// Reward index i is treated as tier i. With no tier (-1), the first tile becomes the
			// scroll target.
			ui.isCurrent = i == currentTier;
			ui.Populate();
			// milestone width
			tierWidth = ((RectTransform)ui.transform).rect.width;
			if (currentTier == -1)
			{
				if (i == 0)
				{
					currentTierTransform = ((RectTransform)ui.transform);
				}
			}
			else if (i == currentTier)
			{
				currentTierTransform = ((RectTransform)ui.transform);
			}
		}

		if (currentTierTransform)
		{
			var scrollparent = (RectTransform)scroll.transform;
			var content = (RectTransform)milestoneContentContainer.transform;
			var frontEnd = (RectTransform)Singleton<FrontEnd>.Instance.FrontEndCanvas.transform;

			// A 2560-wide canvas at content scale 1 adds 256 of padding on each side; a canvas
			// narrower than 2048 gives a negative offset that shrinks the padding.
			int zoomOffset = (int)((frontEnd.rect.width - 2048f) / (2 * content.localScale.x));
			// add padding
			var layoutGroup = milestoneContentContainer.gameObject.GetComponent<LayoutGroup>();
			if (layoutGroup)
			{
				layoutGroup.padding.left += zoomOffset;
				layoutGroup.padding.right += zoomOffset;
			}
			// The layout is rebuilt now so that the sizes and positions read below include the new
			// padding.
			LayoutRebuilder.ForceRebuildLayoutImmediate(content);

			// frame
			var rect = frameRect.sizeDelta;
			rect.x = ((RectTransform)milestoneContainer.transform).sizeDelta.x + 10f;
			frameRect.sizeDelta = rect;

			float to = currentTierTransform.localPosition.x * content.localScale.x;
			// The target is clamped to half the overflow. Content 3000 wide at scale 1 in a
			// 2000-wide view gives a limit of 500, so a tile at x 800 moves the content to -500.
			// Content narrower than the view gives a limit of 0 and no shift.
			float limit = ((content.rect.width * content.localScale.x) - scrollparent.rect.width) / 2f;
			if (limit < 0f) limit = 0f;
			if (to > limit)
			{
				to = limit;
			}
			else if (to < -limit)
			{
				to = -limit;
			}
			var pos = content.localPosition;
			pos.x = -to;
			content.localPosition = pos;
		}

		Refresh();
	}
}
