/*
 * Shows one objective's description and progress. Setting Objective chooses the override text when
 * one is given, fills the bar, and shows either the complete marker or the progress bar with the
 * go button.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class ObjectiveButton : MonoBehaviour 
{
	public TextMeshProUGUI description;
	public Image progressFill;

	public GameObject progress;
	public GameObject complete;
	public GameObject goButton;
    
    public ObjectiveBase Objective
    {
        set
        {
			if (value.OverrideDescription != string.Empty)
			{
				description.text = value.OverrideDescription.Localise();
			}
			else
			{
				description.text = value.Description;
			}
            
            progressFill.fillAmount = (float)value.Progress / (float)value.quantity;

			// Only an exact match counts as complete; for example, 2 of 4 fills half and keeps the
			// go button.
			if (value.Progress == value.quantity)
			{
				complete.SetActive(true);
				progress.SetActive(false);
				goButton.SetActive(false);
			}
			else
			{
				complete.SetActive(false);
				progress.SetActive(true);
				goButton.SetActive(true);
			}
        }
    }
}
