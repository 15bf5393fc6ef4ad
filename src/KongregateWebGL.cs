/*
 * Holds an inspector-editable list of item ids with their prices, which are stored as strings.
 */
using System.Collections.Generic;
using UnityEngine;

public class KongregateWebGL : MonoBehaviour
{
	private string currentItem;

	public List<ItemsData> itemsData = new List<ItemsData>();
}

[System.Serializable]
public class ItemsData
{
	public string itemId;
	public string price;
}
