/*
 * Objective for holding a quantity of one crafting material. When that material is collected, the
 * call passes the player's total held minus Progress, and the collected amount is not used.
 */
using UnityEngine;

public class ObjectiveHaveCraftingMaterial : ObjectiveCraftingMaterial
{
	public override string Description
	{
		get
		{
            return string.Format("Have \"{0}\" x{1}".Localise("QS_HAVE_CRAFTING_MATERIAL"), craftingMaterial.materialName, quantity);
		}
	}
	
	public override int OnCollectCraftingMaterial(CraftingMaterial material, int amount)
	{
		if (material.Id == craftingMaterial.Id)
		{
			return AddProgress(Session.Instance.Player.GetCraftingMaterial(material) - Progress);
		}
		
		return 0;
	}
}
