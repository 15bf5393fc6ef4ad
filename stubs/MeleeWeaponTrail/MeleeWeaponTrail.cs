// Stand-in for the MeleeWeaponTrail asset (a weapon's swoosh trail): a plain component holding its values, drawing nothing.
// A trail that stops emitting with AutoDestruct set goes away, as the real one does once it has faded.
using UnityEngine;

public class MeleeWeaponTrail : MonoBehaviour
{
	public Transform _base;
	public Transform _tip;
	public float Activation = 1f;
	public bool Emit = true;
	public bool AutoDestruct;

	/// <summary>Adds the current base-to-tip segment to the trail; with nothing drawn, no segment is kept.</summary>
	public void AddNewPoint()
	{
	}

	/// <summary>Adds a given point to the trail; with nothing drawn, no point is kept.</summary>
	public void HackAddPoint(Vector3 point)
	{
	}

	void Update()
	{
		if (!Emit && AutoDestruct)
			Destroy(gameObject);
	}
}
