/*
 * A base slot on a scene object, free while it has no Occupant.
 */
using UnityEngine;

public class GenericSlot : MonoBehaviour {
	public Combatant Occupant;
	
	public virtual bool IsFree()
	{
		return Occupant == null;
	}
}
