/*
 * Declares data for pairing override controllers with destination controllers; the component only
 * exposes an expandable inspector array of these pairs and does nothing at runtime.
 */
using UnityEngine;
using AdvancedInspector;

/// <summary>
/// Pairs an original and an override GUID string under a UID; the getters return the stored strings
/// unchanged.
/// </summary>
public struct OverrideElement
{
	public string OriginalGUID;
	public string OverrideGUID;
	public string UID;

	public OverrideElement(string original, string overriden, string uid )
	{
		OriginalGUID = original;
		OverrideGUID = overriden;
		UID = uid;
	}

	public string GetOriginalString(){ return OriginalGUID; }
	public string GetOverrideString(){ return OverrideGUID; }
}

[AdvancedInspector()]
[System.Serializable]
public class OverrideEntry
{
	[Inspect]
	public AnimatorOverrideController Source;
	[Inspect]
	public RuntimeAnimatorController Destination;
}

[AdvancedInspector(InspectDefaultItems = true)]
public class AnimatorTemplateInstantiator : MonoBehaviour
{
	[Expandable()]
	public OverrideEntry[] Overrides;

	// Use this for initialization
	void Start () 
	{
	}

	// Update is called once per frame
	void Update () 
	{
	}
}
