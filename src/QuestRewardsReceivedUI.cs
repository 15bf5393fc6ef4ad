/*
 * Shows the rewards one client received and animates the fame level. GenerateUI clears the
 * collection and fetches that client's generic, card, feeder card and crafting material rewards
 * from ReceivedRewardsManager. It then sets a flag so the next Update builds, lays out and reveals
 * them exactly once. The fame display tweens from previousFame to newFame, which GenerateUI reads,
 * so both are set beforehand.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class QuestRewardsReceivedUI : RewardsReceivedUI
{
	public RewardCollection rewardCollection;
	public TextMeshProUGUI FameLevel;
	public Image FameLevlBar;
	public float PerRewardDelay;
	public float RewardAppearTime;
	public AudioSource RewardAudio;
	int PreviousLevelI;

	public float previousFame { get; set; }
	public float newFame { get; set; }

	private bool AddRewards;

	private Dictionary<Reward.RewardType, int> GenericRewards;
	private Dictionary<Card, int> CardRewards;
	private Dictionary<FeederCard, int> FeederCardRewards;
	private Dictionary<CraftingMaterial, int> CraftingMaterialRewards;

	public override void GenerateUI(string client)
	{
		rewardCollection.Clear();

		AddRewards = true;
		GenericRewards = ReceivedRewardsManager.Instance.GetRewards(new List<string> { client });
		CardRewards = ReceivedRewardsManager.Instance.GetCardRewards(new List<string> { client });
		FeederCardRewards = ReceivedRewardsManager.Instance.GetFeederCardRewards(new List<string> { client });
		CraftingMaterialRewards = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(new List<string> { client });

		// fame
		PreviousLevelI = Mathf.Min((int)Mathf.Floor(previousFame), Session.Instance.Player.fameLevelCap + 1);
		AnimateLevelUp(previousFame, newFame, 1f, 0.3f);
	}

	void Update()
	{
		if (AddRewards)
		{
			rewardCollection.Initialise(GenericRewards, null, FeederCardRewards, null, null, CraftingMaterialRewards, CardRewards, null, null, null, true, true, true);
			rewardCollection.Layout();
			rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform, () => { });

			AddRewards = false;
		}
	}

	public void AnimateLevelUp(float from, float to, float time, float delay)
	{
		UpdateLevel(from);
		// iTween calls UpdateLevel by name with each interpolated value; from GenerateUI this runs
		// for 1 second after a 0.3 second delay.
		iTween.ValueTo(gameObject, iTween.Hash(
			"from", from,
			"to", to,
			"easetype", iTween.EaseType.easeOutQuad,
			"time", time,
			"delay", delay,
			"onupdate", "UpdateLevel"));
	}

	void UpdateLevel(float new_level)
	{
		int level = (int)Mathf.Floor(new_level);
		FameLevel.text = level.ToString();
		if (level > Session.Instance.Player.fameLevelCap + 1)
		{
			level = Session.Instance.Player.fameLevelCap + 1;
			FameLevel.text = "CM_MAXED".Localise();
		}
		// The fractional part fills the bar: a value of 4.25 shows level 4 with a quarter-filled
		// bar.
		float percent = new_level - level;
		FameLevlBar.fillAmount = percent;

		// Every whole level crossed during the tween shows the fame level progress event.
		if (level != PreviousLevelI)
		{
			ProgressEvents.Instance.Show(ProgressEvents.EventType.FameLevel);
		}

		PreviousLevelI = level;
	}
}
