/*
 * Plays a card by dragging it from a combatant's hand onto a combatant, and shows card info on
 * taps. OnBeginDrag checks the card can be dragged and takes the owner's CardUI.DraggedCard lock.
 * If the owner is ready, it moves the card under that CardUI and shows a group targeting effect at
 * the potential targets' average position. Each move goes through SetToMousePosition, which places
 * the card and raycasts for a valid CombatantUI; SetTarget switches between group and individual
 * previews as that changes. Update eases the grab offset and scale, and OnEndDrag plays or returns
 * the card and clears previews and lock. Pointer down and up drive the info box.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class CardButtonMovement : MonoBehaviour, IDragHandler, IBeginDragHandler, IEndDragHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler
{
	/// <summary>
	/// group is the card being moved and is non-null only for an accepted drag. Update and
	/// SetToMousePosition do nothing without it, and OnEndDrag clears it. CachedParent is restored
	/// when the card is dropped without a target.
	/// </summary>
	GameObject group;
	Transform CachedParent;
	
	/// <summary>
	/// Pointer travel scaled by MovementToRotation accumulates here on every move.
	/// </summary>
	Vector2 movement;
	public float Decay = 0.85f;
    public float MovementToRotation = 0.01f;
	public float MaxAngle = 1.25663706f;
    
	Vector2 previous_pos;
	Vector3 GroupTargetPos;
    Vector3 FingerPos;
	/// <summary>
	/// FingerOffset is where the press landed inside the card. The card's front is shifted by its
	/// negative so the grab point starts under the finger, then the offset is eased to zero.
	/// </summary>
	Vector2 FingerOffset;
	bool MoveCard = true;
	
	/// <summary>
	/// Target is the hovered valid CombatantUI; CurrentTargets are the combatants whose health
	/// previews SetTarget has to reset.
	/// </summary>
	CombatantUI Target;
    List<Combatant> CurrentTargets;
    Combatant Combatant;
	Card Card;
	List<InfoItemTargeting> TargetInfo;

    public float NoTargetZ;
    public float TargetZ;

	ParticleTargetHoming TargetingParticles;
    Transform TargetTransform;
    GameObject TargetGroupEffect;
    List<GameObject> TargetIndividualEffects;
    Targeting PrimaryTargetingEffect;

    /// <summary>
    /// Dragged suppresses the info box on release. It is set by a drag attempt or by pressing the
    /// card the info box already shows, and reset in OnPointerUp.
    /// </summary>
    bool Dragged;
    GameObject TapEffect;

    public void OnBeginDrag(PointerEventData data)
    {
        // The effect list is created once and reused; the other lists are rebuilt per drag.
        if (TargetIndividualEffects == null)
        {
            TargetIndividualEffects = new List<GameObject>();
        }

		TargetInfo = new List<InfoItemTargeting>();
        CurrentTargets = new List<Combatant>();

		if (ActionDebugger.IsActive()) {
			ActionDebugger.Instance.CreateCardInstance ();
		}

	    CardButton cardButton = GetComponent<CardButton>();
	    Button button = GetComponent<Button>();
	    // Non-interactable buttons, ownerless cards and DisableDrag leave group null, so the rest
	    // of the drag does nothing.
	    if (cardButton && cardButton.Card && cardButton.Card.Owner && button && button.interactable && !cardButton.DisableDrag)
	    {
			Card = cardButton.Card;
	        Combatant = cardButton.Card.Owner;

	        // CardUI.DraggedCard acts as a per-owner lock: while another card holds it, this drag
	        // is ignored.
	        if (Combatant.CardUI == null || 
			    Combatant.CardUI.DraggedCard == null)
	        {
	            // Dragged and the lock are taken before the readiness check. A drag of a card that
	            // cannot be played therefore still suppresses the tap info and holds the lock
	            // until OnEndDrag releases it.
	            Dragged = true;

	            if (Combatant.CardUI)
	            {
	                Combatant.CardUI.DraggedCard = Card;
	            }

	            if (InfoBoxUI.Instance)
	            {
	                InfoBoxUI.Instance.Close();
	            }

	            cardButton.CreateParticleEffect ("Tap", false, false);
				
	            // Only a ready combatant, or the action debugger, gets a group, which is what
	            // makes the card follow the pointer.
	            if (Game.Instance.IsCombatantReadyToPlayCard(Combatant) || 
					ActionDebugger.IsActive())
	            {
					if (Game.Instance.GameManager)
	                {
	                    Game.Instance.GameManager.PreviewCardTiming(Combatant);
	                }

					Combatant.SetPlayerTurnInfoVisible(false);

	                group = gameObject;

	                if (Game.Instance)
	                {
	                    CachedParent = group.transform.parent;
						if (!ActionDebugger.IsActive())
						{
		                    // Keeping world position avoids a jump when the card moves under the
		                    // owner's CardUI; this happens outside the debugger only.
		                    group.transform.SetParent(Combatant.CardUI.transform, true);
						}
	                }
					
	                movement = Vector2.zero;
	                previous_pos = data.position;
	                FingerOffset = Vector2.zero;
					
	                RectTransform rect = cardButton.transform as RectTransform;
	                RectTransform parentRect = Game.Instance.MainCanvas.transform as RectTransform;
	                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, data.position, data.pressEventCamera, out FingerOffset))
	                {
	                    // The local press point is scaled by the main canvas scale; a point at
	                    // (40, -10) on a canvas scaled 0.5 gives (20, -5).
	                    FingerOffset = new Vector2(FingerOffset.x * parentRect.localScale.x, FingerOffset.y * parentRect.localScale.y);
	                }
					
	                SetToMousePosition(data);				

	                Target = null;

	                PrimaryTargetingEffect = cardButton.Card.GetPrimaryEffect();

	                if (PrimaryTargetingEffect)
	                {
	                    // Find all valid targets
	                    List<Combatant> combatants = PrimaryTargetingEffect.GetPotentialCombatantTargets(Combatant);

	                    // If it's a single target, then remove all that can't be individually targetted
	                    if(Card.CardType == Card.ECardType.Attack ||
	                        Card.CardType == Card.ECardType.DeBuff)
	                    {
	                        // For Attack and DeBuff cards, combatants the game says cannot be
	                        // targeted are dropped from the group.
	                        combatants.RemoveAll(x=>!Game.Instance.CanEnemyBeTargeted( Card.Owner, x));
	                    }

	                    // Find average position
	                    GroupTargetPos = Vector3.zero;
	                    foreach (Combatant potential in combatants)
	                    {
	                        GroupTargetPos += potential.Performer.transform.position;                        
	                    }

	                    // Two targets at x = 2 and x = 6 place the group effect at x = 4. With no
	                    // targets the position stays zero and no group effect appears.
	                    if (combatants.Count > 0)
	                    {
	                        GroupTargetPos = GroupTargetPos / combatants.Count;
	                        TargetGroup(GroupTargetPos);
	                    }
	                }
	                else
	                {
	                    APPDebug.LogError("Card does not have any targeting effects! " + Card.Title);
	                }
	            }
	        }
	    }
	}

    /// <summary>
    /// Switches the preview to group mode. Individual effects are shut down, strength and weakness
    /// bars faded and timeline highlighting cleared, then a single group effect is spawned from the
    /// prefab for the card type and moved to pos.
    /// </summary>
    void TargetGroup(Vector3 pos)
    {
        // Clear the individual target effects
        foreach( GameObject obj in TargetIndividualEffects)
        {
            ShutdownEffect(obj);
        }
        TargetIndividualEffects.Clear();

        // Make sure all the bars are hidden
        foreach (Combatant c in Game.Instance.Combatants)
        {
            if (c.UI)
            {
                c.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }

        // Hide the timeline previews
        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // Spawn the group effect
        if (TargetGroupEffect == null && Game.Instance && Game.Instance.TargetGroupPrefabs[(int)Card.CardType])
        {
            // The prefab array is indexed by the card type's integer value; an existing effect is
            // reused and only moved.
            GameObject prefab = Game.Instance.TargetGroupPrefabs[(int)Card.CardType];
            TargetGroupEffect = Instantiate(prefab);
        }

        // Move the group target into the right position
        if (TargetGroupEffect)
        {
            TargetGroupEffect.transform.position = pos;
        }
    }

    /// <summary>
    /// Switches the preview to individual mode, clearing the same previews as TargetGroup and
    /// removing the group effect only when the game's flag asks for it.
    /// </summary>
    void TargetIndividuals(List<Combatant> targets)
    {
        // If the effect is random or a group skill, then we don't want to respawn the targeting effect
        if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi ||
            PrimaryTargetingEffect.IsRandom())
        {
            // For multi-target and random effects, effects already present are kept rather than
            // rebuilt.
            if (TargetIndividualEffects.Count > 0)
            {
                return;
            }
        }

        // Clear the individual target effects
        foreach (GameObject obj in TargetIndividualEffects)
        {
            ShutdownEffect(obj);
        }
        TargetIndividualEffects.Clear();

        // Make sure all the bars are hidden
        foreach (Combatant c in Game.Instance.Combatants)
        {
            if (c.UI)
            {
                c.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }

        // Hide the timeline previews
        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // Clear the group effect
        if (TargetGroupEffect && Game.Instance.ClearGroupTargetWhenIndividualTargeted)
        {
            ShutdownEffect(TargetGroupEffect);
            TargetGroupEffect = null;
        }
    }

    /// <summary>
    /// Removes all previews, including the group effect regardless of the flag TargetIndividuals
    /// checks.
    /// </summary>
    void ClearTargeting()
    {
        // Clear the individual target effects
        foreach (GameObject obj in TargetIndividualEffects)
        {
            ShutdownEffect(obj);
        }
        TargetIndividualEffects.Clear();

        // Hide the timeline previews
        if (Game.Instance.TimeLineUI)
        {
            Game.Instance.TimeLineUI.ClearHighlighting();
        }

        // Clear the group effect
        ShutdownEffect(TargetGroupEffect);
        TargetGroupEffect = null;

        // Make sure all the bars are hidden
        foreach (Combatant c in Game.Instance.Combatants)
        {
            if (c.UI)
            {
                c.UI.StrengthsAndWeaknessesFader.FadeOut(0.2f);
            }
        }
    }

    /// <summary>
    /// Null-safe; effects with ParticleSystemAutoDestroy are told to shut down, and anything else
    /// is destroyed outright.
    /// </summary>
    void ShutdownEffect(GameObject effect)
    {
        if (effect)
        {
            ParticleSystemAutoDestroy autoDestroy = effect.GetComponent<ParticleSystemAutoDestroy>();
            if (autoDestroy)
            {
                autoDestroy.ShutDown();
            }
            else
            {
                Destroy(effect);
            }
        }
    }

    void SetToMousePosition(PointerEventData data)
    {
        if (group)
        {
            // movement accumulates the pointer's travel since the previous event, scaled by
            // MovementToRotation.
            movement += (data.position - previous_pos) * MovementToRotation;
            previous_pos = data.position;
			
            RectTransform canvas = group.GetComponent<RectTransform>();
            Vector3 pos;
            if (RectTransformUtility.ScreenPointToWorldPointInRectangle(canvas, data.position, data.pressEventCamera, out pos))
            {				
                // FingerPos is kept even when the card isn't moved, as the end point for the
                // targeting line.
                FingerPos = pos;

				if (MoveCard)
				{
					canvas.position = pos;            
					// The first child is offset by the grab point so the card doesn't snap its
					// centre to the finger.
					canvas.GetChild(0).localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0);
				}
            }
            
            CombatantUI target = null;

            // Find out if we 'dropped' on any valid targets
            List<RaycastResult> RaycastResults = new List<RaycastResult>();
            EventSystem.current.RaycastAll(data, RaycastResults);            
            // The loop has no break, so when several valid combatants are hit, the last one in the
            // raycast list wins.
            foreach (RaycastResult result in RaycastResults)
            {
                if (result.gameObject == null)
                {
                    continue;
                }

                CombatantUI combatant = result.gameObject.GetComponent<CombatantUI>();
                if (PrimaryTargetingEffect != null && 
                    combatant != false && 
                    combatant.Combatant != null && 
                    PrimaryTargetingEffect.IsValidTarget(Combatant, combatant.Combatant))
                {
                    target = combatant;                    
                }
            }

            // SetTarget runs only on a change, so previews are rebuilt on entering or leaving a
            // target, not on every move.
            if (Target != target)
            {
                SetTarget(target);
            }
        }
    }

    /// <summary>
    /// Resets previews of the previous targets. It then either previews the new hovered target or,
    /// for null, returns to the group preview at the stored average position.
    /// </summary>
    void SetTarget(CombatantUI new_target)
    {
        // Clear any target preview of targets we previously tagetted
        if (CurrentTargets != null)
        {
			foreach( Combatant target in CurrentTargets )
			{
				HealthComponent healthComponent = target.GetComponent<HealthComponent>();
				if (healthComponent)
				{
					healthComponent.PreviewHealthDelta = 0;
				}
				// ClearTargetingForCombatant is called with the card's owner once per previous
				// target.
				Game.Instance.ClearTargetingForCombatant (Card.Owner);
			}
        }

        Target = new_target;

		foreach (InfoItemTargeting info in TargetInfo) {
			Game.Instance.InfoPanel.RemoveItem (info);
		}
		TargetInfo.Clear ();

		if (Target) 
		{
            CurrentTargets = new List<Combatant>();

            // For random or group attacks, target everyone
            if (PrimaryTargetingEffect.TargetMode == Targeting.ETargetMode.Multi ||
                PrimaryTargetingEffect.IsRandom())
            {
                // Everyone means each ally of the hovered combatant's faction that has a
                // Performer: hovering one of three such combatants previews all three.
                List<Combatant> list = Game.Instance.GetAllies(Target.Combatant.Faction);

                foreach (Combatant combatant in list)
                {
                    if (combatant && combatant.Performer)
                    {
                        CurrentTargets.Add(combatant);
                    }
                }
            }
            else 
            {
                CurrentTargets.Add(Target.Combatant);
            }

            // Just put the effects on the target
            TargetIndividuals(CurrentTargets);
            // The owner's TargetCombatant follows the hover, so the targeting shown next reflects
            // this choice.
            Card.Owner.TargetCombatant = Target.Combatant;

			Game.Instance.ShowTargetingForCombatant (Card.Owner, true, Card);
        }
        else
        {
            TargetGroup(GroupTargetPos);
        }
    }

	void Update()
	{
		if (group)
		{	            
			// Eases the grab offset to zero at rate 10 per second. At 60 fps each frame removes
			// about a sixth of what remains, so the card slides until its front is centred on the
			// finger.
			FingerOffset = Vector3.Lerp(FingerOffset, Vector3.zero, Time.deltaTime*10f);
			RectTransform canvas = group.GetComponent<RectTransform>();
			CardButton card = canvas.GetComponent<CardButton>();
			card.Front.transform.localPosition = new Vector3(-FingerOffset.x, -FingerOffset.y, 0);

			// Spawn the Targeting effect
			if (!MoveCard && TargetingParticles == null)
			{
				GameObject obj = Instantiate(Game.Instance.TargetingLinePrefab);
				TargetingParticles = obj.GetComponent<ParticleTargetHoming>();
				if (TargetingParticles)
				{
					Vector3 origin = group.transform.position;
					Vector3 target = FingerPos;

					origin.z = 0.0f;
					target.z = 0.0f;

					TargetingParticles.Launch(origin, target);
				}
			}

			Vector3 desiredScale = Vector3.one;
			float desiredSpeed = 7.0f;

			if (Target)
			{
				// Over a target the card shrinks toward half scale; otherwise it grows back to
				// full, both at rate 7.
				desiredScale *= 0.5f;
				desiredSpeed = 7.0f;
			}

			// Scale the card when above a target
			group.transform.localScale = Vector3.Lerp(group.transform.localScale, desiredScale, Time.deltaTime * desiredSpeed);
		}
	}
    
	public void OnEndDrag(PointerEventData data)
	{
		if (group)
		{
			CardButton cardButton = group.GetComponent<CardButton>();

			if (cardButton)
			{				
				if (Target)
				{
                    // Dropping on a target plays the card: the owner's TargetCombatant is set and
                    // UseCard is sent to the owner's GameObject, or the debugger casts instead.
                    AudioSource.PlayClipAtPoint(cardButton.DropSound, cardButton.transform.position);

		            if (cardButton.Card && cardButton.Card.Owner)
		            {
                        cardButton.Card.Owner.TargetCombatant = Target.Combatant;
						Combatant combatant = cardButton.Card.Owner;

                        if (ActionDebugger.IsActive())
                        {
                            ActionDebugger.Instance.CastCard();
                        }
                        else
						{
		                	cardButton.Card.Owner.SendMessage("UseCard", cardButton.Card);
						}

                        if (PrimaryTargetingEffect && PrimaryTargetingEffect.IsRandom())
                        {
                            // For random effects the preview is hidden. When exactly one target
                            // was sampled, the owner's TargetCombatant becomes that sample instead
                            // of the hovered combatant.
                            Game.Instance.ShowTargetingForCombatant( Card.Owner, false, null );

                            // Update to the sampled target
                            List<GameObject> cache = PrimaryTargetingEffect.GetCachedTargets();
                            if (cache != null && cache.Count == 1)
                            {
                                Combatant sampled = cache[0].GetComponent<Combatant>();

                                if (sampled)
                                {
                                    combatant.TargetCombatant = sampled;
                                }

                            }
                        }
		            }
					else if (ActionDebugger.IsActive())
					{
						ActionDebugger.Instance.CancelCast();
					}

		            if (Game.Instance.TimeLineUI)
		            {
		                // A played card stays under the owner's CardUI; only a cancelled drop
		                // returns it to CachedParent.
		                Game.Instance.TimeLineUI.FinalisePreview(Combatant);
		            }
				}
				else
				{
					cardButton.Card.Owner.TargetCombatant = null;
					// On a cancelled drop the target is cleared, the card returns to its old
					// parent keeping world position, and the timeline preview is cancelled.
					group.transform.SetParent(CachedParent, true);

					if (ActionDebugger.IsActive())
					{
						ActionDebugger.Instance.CancelCast();
					}

                    if (Game.Instance.TimeLineUI)
                    {
                        Game.Instance.TimeLineUI.CancelPreview(Combatant);
                    }
				}
			}

            // SetTarget(null) resets the previous targets' previews but also calls TargetGroup, so
            // ClearTargeting has to follow to remove the group effect it just placed.
            SetTarget(null);
            Combatant.SetPlayerTurnInfoVisible(true);
			ClearTargeting();

            // Releasing the lock lets another card of this owner be dragged.
            if (Combatant.CardUI)
            {
                Combatant.CardUI.DraggedCard = null;
            }

		}
		else if (Combatant && Combatant.CardUI && Combatant.CardUI.DraggedCard == Card)
		{
			// A drag begun while the owner could not play took the lock but no group.
			Combatant.CardUI.DraggedCard = null;
		}
		
		// Cleared on every end, so Update stops moving and scaling the card.
		group = null;
	}
	
	public void OnDrag(PointerEventData data)
	{
        // All per-move work, including target detection, happens in SetToMousePosition.
        SetToMousePosition(data);
    }    
	public void OnDrop(PointerEventData data)
    {
    }
    
    public void OnPointerEnter(PointerEventData data)
    {
    }
    
    public void OnPointerExit(PointerEventData data)
    {
    }
    
    /// <summary>
    /// Acts only while an info box is open. Pressing the card already shown marks Dragged so the
    /// release doesn't reopen it; pressing another card whose owner has a CardUI switches the info
    /// box to that card.
    /// </summary>
    public void OnPointerDown(PointerEventData data)
    {
		CardButton cardButton = GetComponent<CardButton>();
		Button button = GetComponent<Button>();
        if (cardButton && cardButton.Card && cardButton.Card.Owner && button && button.interactable)
		{
            if (!InfoBoxUI.Instance)
            {
                return;
            }

			if (InfoBoxUI.Instance.InfoCard == cardButton.Card)
			{
				Dragged = true;
				return;
			}

            if (cardButton.Card.Owner.CardUI)
		    {
                cardButton.CreateParticleEffect ("Tap", false, true);
                InfoBoxUI.Show(cardButton.Card);
		    }
        }
    }
    
    public void OnPointerUp(PointerEventData data)
    {
        if (!Dragged)
        {
            CardButton cardButton = GetComponent<CardButton>();
            Button button = GetComponent<Button>();
            // A tap, meaning a release with no drag, opens the info box only when none is open,
            // and sends the TapCard onboarding event.
            if (cardButton && cardButton.Card && cardButton.Card.Owner && button && button.interactable && InfoBoxUI.Instance==null)
            {
                if (cardButton.Card.Owner.CardUI)
                {
                    cardButton.CreateParticleEffect("Tap", false, true);
                    Onboarding.OnboardingManager.Instance.SendEvent("TapCard");
                    InfoBoxUI.Show(cardButton.Card);
                }
            }
        }
        // Reset on every release so the next press starts as a tap.
        Dragged = false;
    }

	public void OnPointerClick(PointerEventData eventData)
	{
	}    
}
