// Stand-in for UnityEngine.Object (Unity engine): the base of every engine object, with Unity's null for destroyed objects.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	public class Object
	{
		static int nextInstanceId = 1;
		int instanceId = nextInstanceId++;
		internal bool destroyed;

		string objectName;

		// A component's name is its GameObject's.
		public string name
		{
			get { var c = this as Component; return c != null && !ReferenceEquals(c.owner, null) ? c.owner.name : objectName; }
			set { var c = this as Component; if (c != null && !ReferenceEquals(c.owner, null)) c.owner.name = value; else objectName = value; }
		}

		public int GetInstanceID() { return instanceId; }

		// A field-for-field copy with its own identity (Instantiate of objects that are not GameObjects or components).
		internal Object CloneObject()
		{
			var copy = (Object)MemberwiseClone();
			copy.instanceId = nextInstanceId++;
			copy.destroyed = false;
			return copy;
		}

		public override string ToString() { return (name ?? "") + " (" + GetType().FullName + ")"; }
		public override bool Equals(object other) { return CompareObjects(this, other as Object) && (other == null || other is Object); }
		public override int GetHashCode() { return instanceId; }

		static bool IsAlive(Object o) { return !ReferenceEquals(o, null) && !o.destroyed; }

		static bool CompareObjects(Object a, Object b)
		{
			bool aNull = !IsAlive(a), bNull = !IsAlive(b);
			if (aNull && bNull) return true;
			if (aNull || bNull) return false;
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object a, Object b) { return CompareObjects(a, b); }
		public static bool operator !=(Object a, Object b) { return !CompareObjects(a, b); }
		public static implicit operator bool(Object o) { return IsAlive(o); }

		public static void Destroy(Object obj) { Engine.Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t) { Engine.Destroy(obj, t); }
		public static void DestroyImmediate(Object obj) { Engine.DestroyNow(obj); }
		/// <summary>
		/// allowDestroyingAssets is ignored in this stub, unlike Unity, which uses it to allow
		/// destroying assets.
		/// </summary>
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { Engine.DestroyNow(obj); }
		public static void DontDestroyOnLoad(Object target) { Engine.DontDestroyOnLoad(target); }

		public static Object Instantiate(Object original) { return Engine.Instantiate(original, null); }
		public static Object Instantiate(Object original, Transform parent) { return Engine.Instantiate(original, parent); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) { return Engine.Instantiate(original, null, position, rotation); }
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) { return Engine.Instantiate(original, parent, position, rotation); }
		public static T Instantiate<T>(T original) where T : Object { return (T)Engine.Instantiate(original, null); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Engine.Instantiate(original, parent); }
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Engine.Instantiate(original, null, position, rotation); }

		public static T FindObjectOfType<T>() where T : Object { return (T)FindObjectOfType(typeof(T)); }
		public static Object FindObjectOfType(Type type) { return Engine.FindObjectsOfType(type).FirstOrDefault(); }
		public static T[] FindObjectsOfType<T>() where T : Object { return Engine.FindObjectsOfType(typeof(T)).Cast<T>().ToArray(); }
		public static Object[] FindObjectsOfType(Type type)
		{
			// As Unity, an array of the asked type, so callers may cast it (e.g. to Light[]).
			Object[] found = Engine.FindObjectsOfType(type).ToArray();
			var typed = (Object[])Array.CreateInstance(type, found.Length);
			Array.Copy(found, typed, found.Length);
			return typed;
		}
	}
}
