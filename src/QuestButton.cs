/*
 * Displays one quest as a list row. Assigning Quest fills the title, icon, background and progress
 * bar, and shows the button for a complete quest or the arrow otherwise. Update refreshes the bar
 * when progress is flagged as changed, and LateUpdate lets the activation controller toggle the
 * new-quest alert.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class QuestButton : MonoBehaviour {

    public TextMeshProUGUI title;
    public Image icon;
    public Button button;
    public Image arrow;
    public GameObject newAlert;
    public Image BG;

    public Sprite completeSprite;
    public Sprite normalSprite;

    public Image progress;
    Quest quest;

    ActivationController Activation;

    public Quest Quest { 
        get { 
            return quest; 
        } 
        set {
            quest = value;
            title.text = value.LocalisedQuestName;
            Sprite qspr = quest.Icon;
            // When the quest has no icon, the prefab's own sprite stays.
            if(qspr)
                icon.sprite = qspr;
            if(quest.Complete)
            {
                button.gameObject.SetActive(true);
                arrow.gameObject.SetActive(false);
                BG.sprite = completeSprite;
            } else
            {
                button.gameObject.SetActive(false);
                arrow.gameObject.SetActive(true);
                BG.sprite = normalSprite;
            }
            progress.fillAmount = quest.Progress;
        } 
    }

    void Awake()
    {
        Activation = new ActivationController();
        // The alert is shown only for an assigned quest that is incomplete and not yet seen.
        Activation.Add(newAlert, () => { return quest != null && !quest.Complete && !quest.Seen; }, false);
    }

    void Update()
    {
        // quest is dereferenced without a null check, so Quest must be set before the first frame.
        if (quest.DirtyProgress)
        {
            progress.fillAmount = quest.Progress;
        }
    }

    void LateUpdate()
    {
        Activation.Update();
    }
}
