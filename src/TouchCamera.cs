/*
 * Pans a map camera by one-finger drag: the old and new touch points are raycast onto layer 11,
 * and the camera moves by their horizontal difference, easing off past the active bounds collider.
 * After release, the last step carries on as inertia decayed by friction, and ConstrainPosition
 * pulls the camera back inside. Named overrides tween the camera to an offset from a given object
 * and can swap the bounds.
 */
using UnityEngine;
using AdvancedInspector;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

public class TouchCamera : MonoBehaviour {
	[System.Serializable]
	public class OverrideData
	{
		public Collider CameraBounds;
		public bool MoveToCentreOfBounds;
		public Vector3 CameraOffset;
		public Quaternion Rotation;
		public float Time;
		public bool ZoomedIn = false;
	}

	//	adv insp dictionary
	[System.Serializable]
	public class CameraOverrideDictionary : UDictionary<string, OverrideData> {}

	public CameraOverrideDictionary CameraOverrides;
	public Collider DefaultCameraBounds;

	/// <summary>
	/// Set from DefaultCameraBounds in Awake, swapped by ApplyOverride, and read without a null
	/// check.
	/// </summary>
	Collider ActiveCameraBounds;

	public float friction = 0.95f;
	Vector2 oldTouchVector;
	float oldTouchDistance;
	/// <summary>
	/// Slot 0 is last frame's one-finger position. A value in slot 1 means two fingers were down,
	/// so the next one-finger frame restarts the drag.
	/// </summary>
	Vector2?[] oldTouchPositions = {null, null};
	Vector3? oldRaycastPosition;
	Vector3 inertia;

	public float stayInBoundsForce = 0.5f;
	public float maxDistOutsideBounds = 0.5f;
	
	static List<RaycastResult> tempRaycastResults = new List<RaycastResult>();

	// pretty much for tutorialy purposes so the user doesn't accidently go into the selection during the drag
	public bool PreventSelection { get; private set; }
	public bool Zooming { get; set; }
	public bool DisableMovement { get; set; }
	private int TouchCount => Input.touchCount;

	public bool ZoomedIn { get; set; }
	
	static Vector2 GetTouchPosition(int touch)
	{
		return Input.GetTouch(touch).position;
	}
	/// <summary>
	/// Mask 1 &lt;&lt; 11 hits only layer 11; a miss returns false with pos set to zero.
	/// </summary>
	bool RayCast(Vector2 screen_pos, out Vector3 pos) {
		var ray = GetComponent<Camera>().ScreenPointToRay(new Vector3(screen_pos.x, screen_pos.y, 0));
		RaycastHit hit;
		var layermask = 1 << 11;
		if(Physics.Raycast(ray, out hit, Mathf.Infinity, layermask)) {
			pos = hit.point;
			return true;
		}
		pos = Vector3.zero;
		return false;
	}
	void OnUpdateMovement(Vector3 v) {
		transform.position += v;
		ConstrainPosition();
	}
	/// <summary>
	/// Scales each override BoxCollider's X size by the canvas height/width ratio moved halfway to
	/// 1. A 1080x1920 canvas gives 1.778, then 1.389, so a size of 10 becomes 13.89.
	/// </summary>
	private void Awake() {
		ActiveCameraBounds = DefaultCameraBounds;
		var canvas = FindObjectOfType<Canvas>();
		if(canvas) {
			var rect = canvas.transform as RectTransform;
			var ratio = rect.rect.height/rect.rect.width;
			var ratio_lerp = 0.5f;
			ratio = Mathf.Lerp(ratio, 1.0f, ratio_lerp);//make the constraint more/less responsive to single aspect ratios

			foreach(var entry in CameraOverrides) {
				var collider = entry.Value.CameraBounds as BoxCollider;
				if(collider) {
					collider.size = new Vector3(collider.size.x*ratio, collider.size.y, collider.size.z);
					entry.Value.CameraBounds = collider;
				}
			}
		}
	
	}
	/// <summary>
	/// PreventSelection clears only once no finger is down (or movement is disabled) and inertia is
	/// zero.
	/// </summary>
	void LateUpdate() {
		if (TouchCount == 0 || DisableMovement) {
			if(inertia.sqrMagnitude <= 0.0f) {
				PreventSelection = false;
			}
		}
	}
	
	/// <summary>
	/// Tests touch 0 against every EventSystem raycaster, so at least one touch must be active.
	/// </summary>
	public static bool IsTouchOverGUI(int touch = 0) {
		EventSystem current = EventSystem.current;
		if (current != null) {
			PointerEventData pointerEventData = new PointerEventData(current);

			Vector2 touchPosition = GetTouchPosition(0);
			pointerEventData.position = new Vector2(touchPosition.x, touchPosition.y);

			tempRaycastResults.Clear();
			current.RaycastAll(pointerEventData, tempRaycastResults);

			return tempRaycastResults.Count > 0;
		}

		return false;
	}

	void Update()
	{
		if(!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("InteractWithMap")) return;
	
		if (Zooming) {
			inertia *= 0.75f;
		}

		// With no fingers, drag history is dropped and inertia decays; at friction 0.95 it keeps
		// about 60% after 10 frames.
		if (TouchCount == 0 || DisableMovement) {
			oldTouchPositions [0] = null;
			oldTouchPositions [1] = null;
			oldRaycastPosition = null;

			if(DisableMovement) {
				inertia *= 0.0f;
			} else {
				inertia *= friction;
			}
			transform.position += inertia;

			ConstrainPosition();
		} else {
			
			// A touch that starts over UI is ignored, but a drag already under way continues
			// across UI.
			if (EventSystem.current != null && IsTouchOverGUI() && !oldTouchPositions [0].HasValue) {
				return;
			}

			if (TouchCount == 1) {
				if (!oldTouchPositions [0].HasValue || oldTouchPositions [1].HasValue) {
					oldTouchPositions [0] = GetTouchPosition(0);
					oldTouchPositions [1] = null;
				} else {
					var newPosition = GetTouchPosition(0);

					Vector3 newRaycastPos = Vector3.zero;
					Vector3 oldRaycastPos = Vector3.zero;
					// If either point misses layer 11 there is no pan, but the stored position
					// still advances.
					if (oldTouchPositions [0].HasValue && RayCast((Vector2)oldTouchPositions [0], out oldRaycastPos) && RayCast(newPosition, out newRaycastPos)) {

						var positionDiff = (oldRaycastPos - newRaycastPos);
						positionDiff.y = 0.0f;

						var newCameraPos = transform.position + positionDiff;
						if (!ActiveCameraBounds.bounds.Contains(newCameraPos)) {
							//when we're outside of the camera's bounds, then allow us to drag slightly outside before stopping
							var closestPoint = ActiveCameraBounds.ClosestPointOnBounds(newCameraPos);//find the closest point in bounds
							var diff = (closestPoint - newCameraPos);
							var magnitude = diff.magnitude;
							// Example: maxDistOutsideBounds 0.5 and a point 0.25 outside give t =
							// 0.5, so the camera moves half the drag. At 0.5 or more outside, t is
							// 1 and the camera stays put.
							var t = (magnitude / maxDistOutsideBounds);
							t = Mathf.Clamp01(t);
							
							var adjustedPoint = Vector3.Lerp(newCameraPos, transform.position, t);

							positionDiff = adjustedPoint - transform.position;//find how far we're allowed to drag 
							transform.position += positionDiff;//pan
						} else {
							transform.position += positionDiff;//pan as far as we want since we're in bounds
						}

						// Squared threshold of about 0.236 units per frame: slower releases stop
						// dead, while faster ones flick and block selection.
						if (positionDiff.sqrMagnitude < 0.05564f) {//then we're not moving fast enough to flick
							inertia = Vector3.zero;
						} else {
							PreventSelection = true;
							inertia = positionDiff;
						}
					}
					oldTouchPositions [0] = newPosition;
				}
			} else {
				// Two or more fingers only record touch 1 and apply the bounds pull.
				oldTouchPositions [1] = GetTouchPosition(1);
				ConstrainPosition();
			}
		}
	}

	/// <summary>
	/// Zero or negative time snaps. Otherwise position and rotation tween in world space, and
	/// Zooming stays true until FinishedZooming runs after the same time.
	/// </summary>
	public void InterpolateTo(Vector3 pos, Quaternion rotation, float time, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic) {
		if(time <= 0.0f) {
			this.transform.position = pos;
			this.transform.rotation = rotation;
		} else {
			Zooming = true;
			iTween.MoveTo(this.gameObject, iTween.Hash("position", pos, "islocal", false, "easetype", ease_type, "time", time));
			iTween.RotateTo(this.gameObject, iTween.Hash("rotation", rotation.eulerAngles, "easetype", ease_type, "time", time));
			Invoke("FinishedZooming", time);
		}
	}
	void FinishedZooming() {
		Zooming = false;
	}

	public void SetOverridePosition(string str, GameObject base_object) {
		if(CameraOverrides.ContainsKey(str)) {
			var data = CameraOverrides[str];
			var pos = base_object.transform.position + data.CameraOffset;
			this.InterpolateTo(pos, data.Rotation, 0.0f);
		}
	}
	/// <summary>
	/// Unknown keys are ignored. With MoveToCentreOfBounds, X and Z come from the bounds centre
	/// while Y still uses the base object plus the offset.
	/// </summary>
	public void ApplyOverride(string str, GameObject base_object, iTween.EaseType ease_type = iTween.EaseType.easeOutCubic) {
		if(CameraOverrides.ContainsKey(str)) {
			var data = CameraOverrides[str];
			ZoomedIn = data.ZoomedIn;
			if(data.CameraBounds) {
				ActiveCameraBounds = data.CameraBounds;
			} else {
				ActiveCameraBounds = DefaultCameraBounds;
			}
			var pos = base_object.transform.position + data.CameraOffset;
			if(data.MoveToCentreOfBounds) {
				pos = ActiveCameraBounds.bounds.center;
				pos.y = base_object.transform.position.y + data.CameraOffset.y;
			}
			this.InterpolateTo(pos, data.Rotation, data.Time, ease_type);
		}
	}

	void ShowDungeonUI()
	{
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Appeared");
	}
	void CloseDungeonUI()
	{
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Disappeared");
	}
	void UpdateHeight(float height)
	{
		var pos = this.transform.position;
		pos.y = height;
		this.transform.position = pos;
	}
	/// <summary>
	/// Closes stayInBoundsForce of the gap per call, so at 0.5 a camera 2 units outside ends 1 unit
	/// outside; it converges over frames rather than snapping.
	/// </summary>
	void ConstrainPosition() {//use this.transform.position
		if (!ActiveCameraBounds.bounds.Contains(transform.position)) {
			//constrain the position to inside the world
			var closestPoint = ActiveCameraBounds.ClosestPointOnBounds(transform.position);
			transform.position = Vector3.Lerp(transform.position, closestPoint, stayInBoundsForce);
		}
	}
}
