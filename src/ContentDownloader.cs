using UnityEngine;
using System.Collections;
using BestHTTP;
using System;
using AssetBundles;
using Newtonsoft.Json;
using System.Collections.Generic;

public class ContentDownloader : Singleton<ContentDownloader>, IConfigResource
{
	public List<string> remoteBundles;
	public List<string> webglRemoteBundles;
	public string version;
	public int expirationDelay;

	public bool Downloading { get; private set; }
	public int CurrentBundle { get; private set; }

	public bool Initialised { get; private set; }

	private bool contentDownloaded;

	private bool patched;

	private Dictionary<string, long> bundleSizes;

	private List<string> RemoteBundles { get { return remoteBundles; } }

	[SerializeField]
	private ConfigId configId;

	private class ContentDownloaderConfig : ConfigBase
	{
		public List<string> remoteBundles;
		public List<string> webglRemoteBundles;

		public string version;
		public int expirationDelay;

	}

	#region IConfigResource implementation
	public void GetConfig (ref ConfigBase o)
	{
		if (o == null) o = new ContentDownloaderConfig();
		
		ContentDownloaderConfig config = o as ContentDownloaderConfig;
		config.remoteBundles = remoteBundles;
		config.webglRemoteBundles = webglRemoteBundles;
		config.version = version;
		config.expirationDelay = expirationDelay;

	}
	
	public void LoadConfig (object o)
	{
		if (patched) return;
		patched = true;

		ContentDownloaderConfig config = o as ContentDownloaderConfig;
		remoteBundles = config.remoteBundles;
		webglRemoteBundles = config.webglRemoteBundles;
		version = config.version;
		expirationDelay = config.expirationDelay;

	}

	public string Id { get { return configId == null ? null : configId.Value; }}
	
	public void ResetId ()
	{
		configId = new ConfigId();
		configId.ResetValue();
	}
	
	private void Reset ()
	{
		ResetId();
	}
	#endregion
	
	protected override void Awake ()
	{
		base.Awake();
		ApplyConfigPatches();

		Downloading = false;
		Initialised = false;
		Caching.expirationDelay = expirationDelay;

		if (PlayerPrefs.GetInt("clean_cache", 0) == 1)
		{
			bool result = Caching.CleanCache();
			APPDebug.Log("Cleaning cache result: " + result);
		}

		PlayerPrefs.SetInt("clean_cache", 0);
	}

	#region ConfigPatches

	public void ApplyConfigPatches ()
	{
		if (ConfigPatchManager.Instance != null)
			ConfigPatchManager.Instance.ApplyConfigPatches<ContentDownloaderConfig>(this);
		
	}

	#endregion

    public long GetBundleSize(string bundle)
    {
        if (bundleSizes == null)
        {
            APPDebug.LogWarning("Trying to get the size of a bundle but sizes haven't been initialised");
            return 0L;
        }

        foreach (string key in bundleSizes.Keys)
        {
            if (key.ToLower() == bundle.ToLower())
            {
                return bundleSizes[key];
            }
        }

        APPDebug.LogWarning("Could not find size info for bundle " + bundle);
        return 0L;
    }

	public bool IsRemoteBundle (string bundle)
	{
		return RemoteBundles.Contains(bundle.ToLower());
	}

	public IEnumerator Initialise (Session.ServerType server_type)
	{
		ApplyConfigPatches();

		AssetBundleManager.SetSourceAssetBundleDirectory(string.Format("/{0}/{1}/", "AssetBundles", Utility.GetPlatformName()));
		SetRemoteUri(server_type);
        
        // On failure this run ends; the retry after NetworkFailure starts a new one.
        bool failed = false;
        if ( bundleSizes == null )
		{
            var bundleSizeRequest = new HTTPRequest(new Uri(AssetBundleManager.GetBundleUrl("bundle_sizes.json")), HTTPMethods.Get, (request, response) =>
                {
                    if (response != null && response.IsSuccess)
                    {
                        bundleSizes = JsonConvert.DeserializeObject<Dictionary<string, long>>(response.DataAsText);
                    }
                    else
                    {
                        failed = true;
			            Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
                    }

                });
            
            bundleSizeRequest.UseAlternateSSL = true;
            // Send out the request and start the download
            bundleSizeRequest.Send();
        }

        while (bundleSizes == null && !failed)
            yield return new WaitForEndOfFrame();

        if (failed)
            yield break;

        AssetBundleLoadManifestOperation init_request = AssetBundleManager.Initialize();
		
		// if we're experimenting with remote AB
		if (init_request != null)
		{
			// Load AssetBundleManifest.
			yield return StartCoroutine(init_request);
			
			if (AssetBundleManager.Initialised)
			{
				Initialised = true;
				APPDebug.Log("AssetBundle Manager initialised");
				Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
			}
			else
			{
				Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
			}
		} 
		else
		{
			Initialised = true;
			Session.Instance.GetComponent<StateMachine>().SendEvent("Success");
		}

		yield return StartCoroutine(LocalisationManager.Instance.Initialise());
	}

	void SetRemoteUri (Session.ServerType server_type)
	{
		string remote_location = "https://assets.gamestudio.example/assetbundles/";

		// If we're using a server locally, then prepend this to the URI
		if (server_type == Session.ServerType.Local)
		{
			remote_location = string.Format("http://{0}:7888/", Session.Instance.LocalServerIP);
		}
		// Otherwise go through the normal process
		else
		{
			if (server_type == Session.ServerType.Staging)
			{
				remote_location = remote_location + "staging/";
			}
			else if (server_type == Session.ServerType.Release)
			{
				remote_location = remote_location + "release/";
			}
			else if (server_type == Session.ServerType.Production)
			{
				remote_location = remote_location + "production/";
			}
            else if (server_type == Session.ServerType.Submission)
			{
				remote_location = remote_location + "submission/";
			}
		}
		
		// If we're not using a local server, we need to specify a version too
		if (server_type != Session.ServerType.Local)
		{
			remote_location = remote_location + version;
		}
		
		if (!remote_location.EndsWith("/"))
		{
			remote_location = remote_location + "/";
		}

		AssetBundleManager.SetSourceAssetBundleURL(remote_location);
	}

	public void CleanCache ()
	{
	    Singleton<MessageBoxManager>.Instance.Enqueue(
            "SETTINGS_CLEAR_CACHE_DESC".Localise(), false,
			new List<MessageBox.ButtonData> {
				new MessageBox.ButtonDataAction("FE_YES".Localise(),
				o =>
				{
					PlayerPrefs.SetInt("clean_cache", 1);
					PlayerPrefs.Save();
				}, MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction("FE_NO".Localise(),
				o => {}, MessageBox.ButtonData.ButtonType.Cancel),
			});
	}

	public void DownloadAll ()
	{
	    Singleton<MessageBoxManager>.Instance.Enqueue(
            "SETTINGS_DOWNLOAD_ALL_DESC".Localise(), false,
	        new List<MessageBox.ButtonData>
	        {
				new MessageBox.ButtonDataAction("FE_YES".Localise(),
	            o => StartCoroutine(DoDownloadAll()), MessageBox.ButtonData.ButtonType.Generic),
				new MessageBox.ButtonDataAction("FE_NO".Localise(), o =>{}, MessageBox.ButtonData.ButtonType.Cancel),
	        });
	}

	public bool AllDownloaded
	{
		get
		{
			foreach (string bundle in RemoteBundles)
			{
				if (AssetBundleManager.IsDownload(bundle)) return false;
			}

			return true;
		}
	}

	private IEnumerator DoDownloadAll ()
	{
		foreach (string bundle in RemoteBundles)
		{
			if (AssetBundleManager.IsDownload(bundle))
			{
				AssetBundleLoadOperation request = AssetBundleManager.LoadAssetBundle(bundle, false);

				yield return StartCoroutine(request.DownloadUpdate());

				if (request.IsDone() == false)
				{
				#if UNITY_STANDALONE
					Session.Instance.GetComponent<StateMachine>().SendEvent("NetworkFailure");
				#else
					Session.Instance.GetComponent<StateMachine>().SendEvent("SpaceFailure");
				#endif
				
					yield break;
				}
			}
		}
	}
}
