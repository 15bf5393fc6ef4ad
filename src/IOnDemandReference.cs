using System.Collections;
using UnityEngine;

/// <summary>
/// An asset kept in an asset bundle and loaded only when needed (OnDemandReference, OnDemandReferenceLoader).
/// </summary>
public interface IOnDemandReference
{
	string GUID { get; }

	bool IsNull { get; }

	bool IsLoaded { get; }

	bool Finished { get; }

	IEnumerator Load( MonoBehaviour parent );

	void Unload( bool destroy );
}
