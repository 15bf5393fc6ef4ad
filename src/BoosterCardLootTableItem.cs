/*
 * Holds one rarity and weight entry of a booster card loot table as a component, copying both
 * values to and from BoosterCardLootTableItemConfig and keeping a ConfigId-backed Id regenerated
 * on reset. On Awake it hands itself to the ConfigPatchManager singleton for
 * BoosterCardLootTableItemConfig patches, and does nothing when no manager instance exists.
 */
using UnityEngine;


public class BoosterCardLootTableItem : MonoBehaviour, IConfigResource
{
		public Card.ECardRarity Rarity;
		public int Weight;

		public class BoosterCardLootTableItemConfig : ConfigBase
		{
				public Card.ECardRarity rarity;
				public int weight;
		}

		/// <summary>
		/// Passing null creates a new config through the ref parameter.
		/// </summary>
		public virtual void GetConfig (ref ConfigBase configBase)
		{
				if (configBase == null)
						configBase = new BoosterCardLootTableItemConfig ();
				var config = configBase as BoosterCardLootTableItemConfig;
				config.rarity = Rarity;
				config.weight = Weight;
		}

		public virtual void LoadConfig (object configBase)
		{
				var config = configBase as BoosterCardLootTableItemConfig;
				Rarity = config.rarity;
				Weight = config.weight;
		}

		// config id handling
		[SerializeField]
		ConfigId
				configId;

		public string Id {
				get {
						return configId == null ? null : configId.Value;
				}
		}

		public void ResetId ()
		{
				configId = new ConfigId ();
				configId.ResetValue ();
		}

		void Reset ()
		{
				ResetId ();
		}

		public void ApplyConfigPatches ()
		{
				if (Singleton<ConfigPatchManager>.Instance != null)
						Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BoosterCardLootTableItemConfig> (this, false);
		}

		void Awake ()
		{
				ApplyConfigPatches ();
		}
		
		
}
