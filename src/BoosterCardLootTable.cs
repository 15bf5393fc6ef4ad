/*
 * Holds a weighted list of booster loot items and a quantity, and exchanges the quantity with a
 * BoosterCardLootTableConfig. Awake applies any config patches through ConfigPatchManager when it
 * exists, and Unity's Reset callback gives the component a fresh ConfigId.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class BoosterCardLootTable : MonoBehaviour, IConfigResource
{
	public List<BoosterCardLootTableItem> LootTableItems = default(List<BoosterCardLootTableItem>);

	public int Quantity;

	[SerializeField]
	private ConfigId configId;

	/// <summary>
	/// Sums every item's Weight, so weights 3, 5 and 2 give 10; an empty list gives 0.
	/// </summary>
	public int CalculateTotalWeighting()
	{
		return LootTableItems.Sum((BoosterCardLootTableItem x) => x.Weight);
	}

	private void Reset()
	{
		ResetId();
	}

	public void ResetId()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	public void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new BoosterCardLootTableConfig();
		}
		// Only quantity is written here; lootTableItems in the config is left as it was.
		BoosterCardLootTableConfig boosterCardLootTableConfig = configBase as BoosterCardLootTableConfig;
		boosterCardLootTableConfig.quantity = Quantity;
	}

	public void LoadConfig(object configBase)
	{
		BoosterCardLootTableConfig boosterCardLootTableConfig = configBase as BoosterCardLootTableConfig;
		Quantity = boosterCardLootTableConfig.quantity;
	}

	public string Id
	{
		get
		{
			return (configId != null) ? configId.Value : null;
		}
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BoosterCardLootTableConfig>(this);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public class BoosterCardLootTableConfig : ConfigBase
	{
		public List<string> lootTableItems;

		public int quantity;
	}
}
