/*
 * A singleton table of evolution requirements keyed by card rarity plus either evolution level or
 * stat category. On Awake it applies config patches if a ConfigPatchManager exists. GetConfig
 * wraps the list reference in a config object and LoadConfig replaces the list with a config's
 * list. Lookups return the first matching entry, or null when the list is null or nothing matches.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class EvoDupesRequirement : Singleton<EvoDupesRequirement>, IConfigResource
{
	[Serializable]
	public class DupesRequirement
	{
		public Card.ECardRarity rarity;
		public int evoLevel;
		public int numDupesRequired;
		public int goldCostToEvo;
		public string evolutionStatIncreaseCategory;
		public int statIncrease;

		public override string ToString ()
		{
			return rarity.ToString () + " - Evo: " + evoLevel.ToString () + " - Dupes: " + numDupesRequired + " - Cost: " + goldCostToEvo;
		}

		public string GetEvolveUpDescription (int value, string effects)
		{
			// Example: effects "ATTACK" builds the key EVO_DUPES_ATTACK_INCREASE, whose localised
			// text then has value inserted at its placeholder.
			string description = ("EVO_DUPES_" + effects + "_INCREASE").Localise ();
			return string.Format (description, value);
		}
	}

	public List<DupesRequirement> dupesRequirements = null;

	[SerializeField]
	private ConfigId configId;

	public string Id { get { return configId == null ? null : configId.Value; } }

	public void ResetId ()
	{
		configId = new ConfigId ();
		configId.ResetValue ();
	}

	private void Reset ()
	{
		ResetId ();
	}

	protected override void Awake ()
	{
		base.Awake ();
		// Patches apply after the singleton is set up, replacing inspector data before other code
		// reads it.
		ApplyConfigPatches ();
	}

	public DupesRequirement getDupes (Card.ECardRarity rarity, int evoLevel)
	{
		if (dupesRequirements == null) {	
			return null;
		}
		// Only the first entry for a rarity and level is used; later duplicates are ignored.
		int i = dupesRequirements.FindIndex (x => x.rarity == rarity && x.evoLevel == evoLevel);
		if (i > -1) {
			return dupesRequirements [i]; 
		}
		return null;
	}

	public DupesRequirement getDupes (Card.ECardRarity rarity, string category)
	{
		if (dupesRequirements == null) {
			return null;
		}
		int i = dupesRequirements.FindIndex (x => x.rarity == rarity && x.evolutionStatIncreaseCategory.Equals (category));
		if (i > -1) {
			return dupesRequirements [i]; 
		}
		return null;
	}

	protected class EvoDupesRequirementConfig : ConfigBase
	{
		public List<DupesRequirement> dupesRequirements = null;
	}

	public void GetConfig (ref ConfigBase o)
	{
		// The config shares the live list rather than a copy, so changes to one show in the other.
		o = new EvoDupesRequirementConfig ();
		EvoDupesRequirementConfig evoDupesRequirementConfig = o as EvoDupesRequirementConfig;
		evoDupesRequirementConfig.dupesRequirements = dupesRequirements;
	}

	public void LoadConfig (object o)
	{
		EvoDupesRequirementConfig evoDupesRequirementConfig = o as EvoDupesRequirementConfig;
		dupesRequirements = evoDupesRequirementConfig.dupesRequirements;
	}

	public void ApplyConfigPatches ()
	{
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<EvoDupesRequirementConfig> (this, false);
		}
	}
}
