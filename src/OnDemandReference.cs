#if UNITY_EDITOR
using UnityEditor;
#endif
using System.Collections;
using System.Collections.Generic;
using AdvancedInspector;
using UnityEngine;

#region OnDemandReference

[System.Serializable]
public class OnDemandReference<REFERENCED_TYPE,LOADED_TYPE> : IOnDemandReference where REFERENCED_TYPE : Object where LOADED_TYPE : Object
{
	[SerializeField][HideInInspector] protected string		guid;
	[HideInInspector][SerializeField] protected string		name;
	[HideInInspector][SerializeField] protected string		assetBundleName;
	
	private REFERENCED_TYPE reference;
	
	[Inspect]
	[ReadOnly]
	private LOADED_TYPE 	loadedReference;
	
	private int				refCount = 0;
	private bool			finished = false;

	public string GUID { get { return guid; } }
	public string Name { get { return name; } }
	public string AssetBundleName { get { return assetBundleName; } }
	
	public LOADED_TYPE GetReference() { return loadedReference; }
	public void SetReference(LOADED_TYPE r) { loadedReference = r; }

	public bool IsLoaded { get { return loadedReference != null; } }

	public bool IsNull { get { return assetBundleName == string.Empty && guid == string.Empty; } }

	public bool Finished { get { return finished; } }
	
	public override string ToString()
	{
		string referenceName = Reference == null ? "None" : Reference.name;

		if(Reference == null && assetBundleName == string.Empty && name == string.Empty)
			return "None";
		
		string s = string.Format("{0} - [{1}:{2}]", referenceName, assetBundleName, name);
		
		return s;
	}
	
	public Color GetInspectorColor()
	{
		if(Reference == null)
		{
			if(assetBundleName != string.Empty || name != string.Empty)
			{
				return new Color(0.4f,0.3f,0.3f,1.0f);
			}

			return new Color(0.3f,0.3f,0.3f,1.0f);
		}
		else
		{
			if(assetBundleName == string.Empty || name == string.Empty)
			{
				return new Color(0.4f,0.3f,0.3f,1.0f);
			}

			return new Color(0.3f,0.4f,0.3f,1.0f);
		}
	}
	
	[Inspect]
	[Background( 1.0f, 0.5f, 0.0f )]
	virtual public REFERENCED_TYPE Reference
	{
		get
		{
			return reference;
		}
		set
		{
			loadedReference = null;
			reference = value;
		}
	}

	public IEnumerator Load(MonoBehaviour parent)
	{
		finished = false;
		++refCount;
		
		if(loadedReference != null)
		{
			finished = true;
			yield break;
		}
	
		AssetBundles.AssetBundleLoadAssetOperation request = null;
		
		request = AssetBundles.AssetBundleManager.LoadAssetAsync(assetBundleName, name, typeof(LOADED_TYPE));
		
		if(request == null)
			yield break;

		yield return request;
		
		loadedReference = request.GetAsset<LOADED_TYPE>();

		if(loadedReference != null)
		{
			
		}
		else
		{
			Unload(true);
		}

		finished = true;
	}
	
	public void Unload(bool destroy = true)
	{
		if(refCount == 0)
			return;
		
		--refCount;
		
		if(refCount <= 0)
		{
			AssetBundles.AssetBundleManager.UnloadAssetBundle(assetBundleName, destroy);
			loadedReference = null;
			reference = null;
		}
	}
}

#endregion OnDemandReference

#region OnDemandGameObject

[System.Serializable]
public class OnDemandGameObject : OnDemandReference<GameObject,GameObject>
{
}

#endregion OnDemandGameObject

#region OnDemandSprite

[System.Serializable]
public class OnDemandSprite : OnDemandReference<Texture2D,Sprite>
{
}

#endregion OnDemandSprite

#region OnDemandAudioClip

[System.Serializable]
public class OnDemandAudioClip : OnDemandReference<AudioClip,AudioClip>
{
}

#endregion OnDemandAudioClip

#region OnDemandConfigResource

[System.Serializable]
public class OnDemandConfigResource : OnDemandReference<GameObject,GameObject>
{
	[SerializeField][HideInInspector] protected string	id;
	
	[HideInInspector][SerializeField] protected string	resourceType;
	
	public string Id						{ get { return id; } }
	
	[Inspect]
	public System.Type Type					{ get { return System.Type.GetType(resourceType); } }
	
	[Inspect]
	override public GameObject Reference
	{
		get
		{
			return base.Reference;
		}
		set
		{
			if(value != null && value.GetComponent(typeof(IConfigResource)) == null)
			{
				APPDebug.LogError("[OnDemandConfigResource] Trying to reference something that's not a config resource - aborting");
				return;
			}
			
			base.Reference = value;
		}
	}

	public OnDemandConfigResourceConfig GetConfig()
	{
		return new OnDemandConfigResourceConfig{
			name = name,
			assetBundleName = assetBundleName,
			resourceType = resourceType,
			id = id,
			guid = guid
		};
	}

	public void Initialise(OnDemandConfigResourceConfig r )
	{
		Initialise(r.name,r.assetBundleName,r.guid,r.id,r.resourceType);
	}

	public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, string new_type )
	{
		name = new_name;
		assetBundleName = asset_bundle_name;
		guid = new_guid;
		id = new_id;
		resourceType = new_type;
	}

	public void Initialise(string new_name, string asset_bundle_name, string new_guid, string new_id, System.Type new_type )
	{
		Initialise( new_name,asset_bundle_name,new_guid,new_id,new_type.AssemblyQualifiedName);
	}

	public class OnDemandConfigResourceConfig
	{
		public string name;
		public string assetBundleName;
		public string resourceType;
		public string id;
		public string guid;
	};
}

#endregion OnDemandConfigResource

#region OnDemandCard

[System.Serializable]
public class OnDemandCard : OnDemandConfigResource
{
	[Inspect]
	override public GameObject Reference
	{
		get
		{
			return base.Reference;
		}
		set
		{
			if(value != null && value.GetComponent<Card>() == null)
			{
				APPDebug.LogError("[OnDemandConfigResource] Trying to reference something that's not a card - aborting");
				return;
			}
			
			base.Reference = value;
		}
	}
}

#endregion OnDemandCard

#region OnDemandReferenceLoader

public class OnDemandReferenceLoader
{
	public class LoadingItem
	{
		public IOnDemandReference reference;
		public System.Action onLoaded;
		
		public LoadingItem(IOnDemandReference r, System.Action on_loaded = null)
		{
			reference = r;
			onLoaded = on_loaded;
		}

		public void Load()
		{
			Load(Session.Instance);
		}
		
		public void Load(MonoBehaviour owner)
		{
			owner.StartCoroutine(reference.Load(owner));
		}
		
		public bool Update()
		{
			if(reference.Finished)
			{
				if(reference.IsLoaded)
					return true;
				
				return false;
			}
			else
			{
				return true;
			}
		}
	}
	
	private List<LoadingItem>		loadingItems = new List<LoadingItem>();
	private List<LoadingItem>		loadedItems = new List<LoadingItem>();
	
	public void AddReference(IOnDemandReference r, System.Action on_loaded = null)
	{
		loadingItems.Add(new LoadingItem(r, on_loaded));
	}
	
	public void Load()
	{
		Load(Session.Instance);
	}
	
	public void Load(MonoBehaviour owner)
	{
		loadedItems.Clear();

		foreach(LoadingItem i in loadingItems)
		{
			if(!i.reference.IsNull)
			{
				i.Load(owner);
			}
			else
			{
				// Nothing to load: it counts as loaded.
				loadedItems.Add(i);
			}
		}
	}
	
	public bool Update()
	{
		foreach(LoadingItem i in loadingItems)
		{
			if(loadedItems.Contains(i))
			{
				continue;
			}
			else if(i.Update())
			{
				if(i.reference.Finished && i.reference.IsLoaded)
				{
					loadedItems.Add(i);
				
					if(i.onLoaded != null)
						i.onLoaded();
				}
			}
			else
			{
				return false;
			}
		}

		APPDebug.Log(string.Format("[OnDemandReference] Loading OnDemandReferences: {0}/{1}", LoadedCount, loadingItems.Count));

		return true;
	}
	
	public bool HasLoaded
	{
		get { return loadingItems.Count == loadedItems.Count; }
	}
	
	public int LoadedCount { get { return loadedItems.Count; } }
};

#endregion OnDemandReferenceLoader

#region RuntimeReference

[System.Serializable]
public class RuntimeReference<REFERENCED_TYPE> where REFERENCED_TYPE : Object
{
	[HideInInspector][SerializeField] private string guid;

	private REFERENCED_TYPE reference;
	
	[Inspect]
	public REFERENCED_TYPE Reference
	{
		get
		{
			return reference;
		}
		set
		{
			reference = value;
		}
	}
}

#endregion RuntimeReference
