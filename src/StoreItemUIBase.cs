/*
 * Holds the assigned store item and reports its own destruction back to it.
 */
using UnityEngine;

public abstract class StoreItemUIBase : MonoBehaviour {
	protected StoreItem storeItem;

	public virtual StoreItem StoreItem
	{
		set
		{
			storeItem = value;
		}
	}

	void OnDestroy() {
		if (storeItem != null) {
			storeItem.OnUIDestroyed(this);
		}
	}
}
