/*
 * Detects a single tap or left-mouse release each frame and raycasts from the main camera to find
 * what was hit. Update sets the public Tap, TouchScreenPosition, TouchedObject and
 * TouchHitPosition fields for other scripts to read. Awake stores the first instance in the static
 * Instance field.
 */
using UnityEngine;

public class InputManager : MonoBehaviour {

	public static InputManager Instance = null;

	void Awake()
	{
		// Unity's bool conversion of an object also treats a destroyed instance as missing, so a
		// later instance does not replace a live first one.
		if (!Instance) 
		{
			Instance = this;
		}
	}

	// Use this for initialization
	void Start () {
		
	}
	
	public bool Touch = true;
	public Vector2 TouchScreenPosition = Vector2.zero;
	public bool Tap = false;

	public GameObject TouchedObject;

	public Vector3 TouchHitPosition = Vector3.zero;

	// Adapted from 
	// http://forum.unity3d.com/threads/182132-How-to-detect-up-swipe-and-multi-finger-tap
	void Update () {

		Tap = GetSingleTap (ref TouchScreenPosition);
		// Reset each frame, so it is non-null only in the frame of a tap that hit a collider;
		// TouchHitPosition is not reset and keeps the last hit point.
		TouchedObject = null;
	
		if (Tap) {
			Ray ray = Camera.main.ScreenPointToRay (TouchScreenPosition);
			RaycastHit hit;
			if (Physics.Raycast (ray, out hit)) {
				
				TouchedObject = hit.collider.gameObject;
				TouchHitPosition = hit.point;

			}
		}

	}

	bool GetSingleTouchDown (ref Vector2 v) {

		if (Input.touchCount == 1) {
			Touch touch = Input.GetTouch(0);
			if (touch.phase == TouchPhase.Began) {
				v = touch.position;
				return true;
			}
		} else if (Input.GetMouseButtonDown (0)) {
			v = Input.mousePosition;
			return true;
		}

		return false;
	}

	bool GetSingleTap (ref Vector2 v) {
		
		// The mouse is checked only when the touch count is not exactly one. When this returns
		// false, v is left unchanged.
		if (Input.touchCount == 1) {
			Touch touch = Input.GetTouch(0);
			if (touch.phase == TouchPhase.Ended) {
				v = touch.position;
				return true;
			}
		} else if (Input.GetMouseButtonUp (0)) {
			v = Input.mousePosition;
			return true;
		}
		
		return false;
	}
}
