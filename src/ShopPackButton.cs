/*
 * Shows one shop pack as a button. Assigning Pack fills the title, price and art. Update refreshes
 * the limited-time and free-pack countdowns from server-supplied seconds, and ShowPrice switches
 * the displayed price between gems and fragments.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;

public class ShopPackButton : MonoBehaviour {

	public TMPro.TextMeshProUGUI title;
	public TMPro.TextMeshProUGUI inset;
	public Image packImage;
	public Image packElement;
	public GameObject timerParent;
	public TMPro.TextMeshProUGUI timeLeft;
	public GameObject gemsImage;
	public GameObject fragmentsImage;
	public Color gemsTextColor;
	public Color fragmentsTextColor;

	public GameObject price;
	public GameObject freePackInfo;
	public TMPro.TextMeshProUGUI freePackInfoText;
	public Color countdownColor;
	public Color claimColor;

	private ActivationController activation = new ActivationController();

	private BaseShopPack pack;

	public BaseShopPack Pack
	{
		get { return pack; }
		// The setter always starts from the gem price. A pack without its own sprite uses the
		// shop's shared sprite at the index of its SpriteType.
		set
		{
			pack = value;
			title.text = pack.PackName.Localise();
			gemsImage.SetActive(true);
			fragmentsImage.SetActive(false);
			inset.text = value.Price.ToString();
			inset.color = gemsTextColor;

			packImage.sprite = (!value.sprite.IsNull ? value.sprite.GetReference() : Singleton<ShopUI>.Instance.PackSprites[(int)value.SpriteType]);

			// Until the PayForPacks onboarding step is done, the pack chosen by the BuyCards step
			// shows a price of 0.
			if(!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("PayForPacks"))
			{
				Onboarding.BuyCards step = Singleton<Onboarding.OnboardingManager>.Instance.GetStep<Onboarding.BuyCards>();

				if(step != null && step.pack.Id == pack.Id)
				{
					inset.text = "0";
				}
			}

			// The timer row is hidden for packs without a server countdown, and nothing here turns
			// it back on.
			if(!Shop.Instance.ServerCardPacksSecondsLeft.ContainsKey(pack.Id))
			{
				timerParent.SetActive(false);
			}

			price.SetActive(!pack.isFreePack);
			freePackInfo.SetActive(pack.isFreePack);
		}
	}

	public void ShowDetails()
	{
		if(pack != null)
		{
			List<MessageBox.ButtonData> buttons = new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) };

			MessageBoxManager.Instance.Enqueue(pack.PackName.Localise() + ":\n\n" + pack.Description, true, buttons);
		}
	}

	public void HideDetails()
	{
	}

	void Update()
	{
		// Update reads pack.Id, so Pack must be assigned before the first frame. The {0:c} format
		// shows hours, minutes and seconds, so 3725 becomes 01:02:05. At zero or below, the button
		// destroys itself.
		if(Shop.Instance.ServerCardPacksSecondsLeft.ContainsKey(pack.Id))
		{
			TimeSpan packTime = new TimeSpan(0, 0, Shop.Instance.ServerCardPacksSecondsLeft[pack.Id]);
			timeLeft.text = string.Format("{0:c}", packTime);
			if(Shop.Instance.ServerCardPacksSecondsLeft[pack.Id] <= 0)
			{
				Destroy(gameObject);
			}
		}

		if(pack.isFreePack && Shop.Instance.ServerSecondsToNextFreePacks.ContainsKey(pack.Id))
		{
			if(Shop.Instance.ServerSecondsToNextFreePacks[pack.Id] > 0)
			{
				TimeSpan packTime = new TimeSpan(0, 0, (int)Shop.Instance.ServerSecondsToNextFreePacks[pack.Id]);
				freePackInfoText.text = string.Format("{0:c}", packTime);
				freePackInfoText.color = countdownColor;
			}
			else
			{
				freePackInfoText.text = "FREE_PACK_CLAIM_NOW".Localise();
				freePackInfoText.color = claimColor;
			}
		}
	}

	public void ShowPrice(Globals.ECurrency currency)
	{
		// When a UIDesaturate is present, the price colour is left unchanged; currencies other
		// than gems and fragments change nothing.
		UIDesaturate desat = GetComponent<UIDesaturate>();
		if(currency == Globals.ECurrency.Fragments)
		{
			gemsImage.SetActive(false);
			fragmentsImage.SetActive(true);
			inset.text = Pack.FragmentsPrice.ToString();
			if(!desat) inset.color = fragmentsTextColor;
		}
		else if(currency == Globals.ECurrency.Gems)
		{
			gemsImage.SetActive(true);
			fragmentsImage.SetActive(false);
			inset.text = Pack.Price.ToString();
			if(!desat) inset.color = gemsTextColor;
		}
	}
}
