/*
 * Rolls weighted random rewards of type T and passes the result to a subclass. Unity does not
 * serialize dropRates, so OnBeforeSerialize flattens it into the parallel rewards and weights
 * lists, and OnAfterDeserialize rebuilds it from them. GetConfig and LoadConfig convert the same
 * data to and from a config object that refers to each reward by its Id. GiveReward first rolls
 * whether anything drops, then how many drops there are, then picks each drop by weight. It hands
 * the count for each reward to the abstract overload.
 */
using UnityEngine;
using System.Collections.Generic;

public abstract class DropRateBasedReward<T> : MonoBehaviour, ISerializationCallbackReceiver, IConfigResource where T : MonoBehaviour, IConfigResource {

	public int min;
	public int max;
	
	[System.Serializable]
	public class DropRate { 
		public T reward;
		public float weight;
	}
	
	/// <summary>
	/// This is a percentage: GiveReward multiplies it by the player's loot multiplier and then
	/// divides by 100.
	/// </summary>
	[AdvancedInspector.HelpAttribute(AdvancedInspector.HelpType.Information, "Probability of getting anything at all as a percentage")]
	public float probability;
	
	/// <summary>
	/// rewards and weights are parallel lists, so index i of each list together makes one DropRate.
	/// </summary>
	[SerializeField, HideInInspector]
	List<T> rewards;
	
	[HideInInspector,SerializeField] 
	List<float> weights;

	[System.NonSerialized, AdvancedInspector.InspectAttribute]
	public List<DropRate> dropRates = new List<DropRate>();

	public List<T> Rewards { get { return rewards; } }

	public List<string> GetInfoStrings()
	{
		List<string> ret = new List<string>();
		ret.Add("Probability = " + probability);
		foreach (DropRate d in dropRates)
		{
			if (d.reward)
				ret.Add(d.weight + " - " + d.reward.ToString());
		}
		
		return ret;
	}

	public void OnBeforeSerialize()
	{
		// Both lists are rebuilt on every save, so they always match dropRates in length and
		// order.
		rewards = new List<T>();
		weights = new List<float>();
		foreach (DropRate pair in dropRates)
		{
			weights.Add(pair.weight);
			rewards.Add(pair.reward);
		}
	}

	public void OnAfterDeserialize()
	{
		dropRates = new List<DropRate>();
				
		// When the lengths differ, dropRates stays empty, and GiveReward will then log an error
		// and give nothing.
		if (rewards.Count != weights.Count){
			APPDebug.LogError("Something's gone badly wrong: drop rate reward has not the right amount of weights VS rewards");
			return;
		}
		
		for(int i=0; i<weights.Count; i++)
		{
			DropRate d = new DropRate();
			d.reward = rewards[i];
			d.weight = weights[i];
			dropRates.Add(d);
		}
	}

	[System.Serializable]
	public class DropRateConfig
	{
		public string reward;
		public float weight;
	}


	protected class DropRateBasedRewardConfig : ConfigBase
	{
		public int min;
		public int max;
		public float probability;
		public List<DropRateConfig> dropRates = new List<DropRateConfig>();
	}

	public virtual void GetConfig(ref ConfigBase o)
	{
		if (o == null)
			o = new DropRateBasedRewardConfig();
		DropRateBasedRewardConfig cfg = o as DropRateBasedRewardConfig;
		cfg.min = min;
		cfg.max = max;
		cfg.probability = probability;
		foreach(DropRate r in dropRates)
		{
			DropRateConfig thisDropRate = new DropRateConfig();

			// Logs the null and skips that entry.
			if (r.reward == null) {
				APPDebug.LogError ("NULL reward in " + this.name);
				continue;
			}
			thisDropRate.reward = r.reward.Id;
			thisDropRate.weight = r.weight;
			cfg.dropRates.Add(thisDropRate);
		}
	}
	
	public virtual void LoadConfig(object o)
	{
		DropRateBasedRewardConfig cfg = o as DropRateBasedRewardConfig;
		min = cfg.min;
		max = cfg.max;
		probability = cfg.probability;
		// The list is cleared first, so loading a config replaces the entries instead of adding to
		// them. An id that cannot be resolved is logged and left out.
		dropRates.Clear();

		foreach(DropRateConfig r in cfg.dropRates)
		{
			T reward = ConfigResourceManager.Instance.GetResource<T>(r.reward);
			if (reward == null)
			{
				APPDebug.LogError("Can't find "+ typeof(T) +" with id " + r.reward);
			}
			else
			{
				DropRate thisDropRate = new DropRate();
				thisDropRate.reward = reward;
				thisDropRate.weight = r.weight;
				dropRates.Add(thisDropRate);
			}
		}
	}

	[SerializeField]
	private ConfigId configId;

	public string Id { get { return configId == null ? null : configId.Value; } }	

	public void ResetId ()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}

	void Reset ()
	{
		ResetId();
	}

	void Awake () {
		ApplyConfigPatches ();
	}

	public virtual void ApplyConfigPatches () {
		if (ConfigPatchManager.Instance != null) {
			ConfigPatchManager.Instance.ApplyConfigPatches<DropRateBasedRewardConfig> (this, false);
		}
	}
	
	protected abstract void GiveReward(string giver, Dictionary<T, int> rewards);
	
	public void GiveReward (string giver)
	{
		if (dropRates.Count <= 0)
		{
			APPDebug.LogError("No drop rates defined in "+typeof(T)+" reward " + name);
			return;
		}
		// Example: probability 50 with a LootMultiplier of 1 gives a threshold of 0.5, so any roll
		// of 0.5 or more returns with no reward. A threshold above 1 always passes.
		if(UnityEngine.Random.value >= probability * Session.Instance.Player.LootMultiplier / 100f)
		{
			return;
		}
		
		// The int overload of Random.Range excludes its upper bound, so max + 1 lets max itself be
		// rolled.
		int numDrops = UnityEngine.Random.Range(min, max + 1);
		
		float totalDropWeight = 0;
		
		foreach(DropRate dr in dropRates)
		{
			totalDropWeight += dr.weight;
		}
		
		Dictionary<T, int> dropsToGive = new Dictionary<T, int>();
		
		for (int i = 0; i < numDrops; ++i)
		{
			bool gotReward = false;
			
			// Weights are subtracted in list order until the value falls to zero or below.
			// Example: weights 1 and 3 give a total of 4. A draw of 2.5 leaves 1.5 after the first
			// entry and -0.5 after the second, so the second reward is chosen.
			float randomValue = UnityEngine.Random.value * totalDropWeight;
			
			foreach(DropRate drop in dropRates)
			{
				randomValue -= drop.weight;
				
				if (randomValue <= 0)
				{
					if(!dropsToGive.ContainsKey(drop.reward))
					{
						dropsToGive[drop.reward] = 0;
					}
					dropsToGive[drop.reward]++;
					
					gotReward = true;
					
					break;
				}
				
			}
			
			// If floating-point rounding leaves a small positive remainder after every entry, the
			// last entry gets the drop, so each pass gives exactly one item.
			if (!gotReward)
			{
				if(!dropsToGive.ContainsKey(dropRates[dropRates.Count-1].reward))
				{
					dropsToGive[dropRates[dropRates.Count-1].reward] = 0;
				}
				dropsToGive[dropRates[dropRates.Count-1].reward]++;
			}
		}
		
		GiveReward(giver, dropsToGive);
	}
	
}
