/*
 * Keeps a countdown label on a store item UI, preferring an active Discount, then a
 * DateAvailability end date, then a StoreItemDuration. It hides the timer when none applies or the
 * time has run out.
 */
using UnityEngine;
using TMPro;

public class StoreItemTimerUI : StoreItemUIBase {
	public GameObject timer;
	public TextMeshProUGUI timerText;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			SetText();
		}
	}

	// Update is called once per frame
	void Update () {
		SetText();
	}

	void SetText() {
		if (storeItem == null) {
			return;
		}

		int timer_secs = 0;
		if (storeItem.GetComponent<Discount>() != null && storeItem.GetComponent<Discount>().IsActive()) {
			timer_secs = storeItem.GetComponent<Discount>().GetSecondsLeft();
		}
		else if (storeItem.GetComponent<DateAvailability>() != null) { ///update the max time to end date
			if (storeItem.GetComponent<DateAvailability> ().IsAvailable (Shop.Instance.ServerTimeSeconds)) {
				timer_secs = storeItem.GetComponent<DateAvailability> ().GetSecondsToEndDate (Shop.Instance.ServerTimeSeconds);
			}
		} else if (storeItem.GetComponent<StoreItemDuration>() != null) {
			timer_secs = storeItem.GetComponent<StoreItemDuration>().GetSecondsLeft();
		} else {
			timer.SetActive(false);
		}

		if (timer_secs > 0)
		{
			System.TimeSpan currentTime = new System.TimeSpan(0,0,timer_secs);
			// The "c" format prints 3725 seconds as 01:02:05 and 90000 seconds as 1.01:00:00.
			timerText.text = string.Format("{0:c}", currentTime);
		}
		else
		{
			timer.SetActive(false);
			// A lapsed dated or timed item removes this whole UI object, while a lapsed discount
			// only hides the timer.
			if (storeItem.GetComponent<DateAvailability>() != null || storeItem.GetComponent<StoreItemDuration>() != null)
			{
				Destroy(this.gameObject);
			}
		}
    }
}
