/*
 * One day cell of the login calendar, set to a past, current or future look. Past shows a claimed
 * mark; current and future show the day number, a background colour and, optionally, the gift box.
 * Only the current cell pulses and runs effects.
 */
using UnityEngine;
using UnityEngine.UI;

using TMPro;

public class DailyLoginItem : MonoBehaviour
{
	public Button button;

	public Color pastColor;
	public Color currentColor;
	public Color futureColor;

	public Image bg;
	public GameObject rewardContainer;
	public TextMeshProUGUI dateText;
	public Image claimedImage;

	public GameObject effects;

	public float scaleGiftBox = 1f;
	public float scaleReward = 1f;

	//////////////////////////////////////////////////////////////////
	#region Methods
	//////////////////////////////////////////////////////////////////
	public void SetPastReward()
	{
		this.claimedImage.enabled = true;
		this.dateText.enabled = false;

		this.SetBG(DailyLoginItemStatus.Past);
		this.EnableGiftBoxImage(false);

		this.DeactivateEffects();
	}

	public void SetCurrentReward(int day, bool hide)
	{
		this.SetDate(day);

		this.SetBG(DailyLoginItemStatus.Current);
		// A true hide enables the gift box image and uses scaleGiftBox; false hides it and uses
		// scaleReward.
		this.EnableGiftBoxImage(hide);

		// Adds a pulse component on every call.
		this.gameObject.AddComponent<UIPulse>();

		this.ActivateEffects();
	}

	public void SetFutureReward(int day, bool hide)
	{
		this.SetDate(day);

		this.SetBG(DailyLoginItemStatus.Future);
		this.EnableGiftBoxImage(hide);

		this.DeactivateEffects();
	}

	private void SetBG(DailyLoginItemStatus status)
	{
		switch(status)
		{
			case DailyLoginItemStatus.Past:
				this.bg.color = this.pastColor;
				break;

			case DailyLoginItemStatus.Current:
				this.bg.color = this.currentColor;
				break;

			case DailyLoginItemStatus.Future:
				this.bg.color = this.futureColor;
				break;
		}
	}

	private void SetDate(int day)
	{
		this.dateText.text = string.Format("{0}", day);
		this.dateText.enabled = true;
		this.claimedImage.enabled = false;
	}

	private void EnableGiftBoxImage(bool enable)
	{
		// The gift box is an optional Image on the reward container; the scale below is applied
		// either way.
		Image giftbox = this.rewardContainer.GetComponent<Image>();
		if(giftbox)
		{
			giftbox.enabled = enable;
		}

		float scale = enable ? this.scaleGiftBox : this.scaleReward;
		this.rewardContainer.transform.localScale = new Vector3(scale, scale, 1f);
	}

	public void ActivateEffects()
	{
		// The check is on activeInHierarchy, so effects whose parent is inactive are still
		// switched on locally.
		if(!this.effects.activeInHierarchy)
		{
			this.effects.SetActive(true);
		}
	}

	public void DeactivateEffects()
	{
		// The check is on activeSelf, the object's own flag, regardless of its parents.
		if(this.effects.activeSelf)
		{
			this.effects.SetActive(false);
		}
	}
	#endregion
}
