/*
 * Shows a localised discount-percentage badge on a store item UI and hides it once the item has no
 * active Discount.
 */
using UnityEngine;
using TMPro;

public class StoreItemDiscountUI : StoreItemUIBase {
	public GameObject discountElement;
	public TextMeshProUGUI discountText;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			Discount discountComponent = value.GetComponent<Discount>();
			if (!discountComponent || !discountComponent.IsActive())

			{
				discountElement.SetActive(false);
			}
			else
			{
				discountText.text = string.Format(StringExtension.Localise("SHOP_DISCOUNTED_AMOUNT"), discountComponent.discountPercentage);
			}
		}
	}

	// Update is called once per frame
	void Update () {
		
		if (storeItem != null) {
			Discount discountComponent = storeItem.GetComponent<Discount>();

			// Update only ever hides the badge, and nothing here shows it again.
			if (!discountComponent || !discountComponent.IsActive()) {
				discountElement.SetActive(false);
			}
		}
	}
}
