using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fills a shop entry from a GemOffer; the timer counts down each frame against server time.
/// </summary>
public class GemOfferButton : MonoBehaviour
{
    public TMPro.TextMeshProUGUI title;
    public Text price; //can't use TMP here. We need 'Dyn:xxx' price type to just use the letters, and the SCF in TMP seems really far off. 
                       //TMP uses special graphics for letters so the 'Dyn:xxx' text will not align with the original font style.
                       //Any change of techniques will introduce may other problems such as advanced text effect not being kept.
	public TMPro.TextMeshProUGUI gems;
	public Image image;

	public GameObject topBanner;
	public GameObject bottomBanner;
	public TMPro.TextMeshProUGUI middleBannerText;

	public GameObject timer;
	public TMPro.TextMeshProUGUI timerText;

	public GameObject badge;
	public TMPro.TextMeshProUGUI badgeText;

	GemOffer offer;

	public GemOffer Offer
	{
		set 
		{ 
			title.text = value.Name;
			price.text = value.Price;

			if (gems != null)
			{
                gems.text = value.displayedQuantity.ToString();
			}

			if (ShopUI.Instance != null)
			{
				// The sprite type enum value indexes the shop's sprite list directly, so their
				// order must match.
				image.sprite = ShopUI.Instance.GemOfferSprites[(int)value.spriteType];
			}

			offer = value;

			if (topBanner != null && bottomBanner != null)
			{
				if (offer.oneOff)
				{
					topBanner.SetActive(true);
					bottomBanner.SetActive(true);
				}
				else
				{
					topBanner.SetActive(false);
					bottomBanner.SetActive(false);
				}
			}

			// The subscription text is set only for subscription offers; other offers keep
			// whatever text was there.
			if (middleBannerText != null && offer as GemSubscriptionOffer != null)
			{
				var sub = offer as GemSubscriptionOffer;
				middleBannerText.text = string.Format("SHOP_SUBSCRIPTION_BANNER".Localise(), sub.DurationInDays);
			}

			if (timer != null && timerText != null)
			{
				if (Shop.Instance != null && offer.hasEndDate)
				{
					timer.SetActive(true);

					// Uses seconds only. For example, 90061 seconds formats with "c" as
					// 1.01:01:01.
					var duration = new TimeSpan(0, 0, offer.GetSecondsToEndDate(Shop.Instance.ServerTimeSeconds));
					timerText.text = string.Format("{0:c}", duration);
				}
				else
				{
					timer.SetActive(false);
				}
			}

			if ( badge != null && badgeText != null )
			{
				// A discount takes priority over a promotion when both are set.
				if ( offer.isDiscountedOffer || offer.isPromotion )
				{
					this.badge.SetActive( true );
					if ( offer.isDiscountedOffer )
					{
						badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), offer.discountPercentage);
					}
					else if ( offer.isPromotion )
					{
						badgeText.text = string.Format("SHOP_PERCENTAGE_MORE".Localise(), offer.promotionPercentage);
					}
				}
				else
				{
					this.badge.SetActive(false);
				}
			}
		}
	}


	void Update()
	{
		// Refreshes the text even when the timer object is hidden, so it is always current when
		// shown.
		if (timer != null && timerText != null && 
			offer != null && Shop.Instance != null)
		{
			var duration = new TimeSpan(0, 0, offer.GetSecondsToEndDate(Shop.Instance.ServerTimeSeconds));
			timerText.text = string.Format("{0:c}", duration);
		}
	}
}
