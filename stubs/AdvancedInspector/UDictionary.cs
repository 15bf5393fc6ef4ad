// Stand-in for AdvancedInspector.UDictionary<TKey, TValue>: the plug-in's serializable dictionary, a Dictionary kept as key and
// value lists when serialized (so a copy made by Instantiate holds the same entries).
using System;
using System.Collections.Generic;

namespace AdvancedInspector
{
	[Serializable]
	public class UDictionary<TKey, TValue> : Dictionary<TKey, TValue>, UnityEngine.ISerializationCallbackReceiver
	{
		[UnityEngine.SerializeField] List<TKey> keys = new List<TKey>();
		[UnityEngine.SerializeField] List<TValue> values = new List<TValue>();

		public void OnBeforeSerialize()
		{
			keys = new List<TKey>(Keys);
			values = new List<TValue>(Values);
		}

		public void OnAfterDeserialize()
		{
			Clear();
			for (int i = 0; i < keys.Count && i < values.Count; i++) this[keys[i]] = values[i];
		}
	}
}
