/*
 * Abstract objective that advances by the collected amount when the reported material has the same
 * Id as craftingMaterial; other materials give 0. The material goes into config as a saved string
 * and is restored after the base fields load. Go opens the dungeon picker with the material as its
 * filter.
 */
using UnityEngine;

/// <summary>
/// Base for objectives on one crafting material; Quest passes each collection to
/// OnCollectCraftingMaterial.
/// </summary>
public abstract class ObjectiveCraftingMaterial : ObjectiveBase
{
	protected class ObjectiveCraftingMaterialConfig : ObjectiveBase.ObjectiveConfig
	{
		public string craftingMaterial;
	}

	public CraftingMaterial craftingMaterial;

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null) o = new ObjectiveCraftingMaterialConfig();

		base.GetConfig(ref o);

		ObjectiveCraftingMaterialConfig c = o as ObjectiveCraftingMaterialConfig;
		c.craftingMaterial = ConfigBase.Save(craftingMaterial);
	}

	public override void LoadConfig(System.Object o)
	{
		base.LoadConfig(o);

		ObjectiveCraftingMaterialConfig c = o as ObjectiveCraftingMaterialConfig;
		craftingMaterial = ConfigBase.Load<CraftingMaterial>(c.craftingMaterial);
	}

	public override void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<ObjectiveCraftingMaterialConfig>(this);
		}
	}

	public virtual int OnCollectCraftingMaterial(CraftingMaterial material, int amount)
	{
		// Compares Ids, so any instance of the same material counts; amount goes straight to
		// AddProgress, so collecting 5 of it adds 5.
		if (material.Id == craftingMaterial.Id)
			return AddProgress(amount);

		return 0;
	}

	public override void Go()
	{
		GoToRelevantDungeonUI.Open(() => { SetUpTeam(); }, craftingMaterial);
	}
}
