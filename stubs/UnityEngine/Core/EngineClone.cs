// Part of the engine stand-in (no Unity type): Instantiate, and the field rules of Unity's serializer that
// Instantiate and AddComponent follow.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	public static partial class Engine
	{
		sealed class RefComparer : IEqualityComparer<Object>
		{
			public bool Equals(Object a, Object b) { return ReferenceEquals(a, b); }
			public int GetHashCode(Object o) { return RuntimeHelpers.GetHashCode(o); }
		}

		internal static Object Instantiate(Object original, Transform parent)
		{
			return Clone(original, parent, false, default(Vector3), default(Quaternion));
		}

		internal static Object Instantiate(Object original, Transform parent, Vector3 position, Quaternion rotation)
		{
			return Clone(original, parent, true, position, rotation);
		}

		static Object Clone(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
		{
			if (ReferenceEquals(original, null) || original.destroyed)
				throw new ArgumentException("The Object you want to instantiate is null.");
			var map = new Dictionary<Object, Object>(new RefComparer());
			GameObject source = original as GameObject ?? (original is Component ? ((Component)original).owner : null);
			if (source == null)
			{
				Object copy = original.CloneObject();
				copy.name = original.name + "(Clone)";
				map[original] = copy;
				CopyFields(original, copy, map, 0);
				var so = copy as ScriptableObject;
				if (so != null) Register(so);
				return copy;
			}

			var pairs = new List<KeyValuePair<Component, Component>>();
			GameObject root = CopyTree(source, map, pairs);
			root.name = source.name + "(Clone)";
			foreach (var p in pairs)
				CopyFields(p.Key, p.Value, map, 0);

			Transform t = root.transform;
			if (parent != null)
			{
				t.parentTransform = parent;
				parent.children.Add(t);
			}
			else if (!hasPose)
			{
				t.position = source.transform.position;
				t.rotation = source.transform.rotation;
			}
			if (hasPose)
			{
				t.position = position;
				t.rotation = rotation;
			}

			var created = new List<GameObject>();
			CollectAll(root, created);
			foreach (GameObject g in created)
				foreach (Component c in g.components.ToList())
					if (!c.destroyed && g.activeInHierarchy)
						Activate(c);
			return map[original];
		}

		static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map, List<KeyValuePair<Component, Component>> pairs)
		{
			var copy = new GameObject(source.transform.GetType(), source.name);
			copy.activeSelfFlag = source.activeSelfFlag;
			copy.layer = source.layer;
			copy.tag = source.tag;
			map[source] = copy;
			copy.transform.CopyFrom(source.transform);
			map[source.transform] = copy.transform;
			foreach (Component c in source.components.Skip(1))
			{
				if (c.destroyed) continue;
				var cc = (Component)Activator.CreateInstance(c.GetType(), true);
				cc.owner = copy;
				var b = c as Behaviour;
				if (b != null) ((Behaviour)cc).isEnabled = b.isEnabled;
				copy.components.Add(cc);
				var mb = cc as MonoBehaviour;
				if (mb != null) behaviours.Add(mb);
				if (cc is Animator) animators.Add((Animator)cc);
				map[c] = cc;
				pairs.Add(new KeyValuePair<Component, Component>(c, cc));
			}
			foreach (Transform child in source.transform.children)
			{
				GameObject cg = CopyTree(child.owner, map, pairs);
				cg.transform.parentTransform = copy.transform;
				copy.transform.children.Add(cg.transform);
			}
			return copy;
		}

		// ---- which fields Unity's serializer keeps ----

		static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
		static readonly Type[] coreTypes = { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(GameObject), typeof(ScriptableObject) };
		const int MaxDepth = 7;

		// Public or [SerializeField] instance fields of serializable types, not [NonSerialized]; for the stand-ins' own
		// types (the engine's built-in components and values) every instance field of a serializable type.
		static FieldInfo[] SerializedFields(Type type)
		{
			FieldInfo[] found;
			if (fieldCache.TryGetValue(type, out found)) return found;
			var list = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(object) && Array.IndexOf(coreTypes, t) < 0; t = t.BaseType)
			{
				bool builtIn = t.Assembly == typeof(Engine).Assembly;
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
					if (!builtIn && !f.IsPublic && !f.IsDefined(typeof(SerializeField), false)) continue;
					if (IsSerializable(f.FieldType, true)) list.Add(f);
				}
			}
			found = list.ToArray();
			fieldCache[type] = found;
			return found;
		}

		static bool IsList(Type t) { return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>); }

		/// <summary>
		/// Fields marked [SerializeReference] get no special handling: interface and abstract types
		/// are still left out, a null class field is still filled with a new instance, and two
		/// fields sharing one object get separate copies; Unity keeps such references, nulls and
		/// sharing as they are.
		/// </summary>
		static bool IsSerializable(Type t, bool allowCollection)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
			if (t.IsArray) return allowCollection && t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), false);
			if (IsList(t)) return allowCollection && IsSerializable(t.GetGenericArguments()[0], false);
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsGenericType || t.IsAbstract || t.IsInterface || t.IsPointer) return false;
			if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
			return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Assembly == typeof(Engine).Assembly);
		}

		static object NewInstance(Type t)
		{
			try { return Activator.CreateInstance(t, true); }
			catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
		}

		// What the serializer leaves in place of null: "", an empty list or array, or a new instance of a [Serializable] class.
		static object EmptyValue(Type t, int depth)
		{
			if (t == typeof(string)) return "";
			if (t.IsArray) return Array.CreateInstance(t.GetElementType(), 0);
			if (IsList(t)) return Activator.CreateInstance(t);
			if (t.IsClass && !typeof(Object).IsAssignableFrom(t) && depth < MaxDepth)
			{
				object o = NewInstance(t);
				FillNulls(o, depth + 1);
				return o;
			}
			return null;
		}

		static void FillNulls(object target, int depth)
		{
			foreach (FieldInfo f in SerializedFields(target.GetType()))
			{
				if (typeof(Object).IsAssignableFrom(f.FieldType) || f.FieldType.IsValueType) continue;
				object v = f.GetValue(target);
				if (v == null)
					f.SetValue(target, EmptyValue(f.FieldType, depth));
				else if (f.FieldType.IsClass && !f.FieldType.IsArray && !IsList(f.FieldType) && f.FieldType != typeof(string) && depth < MaxDepth)
					FillNulls(v, depth + 1);
			}
		}

		static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth)
		{
			var before = source as ISerializationCallbackReceiver;
			if (before != null)
			{
				try { before.OnBeforeSerialize(); }
				catch (Exception e) { Debug.LogException(e); }
			}
			foreach (FieldInfo f in SerializedFields(target.GetType()))
				f.SetValue(target, CopyValue(f.GetValue(source), f.FieldType, map, depth));
			var after = target as ISerializationCallbackReceiver;
			if (after != null)
			{
				try { after.OnAfterDeserialize(); }
				catch (Exception e) { Debug.LogException(e); }
			}
		}

		static object CopyValue(object value, Type type, Dictionary<Object, Object> map, int depth)
		{
			if (typeof(Object).IsAssignableFrom(type))
			{
				var o = value as Object;
				if (ReferenceEquals(o, null)) return null;
				Object copy;
				return map.TryGetValue(o, out copy) ? copy : o;
			}
			if (value == null) return EmptyValue(type, depth);
			if (type.IsValueType || type == typeof(string)) return value;
			if (type.IsArray)
			{
				var src = (Array)value;
				Type et = type.GetElementType();
				Array arr = Array.CreateInstance(et, src.Length);
				for (int i = 0; i < src.Length; i++)
					arr.SetValue(CopyValue(src.GetValue(i), et, map, depth), i);
				return arr;
			}
			if (IsList(type))
			{
				Type et = type.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(type);
				foreach (object item in (IList)value)
					list.Add(CopyValue(item, et, map, depth));
				return list;
			}
			if (depth >= MaxDepth) return null;
			object inst = NewInstance(type);
			CopyFields(value, inst, map, depth + 1);
			return inst;
		}
	}
}
