/*
 * Blends this object's local scale, position and rotation between two recorded poses by Value in
 * the range 0 to 1. The SetBegin and SetEnd inspector actions capture the current local transform
 * as each pose. Start resets Value to 0, and the pose is reapplied every Update and on
 * DataChanged.
 */
using UnityEngine;
using AdvancedInspector;

[AdvancedInspector()]
public class Prop_DrivenTransform : MonoBehaviour, IDataChanged
{

    #region Custome editors
    #region Custom editor actions

	[Group("Begin", Expandable = false, Priority = 0)]
	[Inspect]
	void SetBegin()
	{
		BeginScale = gameObject.transform.localScale;
		BeginPosition = gameObject.transform.localPosition;
		BeginRotation = gameObject.transform.localRotation;
	}
	
	[Inspect]
	[Group("End", Expandable = false, Priority = 1)]
	void SetEnd()
	{
		EndScale = gameObject.transform.localScale;
		EndPosition = gameObject.transform.localPosition;
		EndRotation = gameObject.transform.localRotation;
	}
    
    #endregion
    #endregion
	
	[Group("Begin")]
	[SerializeField]
	[Inspect]
	[ReadOnly]
	private Vector3 BeginPosition;
	
	[Group("Begin")]
	[ReadOnly]
	[SerializeField]
	[Inspect]
	private Vector3 BeginScale;

	[RangeValue(0, 1), Inspect(Priority=2)]
	public float Value;
	
	[Group("End")]
	[Inspect]
	[SerializeField]
	[ReadOnly]
	private Vector3 EndPosition;
	
	[Group("End")]
	[Inspect]
	[ReadOnly]
	[SerializeField]
	private Vector3 EndScale;

	[Group("Begin")]
	[Inspect][SerializeField][ReadOnly]
	public Quaternion BeginRotation = Quaternion.identity;

	[Group("End")]
	[Inspect][SerializeField][ReadOnly]
	public Quaternion EndRotation = Quaternion.identity;

	private void Start ( )
	{
		 // Play always starts at the Begin pose, whatever Value was saved.
		 Value = 0;
	}

	private void Update ( )
	{
		UpdateTransform();
	}

	public event GenericEventHandler OnDataChanged;

	public void DataChanged()
	{
		UpdateTransform();
	}

	private void UpdateTransform()
	{
		// Vector3.Lerp clamps Value to 0..1. For example, a Value of 0.25 moves a quarter of the
		// way from Begin to End.
		gameObject.transform.localScale = Vector3.Lerp(BeginScale, EndScale, Value);
		gameObject.transform.localPosition = Vector3.Lerp(BeginPosition, EndPosition, Value);

		// The endpoints assign the stored rotations exactly, and only values strictly between 0
		// and 1 are slerped.
		if (Value <= 0) gameObject.transform.localRotation = BeginRotation;
		else if (Value >= 1) gameObject.transform.localRotation = EndRotation;
		else gameObject.transform.localRotation = Quaternion.Slerp(BeginRotation, EndRotation, Value);
	}
	
}
