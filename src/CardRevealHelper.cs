using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System;

public class CardRevealHelper : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IPointerClickHandler
{
	private List<RevealableItem> items;

	public Action OnClickBG;

	private bool Dragging;
	private Vector2 PreviousDragPt;

	/// <summary>
	/// Must run before AddItem, since items starts null; it also drops earlier cards, so indices
	/// restart at zero.
	/// </summary>
	public void Clear()
	{
		items = new List<RevealableItem>();
	}

	public void AddItem(RectTransform r, Action on_reveal, Action on_click)
	{
		// Each item's index is its position in the list when it was added.
		items.Add(new RevealableItem(items.Count,r,on_reveal,on_click));
	}

	public void OnBeginDrag (PointerEventData data)
	{
		Dragging = true;
		PreviousDragPt = data.position;
	}

	/// <summary>
	/// Tests the segment from the last drag point to the current one, so a fast swipe that jumps
	/// over a card within one event still reveals it.
	/// </summary>
	public void OnDrag (PointerEventData data)
	{
		for(int i=0; i<items.Count; ++i)
		{
			Vector2 pos,prevpos;
			if(RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,data.position,data.pressEventCamera,out pos) &&
			RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,PreviousDragPt,data.pressEventCamera,out prevpos) &&
			SegmentIntersectRectangle(items[i].rect.rect,prevpos,pos))
			{
				items[i].Reveal();
			}
		}
		// Updated after the loop so that every item is tested against the same segment.
		PreviousDragPt = data.position;
	}

	public void OnEndDrag(PointerEventData data)
	{
		Dragging = false;
	}

	public void OnPointerClick (PointerEventData data)
	{
		// Clicks that arrive while a drag is in progress are ignored.
		if(!Dragging)
		{
			bool ClickedItem = false;
			for(int i=0; i<items.Count; ++i)
			{
				Vector2 p;
				if(RectTransformUtility.ScreenPointToLocalPointInRectangle(items[i].rect,data.position,data.pressEventCamera,out p))
				{
					if(items[i].rect.rect.Contains(p))
					{
						// Click runs before Reveal, so the first click on a hidden card only
						// reveals it, and OnClick fires from the second click on.
						items[i].Click();
						items[i].Reveal();
						ClickedItem = true;
					}
				}
			}

			// If several overlapping cards contain the point, each one is clicked; only a miss on
			// every card reaches OnClickBG.
			if(!ClickedItem && OnClickBG != null)
			{
				OnClickBG();
			}
		}
	}

	/// <summary>
	/// Clips the segment's x span to the rectangle, takes the line's y at the clipped ends, and
	/// checks that this y span overlaps the rectangle; e.g. rect 0..10 square, p1 (-5,0), p2 (5,10)
	/// gives x 0..5 and y 5..10, so true.
	/// </summary>
	private bool SegmentIntersectRectangle(Rect r, Vector2 p1, Vector2 p2)
	{
		float minX = p1.x;
		float maxX = p2.x;

		if (p1.x > p2.x)
		{
			minX = p2.x;
			maxX = p1.x;
		}

		if (maxX > r.xMax)
			maxX = r.xMax;

		if (minX < r.xMin)
			minX = r.xMin;

		if (minX > maxX)
			return false;

		float minY = p1.y;
		float maxY = p2.y;

		float dx = p2.x - p1.x;

		// For a near-vertical segment the slope is skipped and the endpoints' own y values are
		// used.
		if (Mathf.Abs(dx) > 0.0000001)
		{
			float a = (p2.y - p1.y) / dx;
			float b = p1.y - a * p1.x;

			minY = a * minX + b;
			maxY = a * maxX + b;
		}

		if (minY > maxY) 
		{
			float tmp = maxY;
			maxY = minY;
			minY = tmp;
		}

		if (maxY > r.yMax) 
			maxY = r.yMax;

		if (minY < r.yMin)
			minY = r.yMin;

		if (minY > maxY)
			return false;

		return true;
	}

	public class RevealableItem
	{
		private int index;
		private bool revealed;

		public RectTransform rect;
		private Action OnReveal;
		private Action OnClick;

		public RevealableItem(int i, RectTransform r, Action on_reveal, Action on_click)
		{
			index = i;
			rect = r;
			OnClick = on_click;
			OnReveal = on_reveal;
		}

		public void Click()
		{
			if(revealed && OnClick != null)
			{
				OnClick();
			}
		}

		public void Reveal()
		{
			if(!revealed)
			{
				revealed=true;
				if(OnReveal != null)
				{
					OnReveal();
				}
			}
		}
	}
}
