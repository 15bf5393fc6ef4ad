/*
 * Shows one mission row: description, progress bar or collect button, class icon and reward.
 * Assigning Mission fills the row and picks one of three states. Update then re-checks the mission
 * each frame and toggles only the visibility of the progress group and the collect button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class MissionButton : MonoBehaviour
{
    public Image icon;
    public TextMeshProUGUI description;
    public GameObject progressGroup;
    public Image progressBar;
    public TextMeshProUGUI progressText;
    public Button collectButton;
    public TextMeshProUGUI reward;

    Mission _Mission;

    public Mission Mission
    {
        set
        {
            _Mission = value;
            this.description.text = value.Description;

            // A mission being collected hides both controls. A complete one shows the collect
            // button. Otherwise progress is shown; for example, 3 of 5 displays "3/5" with a fill
            // of 0.6.
            if (value.Collecting)
            {
                progressGroup.SetActive(false);
                collectButton.gameObject.SetActive(false);
            }
            else if (value.Complete)
            {
                progressGroup.SetActive(false);
                collectButton.gameObject.SetActive(true);
                // The button hands the mission's Id to MissionManager to collect the reward.
                collectButton.onClick.AddListener(() => { Singleton<MissionManager>.Instance.CollectReward(value.Id); });
            }
            else
            {
                progressText.text = string.Format("{0}/{1}", value.Progress, value.quantity);
                progressBar.fillAmount = (float)value.Progress / (float)value.quantity;

                progressGroup.SetActive(true);
                collectButton.gameObject.SetActive(false);
            }

            if (_Mission.classSpecific)
            {
                // The icon changes only for class-specific missions whose archetype the player
                // has; otherwise the prefab's sprite stays.
                Archetype selectedArchetype = Singleton<Session>.Instance.Player.GetArchetype(_Mission.archetypeClass);

                if (selectedArchetype)
                {
                    icon.sprite = selectedArchetype.archetypeIcon;
                }
            }

            // The reward label comes from the Reward component on the mission's object.
            reward.text = value.GetComponent<Reward>().GetReward().ToString();
        }
    }

    void Update()
    {
        // The text and fill written by the setter are not refreshed here.
        if (_Mission.Collecting)
        {
            progressGroup.SetActive(false);
            collectButton.gameObject.SetActive(false);
        }
        else if (_Mission.Complete)
        {
            progressGroup.SetActive(false);
            collectButton.gameObject.SetActive(true);
        }
        else
        {
            progressGroup.SetActive(true);
            collectButton.gameObject.SetActive(false);
        }
    }
}
