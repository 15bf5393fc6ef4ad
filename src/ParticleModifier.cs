/*
 * On Start, scales the start size of every particle system on this object and its children.
 */
using UnityEngine;

public class ParticleModifier : MonoBehaviour {
	public float Scale = 1.0f;
	// Use this for initialization
	void Start()
	{
		RefreshValues();
	}
	
	/// <summary>
	/// Multiplies the current start size, so each extra call compounds: with Scale 2, two calls
	/// give four times the size.
	/// </summary>
	public virtual void RefreshValues()
	{
		ParticleSystem[] ps = GetComponentsInChildren<ParticleSystem>();
		foreach (ParticleSystem p in ps) {
			p.startSize *= Scale;
		}
	}
}
