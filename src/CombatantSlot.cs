/*
 * Places child totem slots in an arc in front of this slot and finds the first free one. The slot
 * counts as free only when it has no occupant and no combatant casting into it.
 */
using UnityEngine;
using System.Collections.Generic;

public class CombatantSlot : GenericSlot {
	public Combatant CombatantCastingInto;
	public List<TotemSlot> TotemSlots;
	
	public void InitialiseTotemSlots(int num) {
		TotemSlots = new List<TotemSlot>();
		float angle = 45f;
		float dist	= 1.5f;
		for (int a=0; a<num; ++a) {
			// Maps the index onto the range -1 to 1 after the next two steps. For num=3, a=0,1,2
			// give -1, 0, 1, which places totems at -45, 0 and 45 degrees around Y, 1.5 units out;
			// a single totem gets 0.
			float t = num > 1 ? (float)a / (float)(num - 1) : 0.5f;
			t -= 0.5f;
			t *= 2.0f;
			GameObject go = new GameObject("Totem" + a);
			TotemSlot totemSlot = go.AddComponent<TotemSlot>();
			go.transform.SetParent(transform, false);
			Vector3 local = new Vector3(0.0f, 0.0f, dist);
			Quaternion q = Quaternion.AngleAxis(t * angle, Vector3.up);
			local = q * local;
			go.transform.localPosition = local;
			TotemSlots.Add(totemSlot);
		}
	}
	
	public TotemSlot GetFreeTotemSlot() {
		foreach (TotemSlot at in TotemSlots) {
			if (at.IsFree()) {
				return at;
			}
		}
		return null;
	}
	
	public override bool IsFree()
	{
		return base.IsFree() && CombatantCastingInto == null;
	}
}
