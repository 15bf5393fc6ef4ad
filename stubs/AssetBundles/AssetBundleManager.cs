// Stand-in for the game's copy of Unity's AssetBundle Manager (AssetBundles.AssetBundleManager, LoadedAssetBundle, Utility):
// nothing is downloaded; a bundle's assets are what the start put in its Resources folder, anything else is reported not found.
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;
using UnityEngine.SceneManagement;

namespace AssetBundles
{
	/// <summary>A bundle that is loaded, counted once per load until as many unloads.</summary>
	public class LoadedAssetBundle
	{
		public LoadedAssetBundle(string name) { Name = name; }

		public string Name { get; private set; }
		public int ReferencedCount { get; set; }
	}

	public static class Utility
	{
		/// <summary>The platform folder of the bundles: the Android build's.</summary>
		public static string GetPlatformName() { return "Android"; }
	}

	public static class AssetBundleManager
	{
		static readonly Dictionary<string, LoadedAssetBundle> loaded = new Dictionary<string, LoadedAssetBundle>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Where bundles are fetched from (GetBundleUrl puts a bundle's name after it).</summary>
		public static string BaseDownloadingURL { get; set; } = "";
		public static bool Initialised { get; private set; }
		/// <summary>Nothing is downloaded, so no size is ever counted.</summary>
		public static long TotalDownloadSize { get { return 0; } }
		public static long DownloadedSize { get { return 0; } }
		public static bool ManualDownloadSizeMode { get; set; }

		public static void SetSourceAssetBundleDirectory(string relativePath) { BaseDownloadingURL = relativePath; }

		public static void SetSourceAssetBundleURL(string absolutePath)
		{
			BaseDownloadingURL = absolutePath.EndsWith("/") ? absolutePath : absolutePath + "/";
		}

		public static string GetBundleUrl(string fileName) { return BaseDownloadingURL + fileName; }

		/// <summary>There is no manifest to fetch: initialised at once.</summary>
		public static AssetBundleLoadManifestOperation Initialize()
		{
			Initialised = true;
			return new AssetBundleLoadManifestOperation();
		}

		static readonly HashSet<string> fetched = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Whether the bundle still has to be downloaded: until it is first loaded in this run (no cache is kept between runs).</summary>
		public static bool IsDownload(string assetBundleName) { return !fetched.Contains(assetBundleName); }

		/// <summary>A new run (Engine.Reset): no bundle is loaded or downloaded yet.</summary>
		public static void Forget()
		{
			loaded.Clear();
			fetched.Clear();
		}

		public static AssetBundleLoadOperation LoadAssetBundle(string assetBundleName, bool isLoadingAssetBundleManifest)
		{
			Load(assetBundleName);
			return new AssetBundleReadyOperation(assetBundleName);
		}

		public static AssetBundleLoadOperation DownloadAsync(string assetBundleName)
		{
			return LoadAssetBundle(assetBundleName, false);
		}

		/// <summary>Loads the level's scene by name (scenes the start registered; any other loads empty).</summary>
		public static AssetBundleLoadOperation LoadLevelAsync(string assetBundleName, string levelName, bool isAdditive)
		{
			Load(assetBundleName);
			return new AssetBundleLoadLevelOperation(SceneManager.LoadSceneAsync(levelName, isAdditive ? LoadSceneMode.Additive : LoadSceneMode.Single));
		}

		/// <summary>The asset is Resources/&lt;bundle&gt;/&lt;asset&gt;, else Resources/&lt;asset&gt;; if neither is there it is not found (GetAsset gives null).</summary>
		public static AssetBundleLoadAssetOperation LoadAssetAsync(string assetBundleName, string assetName, Type type)
		{
			Load(assetBundleName);
			Object asset = Resources.Load(assetBundleName + "/" + assetName, type) ?? Resources.Load(assetName, type);
			string error = asset == null ? "There is no asset with name \"" + assetName + "\" in " + assetBundleName : null;
			return new AssetBundleLoadAssetOperation(asset, error);
		}

		public static void UnloadAssetBundle(string assetBundleName, bool unloadAllLoadedObjects)
		{
			LoadedAssetBundle bundle;
			if (assetBundleName != null && loaded.TryGetValue(assetBundleName, out bundle) && --bundle.ReferencedCount <= 0)
				loaded.Remove(assetBundleName);
		}

		/// <summary>The loaded bundle, or null if it is not loaded; error is null (loading never fails).</summary>
		public static LoadedAssetBundle GetLoadedAssetBundle(string assetBundleName, out string error)
		{
			error = null;
			LoadedAssetBundle bundle;
			return assetBundleName != null && loaded.TryGetValue(assetBundleName, out bundle) ? bundle : null;
		}

		static void Load(string assetBundleName)
		{
			if (assetBundleName == null)
				return;
			LoadedAssetBundle bundle;
			if (!loaded.TryGetValue(assetBundleName, out bundle))
				loaded[assetBundleName] = bundle = new LoadedAssetBundle(assetBundleName);
			bundle.ReferencedCount++;
			fetched.Add(assetBundleName);
		}
	}
}
