/*
 * Looks up config resources by id or by type across two inspector-set lists: resources, which
 * holds components implementing IConfigResource, and onDemandResources. GetConfig and LoadConfig
 * convert the version and the on-demand list to and from the private ConfigResourceManagerConfig,
 * and LoadConfig takes effect only once per instance. During Awake the manager applies config
 * patches through ConfigPatchManager when one exists. The manager is itself an IConfigResource,
 * with its id held in a serialized ConfigId.
 */
using System;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;


//---------------------------------------------------------------------------------
[AdvancedInspector(InspectDefaultItems = true)]
public class ConfigResourceManager : Singleton<ConfigResourceManager>, IConfigResource
{
    //---------------------------------------------------------------------------------
	private class ConfigResourceManagerConfig : ConfigBase
	{
		//need this for comparison in checkin purposes
		public string version;
		
		/// <summary>
		/// Serialized form of onDemandResources, one entry for each result of
		/// OnDemandConfigResource.GetConfig.
		/// </summary>
		public List<OnDemandConfigResource.OnDemandConfigResourceConfig> onDemandResources = new List<OnDemandConfigResource.OnDemandConfigResourceConfig>();
	}
	
    //---------------------------------------------------------------------------------
	public string version;
	
    [ReadOnly]
    public List<MonoBehaviour> resources;
	
    [ReadOnly]
	public List<OnDemandConfigResource> onDemandResources;
	
    //---------------------------------------------------------------------------------
	[Inspect]
	private string searchId;

    /// <summary>
    /// Inspector action that logs the first resource whose id equals searchId, passing its
    /// GameObject to the log call.
    /// </summary>
    [Inspect]
    void FindConfigItem()
    {
        foreach(var r in resources)
        {
            var thing = r as IConfigResource;
            if (thing != null && thing.Id == searchId)
            {
                APPDebug.Log("Found Item: " + r.name, r.gameObject);
                return;
            }
        }
        APPDebug.Log("Item not found");
    }

    //---------------------------------------------------------------------------------
    public void GetConfig(ref ConfigBase o)
	{
		// Replaces the caller's reference with a new config object, so whatever object was passed
		// in is discarded.
		o = new ConfigResourceManagerConfig();
		var thing = o as ConfigResourceManagerConfig;
		
		thing.version = version;
		
        foreach(var r in onDemandResources)
        {
			thing.onDemandResources.Add(r.GetConfig());
        }
	}

    //---------------------------------------------------------------------------------
	bool patched;
	/// <summary>
	/// The patched flag makes only the first call do any work, and later calls return at once.
	/// </summary>
	public void LoadConfig(object o)
	{
		if(patched)
			return;
			
		patched = true;
		
		var thing = (o as ConfigResourceManagerConfig);
		// The existing list is replaced, and each saved entry becomes a new OnDemandConfigResource
		// initialised from it.
		onDemandResources.Clear();
		foreach(var r in thing.onDemandResources)
		{
			var newR = new OnDemandConfigResource();
			newR.Initialise(r);
			onDemandResources.Add(newR);
		}
		
	}
	
    //---------------------------------------------------------
    [SerializeField]
	private ConfigId configId;
	
    public string Id
	{
		get
        {
            // Null until ResetId has run or a ConfigId has been serialized.
            return (configId == null ? null : configId.Value);
        }
	}

    //---------------------------------------
    public void ResetId()
    {
        // Assigns a new ConfigId and calls ResetValue on it.
        configId = new ConfigId();
        configId.ResetValue();
    }

    //---------------------------------------
    void Reset()
    {
        // Unity calls Reset when the component is first added or reset in the inspector, so new
        // managers get an id automatically.
        ResetId();
    }
	
    //---------------------------------------------------------
    protected override void Awake()
	{
		base.Awake();
		// Patching is skipped when no ConfigPatchManager instance exists.
		ApplyConfigPatches();
	}
		
	public void ApplyConfigPatches()
	{
		if(ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<ConfigResourceManagerConfig>(this, false);
	}
	
    //---------------------------------------------------------
    public T GetResource<T>(string id) where T: class
    {
        if (id == null || id == string.Empty)
        {
            return null;
        }

        // The first match wins, so a duplicate id resolves to the earliest entry in resources.
        var resource = resources.Find(x => x != null && (x as IConfigResource).Id == id);

        if (resource == null)
        {
            return null;
        }

        // A missing id returns null silently here, while a found but wrongly typed resource logs
        // an error and also returns null.
        var result = resource as T;

        if (result == null)
        {
            APPDebug.LogError("The resource with id " + id + " is of not of the type supplied");
        }

        return result;
    }

    public List<T> GetResources<T>() where T : class
    {
        // Combines direct resources of type T with on-demand resources that already have a
        // reference, taking the T component from each reference. On-demand entries whose reference
        // is null are skipped.
        var wholeEliteResources = resources.FindAll(x => (x != null && (x as T) != null));

        var result = new List<T>();
        wholeEliteResources.ForEach(x => result.Add(x as T));

        var onDemandResources = GetOnDemandResources<T>();
        foreach (var onDemandResource in onDemandResources.FindAll(x => (x.GetReference() != null)))
        {
            result.Add(onDemandResource.GetReference().GetComponent<T>());
        }
        return result;
    }

    //---------------------------------------------------------
    public OnDemandConfigResource GetOnDemandResource<T>(string id) where T : class
    {
        if (id == null || id == string.Empty)
        {
            return null;
        }

        var resource = onDemandResources.Find(x => x != null && x.Id == id);

        if (resource == null)
        {
            APPDebug.LogError("No on demand resource found with id " + id);
            return null;
        }

        // Accepts the exact type or any subclass of it. For example, T = MonoBehaviour accepts an
        // entry whose Type derives from MonoBehaviour.
        if (resource.Type != typeof(T) && !resource.Type.IsSubclassOf(typeof(T)))
        {
            APPDebug.LogError("The on demand resource with id " + id + " is of not of the type supplied (expected: " + typeof(T) + ", actual: " + resource.Type + ")");
            return null;
        }

        return resource;
    }

    //---------------------------------------------------------
    public List<OnDemandConfigResource> GetOnDemandResources<T>() where T : class
    {
        // Uses the same exact-or-subclass test as GetOnDemandResource, but with no id filter and
        // no logging, and skips null entries.
        return onDemandResources.FindAll(x => (x != null && (x.Type == typeof (T) || x.Type.IsSubclassOf(typeof (T)))));
    }
}
