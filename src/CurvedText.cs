/*
 * A Text component that also runs in edit mode and, on Awake, records whether an Outline sits on
 * the same object.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class CurvedText : Text
{
	public AnimationCurve Curve;
	public float BodgeAdjust = 70f;
	public float BodgeCentre;
	public bool KeepLettersVertical;
	public float CurveHeight;
	public float TextAngle = 0.5f;

	private bool HasOutline;

	void Awake()
	{
		this.HasOutline = GetComponent<Outline>() != null;
	}

	void Update()
	{
	}
}
