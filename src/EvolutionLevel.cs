using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// One evolution step of a card: which of its effects improve, by how much, and the crafting
/// materials each costs. References travel in config as ids (targetId, materialId), which
/// Card.GetConfig fills and Card.LoadConfig resolves.
/// </summary>
[Serializable]
public class EvolutionLevel
{
	[Serializable]
	public class MaterialRequirement
	{
		[JsonIgnore]
		public CraftingMaterial material;
		[HideInInspector]
		public string materialId;
		/// <summary>
		/// Amounts needed for the worst and the best evolution roll.
		/// </summary>
		public int min;
		public int max;
	}

	[Serializable]
	public class TargetData
	{
		[JsonIgnore]
		public EvolutionTarget target;
		[HideInInspector]
		public string targetId;
		/// <summary>
		/// Stat increase in percent for the worst and the best roll.
		/// </summary>
		public int MinStatIncrease;
		public int MaxStatIncrease;
		public string evolutionStatIncreaseCategory;
		public List<MaterialRequirement> materialRequirements = new List<MaterialRequirement>();
	}

	public List<TargetData> targets = new List<TargetData>();
}
