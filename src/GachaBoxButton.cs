/*
 * Shows one gacha box as a button: setting Box fills its best-item preview, localised title and
 * dip price, and Update refreshes the countdown text every frame.
 */
using UnityEngine;

public class GachaBoxButton : MonoBehaviour
{
	public TMPro.TextMeshProUGUI title;
	public TMPro.TextMeshProUGUI timeRemaining;
	public TMPro.TextMeshProUGUI cost;
	public GameObject itemContainer;

	private GachaBox box;

	public GachaBox Box
	{
		get { return box; }
		set 
		{ 
			box = value; 
			if (box)
			{
				box.GetBestItem(itemContainer, true);
			}

			title.text = box.warBox ? "GW_WARBOX_TITLE".Localise() : "FEATURE_NAME_GACHA_BOX01".Localise();
			cost.text = Box.dipPrice.ToString();

			timeRemaining.text = Box.GetTimeRemainingString();
		}
	}


	void Update()
	{
		// Both references are rechecked each frame because either may be unset or destroyed.
		if (Box && timeRemaining)
		{
			timeRemaining.text = Box.GetTimeRemainingString();
		}
	}
}
