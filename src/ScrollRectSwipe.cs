/*
 * Adds a flick boost to a ScrollRect on the same object. Pointer down records where and when a
 * press began, and pointer up records where it ended. If the press was quick and long enough, it
 * adds velocity along whichever axis moved most.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class ScrollRectSwipe : MonoBehaviour, IPointerDownHandler, IPointerUpHandler {
	private Vector2 fingerStartPos = Vector2.zero; 
	private float fingerStartTime = 0.0f; 
	private Vector2 fingerEndPos = Vector2.zero;
	private float minSwipeDist = 50.0f; 
	private float maxSwipeTime = 0.5f;
	private bool isSwiping;
	private ScrollRect sr;
	
	public float swipeSensitivity = 1.0f;
	
	void Awake () { 
		sr = GetComponent<ScrollRect>();
	}
	
	int TouchCount {
		get {
			return Input.touchCount;
		}
	}
	
	Vector2 GetTouchPosition() {
		// Returns the position reported by the pointer that was released.
		return fingerEndPos;
	}
	
	void DetectSwipe()
	{
		float swipeTime = Time.time - fingerStartTime;
		float swipeDist = (GetTouchPosition() - fingerStartPos).magnitude;

		// A swipe needs under 0.5 s and over 50 px. For example, 120 px right and 30 px up in 0.2
		// s keeps only x and adds (600, 0) times swipeSensitivity to the velocity.
		if(isSwiping && swipeTime < maxSwipeTime && swipeDist > minSwipeDist)
		{  // swipe detected
			Vector2 v = GetTouchPosition() - fingerStartPos;

			if(Mathf.Abs(v.x) > Mathf.Abs(v.y))
			{
				v.y = 0f;
			}
			else
			{
				v.x = 0f;
			}

			if(sr)
			{
				Vector2 swipeVelocity = v / swipeTime * swipeSensitivity;

				sr.velocity += swipeVelocity;

				if(sr.content.anchoredPosition == Vector2.zero) // Add anchored position if none (no scrolling has occurred)
					sr.content.anchoredPosition = new Vector2(0.00001f, 0.000001f);
			}
		}

		isSwiping = false;
	}

	public void OnPointerDown(PointerEventData data)
	{
		fingerStartTime = Time.time;
		fingerStartPos = data.position;
		isSwiping = true;
	}

	public void OnPointerUp(PointerEventData data)
	{
		fingerEndPos = data.position;
		if(isSwiping)
			DetectSwipe();
	}
}
