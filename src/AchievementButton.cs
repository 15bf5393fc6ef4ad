/*
 * Fills an achievement row from a quest: setting the Quest property writes the localised name,
 * sums every objective's progress against its quantity into a fill bar and rounded percentage, and
 * shows the reward amount and icon when the quest has a Reward.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AchievementButton : MonoBehaviour
{
	public TextMeshProUGUI title;
	public Button button;
	public TextMeshProUGUI rewardAmount;
	public Image rewardIcon;
	public Image progressFill;
	public TextMeshProUGUI progressPercent;
	public Button collectButton;

	private Quest quest = null;

	public Quest Quest
	{
		get { return quest; }
		set
		{
			quest = value;

			// title
			title.text = value.LocalisedQuestName;

			// progress
			ObjectiveBase[] allObjectives = quest.GetComponents<ObjectiveBase>();
			int progress = 0;
			int max_progress = 0;
			foreach (var obj in allObjectives)
			{
				progress += obj.Progress;
				max_progress += obj.quantity;
			}
			// Progress is pooled across objectives, so 3 of 10 plus 5 of 10 gives 8/20, a fill of
			// 0.4 and the text 40%.
			progressFill.fillAmount = (float)progress / (float)max_progress;
			progressPercent.text = ((int)Mathf.Round(progressFill.fillAmount * 100)).ToString() + "%";

			// rewards
			Reward reward = quest.GetComponent<Reward>();
			if (reward)
			{
				rewardAmount.text = reward.GetReward().ToString();
				rewardIcon.sprite = Singleton<Globals>.Instance.rewardUISprites[(int)reward.rewardType];
			}
		}
	}
}
