using UnityEngine;
using System;
using AdvancedInspector;

[Serializable]
[AdvancedInspector]
public class CardParticleItem
{
	[Inspect]
	public GameObject ParticlePrefab;
	/// <summary>
	/// Unlike ParticlePrefab and CanShowWhileDragging, this field has no Inspect attribute.
	/// </summary>
	public GameObject Instance;
	[Inspect]
	public bool CanShowWhileDragging;
}

/// <summary>
/// This empty subclass fixes the generic dictionary to string keys and particle items.
/// </summary>
[Serializable]
public class CardParticleDictionary : UDictionary<string, CardParticleItem> {}
