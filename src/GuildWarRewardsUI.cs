/*
 * Builds one entry per reward tier of the relevant guild war event in a horizontal container. It
 * then shifts the container so the player guild's tier, or the first tier when the guild has none,
 * sits as close to the centre as the content bounds allow. The back button closes the screen, and
 * OnDestroy clears the controller's reference to it.
 */
using UnityEngine;
using UnityEngine.UI;

public class GuildWarRewardsUI : MonoBehaviour
{
	public Transform rewardsContainer;

	public GameObject rewardPrefab;

	public Button backButton;

	public ScrollRect scroll;

	void OnDestroy()
	{
		if (Singleton<GuildWarController>.Instance != null)
		{
			Singleton<GuildWarController>.Instance.RewardsUIInstance = null;
		}
	}

	void Start()
	{
		//Handle back button
		if (backButton != null)
		{
			backButton.onClick.RemoveAllListeners();
			backButton.onClick.AddListener(() =>
			{
				Destroy(gameObject);
			});
		}

		// -- populate the reward tiers available
		GuildWarEvent currentEvent = Singleton<GuildWarController>.Instance.GetRelevantEvent();
		if (currentEvent == null)
		{
			APPDebug.LogError("Trying to show rewards and there's no event!");
			return;
		}

		// -- get the reward tier for the player's guild
		GuildWarEventRewardsTier playerGuildRewardTier = Singleton<GuildWarController>.Instance.GetGuildRewardsTier();

		// -- create a reward UI element for each tier
		int i = 0;
		RectTransform initialPosition = null;
		foreach (GuildWarEventRewardsTier rewardTier in currentEvent.RewardTiers)
		{
			GameObject rewardGO = GameObject.Instantiate(rewardPrefab);
			rewardGO.transform.SetParent(rewardsContainer, false);

			GuildWarRewardUI guildWarRewardUI = rewardGO.GetComponent<GuildWarRewardUI>();
			guildWarRewardUI.RewardsTier = rewardTier;
			guildWarRewardUI.ButtonActive = true;
			StartCoroutine(guildWarRewardUI.Populate());

			// -- scroll to tier of player guild
			if (playerGuildRewardTier == null)
			{
				if (i == 0)
				{
					initialPosition = guildWarRewardUI.transform as RectTransform;
				}
			}
			else if (rewardTier == playerGuildRewardTier)
			{
				initialPosition = guildWarRewardUI.transform as RectTransform;
			}

			i++;
		}

		if (initialPosition)
		{
			RectTransform selfTransform = scroll.transform as RectTransform;
			RectTransform parentTransform = rewardsContainer.transform as RectTransform;
			RectTransform canvasTransform = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
			// Side padding grows by the canvas width beyond 2048, halved per side and divided by
			// the container scale; a 2448-wide canvas at scale 1 adds 200 each side, and a
			// narrower canvas makes it negative.
			int padding = (int)((canvasTransform.rect.width - 2048.0f) / (2.0f * parentTransform.localScale.x));
			LayoutGroup layout = parentTransform.gameObject.GetComponent<LayoutGroup>();
			if (layout)
			{
				layout.padding.left += padding;
				layout.padding.right += padding;
			}
			// The rebuild applies the new padding before entry positions are read.
			LayoutRebuilder.ForceRebuildLayoutImmediate(parentTransform);

			float x = initialPosition.localPosition.x * parentTransform.localScale.x;		// Get the x coordinate of the default selected tier
			// Half the amount by which the scaled content is wider than the view is the furthest
			// shift allowed either way; content 3000 wide in a 2000 view gives ±500.
			float width = (parentTransform.rect.width * parentTransform.localScale.x - selfTransform.rect.width) * 0.5f;
			if (width < 0.0f)
			{
				width = 0.0f;
			}
			if (x > width)
			{
				x = width;
			}
			else if (x < -width)
			{
				x = -width;
			}
			Vector3 position = parentTransform.localPosition;
			// Moving the container opposite to the tier's x brings that tier to the centre.
			position.x = -x;
			parentTransform.localPosition = position;
		}
	}
}
