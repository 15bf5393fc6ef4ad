// Stand-in for the operation classes of the game's copy of Unity's AssetBundle Manager (AssetBundles namespace):
// plain operations that finish at once (src/AssetBundles/AssetBundleDownloadOperation.cs derives from the base here).
using System;
using System.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace AssetBundles
{
	/// <summary>A bundle operation; usable as a coroutine (it runs until IsDone).</summary>
	public abstract class AssetBundleLoadOperation : IEnumerator
	{
		/// <summary>Moves the operation on; true while it still has work to do.</summary>
		public abstract bool Update();
		public abstract bool IsDone();
		public abstract bool CompletedSuccessfully();

		public virtual float Progress { get { return IsDone() ? 1f : 0f; } }

		/// <summary>Drives the operation frame by frame until it is done.</summary>
		public IEnumerator DownloadUpdate()
		{
			while (!IsDone())
			{
				Update();
				yield return null;
			}
		}

		public object Current { get { return null; } }
		public bool MoveNext() { return !IsDone(); }
		public void Reset() { }
	}

	/// <summary>Loading one asset out of a bundle; GetAsset gives it, or null when it was not found.</summary>
	public class AssetBundleLoadAssetOperation : AssetBundleLoadOperation
	{
		readonly Object asset;

		public AssetBundleLoadAssetOperation(Object asset, string error)
		{
			this.asset = asset;
			Error = error;
		}

		public string Error { get; private set; }

		public T GetAsset<T>() where T : Object { return asset as T; }

		public override bool Update() { return false; }
		public override bool IsDone() { return true; }
		public override bool CompletedSuccessfully() { return Error == null; }
	}

	/// <summary>Loading the bundle manifest: there is none to fetch, so it is done at once.</summary>
	public class AssetBundleLoadManifestOperation : AssetBundleLoadAssetOperation
	{
		public AssetBundleLoadManifestOperation() : base(null, null) { }
	}

	/// <summary>A bundle load or download: done at once; it succeeded if the bundle is loaded.</summary>
	class AssetBundleReadyOperation : AssetBundleLoadOperation
	{
		readonly string bundleName;

		public AssetBundleReadyOperation(string bundleName) { this.bundleName = bundleName; }

		public override bool Update() { return false; }
		public override bool IsDone() { return true; }
		public override bool CompletedSuccessfully()
		{
			string error;
			return AssetBundleManager.GetLoadedAssetBundle(bundleName, out error) != null;
		}
	}

	/// <summary>Loading a level of a bundle: the scene of that name, through the engine's scene loading.</summary>
	class AssetBundleLoadLevelOperation : AssetBundleLoadOperation
	{
		readonly AsyncOperation loading;

		public AssetBundleLoadLevelOperation(AsyncOperation loading) { this.loading = loading; }

		public override bool Update() { return !IsDone(); }
		public override bool IsDone() { return loading == null || loading.isDone; }
		public override bool CompletedSuccessfully() { return loading != null && loading.isDone; }
		public override float Progress { get { return loading == null ? 1f : loading.progress; } }
	}
}
