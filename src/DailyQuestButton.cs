/*
 * Displays one quest as a list entry. Assigning Quest fills the title, icon and progress bar, and
 * shows exactly one of the collect button, go button or collected icon. RewardCollected is read
 * inside that setter, so it must be set before Quest is assigned. Awake registers the new-alert
 * visibility rule with an ActivationController, which re-evaluates it in each LateUpdate. Update
 * refreshes the progress fill whenever the quest reports dirty progress.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class DailyQuestButton : MonoBehaviour
{
    public TextMeshProUGUI title;
    public Image icon;
    public Button button;
    public Button collectButton;
    public Button goButton;
    public Image collectedIcon;
    public GameObject newAlert;
    public Image BG;
    public Sprite selectedSprite;
    public Sprite normalSprite;
    public Image progress;

	public bool RewardCollected
	{
		get;
		set;
	}

    Quest quest;
    public Quest Quest
    {
        get { return quest; }
        set 
        { 
            quest = value;
            title.text = value.LocalisedQuestName;
            var sprite = quest.Icon;
            // An icon is assigned only when the quest supplies a sprite; otherwise the previous
            // sprite stays.
            if (sprite)
            {
                icon.sprite = sprite;
            }

            if (RewardCollected)
			{
				progress.fillAmount = 1.0f;
				collectButton.gameObject.SetActive(false);
                goButton.gameObject.SetActive(false);
                collectedIcon.gameObject.SetActive(true);
			}
			else
			{
				progress.fillAmount = quest.Progress;
				if (quest.Complete)
				{
					collectButton.gameObject.SetActive(true);
                goButton.gameObject.SetActive(false);
                collectedIcon.gameObject.SetActive(false);
				}
				else
				{
                    // An incomplete quest gets a go button unless its subcategory is CompleteAll.
                    goButton.gameObject.SetActive(!quest.questSubcategory.Equals(global::Quest.ESubcategory.CompleteAll));
                    collectButton.gameObject.SetActive(false);
                    collectedIcon.gameObject.SetActive(false);
				}
			}
        }
    }

    ActivationController Activation;
    void Awake()
    {
        Activation = new ActivationController();
        // The alert shows only for a quest that is assigned, unseen, incomplete and not yet
        // collected.
        Activation.Add(newAlert, () => quest != null && !RewardCollected && !quest.Complete && !quest.Seen);
    }

    void Update()
    {
        if (quest.DirtyProgress)
        {
            progress.fillAmount = quest.Progress;
        }
    }

    void LateUpdate()
    {
        Activation.Update();
    }

    public void SetSelected(bool selected)
    {
        BG.sprite = selected ? selectedSprite : normalSprite;
    }
}
