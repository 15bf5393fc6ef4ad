/*
 * Config resource holding one rarity and its weight for a wildcard loot table. GetConfig and
 * LoadConfig copy both fields to and from a WildcardLootTableItemConfig, and Awake applies any
 * config patches.
 */
using UnityEngine;

public class WildcardLootTableItem : MonoBehaviour, IConfigResource
{
	public Card.ECardRarity Rarity;
	public int Weight;

	[SerializeField]
	private ConfigId configId = null;

	public virtual void GetConfig(ref ConfigBase configBase)
	{
		if (configBase == null)
		{
			configBase = new WildcardLootTableItemConfig();
		}
		WildcardLootTableItemConfig c = (configBase as WildcardLootTableItemConfig);

		c.rarity = this.Rarity;
		c.weight = this.Weight;
	}

	public virtual void LoadConfig(object configBase)
	{
		WildcardLootTableItemConfig c = configBase as WildcardLootTableItemConfig;

		this.Rarity = c.rarity;
		this.Weight = c.weight;
	}

	/// <summary>
	/// Null until a ConfigId is assigned; ResetId, which Reset calls, creates one.
	/// </summary>
	public string Id { get { return this.configId == null ? null : this.configId.Value; } }

	public void ResetId()
	{
		this.configId = new ConfigId();
		this.configId.ResetValue();
	}

	private void Reset()
	{
		this.ResetId();
	}

	public void ApplyConfigPatches()
	{
		// Patching is skipped when no ConfigPatchManager instance exists.
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<WildcardLootTableItemConfig>(this, false);
		}
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public class WildcardLootTableItemConfig : ConfigBase
	{
		public Card.ECardRarity rarity;
		public int weight;
	}
}
