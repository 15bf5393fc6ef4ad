// Stand-in for UnityEngine.GameObject (Unity engine): components, hierarchy activity and messages.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> components = new List<Component>();
		internal bool activeSelfFlag = true;
		internal int sceneId;		// the scene it belongs to; -1 after DontDestroyOnLoad

		public GameObject() : this("New Game Object") { }
		public GameObject(string name) : this(name, new Type[0]) { }
		public GameObject(string name, params Type[] components) : this(typeof(Transform), name)
		{
			foreach (Type t in components)
				AddComponent(t);
		}

		// A registered object with only its transform, no lifecycle yet (used by Instantiate).
		internal GameObject(Type transformType, string name)
		{
			this.name = name;
			AddTransform(transformType);
			Engine.Register(this);
		}

		internal void AddTransform(Type type)
		{
			var t = (Transform)Activator.CreateInstance(type);
			t.owner = this;
			components.Insert(0, t);
		}

		public Transform transform { get { return (Transform)components[0]; } }
		public GameObject gameObject { get { return this; } }
		/// <summary>
		/// Any int is kept; Unity logs an error for a layer outside 0 to 31.
		/// </summary>
		public int layer { get; set; }
		public string tag { get; set; } = "Untagged";
		public bool activeSelf { get { return activeSelfFlag; } }
		public bool activeInHierarchy { get { return activeSelfFlag && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		/// <summary>
		/// An undefined tag just compares unequal here; Unity reports an error for it.
		/// </summary>
		public bool CompareTag(string t) { return tag == t; }

		public void SetActive(bool value) { Engine.SetActive(this, value); }

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type componentType) { return Engine.AddComponent(this, componentType); }

		IEnumerable<Component> Live { get { return components.Where(c => !ReferenceEquals(c, null) && !c.destroyed); } }

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		/// <summary>
		/// A type that is neither a Component nor an interface gives null here; Unity throws an
		/// ArgumentException.
		/// </summary>
		public Component GetComponent(Type type) { return Live.FirstOrDefault(c => type.IsInstanceOfType(c)); }
		public Component GetComponent(string type) { return Live.FirstOrDefault(c => c.GetType().Name == type); }
		public T[] GetComponents<T>() { return Live.OfType<T>().ToArray(); }
		public Component[] GetComponents(Type type) { return Live.Where(c => type.IsInstanceOfType(c)).ToArray(); }

		internal IEnumerable<GameObject> SelfAndDescendants(bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) yield break;
			yield return this;
			foreach (Transform child in transform.Children.ToList())
				foreach (GameObject g in child.gameObject.SelfAndDescendants(includeInactive))
					yield return g;
		}

		public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			return SelfAndDescendants(includeInactive).SelectMany(g => g.GetComponents(type)).ToArray();
		}

		public T GetComponentInParent<T>() { return GetComponentsInParent<T>().FirstOrDefault(); }
		public T[] GetComponentsInParent<T>()
		{
			var found = new List<T>();
			for (Transform t = transform; t != null; t = t.parent)
				if (t.gameObject.activeInHierarchy)
					found.AddRange(t.gameObject.GetComponents<T>());
			return found.ToArray();
		}

		public void SendMessage(string methodName) { SendMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, object value) { SendMessage(methodName, value, SendMessageOptions.RequireReceiver); }
		public void SendMessage(string methodName, SendMessageOptions options) { SendMessage(methodName, null, options); }
		public void SendMessage(string methodName, object value, SendMessageOptions options) { Engine.SendMessage(this, methodName, value, options); }
		public void BroadcastMessage(string methodName) { BroadcastMessage(methodName, null, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, object parameter) { BroadcastMessage(methodName, parameter, SendMessageOptions.RequireReceiver); }
		public void BroadcastMessage(string methodName, SendMessageOptions options) { BroadcastMessage(methodName, null, options); }
		public void BroadcastMessage(string methodName, object parameter, SendMessageOptions options)
		{
			foreach (GameObject g in SelfAndDescendants(false).ToList())
				Engine.SendMessage(g, methodName, parameter, options);
		}

		public static GameObject Find(string name) { return Engine.Find(name); }
	}
}
