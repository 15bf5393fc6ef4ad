/*
 * Describes a chance-based crafting material reward and grants it. GiveReward rolls the
 * probability, scaled by the player's loot multiplier, and filters all crafting materials by type,
 * by rarity for evolution materials only, and by element when that option is set. It then tallies
 * quantity random picks and reports each distinct material's total to the player, received
 * rewards, quests, the server command queue and analytics. GetConfig and LoadConfig copy the six
 * fields through a private config object, which patches are applied through on Awake. SmallSprite
 * and GetInfoString preview the reward without granting it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using AdvancedInspector;

public class PreviewableCraftingMaterialReward : MonoBehaviour, IConfigResource
{
	public int						quantity;

	[Help(HelpType.Information, "Probability of getting anything at all as a percentage")]
	public float					probability;

	public CraftingMaterial.MaterialType materialType;

	/// <summary>
	/// Shown in the inspector only while IsEvoMaterial returns true, matching GiveReward, which
	/// filters by rarity only for evolution materials.
	/// </summary>
	[Inspect("IsEvoMaterial")]
	public Card.ECardRarity				rarity;

	/// <summary>
	/// Hidden in the inspector for hero crystals, but GiveReward still filters by element whenever
	/// the stored value is true.
	/// </summary>
	[Inspect("IsNotHeroCrystal")]
	public bool								specificElement;

	[Inspect("IsSpecificElement")]
	public Card.ECardElement				element;

	bool IsSpecificElement ()
	{
		return specificElement;
	}

	bool IsEvoMaterial ()
	{
		return materialType == CraftingMaterial.MaterialType.EvolutionMaterial;
	}

	bool IsNotHeroCrystal ()
	{
		return materialType != CraftingMaterial.MaterialType.HeroCrystal;
	}

	private class PreviewableCraftingMaterialRewardConfig : ConfigBase
	{
		public int quantity;
		public float probability;
		public CraftingMaterial.MaterialType materialType;
		public Card.ECardRarity rarity;
		public bool specificElement;
		public Card.ECardElement element;
	}

	public void GetConfig (ref ConfigBase o)
	{
		// Whatever o held is replaced, so each call hands back a new config instance.
		o = new PreviewableCraftingMaterialRewardConfig ();

		var config = o as PreviewableCraftingMaterialRewardConfig;
		config.quantity = quantity;
		config.probability = probability;
		config.materialType = materialType;
		config.rarity = rarity;
		config.specificElement = specificElement;
		config.element = element;
	}

	public void LoadConfig(object o)
	{
		var config = o as PreviewableCraftingMaterialRewardConfig;

		quantity = config.quantity;
		probability = config.probability;
		materialType = config.materialType;
		rarity = config.rarity;
		specificElement = config.specificElement;
		element = config.element;
	}

	[SerializeField]
	private ConfigId configId;
	/// <summary>
	/// Null until a ConfigId exists; Reset, which Unity calls when the component is added in the
	/// editor, creates one.
	/// </summary>
	public string Id { get { return configId == null ? null : configId.Value; } }
	public void ResetId() { configId = new ConfigId (); configId.ResetValue (); }

	void Reset()
	{
		ResetId();
	}

	void Awake()
	{
		// With no ConfigPatchManager instance at wake time, the serialized values stay unpatched.
		ApplyConfigPatches();
	}

	public void ApplyConfigPatches()
	{
		if (ConfigPatchManager.Instance != null)
		{
			ConfigPatchManager.Instance.ApplyConfigPatches<PreviewableCraftingMaterialRewardConfig>(this);
		}
	}

	public Sprite SmallSprite
	{
		get
		{
			// Hero crystals have a single icon. Hero runes index the rune icon array by element,
			// falling back to slot 0. Other types index by rarity, and then by element when
			// specificElement is set.
			if (materialType == CraftingMaterial.MaterialType.HeroCrystal)
			{
				return Globals.Instance.previewableHeroCrystalIcon;
			}
			else if (materialType == CraftingMaterial.MaterialType.HeroRune)
			{
				if (specificElement)
				{
					return Globals.Instance.previewableElementSpecificHeroRuneIcons[(int)element];
				}
				else
				{
					return Globals.Instance.previewableElementSpecificHeroRuneIcons[0];
				}
			}
			else
			{
				if (specificElement)
				{
					return Globals.Instance.previewableElementSpecificEvoMaterialIcons[(int)rarity].icons[(int)element];
				}
				else // !specificElement
				{
					return Globals.Instance.previewableEvoMaterialIcons[(int)rarity];
				}
			}
		}
	}

	public void GiveReward(string giver)
	{
		// Probability 25 with loot multiplier 2 gives a threshold of 0.5, so a Random.value of 0.5
		// or more returns with nothing granted.
		if (Random.value >= probability * Session.Instance.Player.LootMultiplier / 100f)
		{
			return;
		}

		var all_materials = ConfigResourceManager.Instance.GetResources<CraftingMaterial>();
		var candidate_materials = all_materials.FindAll(x => x.materialType == materialType && x.AvailableInRandomRewards());

		if (materialType == CraftingMaterial.MaterialType.EvolutionMaterial)
		{
			candidate_materials = candidate_materials.FindAll(x => x.rarity == rarity);
		}

		if (specificElement)
		{
			candidate_materials = candidate_materials.FindAll(x => x.element == element);
		}

		// An empty candidate list logs an error and grants nothing, even after the roll succeeded.
		if (candidate_materials.Count == 0)
		{
			APPDebug.LogError("No materials found for given criteria: " + gameObject);
			return;
		}

		var rndZero = new System.Random();
		candidate_materials = candidate_materials.OrderBy(x => rndZero.Next()).ToList();

		var reward_count = new Dictionary<CraftingMaterial, int>();
		// Random.Range with ints excludes its upper bound, so every index is valid. The picks are
		// tallied: the draws A, B, A become A:2 and B:1.
		for (int i = 0; i < quantity; ++i)
		{
			CraftingMaterial reward_material = candidate_materials[Random.Range(0, candidate_materials.Count)];

			if (!reward_count.ContainsKey(reward_material))
			{
				reward_count[reward_material] = 0;
			}

			reward_count[reward_material]++;
		}

		// Each distinct material is reported once with its tally, and the same count goes to every
		// consumer below.
		foreach(CraftingMaterial reward_material in reward_count.Keys)
		{
			Session.Instance.Player.AddCraftingMaterials(reward_material, reward_count[reward_material]);

			ReceivedRewardsManager.Instance.AddCraftingMaterialReward(giver, reward_material, reward_count[reward_material]);

			QuestManager.Instance.OnCollectCraftingMaterial(reward_material, reward_count[reward_material]);

			{
				CommandManager.Command cmd = new CommandManager.Command();
				cmd.cmd = "add_crafting_materials";
				cmd.args.Add("material", reward_material.Id);
				cmd.args.Add("quantity", reward_count[reward_material]);

				CommandManager.Packet packet = new CommandManager.Packet();
				packet.commands.Add(cmd);
				packet.validate = response => true;

				CommandManager.Instance.AddPacket(packet);
			}


			Analytics.OnGiveMaterialReward(reward_material, reward_count[reward_material], giver);
		}
	}

	public string GetInfoString()
	{
		string str_element = string.Empty;
		if (specificElement)
		{
			str_element = element.ToString();
		}
		// Probability is printed first: probability 50, quantity 3 and no specific element give
		// "50%: " followed by rarity, type, an empty element slot and "= 3". Rarity is printed for
		// every type.
		string str = string.Format("{4}%: {0} {1} {2} = {3}", rarity.ToString(), materialType.ToString(), str_element, quantity, probability);
		return str;
	}
}
