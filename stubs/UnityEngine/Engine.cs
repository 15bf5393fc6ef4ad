// The engine stand-in's own core (no Unity type): object registry, lifecycle, messages and the frame loop.
// Coroutines and Invoke are in Core/EngineCoroutines.cs, Instantiate in Core/EngineClone.cs, scenes in Core/EngineScenes.cs.
// The start and the tests drive it through Engine.Step / Engine.Run.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public static partial class Engine
	{
		static readonly List<GameObject> objects = new List<GameObject>();
		static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
		static readonly List<Animator> animators = new List<Animator>();
		static readonly List<ScriptableObject> assets = new List<ScriptableObject>();
		static readonly List<KeyValuePair<Object, float>> pendingDestroys = new List<KeyValuePair<Object, float>>();
		static readonly ConcurrentQueue<Action> mainThreadQueue = new ConcurrentQueue<Action>();

		/// <summary>Set by Application.Quit (after OnApplicationQuit was sent); the host's loop stops when it sees it.</summary>
		public static bool QuitRequested { get; internal set; }

		/// <summary>The file PlayerPrefs lives in (default "PlayerPrefs.json" in the current directory).</summary>
		public static string PlayerPrefsPath { get; set; } = "PlayerPrefs.json";

		/// <summary>The folder Resources.Load reads (default "Resources" in the current directory).</summary>
		public static string ResourcesPath { get; set; } = "Resources";

		/// <summary>Makes Resources.Load(path) return this asset (e.g. a prefab GameObject the host built).</summary>
		public static void AddResource(string path, Object asset) { Resources.Add(path, asset); }

		// ---- registry and lifecycle ----

		internal static void PrepareNew(object obj) { FillNulls(obj, 0); }

		internal static void Register(GameObject go)
		{
			go.sceneId = buildingSceneId >= 0 ? buildingSceneId : activeSceneId;
			objects.Add(go);
		}

		internal static void Register(ScriptableObject so)
		{
			assets.Add(so);
			CallMessage(so, "OnEnable");
		}

		internal static Component AddComponent(GameObject go, Type type)
		{
			if (go.destroyed || type == null) return null;
			if (typeof(Transform).IsAssignableFrom(type))
				return ReplaceTransform(go, type);
			if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type))
			{
				Debug.LogError("AddComponent: '" + type.Name + "' is not a component that can be added");
				return null;
			}
			if (type.IsDefined(typeof(DisallowMultipleComponent), true) && go.GetComponent(type) != null)
			{
				Debug.LogError("Can't add component '" + type.Name + "' to " + go.name + " because it already has one");
				return null;
			}
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
				foreach (Type t in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (t != null && go.GetComponent(t) == null)
						AddComponent(go, t);

			var c = (Component)Activator.CreateInstance(type, true);
			c.owner = go;
			FillNulls(c, 0);
			go.components.Add(c);
			var mb = c as MonoBehaviour;
			if (mb != null) behaviours.Add(mb);
			if (c is Animator) animators.Add((Animator)c);
			if (go.activeInHierarchy) Activate(c);
			return c;
		}

		// AddComponent<RectTransform> swaps the object's Transform for a RectTransform.
		static Component ReplaceTransform(GameObject go, Type type)
		{
			Transform old = go.transform;
			if (type.IsInstanceOfType(old)) return old;
			var t = (Transform)Activator.CreateInstance(type, true);
			t.owner = go;
			t.CopyFrom(old);
			t.parentTransform = old.parentTransform;
			if (t.parentTransform != null)
				t.parentTransform.children[t.parentTransform.children.IndexOf(old)] = t;
			t.children.AddRange(old.children);
			foreach (Transform child in t.children) child.parentTransform = t;
			old.children.Clear();
			old.destroyed = true;
			go.components[0] = t;
			return t;
		}

		static void Activate(Component c)
		{
			if (!c.awoken)
			{
				c.awoken = true;
				CallMessage(c, "Awake");
			}
			var b = c as Behaviour;
			if (b != null && !b.destroyed && b.isEnabled && !b.enableSent && b.owner.activeInHierarchy)
			{
				b.enableSent = true;
				CallMessage(b, "OnEnable");
			}
		}

		static void Deactivate(Component c)
		{
			var b = c as Behaviour;
			if (b != null && b.enableSent)
			{
				b.enableSent = false;
				CallMessage(b, "OnDisable");
			}
		}

		internal static void SetActive(GameObject go, bool value)
		{
			if (go.activeSelfFlag == value || go.destroyed) return;
			bool was = go.activeInHierarchy;
			go.activeSelfFlag = value;
			HierarchyActiveChanged(go, was);
		}

		internal static void OnParentChanged(Transform t, bool wasActive)
		{
			if (t.owner != null) HierarchyActiveChanged(t.owner, wasActive);
		}

		static void HierarchyActiveChanged(GameObject go, bool wasActive)
		{
			bool now = go.activeInHierarchy;
			if (now == wasActive) return;
			var affected = new List<GameObject>();
			CollectActiveSelf(go, affected, true);
			foreach (GameObject g in affected)
				foreach (Component c in g.components.ToList())
				{
					if (c.destroyed) continue;
					if (now)
					{
						if (g.activeInHierarchy) Activate(c);
					}
					else
					{
						Deactivate(c);
						var mb = c as MonoBehaviour;
						if (mb != null) StopAllCoroutines(mb);
					}
				}
		}

		// The object and those of its descendants whose own flag is on (their activity follows the object's).
		static void CollectActiveSelf(GameObject go, List<GameObject> list, bool isRoot)
		{
			if (!isRoot && !go.activeSelfFlag) return;
			list.Add(go);
			foreach (Transform child in go.transform.children.ToList())
				CollectActiveSelf(child.owner, list, false);
		}

		static void CollectAll(GameObject go, List<GameObject> list)
		{
			list.Add(go);
			foreach (Transform child in go.transform.children.ToList())
				CollectAll(child.owner, list);
		}

		internal static void OnEnabledChanged(Behaviour b)
		{
			if (b.owner == null || b.destroyed || !b.awoken || !b.owner.activeInHierarchy) return;
			if (b.isEnabled && !b.enableSent)
			{
				b.enableSent = true;
				CallMessage(b, "OnEnable");
			}
			else if (!b.isEnabled && b.enableSent)
			{
				b.enableSent = false;
				CallMessage(b, "OnDisable");
			}
		}

		// ---- destruction ----

		internal static void Destroy(Object obj, float delay)
		{
			if (ReferenceEquals(obj, null) || obj.destroyed) return;
			if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
				return;
			}
			pendingDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + delay));
		}

		internal static void DestroyNow(Object obj)
		{
			if (ReferenceEquals(obj, null) || obj.destroyed) return;
			var go = obj as GameObject;
			if (go != null)
			{
				DestroyGameObject(go);
				return;
			}
			if (obj is Transform)
			{
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
				return;
			}
			var c = obj as Component;
			if (c != null)
			{
				Deactivate(c);
				if (c.awoken) CallMessage(c, "OnDestroy");
				MarkDestroyed(c);
				c.owner.components.Remove(c);
				return;
			}
			if (obj is ScriptableObject)
			{
				CallMessage(obj, "OnDisable");
				CallMessage(obj, "OnDestroy");
				assets.Remove((ScriptableObject)obj);
			}
			obj.destroyed = true;
		}

		static void DestroyGameObject(GameObject go)
		{
			var all = new List<GameObject>();
			CollectAll(go, all);
			foreach (GameObject g in all)
				foreach (Component c in g.components.ToList())
					Deactivate(c);
			foreach (GameObject g in all)
				foreach (Component c in g.components.ToList())
					if (c.awoken && !c.destroyed) CallMessage(c, "OnDestroy");
			foreach (GameObject g in all)
			{
				foreach (Component c in g.components)
					MarkDestroyed(c);
				g.destroyed = true;
			}
			Transform t = go.transform;
			if (t.parentTransform != null)
			{
				t.parentTransform.children.Remove(t);
				t.parentTransform = null;
			}
			objects.RemoveAll(o => o.destroyed);
		}

		static void MarkDestroyed(Component c)
		{
			c.destroyed = true;
			var mb = c as MonoBehaviour;
			if (mb != null)
			{
				StopAllCoroutines(mb);
				CancelInvoke(mb, null);
			}
		}

		static void ProcessDestroys()
		{
			for (int guard = 0; guard < 100; guard++)
			{
				var due = pendingDestroys.Where(p => p.Value <= Time.time).ToList();
				if (due.Count == 0) break;
				pendingDestroys.RemoveAll(p => p.Value <= Time.time);
				foreach (var p in due)
					DestroyNow(p.Key);
			}
		}

		internal static void DontDestroyOnLoad(Object obj)
		{
			var go = obj as GameObject;
			if (go == null && obj is Component) go = ((Component)obj).owner;
			// A child object is ignored here without any message, whereas Unity logs a warning
			// that DontDestroyOnLoad works only for root objects.
			if (go == null || go.transform.parent != null) return; // as Unity: only a root object is kept across loads
			go.sceneId = -1;
		}

		// ---- finding ----

		internal static IEnumerable<Object> FindObjectsOfType(Type type)
		{
			if (typeof(GameObject).IsAssignableFrom(type))
				return objects.Where(g => !g.destroyed && g.activeInHierarchy).ToList();
			if (typeof(Component).IsAssignableFrom(type) || type.IsInterface)
				return objects.Where(g => !g.destroyed && g.activeInHierarchy)
					.SelectMany(g => g.components.Where(c => !c.destroyed && type.IsInstanceOfType(c))).Cast<Object>().ToList();
			return assets.Where(a => !a.destroyed && type.IsInstanceOfType(a)).Cast<Object>().ToList();
		}

		// GameObject.Find: an active object by name, or by a path of names ("A/B/C", "/Root/B").
		internal static GameObject Find(string name)
		{
			if (name == null) return null;
			bool rooted = name.StartsWith("/");
			string[] parts = name.Trim('/').Split('/');
			foreach (GameObject g in objects)
			{
				if (g.destroyed || !g.activeInHierarchy || g.name != parts[parts.Length - 1]) continue;
				Transform t = g.transform;
				int i = parts.Length - 2;
				for (; i >= 0; i--)
				{
					t = t.parentTransform;
					if (t == null || t.owner.name != parts[i]) break;
				}
				if (i < 0 && (!rooted || t.parentTransform == null))
					return g;
			}
			return null;
		}

		// ---- messages ----

		static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo[]> messageCache = new Dictionary<KeyValuePair<Type, string>, MethodInfo[]>();

		// Instance methods of that name, of any visibility, on the type and its bases (most derived first), taking 0 or 1 argument.
		static MethodInfo[] FindMethods(Type type, string name)
		{
			var key = new KeyValuePair<Type, string>(type, name);
			MethodInfo[] found;
			if (messageCache.TryGetValue(key, out found)) return found;
			var list = new List<MethodInfo>();
			for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
				foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if (m.Name == name && m.GetParameters().Length <= 1 && !m.IsGenericMethodDefinition)
						list.Add(m);
			found = list.ToArray();
			messageCache[key] = found;
			return found;
		}

		static MethodInfo FindMethod(Type type, string name, bool withArgument, object argument)
		{
			MethodInfo[] methods = FindMethods(type, name);
			if (withArgument)
			{
				foreach (MethodInfo m in methods)
				{
					ParameterInfo[] ps = m.GetParameters();
					if (ps.Length == 1 && (argument == null ? !ps[0].ParameterType.IsValueType || Nullable.GetUnderlyingType(ps[0].ParameterType) != null : ps[0].ParameterType.IsInstanceOfType(argument)))
						return m;
				}
			}
			foreach (MethodInfo m in methods)
				if (m.GetParameters().Length == 0)
					return m;
			return withArgument ? null : methods.FirstOrDefault();
		}

		/// <summary>Calls a Unity message on the target by reflection; an exception inside is logged. False if it has no such method.</summary>
		internal static bool CallMessage(Object target, string name) { return CallMessage(target, name, false, null); }

		internal static bool CallMessage(Object target, string name, bool withArgument, object argument)
		{
			MethodInfo m = FindMethod(target.GetType(), name, withArgument, argument);
			if (m == null) return false;
			ParameterInfo[] ps = m.GetParameters();
			object[] args = null;
			if (ps.Length == 1)
				args = new[] { argument ?? (ps[0].ParameterType.IsValueType ? Activator.CreateInstance(ps[0].ParameterType) : null) };
			try
			{
				var routine = m.Invoke(target, args) as IEnumerator;
				var mb = target as MonoBehaviour;
				if (routine != null && mb != null)
					StartCoroutine(mb, routine);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			return true;
		}

		internal static void SendMessage(GameObject go, string methodName, object value, SendMessageOptions options)
		{
			if (go.destroyed || !go.activeInHierarchy) return;
			bool received = false;
			foreach (Component c in go.components.ToList())
				if (c is MonoBehaviour && !c.destroyed && CallMessage(c, methodName, true, value))
					received = true;
			if (!received && options == SendMessageOptions.RequireReceiver)
				Debug.LogError("SendMessage " + methodName + " has no receiver!");
		}

		/// <summary>Sends a message to every MonoBehaviour on an active object (e.g. "OnApplicationPause", true).</summary>
		public static void SendToAll(string message, params object[] args)
		{
			foreach (MonoBehaviour b in behaviours.ToList())
				if (!b.destroyed && b.owner.activeInHierarchy)
					CallMessage(b, message, args.Length > 0, args.Length > 0 ? args[0] : null);
		}

		// ---- the frame loop ----

		/// <summary>Queues an action to run on the main thread at the start of the next frame (thread-safe).</summary>
		public static void RunOnMainThread(Action action)
		{
			if (action != null) mainThreadQueue.Enqueue(action);
		}

		/// <summary>Runs one frame: main-thread actions, scene loads, Start, Update, Invoke, coroutines, animation events, LateUpdate,
		/// end-of-frame coroutines, then end-of-frame destruction. Time moves by deltaTime (scaled by Time.timeScale).</summary>
		public static void Step(float deltaTime)
		{
			if (Time.captureFramerate > 0) deltaTime = 1f / Time.captureFramerate;
			Time.Advance(deltaTime);

			Action action;
			while (mainThreadQueue.TryDequeue(out action))
			{
				try { action(); }
				catch (Exception e) { Debug.LogException(e); }
			}

			ProcessSceneLoads();
			RunStarts();
			// No FixedUpdate is sent between Start and Update here, unlike Unity's player loop,
			// which calls FixedUpdate on its fixed timestep before Update.
			foreach (MonoBehaviour b in behaviours.ToList())
				if (!b.destroyed && b.started && b.isActiveAndEnabled)
					CallMessage(b, "Update");
			RunInvokes();
			RunCoroutines(false);
			foreach (Animator a in animators.ToList())
				if (!a.destroyed && a.isActiveAndEnabled)
					a.FireEvents();
			foreach (MonoBehaviour b in behaviours.ToList())
				if (!b.destroyed && b.started && b.isActiveAndEnabled)
					CallMessage(b, "LateUpdate");
			RunCoroutines(true);
			ProcessDestroys();
			behaviours.RemoveAll(b => b.destroyed);
			animators.RemoveAll(a => a.destroyed);
		}

		/// <summary>Runs the given number of frames of deltaTime seconds each.</summary>
		public static void Run(int frames, float deltaTime)
		{
			for (int i = 0; i < frames && !QuitRequested; i++)
				Step(deltaTime);
		}

		static void RunStarts()
		{
			for (int guard = 0; guard < 100; guard++)
			{
				var due = behaviours.Where(b => !b.destroyed && !b.started && b.awoken && b.isActiveAndEnabled).ToList();
				if (due.Count == 0) return;
				foreach (MonoBehaviour b in due)
				{
					if (b.destroyed || b.started || !b.isActiveAndEnabled) continue;
					b.started = true;
					CallMessage(b, "Start");
				}
			}
		}

		/// <summary>Destroys every object at once and clears all engine state (objects, coroutines, invokes, scenes,
		/// queued actions, time, loaded resources, cached PlayerPrefs). PlayerPrefsPath and ResourcesPath are kept.</summary>
		public static void Reset()
		{
			foreach (GameObject g in objects.Where(o => o.transform.parentTransform == null).ToList())
				DestroyNow(g);
			foreach (ScriptableObject so in assets.ToList())
				DestroyNow(so);
			objects.Clear();
			behaviours.Clear();
			animators.Clear();
			assets.Clear();
			pendingDestroys.Clear();
			coroutines.Clear();
			invokes.Clear();
			Action dropped;
			while (mainThreadQueue.TryDequeue(out dropped)) { }
			ResetScenes();
			Time.Reset();
			Resources.ClearCache();
			PlayerPrefs.Forget();
			AssetBundles.AssetBundleManager.Forget();
			QuitRequested = false;
			Touch();
			Input.tapped = default(KeyCode); // a key tapped before the reset is not pressed again when the new run reaches its frame
		}
	}
}
