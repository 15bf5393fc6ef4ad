/*
 * Holds the game-wide archetype settings as a singleton config resource: the archetype roster, the
 * starting archetype, deck and hand sizes, class names and images, and the training and hiring
 * cost tables. GetConfig writes archetypes out by id and LoadConfig resolves those ids back
 * through the resource manager. Patches are applied when the object wakes. Availability is checked
 * on a throwaway clone of each archetype, using the shop's server time.
 */
using System.Collections.Generic;
using UnityEngine;
using AdvancedInspector;
using Newtonsoft.Json;

[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
public class ArchetypeManager : Singleton<ArchetypeManager>, IConfigResource
{
	/// <summary>
	/// Archetypes are kept as ids here and turned back into objects on load. The lists and cost
	/// tables are carried over as references.
	/// </summary>
	private class ArchetypeManagerConfig : ConfigBase
	{
		public List<string> archetypes = new List<string>();
		public string initialArchetype;
		public int numberOfCardsInDeck;
		public int numberOfCardsInHand;
		public int classUnlockCost;
		public List<string> classNames;
		public LevelUpDataWithBaseIntValue archetypeTrainCost;
		public LevelUpDataWithBaseIntValue archetypeHireCost;
		public List<int> archetypeHireFameLevelRequirements;
	}
	public int classUnlockCost;
	public List<Archetype> archetypes;
	public Archetype initialArchetype;
	public int numberOfCardsInDeck;
	public int numberOfCardsInHand;

	[AdvancedInspector.Collection(typeof(Archetype.Class))]
	public List<string> classNames;
	[AdvancedInspector.Collection(typeof(Archetype.Class))]
	public List<Sprite> classImages;

	public LevelUpDataWithBaseIntValue archetypeTrainCost = null;
	public LevelUpDataWithBaseIntValue archetypeHireCost = null;
	public List<int> archetypeHireFameLevelRequirements = null;

	[SerializeField]
	private ConfigId configId;

	public void GetConfig(ref ConfigBase o)
	{
		// This always replaces whatever o held with a new config, so an object passed in by the
		// caller is never reused.
		o = new ArchetypeManagerConfig();
		ArchetypeManagerConfig Config = o as ArchetypeManagerConfig;
		// Ids are added in list order, so the roster order survives a save and load.
		archetypes.ForEach(x=>Config.archetypes.Add(x.Id));
		Config.initialArchetype = initialArchetype.Id;
		Config.numberOfCardsInDeck = numberOfCardsInDeck;
		Config.numberOfCardsInHand = numberOfCardsInHand;
		Config.classUnlockCost = classUnlockCost;
		// These lines assign references, so the config and the manager share the same list and
		// cost objects rather than separate copies.
		Config.classNames = classNames;
		Config.archetypeTrainCost = archetypeTrainCost;
		Config.archetypeHireCost = archetypeHireCost;
		Config.archetypeHireFameLevelRequirements = archetypeHireFameLevelRequirements;
	}
	
	public void LoadConfig(object o)
	{
		ArchetypeManagerConfig Config = o as ArchetypeManagerConfig;
		
		initialArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(Config.initialArchetype);
		if (initialArchetype == null)
		{
			APPDebug.LogError("Failed to find Archetype with ID " + Config.initialArchetype);
		}

		// The roster is rebuilt from ids. An id with no matching resource is logged and dropped,
		// so three ids with one unknown give a list of two.
		archetypes.Clear();
		foreach (string ArchetypeId in Config.archetypes)
		{
			Archetype ArchetypeResource = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(ArchetypeId);
			if(ArchetypeResource != null)
			{
				archetypes.Add(ArchetypeResource);
			}
			else
			{
				APPDebug.LogError("Failed to find Archetype with ID " + ArchetypeId);
			}
		}
		numberOfCardsInHand = Config.numberOfCardsInHand;
		numberOfCardsInDeck = Config.numberOfCardsInDeck;
		classUnlockCost = Config.classUnlockCost;
		classNames = Config.classNames;
		archetypeTrainCost = Config.archetypeTrainCost;
		archetypeHireCost = Config.archetypeHireCost;
		archetypeHireFameLevelRequirements = Config.archetypeHireFameLevelRequirements;
	}
	
	protected override void Awake()
	{
		base.Awake();

		// Load config patch
		ApplyConfigPatches();
	}
	public void ApplyConfigPatches()
	{
		if (Singleton<ConfigPatchManager>.Instance != null)
		{
			Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ArchetypeManagerConfig>(this);
		}
	}
	/// <summary>
	/// The id stays null until a ConfigId is serialized in or ResetId runs. Unity calls Reset when
	/// the component is added or reset in the editor, which creates a new ConfigId and resets its
	/// value.
	/// </summary>
	public string Id{get{return configId==null?null:configId.Value;}}
	public void ResetId() { configId = new ConfigId(); configId.ResetValue();}
	void Reset() {ResetId();}

	public bool IsArchetypeAvailable(string archetype_id)
	{
		bool unlocked = false;
		// The result is false when the id is not in archetypes or when there is no Shop instance.
		Archetype archetype = archetypes.Find(x => x.Id == archetype_id);
		if (archetype != null && Singleton<Shop>.Instance != null)
		{
			// Make a clone and ask it if it's available
			GameObject clone_archetype_game_object = GameObject.Instantiate(archetype.gameObject);
			Archetype clone_archetype = clone_archetype_game_object.GetComponent<Archetype>();
			unlocked = clone_archetype.IsAvailable(Singleton<Shop>.Instance.ServerTimeSeconds);
			// Destroying the clone means any changes IsAvailable makes to its own component stay
			// off the stored archetype.
			GameObject.Destroy(clone_archetype_game_object);
		}
		return unlocked;
	}
	public List<Archetype> GetAvailableArchetypes()
	{
		// Each archetype is found again by id and cloned once. The result keeps roster order.
		return archetypes.FindAll(x => IsArchetypeAvailable(x.Id));
	}
}
