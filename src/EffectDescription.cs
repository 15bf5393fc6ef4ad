/*
 * Attaches a public, serializable description string to its GameObject.
 */
using UnityEngine;


public class EffectDescription : MonoBehaviour 
{
	public string Description;
}
