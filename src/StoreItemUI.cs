/*
 * Shows the item's localised title and its cost, refreshing the cost every frame.
 */
using UnityEngine;
using TMPro;

public class StoreItemUI : StoreItemUIBase {
	public TextMeshProUGUI title;
	public TextMeshProUGUI cost;

	public override StoreItem StoreItem
	{
		set
		{
			base.StoreItem = value;
			title.text = value.itemName.Localise();
			cost.text = value.Cost;
		}
	}

	protected virtual void Update() {
		if (storeItem != null) {
			cost.text = storeItem.Cost;
		}
	}
}
