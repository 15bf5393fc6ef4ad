// Stand-in for AdvancedInspector.UDictionary<TKey, TValue>: the plug-in's serializable dictionary, here a plain Dictionary.
using System;
using System.Collections.Generic;

namespace AdvancedInspector
{
	[Serializable]
	public class UDictionary<TKey, TValue> : Dictionary<TKey, TValue>
	{
	}
}
