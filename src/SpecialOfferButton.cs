/*
 * Renders one special offer as a shop list button. Setting Offer fills the title, price, artwork,
 * countdown and discount badge, and Update keeps the countdown text ticking from
 * Shop.ActiveSpecialOffers.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class SpecialOfferButton : MonoBehaviour
{
	public TextMeshProUGUI title;
	public Text price;
	public Image singleHero;
	public Image doubleHeroes1;
	public Image doubleHeroes2;

	public GameObject timer;
	public TextMeshProUGUI timerText;

	public GameObject badge;
	public TextMeshProUGUI badgeText;
	
	public GameObject classStrap;
	public Image classBadge;

	public Image buttonImage;

	SpecialOffer offer;
	public SpecialOffer Offer {
		get {
			return offer;
		}
		// Artwork is chosen in priority order: a custom buttonSprite, then a class badge indexed
		// by archetypeClass, then archetype icons. With an archetype count other than one or two,
		// the hero images keep their previous state. A null value returns early and leaves the
		// previous visuals.
		set {
			// add icon, timer and discounted badge
			offer = value;
			if(offer == null) {
				return;
			}

			title.text = offer.Name;
			price.text = offer.Price;

			// determine how to show
			if(offer.buttonSprite != null) {
				buttonImage.gameObject.SetActive(true);
				buttonImage.sprite = offer.buttonSprite;

				classStrap.SetActive(false);
				classBadge.gameObject.SetActive(false);
				singleHero.gameObject.SetActive(false);
				doubleHeroes1.gameObject.SetActive(false);
				doubleHeroes2.gameObject.SetActive(false);
			}
			else if(offer.classOffer) {
				buttonImage.gameObject.SetActive(false);

				classStrap.SetActive(true);
				classBadge.gameObject.SetActive(true);
				
				classBadge.sprite = Singleton<Shop>.Instance.specialOfferClassBadges[(int)offer.archetypeClass];

				singleHero.gameObject.SetActive(false);
				doubleHeroes1.gameObject.SetActive(false);
				doubleHeroes2.gameObject.SetActive(false);
			}
			else { // must be aspect
				buttonImage.gameObject.SetActive(false);
				
				classStrap.SetActive(false);
				classBadge.gameObject.SetActive(false);
				
				if(offer.archetypes.Count == 1) {
					singleHero.gameObject.SetActive(true);
					doubleHeroes1.gameObject.SetActive(false);
					doubleHeroes2.gameObject.SetActive(false);

					singleHero.sprite = offer.archetypes[0].archetypeIcon;
				}
				else if(offer.archetypes.Count == 2) {
					singleHero.gameObject.SetActive(false);
					doubleHeroes1.gameObject.SetActive(true);
					doubleHeroes2.gameObject.SetActive(true);
					
					doubleHeroes1.sprite = offer.archetypes[0].archetypeIcon;
					doubleHeroes2.sprite = offer.archetypes[1].archetypeIcon;
				}
			}

			// set timer state
			if(Shop.Instance != null && Shop.Instance.ActiveSpecialOffers.ContainsKey(offer.Id)
				&& Shop.Instance.ActiveSpecialOffers[offer.Id] > 0) {
				this.timer.SetActive(true);

				TimeSpan ts = new TimeSpan(0, 0, (int)Shop.Instance.ActiveSpecialOffers[offer.Id]);
				this.timerText.text = string.Format("{0:c}", ts);
			}
			else {
				this.timer.SetActive(false);
			}

			// set discount badge
			if(offer.isDiscountedOffer) {
				this.badge.SetActive(true);
				this.badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), offer.discountPercentage);
			}
			else {
				this.badge.SetActive(false);
			}
		}
	}

	// opens the offer details
	public void ShowDetails() {
		SpecialOfferController.Instance.Activate(offer);
	}
	
	/// <summary>
	/// Only the text is updated here. Timer visibility is set once in the setter, so when the entry
	/// disappears or reaches zero the text keeps its last value.
	/// </summary>
	void Update() {
		if (offer != null && Shop.Instance != null && Shop.Instance.ActiveSpecialOffers.ContainsKey(offer.Id)
			&& Shop.Instance.ActiveSpecialOffers[offer.Id] > 0) {
			TimeSpan ts = new TimeSpan(0, 0, (int)Shop.Instance.ActiveSpecialOffers[offer.Id]);
			this.timerText.text = string.Format("{0:c}", ts);
		}
	}
}
