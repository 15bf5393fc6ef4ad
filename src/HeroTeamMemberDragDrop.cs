/*
 * Lets a hero card in the collection be dragged into a team slot, dragged out of the team,
 * scrolled past, or clicked to add or remove it. OnBeginDrag claims a lock shared on the team
 * order window and finds the enclosing ScrollRect. OnDrag waits for some movement and then, from
 * its direction, either picks the card up or hands the gesture to the ScrollRect. Picking up
 * creates a clone whose content follows the pointer. On each move, SetToMousePosition raycasts for
 * a team slot and rebuilds the window's preview team, while Update snaps to or eases toward the
 * target. OnEndDrag commits or returns the card, destroys the clone and releases the lock.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using UnityEngine.EventSystems;

public class HeroTeamMemberDragDrop : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IDropHandler, IEventSystemHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// Component on this same object; its first child is the visible card content that eases back
    /// home when it is not picked up.
    /// </summary>
    private HeroCollectionItem StaticCollectionItem;
    /// <summary>
    /// Created in PickUpItem and destroyed in OnEndDrag; non-null only while a card is picked up.
    /// </summary>
    private HeroCollectionItem CloneCollectionItem;

    /// <summary>
    /// Before pickup this is the static card's first child. While picked up it is the clone's first
    /// child, reparented under the team order window.
    /// </summary>
    private RectTransform Content;

    /// <summary>
    /// Set by SetToMousePosition to the slot transform the content snaps to; null means the content
    /// follows the finger.
    /// </summary>
    private Transform DropTarget;
    private NewHeroTeamItem DropTeamItem;

    private Archetype Archetype;

    private float SnapSpeed = 20;
    /// <summary>
    /// Lerp factor per second in Update: at 60 fps, 0.0167 * 20 ≈ 0.33, so each frame closes about
    /// a third of the remaining distance.
    /// </summary>
    private float ReturnToDefaultSpeed = 20;

    private Vector2 previous_pos;

    /// <summary>
    /// True from an accepted OnBeginDrag until OnEndDrag; both OnDrag and OnEndDrag do nothing
    /// while it is false.
    /// </summary>
    private bool StartedDragging;
    /// <summary>
    /// PickedUp and Scrolling are the two outcomes OnDrag chooses between once per gesture; at most
    /// one of them becomes true.
    /// </summary>
    private bool PickedUp;
    private bool Scrolling;
    /// <summary>
    /// Set when the pointer is over the collection panel, meaning a release there takes the hero
    /// out of the team.
    /// </summary>
    private bool RemoveFromTeam;

    /// <summary>
    /// Follow strength for the lerp toward FingerPos; reset to 0 on pickup and grown by 2 per
    /// second up to 1, so full follow takes 0.5 s.
    /// </summary>
    private float FingerStrength;
    private Vector3 FingerPos;

    private ScrollRect ScrollPanel;

    /// <summary>
    /// Sum of pointer deltas since the drag began; no decision is made until its length exceeds 1.
    /// </summary>
    private Vector2 AccumulatedDelta;

    // Use this for initialization
    void Awake()
    {
        StaticCollectionItem = gameObject.GetComponent<HeroCollectionItem>();
    }

    public void OnBeginDrag(PointerEventData data)
    {
       // The window flag works as a lock so only one card drags at a time; returning here leaves
       // StartedDragging false, so this card ignores the rest of the gesture.
       if(Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember)
       {
            // Somebody is dragging.
            return;
       }
        // Released only in OnEndDrag.
        Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember = true;

        if (!StartedDragging)
        {
            StartedDragging = true;
            // Reset so each gesture decides pickup or scroll afresh.
            AccumulatedDelta = Vector2.zero;

            PickedUp = false;
            Scrolling = false;

            if (StaticCollectionItem)
            {
                Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;
                // Snaps away any return easing still in progress from an earlier drop.
                Content.localPosition = Vector3.zero;

                Archetype = StaticCollectionItem.Archetype;
                if (StaticCollectionItem.transform.parent
                    && StaticCollectionItem.transform.parent.parent)
                {
                    // The ScrollRect is looked up on the card's grandparent; without one, OnDrag
                    // allows pickup in any direction.
                    ScrollPanel = StaticCollectionItem.transform.parent.parent.GetComponent<ScrollRect>();
                    if (ScrollPanel)
                    {
                        // Forwarded immediately so the ScrollRect has the gesture's start if it
                        // later turns into a scroll.
                        ScrollPanel.OnBeginDrag(data);
                    }
                }
            }
        }
    }

    private void PickUpItem(PointerEventData data)
    {
        Button ClonedButton = GetComponent<Button>();
        // Only an interactable card is picked up; otherwise PickedUp stays false and the next
        // OnDrag evaluates the direction again.
        if (ClonedButton && ClonedButton.interactable)
        {
            var go = GameObject.Instantiate(Singleton<FrontEnd>.Instance.teamOrderWindow.CollectionItemPrefab);
            CloneCollectionItem = go.GetComponent<HeroCollectionItem>();
            CloneCollectionItem.Archetype = Archetype;

            Content = CloneCollectionItem.transform.GetChild(0) as RectTransform;
            // The clone starts over the static card so the grab does not jump.
            CloneCollectionItem.transform.position = StaticCollectionItem.transform.position;

            // Published to the window for the duration of the drag; cleared in OnEndDrag.
            Singleton<FrontEnd>.Instance.teamOrderWindow.DraggingTeamMember = Archetype;
            PickedUp = true;
            FingerStrength = 0;

            DropTarget = null;
            // worldPositionStays is true, so the content keeps its screen position when lifted out
            // of the clone to the window level; the scale is then reset to one.
            Content.transform.SetParent(Singleton<FrontEnd>.Instance.teamOrderWindow.transform, true);
            Content.localScale = Vector3.one;

            previous_pos = data.position;
            // Computes the drop target right away; with FingerStrength at 0 the lerp leaves the
            // content where it is.
            SetToMousePosition(data);

            Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_GRAB);
        }
    }

    private void SetToMousePosition(PointerEventData data)
    {
        if (CloneCollectionItem  && Content && PickedUp)
        {
            previous_pos = data.position;

            // Kept so the preview team is rebuilt only when the hovered slot changes, not on every
            // move.
            NewHeroTeamItem PreviousDropTeamItem = DropTeamItem;
            // Cleared on every call; if several slots match, the last matching raycast hit wins.
            DropTarget = null;
            DropTeamItem = null;
            RemoveFromTeam = false;

            var raycastResults = new List<RaycastResult>();
            // Hits come from every raycaster in the current EventSystem.
            EventSystem.current.RaycastAll(data, raycastResults);

            foreach (RaycastResult castResult in raycastResults)
            {
                if (castResult.gameObject == null)
                    continue;

                NewHeroTeamItem item = castResult.gameObject.GetComponent<NewHeroTeamItem>();
                if (item)
                {
                    // ItemValid only gates the empty-slot branch. When the slot is the card's own
                    // team position, the icon branch below is tried instead.
                    bool ItemValid = true;
                    //if we are already in the team, check if this is our original team position
                    if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(Archetype))
                    {
                        int TeamIndex = Singleton<FrontEnd>.Instance.teamOrderWindow.GetTeamIndex(Archetype);
                        if (TeamIndex == item.Index)
                        {
                            ItemValid = false;
                        }
                    }

                    float ImageScaler = 90.0f;
                    float EmptyImageScaler = 90.0f *0.8f;

                    // Hit half-size is 90 if the archetype is in the preview team, otherwise 72
                    // (90 * 0.8).
                    float ImageSize = Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewTeam.Contains(Archetype) ?
                                      ImageScaler : EmptyImageScaler;

                    if (item.EmptyItems.activeSelf &&
                        ItemValid)
                    {
                        Vector2 TouchPos = Vector2.zero;
                        bool InTouchRange = false;

                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(item.EmptyItems.transform as RectTransform, data.position, data.pressEventCamera, out TouchPos))
                        {
                            // The test is a square around the slot pivot: local point (50, -80)
                            // gives 80, inside 90 but outside 72.
                            float absval = Mathf.Max(Mathf.Abs(TouchPos.x), Mathf.Abs(TouchPos.y));
                            if (absval < ImageSize)
                            {
                                InTouchRange = true;
                            }
                        }

                        if (InTouchRange)
                        {
                            // A null archetype means the slot is empty; a slot already holding
                            // this hero is not a target.
                            if (item.Archetype == null || item.Archetype.Id != Archetype.Id)
                            {
                                bool TopItem = false;

                                // The slot only counts if its EmptyItems object itself was among
                                // the raycast hits.
                                foreach (RaycastResult earlierCastResult in raycastResults)
                                {
                                    if (earlierCastResult.gameObject == item.EmptyItems)
                                    {
                                        TopItem = true;
                                    }
                                }

                                if (TopItem)
                                {
                                    DropTarget = item.EmptyItems.transform;
                                    DropTeamItem = item;
                                }
                            }
                        }
                    }
                    else if (item.HeroDetails.Icon.gameObject.activeSelf)
                    {
                        Vector2 TouchPos = Vector2.zero;
                        bool InTouchRange = false;

                        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(item.HeroDetails.Icon.transform as RectTransform, data.position, data.pressEventCamera, out TouchPos))
                        {
                            float absval = Mathf.Max(Mathf.Abs(TouchPos.x), Mathf.Abs(TouchPos.y));
                            if (absval < ImageSize)
                            {
                                InTouchRange = true;
                            }
                        }

                        if (InTouchRange)
                        {
                            bool TopItem = false;
                            foreach (RaycastResult earlierCastResult in raycastResults)
                            {
                                if (earlierCastResult.gameObject == item.HeroDetails.Icon.gameObject)
                                {
                                    TopItem = true;
                                }
                            }

                            if (TopItem)
                            {
                                DropTarget = item.HeroDetails.Icon.gameObject.transform;
                                DropTeamItem = item;
                            }
                        }
                    }
                }

                // A hit on the collection panel's first child is tracked separately from any slot
                // target and drives removal on release.
                if (castResult.gameObject == Singleton<FrontEnd>.Instance.teamOrderWindow.CollectionPanel.transform.GetChild(0).gameObject)
                {
                    RemoveFromTeam = true;
                }
            }

            //now handle keeping the team preview correct:
            if (PreviousDropTeamItem != DropTeamItem)
            {
                // Cleared first so previews from successive hovered slots do not stack.
                Singleton<FrontEnd>.Instance.teamOrderWindow.ResetPreviewTeam();

                if (DropTeamItem)
                {
                    // On a filled slot, a hero already in the team only gets space made for it. A
                    // new hero is also dropped in if the team is not complete; with a complete
                    // team it only gets space. On an empty slot the hero is dropped straight in.
                    if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsTeamSlotFilled(DropTeamItem.Index))
                    {
                        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(Archetype))
                        {
                            //we know this index has already been filled, so we should
                            //make space for this unit at the drop index:
                            Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                        }
                        else
                        {
                            if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
                            {
                                Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                                Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                            }
                            else
                            {
                                Singleton<FrontEnd>.Instance.teamOrderWindow.MakeSpaceAtSlot(DropTeamItem.Index);
                            }
                        }
                    }
                    else
                    {
                        Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                    }

                }
            }

            if (DropTarget == null)
            {
                Vector3 FingerTargetPos;
                // Projects the pointer onto the content's own plane; when the projection fails,
                // FingerPos keeps its last value.
                if (RectTransformUtility.ScreenPointToWorldPointInRectangle(Content, data.position, data.pressEventCamera, out FingerTargetPos))
                {
                    FingerPos = FingerTargetPos;
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
        }
    }

    private void Update()
    {
        if (Content)
        {
            if (PickedUp && CloneCollectionItem && StartedDragging)
            {
                if (DropTarget)
                {
                    RectTransform MainCanvasRect = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
                    // The clone icon's local offset is scaled by the canvas scale to convert it to
                    // world units. For example, offset (10, 20) at scale 0.5 gives (5, 10).
                    Vector3 ScaledItemWorldPos = CloneCollectionItem.Icon.transform.localPosition;
                    ScaledItemWorldPos.x *= MainCanvasRect.localScale.x;
                    ScaledItemWorldPos.y *= MainCanvasRect.localScale.y;

                    // Subtracting the offset puts the icon, not the content pivot, onto the slot.
                    Content.position = DropTarget.position - ScaledItemWorldPos;
                }
                else
                {
                    FingerStrength += Time.deltaTime * 2.0f;
                    FingerStrength = Mathf.Clamp01(FingerStrength);
                    Content.position = Vector3.Lerp(Content.position, FingerPos, FingerStrength);
                }
            }
            else
            {
                // Not picked up: the content eases back to its local origin; Vector3.Lerp clamps
                // t, so a long frame lands it exactly.
                Content.localPosition = Vector3.Lerp(Content.localPosition, Vector3.zero, Time.deltaTime * ReturnToDefaultSpeed);
            }
        }
    }

    public void OnEndDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            if (PickedUp)
            {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_DROP);

                PickedUp = false;

                // Held here because Content is reassigned below, while the clone's content still
                // has to be destroyed.
                RectTransform CloneContent = Content;

                if (DropTeamItem)
                {
                    // Repeats the drop on the preview team before committing it, making it the
                    // real team.
                    Singleton<FrontEnd>.Instance.teamOrderWindow.DropArchetypeIntoTeamSlot(DropTeamItem.Index, Archetype);
                    Singleton<FrontEnd>.Instance.teamOrderWindow.CommitPreviewTeam();
                }
                else
                {
                    // Pointing Content back at the static card lets Update ease it home.
                    Content = StaticCollectionItem.transform.GetChild(0) as RectTransform;

                    if(RemoveFromTeam)
                    {
                        Singleton<FrontEnd>.Instance.teamOrderWindow.RemoveArchetypeFromTeam(Archetype);
                        Singleton<FrontEnd>.Instance.teamOrderWindow.CommitPreviewTeam();
                        Content.localPosition = Vector3.zero; 
                    }
                    else
                    {
                        //move the touch back to the spot we want:
                        Content.position = CloneContent.position;
                    }
                }

                // The clone's content was reparented under the window, so destroying the clone
                // alone would not remove it.
                Destroy(CloneContent.gameObject);
                
                Destroy(CloneCollectionItem.gameObject);
            }
            else if (Scrolling)
            {
                if (ScrollPanel)
                {
                    ScrollPanel.OnEndDrag(data);
                }
            }

            // Runs whether the gesture ended as pickup, scroll or neither, so the shared state is
            // always cleared.
            Singleton<FrontEnd>.Instance.teamOrderWindow.DraggingTeamMember = null;

            StartedDragging = false;
            Singleton<FrontEnd>.Instance.teamOrderWindow.PreventDraggingTeamMember = false;
        }
    }

    public void OnDrag(PointerEventData data)
    {
        if (StartedDragging)
        {
            if (PickedUp)
            {
                SetToMousePosition(data);
            }
            else if (Scrolling)
            {
                if (ScrollPanel)
                {
                    ScrollPanel.OnDrag(data);
                }
            }
            else
            {
                // Keeps accumulating while neither outcome has been chosen, so a downward start
                // can still be decided on a later call.
                AccumulatedDelta += data.delta;

                //make sure we have a statistically significant degree of movement, so miniscule
                //movements won't trigger drags anymore
                if (AccumulatedDelta.magnitude > 1.0f)
                {
                    Vector2 DesiredAngle = new Vector2(0, 1);
                    // Vector2.Angle is 0–180 from straight up. For example, delta (0, 5) gives 0
                    // and picks up; (5, 1) gives about 79 and scrolls; (0, -3) gives 180 and does
                    // neither yet.
                    float angle = Mathf.Abs(Vector2.Angle(DesiredAngle, AccumulatedDelta));

                    bool CanPickUpArchetype = true;

                    if(Singleton<FrontEnd>.Instance.teamOrderWindow)
                    {
                        CanPickUpArchetype = Singleton<FrontEnd>.Instance.teamOrderWindow.CanPickUp(Archetype)
                            && !Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewMode;
                    }

                    // With no ScrollRect, any direction picks up. If pickup is not allowed, an
                    // upward drag falls through to scrolling because its angle is also under 135.
                    if ((angle < 45 || ScrollPanel == null)
                        && CanPickUpArchetype)
                    {
                        PickUpItem(data);
                    }
                    else if (angle < 135)
                    {
                        // The ScrollRect gets a second begin-drag here, starting from the current
                        // pointer data.
                        Scrolling = true;
                        if (ScrollPanel)
                        {
                            ScrollPanel.OnBeginDrag(data);
                        }
                    }
                }
            }

        }
    }

    #region IDropHandler implementation
    /// <summary>
    /// The drop, enter, exit, down and up events below are received but have empty bodies.
    /// </summary>
    public void OnDrop(PointerEventData data)
    {
        
    }
    #endregion

    #region IPointerEnterHandler implementation

    public void OnPointerEnter(PointerEventData data)
    {
    }
    #endregion

    #region IPointerExitHandler implementation
    public void OnPointerExit(PointerEventData data)
    {
    }
    #endregion

    #region IPointerDownHandler implementation

    public void OnPointerDown(PointerEventData data)
    {
        
    }
    #endregion

    #region IPointerUpHandler implementation

    public void OnPointerUp(PointerEventData data)
    {
        
    }
    #endregion

    public void OnPointerClick(PointerEventData eventData)
    {
        // Clicks are ignored while the window is in preview mode.
        if(Singleton<FrontEnd>.Instance.teamOrderWindow.PreviewMode)
        {
            return;
        }
        else
        {
            // A click only toggles when no drag is active: a hero in the team is removed,
            // otherwise it is added if the team still has a free slot.
            if (StaticCollectionItem && !StartedDragging)                                             //make sure no dragging is occuring
            {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
                if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsInTeam(StaticCollectionItem.Archetype))
                {
                    Singleton<FrontEnd>.Instance.teamOrderWindow.RemoveArchetypeFromTeam(StaticCollectionItem.Archetype);
                }
                else if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())               //only add if the team has an empty slot
                {
                    Singleton<FrontEnd>.Instance.teamOrderWindow.AddArchetypeToTeam(StaticCollectionItem.Archetype);
                }
            }
        }
    }
}
