/*
 * Lets a card inside a scrolling list either scroll the list or be dragged onto another card,
 * deciding per gesture. Begin-drag events always reach the parent ScrollRect. OnDrag sums the
 * movement and, past 10 units, reads the frame's direction to either keep scrolling or lift a copy
 * of the card that follows the pointer while the original fades. OnEndDrag removes the copy and
 * restores the original, or ends the scroll. OnDrop raycasts under the pointer for another enabled
 * card and hands both objects to DropAction.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Collections.Generic;

public class CardButtonDragAndDrop : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// clone is the copy that follows the pointer during a card drag. DraggingCard is set once the
    /// gesture commits to moving the card, and disableDragging once it reads as a scroll; that
    /// lasts until the next OnBeginDrag.
    /// </summary>
    GameObject clone;
    bool DraggingCard;
    bool disableDragging;
    Vector2 accumulatedDelta;
    ScrollRect ScrollPanel;

    public System.Action<GameObject, GameObject> DropAction
    {
        get
        {
            return dropAction;
        }
        set
        {
            dropAction = value;
        }
    }
    private System.Action<GameObject, GameObject> dropAction;

    public void OnBeginDrag(PointerEventData data)
    {
        DraggingCard = false;
        disableDragging = false;
        accumulatedDelta = new Vector2();
        // The ScrollRect is looked up on every drag and given the begin event up front, so the
        // gesture can still turn into a scroll.
        ScrollPanel = GetComponentInParent<ScrollRect>();
        if (ScrollPanel)
        {
            ScrollPanel.OnBeginDrag( data );
        }
        if (CardManagement.Instance != null)
        {
            // CardWasScrolled is cleared per gesture and raised in OnDrag once movement passes 10
            // units.
            CardManagement.Instance.CardWasScrolled = false;
        }
    }

    void PickUpCard(PointerEventData data)
    {        
	    CardButton button = GetComponent<CardButton>();        
	    button.levelAndXP.SetActive (false);
        
        clone = Instantiate(gameObject);
        // Unity's Instantiate does not carry delegates, so the drop callback is copied onto the
        // clone by hand.
        clone.GetComponent<CardButtonDragAndDrop>().DropAction = DropAction;
        // Parented under CardManagement without keeping world position, and moved last so it draws
        // over its siblings; SetToMousePosition places it right after.
        clone.transform.SetParent(CardManagement.Instance.transform, false);
        clone.transform.SetAsLastSibling();
        clone.GetComponent<CardButton>().CreateParticleEffect("Tap", false, true);

        // The original stays in place but fades out with its level and XP hidden; OnEndDrag
        // restores both.
        button.DesiredCardAlpha = 0;

        SetToMousePosition(data);

	    UIPulse pulseScript = clone.GetComponent ("UIPulse") as UIPulse;
	    if (pulseScript != null) {
	    	pulseScript.enabled = false;
	    }
    }

    void SetToMousePosition(PointerEventData data)
    {
        RectTransform canvas = clone.transform.GetComponent<RectTransform>();
        Vector3 pos;
        // The pointer is projected onto the clone's own rect plane; if that fails, the clone keeps
        // its last position.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(canvas, data.position, data.pressEventCamera, out pos))
        {
            canvas.position = pos;
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        // Only a committed card drag owns a clone to remove; otherwise the gesture belonged to the
        // scroll rect.
        if (DraggingCard)
        {
			if (CardManagement.Instance != null) 
			{
				CardManagement.Instance.CardWasScrolled = false;
			}
            Destroy(clone);
            CardButton button = GetComponent<CardButton>();
            button.DesiredCardAlpha = 1;
			button.levelAndXP.SetActive (true);
        }
        else if (ScrollPanel)
        {
            ScrollPanel.OnEndDrag(data);
        }
    }

    public void OnDrag(PointerEventData data)
    {
        accumulatedDelta += data.delta;

        Vector2 up = new Vector2(0, 1);
        int angle = 60;
        int minDrag = 10;
        // Only the current frame's delta decides direction. Vector2.Angle returns 0 to 180
        // degrees, so the checks below disable dragging when that angle is between 60 and 120. A
        // delta of (5, 0) at 90 degrees makes the gesture a scroll, while (0, 5) at 0 or (0, -5)
        // at 180 keeps it draggable.
        float deltaAngle = Mathf.Abs(Vector2.Angle(up, data.delta));

        // Determine if the player is scrolling or dragging based on drag distance and angle
        int threshold = minDrag;
		// This fires for any gesture past the threshold, card drags included; a finished card drag
		// clears the flag again.
		if (CardManagement.Instance != null && accumulatedDelta.magnitude > threshold) 
		{
			CardManagement.Instance.CardWasScrolled = true;
		}

        if (accumulatedDelta.magnitude > minDrag)
        {
            if (deltaAngle >= angle)
            {
                if (deltaAngle >= 180+angle || deltaAngle <= 180-angle)
                {
                    disableDragging = true;
                }
            }
        }
       
        if (DraggingCard)
        {
            // Keep dragging the clone
            SetToMousePosition(data);
        }
        else
        {
            if (!disableDragging && accumulatedDelta.magnitude > minDrag)
            {
                // After picking up, OnDrag re-enters with DraggingCard set, so the clone jumps to
                // the pointer on this same frame.
                DraggingCard = true;
                PickUpCard(data);
                OnDrag(data);
            }
            else if (ScrollPanel)
            {
                // Below 10 units, or after the gesture was judged a scroll, motion goes to the
                // ScrollRect.
                ScrollPanel.OnDrag(data);
            }
        }
    }
    
	public void OnDrop(PointerEventData data)
    {
        // Find out if we 'dropped' on another card
        List<RaycastResult> RaycastResults = new List<RaycastResult>();
        EventSystem.current.RaycastAll(data, RaycastResults);

        GameObject cardDroppedOnto = null;
        foreach (RaycastResult result in RaycastResults)
        {
            // Cards are drawn with some colours, such as the 'frame' so if we hit those 
            // areas, we need to be careful our parenting is reasonable
            if (result.gameObject !=  null &&
                result.gameObject.transform.parent != null &&
                result.gameObject.transform.parent.parent != null &&
                result.gameObject.transform.parent.parent.parent != null &&
                result.gameObject.transform.parent.parent.parent.gameObject != gameObject &&
                result.gameObject.transform.parent.parent.parent.GetComponent<CardButton>() != null &&
				result.gameObject.transform.parent.parent.parent.GetComponent<CardButtonDragAndDrop>() != null)
            {
                // Hits on a card's graphics sit three levels below the card root, so the root is
                // reached by going up three parents. It must be another object that carries both
                // card components.
                cardDroppedOnto = result.gameObject.transform.parent.parent.parent.gameObject;

                // Ignore cards whose drag and drop is disabled
			    if (cardDroppedOnto.GetComponent<CardButtonDragAndDrop>() == null || !cardDroppedOnto.GetComponent<CardButtonDragAndDrop>().enabled )
			    {
					cardDroppedOnto = null;
			    }

                // Only the first matching hit is considered; if that card's drag component is
                // disabled, no later hit is tried.
                break;
            }
        }

        if (cardDroppedOnto != null &&
            DropAction != null)
        {
            CardButton button = cardDroppedOnto.GetComponent<CardButton>();
            if(button != null)
            {
                // The sound is the target card's DropSound, played at its position.
                AudioSource.PlayClipAtPoint(button.DropSound, button.transform.position);
            }
            
            // data.pointerDrag is the object where the drag started; it is passed together with
            // the card under the pointer.
            DropAction(data.pointerDrag, cardDroppedOnto);
        }
    }
    
    public void OnPointerEnter(PointerEventData data)
    {
    }
    
    public void OnPointerExit(PointerEventData data)
    {
	}
}
