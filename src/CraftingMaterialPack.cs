/*
 * Rolls the contents of a crafting material pack as a count per material. It first fixes how many
 * units each material type gets, starting from per-type minimums and drawing each remaining unit
 * from the per-type probabilities. It then turns every unit into a random shop-available material
 * of that type, preferring the rarity from GetRarities at the same position. The config pair
 * copies both lists on top of the shared ShopPack fields, and Awake applies any config patches
 * when ConfigPatchManager exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AdvancedInspector;
using UnityEngine;

public class CraftingMaterialPack : ShopPack, IConfigResource
{
	/// <summary>
	/// Both lists are read by position, with entry i standing for (MaterialType)i.
	/// </summary>
	[Collection(typeof(CraftingMaterial.MaterialType))]
	public List<float> materialTypeProbabilities;

	[Collection(typeof(CraftingMaterial.MaterialType))]
	public List<int> materialTypeMinimums;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
		{
			o = new CraftingMaterialPackConfig();
		}
		base.GetConfig(ref o);
		CraftingMaterialPackConfig craftingMaterialPackConfig = o as CraftingMaterialPackConfig;
		craftingMaterialPackConfig.materialTypeProbabilities = materialTypeProbabilities;
		craftingMaterialPackConfig.materialTypeMinimums = materialTypeMinimums;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		CraftingMaterialPackConfig craftingMaterialPackConfig = o as CraftingMaterialPackConfig;
		materialTypeProbabilities = craftingMaterialPackConfig.materialTypeProbabilities;
		materialTypeMinimums = craftingMaterialPackConfig.materialTypeMinimums;
	}

	private void Awake()
	{
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingMaterialPackConfig>(this);
		}
	}

	public Dictionary<CraftingMaterial, int> GetContent()
	{
		Dictionary<CraftingMaterial.MaterialType, int> typeCounts = new Dictionary<CraftingMaterial.MaterialType, int>();
		int total = 0;
		for (int i = 0; i < materialTypeMinimums.Count; i++)
		{
			// typeCounts gets a key only for the types listed in materialTypeMinimums.
			typeCounts[(CraftingMaterial.MaterialType)i] = materialTypeMinimums[i];
			total += materialTypeMinimums[i];
		}
		// When the minimums exceed quantity, no units are drawn, and the mismatch is logged again
		// below.
		if (total > quantity)
		{
			APPDebug.LogError("Crafting material pack badly setup: too many minimums!");
		}
		else
		{
			Dictionary<float, CraftingMaterial.MaterialType> typeByProbability = new Dictionary<float, CraftingMaterial.MaterialType>();
			for (int j = 0; j < materialTypeProbabilities.Count; j++)
			{
				// Keyed by probability, so types that share a value collapse to the one with the
				// higher index.
				typeByProbability[materialTypeProbabilities[j]] = (CraftingMaterial.MaterialType)j;
			}
			List<float> typeProbabilities = new List<float>(typeByProbability.Keys);
			// Each unit tests the probabilities from smallest to largest and takes the first that
			// passes. Example: A at 0.2 and B at 0.6 give A 0.2, and B 0.48 on its own roll plus
			// 0.32 by the fallback below.
			typeProbabilities.Sort();
			for (int k = total; k < quantity; k++)
			{
				bool assigned = false;
				foreach (float probability in typeProbabilities)
				{
					if (UnityEngine.Random.value < probability)
					{
						typeCounts[typeByProbability[probability]]++;
						total++;
						assigned = true;
						break;
					}
				}
				if (!assigned)
				{
					// If no test passes, the unit goes to the type with the highest probability.
					typeCounts[typeByProbability[typeProbabilities[typeProbabilities.Count - 1]]]++;
					total++;
				}
			}
		}
		if (quantity != total)
		{
			APPDebug.LogError("total != quantity!!!!");
		}
		List<Card.ECardRarity> random_rarities = GetRarities();
		System.Random rnd = new System.Random();
		List<CraftingMaterial> shopMaterials = new List<CraftingMaterial>(Singleton<ConfigResourceManager>.Instance.GetResources<CraftingMaterial>());
		shopMaterials = shopMaterials.FindAll((CraftingMaterial x) => x.AvailableInShop());
		Dictionary<CraftingMaterial, int> content = new Dictionary<CraftingMaterial, int>();
		// index counts units across all types, so the nth unit uses the nth rolled rarity.
		int index = 0;
		foreach (CraftingMaterial.MaterialType key in typeCounts.Keys)
		{
			for (int l = 0; l < typeCounts[key]; l++)
			{
				// The shuffle makes Find return a random match. The same material can repeat, and
				// its count accumulates in content.
				shopMaterials = shopMaterials.OrderBy((CraftingMaterial x) => rnd.Next()).ToList();
				CraftingMaterial craftingMaterial = shopMaterials.Find((CraftingMaterial x) => x.rarity == random_rarities[index] && x.materialType == key);
				if (craftingMaterial == null)
				{
					// Falls back to any shop material of this type when none has the wanted
					// rarity.
					craftingMaterial = shopMaterials.Find((CraftingMaterial x) => x.materialType == key);
				}
				if (!content.ContainsKey(craftingMaterial))
				{
					content[craftingMaterial] = 0;
				}
				content[craftingMaterial]++;
				index++;
			}
		}
		return content;
	}

	public override string Description
	{
		get
		{
			string text = string.Format("SHOP_X_MATERIALS".Localise(), quantity);
			text = text + "\n" + GetRaritiesDescription("material");
			// Only one minimum line is shown, and a positive entry at index 1 takes precedence
			// over index 0.
			if (materialTypeMinimums[1] > 0)
			{
				if (materialTypeMinimums[1] == 1)
				{
					text = text + "\n" + "Min 1 hero rune".Localise("SHOP_MIN_ONE_HERO_RUNE");
				}
				else
				{
					text = text + "\n" + string.Format("Min {0} hero runes".Localise("SHOP_MIN_X_HERO_RUNES"), materialTypeMinimums[1]);
				}
			}
			else if (materialTypeMinimums[0] > 0)
			{
				if (materialTypeMinimums[0] == 1)
				{
					text = text + "\n" + "Min 1 hero crystal".Localise("SHOP_MIN_ONE_HERO_CRYSTAL");
				}
				else
				{
					text = text + "\n" + string.Format("Min {0} hero crystals".Localise("SHOP_MIN_X_HERO_CRYSTAL"), materialTypeMinimums[0]);
				}
			}
			return text;
		}
	}

	private class CraftingMaterialPackConfig : ShopPack.ShopPackConfig
	{
		public List<float> materialTypeProbabilities;

		public List<int> materialTypeMinimums;
	}
}
