// Part of the engine stand-in: scenes are code the host registers by name; and the stand-in for UnityEngine.SceneManagement (SceneManager, LoadSceneMode).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static partial class Engine
	{
		static readonly Dictionary<string, KeyValuePair<int, Action>> scenes = new Dictionary<string, KeyValuePair<int, Action>>(StringComparer.OrdinalIgnoreCase);
		static readonly List<KeyValuePair<string, KeyValuePair<LoadSceneMode, AsyncOperation>>> sceneLoads = new List<KeyValuePair<string, KeyValuePair<LoadSceneMode, AsyncOperation>>>();
		static int activeSceneId, buildingSceneId = -1, sceneCounter;

		/// <summary>Registers the code that builds a scene (creates its objects); its build index is the registration order.</summary>
		public static void RegisterScene(string name, Action build)
		{
			int index = scenes.ContainsKey(name) ? scenes[name].Key : scenes.Count;
			scenes[name] = new KeyValuePair<int, Action>(index, build);
		}

		/// <summary>The name of the last scene loaded in single mode (null before any).</summary>
		public static string ActiveSceneName { get; private set; }

		// Loads happen at the start of the next frame, as in Unity.
		internal static AsyncOperation QueueSceneLoad(string name, LoadSceneMode mode)
		{
			var op = new AsyncOperation();
			sceneLoads.Add(new KeyValuePair<string, KeyValuePair<LoadSceneMode, AsyncOperation>>(name, new KeyValuePair<LoadSceneMode, AsyncOperation>(mode, op)));
			return op;
		}

		static void ProcessSceneLoads()
		{
			var loads = sceneLoads.ToList();
			sceneLoads.Clear();
			foreach (var load in loads)
			{
				LoadSceneNow(load.Key, load.Value.Key);
				load.Value.Value.isDone = true;
			}
		}

		/// <summary>Loads a scene at once: in single mode every object not marked DontDestroyOnLoad is destroyed first;
		/// then the registered build code runs (nothing for an unregistered name) and OnLevelWasLoaded is sent.</summary>
		public static void LoadSceneNow(string name, LoadSceneMode mode)
		{
			KeyValuePair<int, Action> scene;
			bool known = scenes.TryGetValue(name, out scene);
			int id = ++sceneCounter;
			if (mode == LoadSceneMode.Single)
			{
				foreach (GameObject g in objects.Where(o => !o.destroyed && o.transform.parentTransform == null && o.sceneId != -1).ToList())
					DestroyNow(g);
				activeSceneId = id;
				ActiveSceneName = name;
				Time.timeSinceLevelLoad = 0f;
			}
			buildingSceneId = id;
			try
			{
				if (known && scene.Value != null) scene.Value();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				buildingSceneId = -1;
			}
			SendToAll("OnLevelWasLoaded", known ? scene.Key : -1);
		}

		static void ResetScenes()
		{
			scenes.Clear();
			sceneLoads.Clear();
			activeSceneId = 0;
			buildingSceneId = -1;
			sceneCounter = 0;
			ActiveSceneName = null;
		}
	}
}

namespace UnityEngine.SceneManagement
{
	// Stand-in for UnityEngine.SceneManagement.LoadSceneMode and SceneManager (Unity engine).
	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public static class SceneManager
	{
		public static void LoadScene(string sceneName) { Engine.QueueSceneLoad(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(string sceneName, LoadSceneMode mode) { Engine.QueueSceneLoad(sceneName, mode); }
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { return Engine.QueueSceneLoad(sceneName, mode); }
	}
}
