/*
 * Shows a toast with an objective's description and a progress bar and count. While Displaying,
 * the shown value eases from the previous value toward the new one each frame. Ammend raises the
 * target and restarts the display timer, so repeated progress stays on one toast.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class ToastNotificationObjective : ToastNotificationBase
{
    public ObjectiveBase Objective { get; set; }

    public TextMeshProUGUI Description;

    public Image Progress;

    public TextMeshProUGUI ProgressText;

    public GameObject ProgressElements;

    private float DisplayValue;

    private int TargetValue;

    public void Initialise(ObjectiveBase objective, int prev_value, int new_value)
    {
        Objective = objective;
        // An override description replaces the default text and hides the numeric count, but the
        // fill bar still shows.
        if (Objective.OverrideDescription != string.Empty)
        {
            Description.text = Objective.OverrideDescription.Localise();
            ProgressText.gameObject.SetActive(false);
        }
        else
        {
            Description.text = Objective.Description;
        }
        DisplayValue = prev_value;
        TargetValue = new_value;
        UpdateProgress();
        InitialisePos();
    }

    public void Ammend(ObjectiveBase objective, int prev_value, int new_value)
    {
        TargetValue = new_value;
        RemainingDisplayTime = ToastNotificationBase.DisplayTime;
    }

    private void Update()
    {
        if (CurrentState == State.Displaying)
        {
            // Moves a deltaTime*5 share of the remaining gap each frame, so the count slows as it
            // nears the target.
            DisplayValue = Mathf.Lerp(DisplayValue, TargetValue, Time.deltaTime * 5f);
            UpdateProgress();
        }
    }

    private void UpdateProgress()
    {
        // Rounding up shows the next whole value as soon as the count starts moving. For example,
        // 2.1 of quantity 5 shows "3/5" with a fill of 0.6.
        int shownCount = (int)Mathf.Ceil(DisplayValue);
        Progress.fillAmount = (float)shownCount / (float)Objective.quantity;
        ProgressText.text = $"{shownCount}/{Objective.quantity}";
    }

    public override bool IsValidToDisplay()
    {
        // With no objective it falls back to the base answer, true.
        if ((bool)Objective)
        {
            return Objective.IsValidToDisplayProgressNotification();
        }
        return base.IsValidToDisplay();
    }
}
