/*
 * Grants crafting materials from a material-to-count map and picks an icon for the reward. The
 * config adds one flag; GetConfig creates the config when it is null before the base fills in the
 * shared fields. SmallSprite reads the highest rarity and the distinct elements from dropRates.
 * GiveReward, for each material, updates the local player, records the reward, notifies quests,
 * queues a server command and logs analytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class CraftingMaterialReward : DropRateBasedReward<CraftingMaterial>
{
	public bool dontShowIndividualMaterials;

	protected class CraftingMaterialRewardConfig : DropRateBasedReward<CraftingMaterial>.DropRateBasedRewardConfig
	{
		public bool dontShowIndividualMaterials;
	}

	public override void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new CraftingMaterialRewardConfig();
		base.GetConfig(ref o);
		// Relies on o being a CraftingMaterialRewardConfig, either created above or passed in by
		// the caller.
		var config = o as CraftingMaterialRewardConfig;
		config.dontShowIndividualMaterials = dontShowIndividualMaterials;
	}

	public override void LoadConfig(object o)
	{
		base.LoadConfig(o);
		var config = o as CraftingMaterialRewardConfig;
		dontShowIndividualMaterials = config.dontShowIndividualMaterials;
	}

	public override void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<CraftingMaterialRewardConfig>(this, false);
	}

	private Card.ECardRarity HighestRarity
	{
		get
		{
			// Starting at Common means an empty or all-null drop table yields Common.
			var highestRarity = Card.ECardRarity.Common;
			foreach (var dropRate in dropRates)
			{
				if (dropRate.reward != null && dropRate.reward.rarity > highestRarity)
					highestRarity = dropRate.reward.rarity;
			}
			return highestRarity;
		}
	}

	private List<Card.ECardElement> Elements
	{
		get
		{
			var elements = new List<Card.ECardElement>();
			foreach (var dropRate in dropRates)
			{
				// Keeps each element once, in first-seen order.
				if (dropRate.reward != null && !elements.Contains(dropRate.reward.element))
					elements.Add(dropRate.reward.element);
			}
			return elements;
		}
	}

	public Sprite SmallSprite
	{
		get
		{
			// A single distinct element selects the element-specific icon, indexed by rarity then
			// element. Zero or several elements fall back to the generic icon for that rarity.
			if (Elements.Count == 1)
				return Singleton<Globals>.Instance.previewableElementSpecificEvoMaterialIcons[(int)HighestRarity].icons[(int)Elements[0]];
			else
				return Singleton<Globals>.Instance.previewableEvoMaterialIcons[(int)HighestRarity];
		}
	}

	protected override void GiveReward(string giver, Dictionary<CraftingMaterial, int> rewards)
	{
		foreach (var material in rewards.Keys)
		{
			Singleton<Session>.Instance.Player.AddCraftingMaterials(material, rewards[material]);
			Singleton<ReceivedRewardsManager>.Instance.AddCraftingMaterialReward(giver, material, rewards[material]);
			Singleton<QuestManager>.Instance.OnCollectCraftingMaterial(material, rewards[material]);

			// One packet per material, each carrying one command with the material Id and
			// quantity.
			var command = new CommandManager.Command();
			command.cmd = "add_crafting_materials";
			command.args.Add("material", material.Id);
			command.args.Add("quantity", rewards[material]);
			var packet = new CommandManager.Packet();
			packet.commands.Add(command);
			packet.validate = (object response) => {
				return true;
			};
			Singleton<CommandManager>.Instance.AddPacket(packet);
			Analytics.OnGiveMaterialReward(material, rewards[material], giver);
		}
	}
}
