/*
 * Pins world Y to Height after each frame's Updates; X and Z are left untouched.
 */
using UnityEngine;

public class FixHeight : MonoBehaviour
{
	public float Height;
	void Start ()
	{
	}

	void LateUpdate()
	{
		var pos = transform.position;
		pos.y = Height;
		transform.position = pos;
	}
}
