// Stand-in for AdvancedInspector.UDictionary<TKey, TValue>: the plug-in's serializable dictionary (a Dictionary kept as key and value lists when copied).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AdvancedInspector
{
	[Serializable]
	public class UDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
	{
		[SerializeField] List<TKey> keys = new List<TKey>();
		[SerializeField] List<TValue> values = new List<TValue>();

		public void OnBeforeSerialize()
		{
			keys = Keys.ToList();
			values = Values.ToList();
		}

		public void OnAfterDeserialize()
		{
			Clear();
			for (int i = 0; i < keys.Count && i < values.Count; i++) this[keys[i]] = values[i];
		}
	}
}
