/*
 * Runs one combatant's hand-of-cards panel. SetUpUI builds a row of card slots sized to the hand,
 * and CreateCard places card buttons into free slots. The panel slides in and out, and each frame
 * it eases cards toward a shaking target, sets which cards can be pressed, and drives the limit
 * break charge meter and its particles. Visibility comes from the Animator's registered Hidden and
 * Idle states, or, with no enabled Animator, from iTween tweens whose completion callbacks set the
 * private state. SetUpUI must run before any card is created, since every slot lookup walks
 * CardSlots.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using System.Collections.Generic;

/// <summary>
/// Builds on AnimationStateManager for its Animator, RegisterState, IsInState(int) and SetTrigger.
/// When that Animator is missing or disabled, the class uses its own State field and iTween motion
/// instead.
/// </summary>
public class CombatantCardUI : AnimationStateManager 
{
	/// <summary>
	/// Its Image sprite is set to the archetype board in SetUpUI. Its CanvasGroup alpha is faded
	/// through UpdateBoardAlpha.
	/// </summary>
	public GameObject BoardBG; // assigned through inspector
	public GameObject Board;
	/// <summary>
	/// Parent of the slot containers made in SetUpUI. Its CanvasGroup is cached in Awake and made
	/// opaque and raycast-blocking while this combatant can play.
	/// </summary>
	public GameObject CardList;
    public GameObject LimitBreakPos;
    public GameObject CardSlotPrefab;
	public GameObject CardPrefab;
	public GameObject HeroInfo;

    public GameObject LimitBreakContainer;
    public GameObject LimitBreakContent;
    /// <summary>
    /// Its fillAmount follows limit break charge from 0 to 1. Update swaps its sprite between the
    /// archetype's charge-fill and icon sprites.
    /// </summary>
    public Image LimitBreakChargeFill;
    public Image LimitBreakChargeFillDesat;
    public CanvasGroup LimitBreakChargeUI;
    public TextMeshProUGUI LimitBreakChargeText;
    public Image LimitBreakBanner;
    public TextMeshProUGUI LimitBreakName;
    public Button LimitBreakButton;

    public TextMeshProUGUI PlayerName;
	public Image HeroIcon;
	public Material NonInteractableMaterial;

    /// <summary>
    /// Offsets subtracted from the default local positions recorded in Awake: HeroInfo slides along
    /// x, and the limit break container along y.
    /// </summary>
    public float HeroInfoOffscreenPos = 500;
    public float LimitBreakOffscreenPos = 500;
    /// <summary>
    /// Used negated as the local y target of each slot during the fallback hide tween, so the
    /// default of 500 sends slots to y = -500.
    /// </summary>
    public float CardOffScreenPos = 500;
    public float BoardBGOffscreenPos = 600;
	/// <summary>
	/// Lerp rate for the meter when the charge is of the unlimited kind and above zero; every other
	/// case in Update uses a rate of 10.
	/// </summary>
	public float TraitFillSpeed = 2f;
	/// <summary>
	/// Local y at which dealt cards start, and the target for cards whose hero should not be shown.
	/// LateUpdate then eases cards from here toward the slot origin.
	/// </summary>
	private float CardOffscreenPos = -800;
    public AudioSource ShowHideAudio;

    private CanvasGroup CardListCG;


	// Card physical behaviour
	public float ShakeSpeed = 50f;
	public float ShakeMagnitude = 100f;
	public float ShakeRotation = 10f;

	/// <summary>
	/// Whose hand and limit break this panel shows. Update and LateUpdate do nothing while it is
	/// null.
	/// </summary>
	public Combatant Combatant;

	// Animations
	public float AppearTime = 0.2f;
	public float AppearOverlap = 0.25f;


	/// <summary>
	/// Appearing and Hiding are only ever set on the fallback path. With an enabled Animator,
	/// IsInState returns false for both.
	/// </summary>
	public enum State
	{
		Hidden,
		Appearing,
		Showing,
		Hiding,
	}
	/// <summary>
	/// Animator state hashes returned by RegisterState in Awake and used by IsInState to map
	/// Showing and Hidden.
	/// </summary>
	private int IdleStateID;
	private int HiddenStateID;
	private State _CurrentState;

    public ParticleSystemAutoDestroy LimitBreakChargedParticles;
    public ParticleSystemAutoDestroy LimitBreakChargingParticles;
    public GameObject LimitActivateParticlePrefab;
    public GameObject LimitBreakChargedPrefab;
    public GameObject LimitBreakChargingPrefab;
    public CanvasGroup SwitchHeroButton;

    /// <summary>
    /// One hand position. SlotContainer is the prefab instance under CardList, Slot is an empty
    /// child that the tweens move, and CardUI is the card button parented under Slot. LimitBreak
    /// marks slots that GetFreeSlot only offers for limit break cards. SpeedModifier scales the
    /// vertical easing.
    /// </summary>
    public class CardSlot
    {
        public GameObject Slot;
        public GameObject SlotContainer;
        public CardButton CardUI;
		public bool LimitBreak;
		public GameObject EmptyImage;
        public float SpeedModifier = 1;

        /// <summary>
        /// The null checks let a partly built slot be torn down. Unity destroys objects at the end
        /// of the frame, so the references stay set until then.
        /// </summary>
        public void Destroy()
        {
            if (Slot != null)
                UnityEngine.Object.Destroy(Slot);
            if (SlotContainer != null)
                UnityEngine.Object.Destroy(SlotContainer);
            if (CardUI != null)
                UnityEngine.Object.Destroy(CardUI);
        }
    };

	/// <summary>
	/// Kept in hand order. LateUpdate counts through it and passes each slot's index to
	/// ShouldShowCard.
	/// </summary>
	public List<CardSlot> CardSlots;

	/// <summary>
	/// While set, Update keeps only this card's button pressable and desaturates the rest.
	/// </summary>
	public Card DraggedCard;

	private State CurrentState
	{
		get 
		{
			return _CurrentState;
		}
		set 
		{
			_CurrentState = value;
		}
	}

    /// <summary>
    /// Captured in Awake before SetHidden moves the panels, so they hold the on-screen layout that
    /// the appear tweens return to.
    /// </summary>
    private Vector3 HeroInfoDefaultPos;
    private Vector3 LimitBreakInfoDefaultPos;
    private Vector3 BoardBGDefaultPos;

    /// <summary>
    /// Default positions must be read before SetHidden offsets them; otherwise the appear tweens
    /// would target the hidden positions.
    /// </summary>
    public override void Awake()
	{
        base.Awake();

		IdleStateID = RegisterState("Base Layer.Idle");
		HiddenStateID = RegisterState("Base Layer.Hidden");

        HeroInfoDefaultPos = HeroInfo.transform.localPosition;
        LimitBreakInfoDefaultPos = LimitBreakContainer.transform.localPosition;
        BoardBGDefaultPos = BoardBG.transform.localPosition;


        // Set up trait charging VFX
        GameObject particles = GameObject.Instantiate(LimitBreakChargingPrefab);
        // The charging particles sit at the centre of the fill image so they play over the meter.
        particles.transform.SetParent(LimitBreakChargeFill.transform, false);
        particles.transform.localPosition = Vector3.zero;
        LimitBreakChargingParticles = particles.GetComponent<ParticleSystemAutoDestroy>();
        // Update toggles these particles with Play and Stop many times, so the instance has to
        // survive being stopped.
        LimitBreakChargingParticles.DontActuallyDestroy = true;

        if (LimitBreakChargeFill)
        {
            LimitBreakChargeFill.fillAmount = 0;
        }

        if (LimitBreakChargeText)
        {
            LimitBreakChargeText.text = "0%";
        }

		// Puts the panel offscreen at once without tweening and sets state Hidden, so the first
		// Show trigger animates it in.
		SetHidden();

        // May be null; Update checks it before writing alpha and raycast blocking.
        CardListCG = CardList.GetComponent<CanvasGroup>();
	}

    /// <summary>
    /// Called from Update only while the field is null. A new instance is made each time the fully
    /// charged state is entered, because Update drops its reference on leaving that state.
    /// </summary>
    void CreateLimitBreakChargedParticles()
    {
        GameObject particles = GameObject.Instantiate(LimitBreakChargedPrefab);
        particles.transform.SetParent(LimitBreakChargeFill.transform, false);
        particles.transform.localPosition = Vector3.zero;
        LimitBreakChargedParticles = particles.GetComponent<ParticleSystemAutoDestroy>();
    }
		
	public void ResetValues()
	{
	}

    void PlayShowHideAudio()
    {
        // Without an AudioSource this is a no-op.
        if (ShowHideAudio == null)
            return;


        ShowHideAudio.PlayOneShot(ShowHideAudio.clip);
    }

	/// <summary>
	/// Rebuilds the slots. With a null member, handSize is 0: old slots are destroyed and none are
	/// made, but the limit break and board still read the Combatant field, so that field must be
	/// set. With a hand size of 5, five containers go under CardList in creation order, each with
	/// an empty Slot child.
	/// </summary>
	public void SetUpUI(CombatTeamMember member)
	{
		int handSize = 0;
		if (member != null)
		{
			handSize = member.Combatant.HandSize;
			if (member.Archetype)
			{
                HeroIcon.sprite = member.Archetype.archetypeIcon;
                PlayerName.text = member.Archetype.archetypeName.Localise();
			}
		}

		// Bring to the front
		transform.SetAsLastSibling();

		if (CardSlots == null)
			CardSlots = new List<CardSlot>();
		
		// Old slots are destroyed before the list is cleared, so repeated calls don't stack
		// containers.
		foreach (var slot in CardSlots)
		{
            slot.Destroy();
        }
        CardSlots.Clear();
		
		// Create the cards
		for (int i = 0; i < handSize; ++i)
		{ 
			CardSlot new_slot = new CardSlot();
			new_slot.SlotContainer = GameObject.Instantiate(CardSlotPrefab);

			// The first Image found, including inactive ones, becomes the placeholder that
			// LateUpdate shows when a card is hidden. If the prefab has none, EmptyImage stays
			// null.
			var images = new_slot.SlotContainer.GetComponentsInChildren<Image>(true);
			if (images.Length > 0)
				new_slot.EmptyImage = images[0].gameObject;

			if (i < handSize)
			    new_slot.SlotContainer.transform.SetParent(CardList.transform, false);

			CardSlots.Add(new_slot);

			// The empty Slot object is what the show and hide tweens move, so the card under it
			// can keep its own local easing.
			new_slot.Slot = new GameObject();
			new_slot.Slot.transform.SetParent(new_slot.SlotContainer.transform, false);
		}

        // Limit break
        if (Combatant.GetLimitBreakCardPrefab() == null)
        {
            LimitBreakContent.SetActive(false);
        }
		
        BoardBG.GetComponent<Image>().sprite = Combatant.Archetype.archetypeBoard;
	}

    /// <summary>
    /// Returns the first slot, in list order, whose LimitBreak flag matches and that holds no card,
    /// or null when every match is full or the list is empty.
    /// </summary>
    public CardSlot GetFreeSlot(bool limit_break = false)
    {
        foreach (var slot in CardSlots)
        {
            if (slot.LimitBreak == limit_break && slot.CardUI == null)
            {
                return slot;
            }
        }

        return null;
    }

    /// <summary>
    /// Uses Unity's bool conversion on CardUI, so a destroyed button counts as no card. Returns the
    /// first match or null.
    /// </summary>
    public CardSlot FindSlot(Card card)
    {
        foreach (var slot in CardSlots)
        {
            if (slot.CardUI && slot.CardUI.Card == card)
            {
                return slot;
            }
        }

        return null;
    }

    public bool HasFreeSlot(bool limit_break = false)
    {
        return GetFreeSlot(limit_break) != null;
    }

    /// <summary>
    /// A limit break card gets no slot; it only restyles the limit break banner, name, fill and
    /// border from the archetype. Any other card goes into the first free regular slot. If none is
    /// free, an error is logged and the card has no UI.
    /// </summary>
    public void CreateCard(Card c, bool deal_card = true)
    {
        if (c.LimitBreak)
        {
            LimitBreakName.text = c.Title.Localise();
            LimitBreakName.color = Combatant.Archetype.textColor;
            LimitBreakBanner.sprite = Combatant.Archetype.achetypeBanner;
            LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
            LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
            LimitBreakButton.GetComponent<Image>().sprite = Combatant.Archetype.limitBreakBorder;
        }
        else
        {
            var slot = GetFreeSlot(c.LimitBreak);
            if (slot != null)
            {
                CreateCardInSlot(c, slot, deal_card);
            }
            else
            {
                APPDebug.LogError("Creating a card when there is no free slot");
            }
        }
    }

    /// <summary>
    /// If CardPrefab has no CardButton, slot.CardUI stays null and the slot still reads as free to
    /// GetFreeSlot, even though the instance sits under it.
    /// </summary>
    private void CreateCardInSlot(Card c, CardSlot slot, bool deal_card)
    {
        if (slot.Slot)
        {
            var card_ui_go = GameObject.Instantiate(CardPrefab);
            card_ui_go.AddComponent<CardButtonMovement>();
            var card_ui = card_ui_go.GetComponent<CardButton>();
            if (card_ui)
            {
                card_ui.SetCard(c);
                card_ui.levelAndXP.SetActive(false);

                slot.CardUI = card_ui;
            }

            card_ui_go.transform.SetParent(slot.Slot.transform, false);

            card_ui_go.transform.localPosition = Vector3.zero;

            // A random value of 0.5 gives 1.0; the range 0.75 to 1.25 lets cards drop in at
            // slightly different rates.
            slot.SpeedModifier = Mathf.Lerp(0.75f, 1.25f, Random.value);

            float current_pos = 0;
            // Dealt cards, or any card created while hidden, start offscreen. Otherwise the card
            // starts at the slot origin, and LateUpdate eases it toward its target while Showing.
            if (deal_card || IsInState(State.Hidden))
            {
                current_pos = CardOffscreenPos;
            }
            card_ui_go.transform.localPosition = new Vector3(0, current_pos, 0);

            if(c.LimitBreak)
            {
                card_ui_go.SetActive(false);
                LimitBreakName.text = c.Title;
                LimitBreakName.color = Combatant.Archetype.textColor;
                LimitBreakBanner.sprite = Combatant.Archetype.achetypeBanner;
                LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
                LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
            }
        }
        else
        {
            APPDebug.LogError("Card slot not set up correctly");
        }
    }

    /// <summary>
    /// The loop does not stop at the first match, so every slot showing this card is emptied and
    /// becomes free for GetFreeSlot.
    /// </summary>
    public void RemoveCard(Card c)
    {
        foreach (var slot in CardSlots)
        {
            if (slot.CardUI && slot.CardUI.Card == c)
            {
                Destroy(slot.CardUI.gameObject);
                slot.CardUI = null;
            }
        }
    }

    /// <summary>
    /// Empties every slot but keeps the slot objects, so later cards can reuse them.
    /// </summary>
    public void DestroyCards()
    {
        foreach (var slot in CardSlots)
        {
            if (slot.CardUI)
            {
                Destroy(slot.CardUI.gameObject);
                slot.CardUI = null;
            }
        }
    }

	/// <summary>
	/// Per slot, the target local position is a Perlin shake scaled by camera shake, raised 30 when
	/// the info box shows this card, or replaced by the offscreen position when the hero's cards
	/// should be hidden. Each axis lerps toward it by a factor of deltaTime times a rate. At 60 fps
	/// with speed 10, that factor is about 0.17 per frame for y and z, and 0.33 for x.
	/// </summary>
	public override void LateUpdate()
	{
		base.LateUpdate();

        if (CardList && Combatant)
        {
            int used_slots = 0;

            foreach (var slot in CardSlots)
            {
                // Anim it when it's our turn
                bool animate = Game.Instance.IsCombatantReadyToPlayCard(Combatant) && IsInState(State.Showing);

                // Put a new card in there
                if (animate && slot.CardUI == null)
                {
                    Combatant.TakeCardFromDeck();
                    if (slot.CardUI)
                    {
                        iTween.MoveTo(slot.Slot.gameObject, iTween.Hash("position", new Vector3(0, 0, 0), "time", AppearTime, "delay", 0f, "easetype", iTween.EaseType.easeOutBack, "islocal", true));
                    }
                }

                // A card whose button has been reparented away from its Slot is left alone.
                if (slot.CardUI && slot.Slot && slot.CardUI.transform.parent == slot.Slot.transform)
                {
                    float shake_multiplier = GameCamera.GetCameraShake();
                    Vector3 pos = Vector3.zero;
                    // PerlinNoise returns values around 0 to 1, so subtracting 0.5 centres the
                    // shake. The constant offsets separate the x and y samples, and adding the
                    // card's world position puts neighbouring cards out of phase.
                    Vector3 shake = new Vector3(
                            Mathf.PerlinNoise((Time.timeSinceLevelLoad + slot.CardUI.transform.position.x) * ShakeSpeed, (Time.timeSinceLevelLoad + 10 + slot.CardUI.transform.position.y) * ShakeSpeed) - .5f,
                            Mathf.PerlinNoise((Time.timeSinceLevelLoad + 66 + slot.CardUI.transform.position.x) * ShakeSpeed, (Time.timeSinceLevelLoad + 101 + slot.CardUI.transform.position.y) * ShakeSpeed) - .5f,
                            0);
                    shake *= ShakeMagnitude * shake_multiplier;
                    pos += shake;

                    if (InfoBoxUI.Instance && slot.CardUI.Card == InfoBoxUI.Instance.InfoCard)
                    {
                        pos.y += 30;
                    }

                    Vector3 start_pos = slot.CardUI.transform.localPosition;

                    float speed = 10;
                    // used_slots counts every slot, so it equals the slot's index here. Hidden
                    // cards are sent offscreen with their placeholder shown, which needs
                    // EmptyImage to be set.
                    if (!Game.Instance.GameManager.ShouldShowCard(used_slots)) // Don't show cards of heroes who shouldn't be shown
                    {
                        slot.EmptyImage.SetActive(true);
                        pos = new Vector3(0, CardOffscreenPos, 0);
                    }
                    else
                    {
                        slot.EmptyImage.SetActive(false);
                    }

                    // Position and Front are only eased while Showing, which leaves the appear and
                    // hide tweens of Slot undisturbed. Scale and rotation below update in every
                    // state.
                    if (IsInState(State.Showing))
                    {
                        start_pos.x = Mathf.Lerp(start_pos.x, pos.x, Time.deltaTime * speed * 2);
                        start_pos.y = Mathf.Lerp(start_pos.y, pos.y, Time.deltaTime * speed * slot.SpeedModifier);
                        start_pos.z = Mathf.Lerp(start_pos.z, pos.z, Time.deltaTime * speed);
                        slot.CardUI.transform.localPosition = start_pos;

                        // Other stuff
                        if (slot.CardUI.Card)
                        {
                            // Make the perk sound if we just equipped it
                            var perk = slot.CardUI.Card.GetComponent<PerkActivator>();
                            // The perk feedback fires once, when the card is within 1 unit of its
                            // target and its Front is within 1 unit of the origin. Clearing
                            // NeedsToInformOfPerk stops it from repeating.
                            if (perk && perk.PerkedUp && perk.NeedsToInformOfPerk)
                            {
                                if ((start_pos - pos).sqrMagnitude < 1)
                                {
                                    if (slot.CardUI.Front.transform.localPosition.sqrMagnitude < 1)
                                    {
                                        perk.NeedsToInformOfPerk = false;
                                        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.PERK_ACTIVATED);

                                        slot.CardUI.ShowPerked();

                                        // The floater spawns 120 world units above the card.
                                        Vector3 pos_in_world = slot.CardUI.transform.position + Vector3.up * 120;
										CombatantLog.InstantiateFloater(null, pos_in_world, Game.FloatyTextType.Generic, "EFFECT_PERK_ACTIVATE".Localise(), 0, 0.3f, 0.7f, 0.3f);
                                    }
                                }
                            }
                        }

                        // Rotate and scale the card
                        slot.CardUI.Front.transform.localPosition = Vector3.Lerp(slot.CardUI.Front.transform.localPosition, Vector3.zero, Time.deltaTime *speed);
                    }


                    // The card currently shown in the info box grows to 1.1 times its size; all
                    // others ease back to 1.
                    Vector3 scale = Vector3.one;
                    if (InfoBoxUI.Instance && slot.CardUI.Card == InfoBoxUI.Instance.InfoCard)
                    {
                        scale = Vector3.one * 1.1f;
                    }
                    slot.CardUI.transform.localScale = Vector3.Lerp(slot.CardUI.transform.localScale, scale, Time.deltaTime * speed);

                    // The angle lies within ±0.5 × ShakeRotation × camera shake. With
                    // ShakeRotation 10 and a factor of 1, that is ±5 degrees.
                    float zrot = shake_multiplier * ShakeRotation * (Mathf.PerlinNoise((Time.timeSinceLevelLoad + 36 + slot.CardUI.transform.position.x) * ShakeSpeed, (Time.timeSinceLevelLoad + 191 + slot.CardUI.transform.position.y) * ShakeSpeed) - .5f);
                    slot.CardUI.transform.localRotation = Quaternion.AngleAxis(zrot, Vector3.forward);
                }

                used_slots++;
            }
        }
	}

	/// <summary>
	/// Each frame: shows the hero-switch button, fires Show or Hide triggers from game manager
	/// queries, sets which buttons can be pressed, updates the limit break meter and its particles,
	/// and advances card burn effects.
	/// </summary>
	public override void Update()
	{
        base.Update();

        if (CardList && Combatant)
        {
            bool show_switch_button = false;
            // The switch button appears only when there is more than one player-controlled hero,
            // more than one combatant of this faction is ready to play, and this panel is showing.
            if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberPlayerControlledHeroes() > 1
                && Game.Instance.GameManager.GetNumberOfCombatantsReadyToPlayCards(Combatant.Faction) > 1
                && IsInState(CombatantCardUI.State.Showing))
            {
                show_switch_button = true;
            }
            SwitchHeroButton.gameObject.SetActive(show_switch_button);

            bool ready_to_play = Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant, false);

            // When ready, the panel shows only if no other player-controlled hero's panel is
            // outside Hidden, so a single hand comes up at a time. When not ready, it can still
            // show as an ally's hand if no teammate is playing and the manager allows it.
            if (IsInState(CombatantCardUI.State.Hidden))
            {
                if (ready_to_play)
                {
                    // Not if any other cards are showing
                    bool all_others_hidden = true;

                    var team_mates = Singleton<DungeonFlow>.Instance.PlayerTeam.GetPlayerControlledHeroes();
                    foreach (var mate in team_mates)
                    {
                        if (mate.Combatant != Combatant && mate.Combatant.CardUI && !mate.Combatant.CardUI.IsInState(CombatantCardUI.State.Hidden))
                        {
                            all_others_hidden = false;
                        }
                    }

                    if (all_others_hidden)
                    {
                        SetTrigger("Show");
                    }
                }
                else if (!Game.Instance.GameManager.IsTeamMatePlayingCard(Combatant)
                      && Game.Instance.GameManager.IsAllyWhoseHandShouldBeShown(Combatant)
                      && Game.Instance.GameManager.ShouldShowCards())
                {
                    SetTrigger("Show");
                }
            }
            else if (IsInState(CombatantCardUI.State.Showing) && !ready_to_play)
            {
                if (Game.Instance.GameManager.IsTeamMatePlayingCard(Combatant)
                            || !Game.Instance.GameManager.IsAllyWhoseHandShouldBeShown(Combatant)
                            || !Game.Instance.GameManager.ShouldShowCards())
                {
                    SetTrigger("Hide");
                }
            }

            if (ready_to_play && IsInState(State.Showing))
			{
                if (Singleton<DungeonFlow>.Instance.PlayerTeam.GetNumberPlayerControlledHeroes() > 1)
                {
                    Board.SetActive(true);
                }

                if (CardListCG != null)
                {
                    CardListCG.alpha = 1;
                    CardListCG.blocksRaycasts = true;
                }
				
				// Cards
				int num_cards_active = 0;
                // Until the "DragCard" onboarding step is complete, the limit break button and
                // every card button stay disabled.
                bool tutorial_done = true;

                if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("DragCard"))
                {
                    tutorial_done = false;
                }

                bool show_hints_for_limitbreak = false;

                // Block selecting limitbreak
                LimitBreakButton.interactable = tutorial_done;

                // Move the cards
                foreach (var slot in CardSlots)
				{
                    var card_ui = slot.CardUI;
                    if (card_ui)
                    {
                        // Reset every frame; CardButton may set it again, and
                        // WantsToShowDeckEffect reads the result.
                        card_ui.WantsToShowDeckEffect = false;
                    }

                    if (card_ui && card_ui.Card != null)
                    {
                        var button = card_ui.Button;
                        if (!tutorial_done) // Only use the dragged card in the tutorial
                        {
                            button.interactable = false;
                        }
                        else if (DraggedCard == null || DraggedCard == card_ui.Card)
                        {
                            if (card_ui.Card.IsDisabled())
                            {
                                if (card_ui.Card.CardButton)
                                {
                                    card_ui.Card.CardButton.Desaturate = true;
                                }
                                button.interactable = false;
                            }
                            else
                            {
                                if (card_ui.Card.CardButton)
                                {
                                    card_ui.Card.CardButton.Desaturate = false;
                                }
                                button.interactable = true;
                                num_cards_active++;
                            }
                        }
                        else
                        {
                            if (card_ui.Card.CardButton)
                            {
                                card_ui.Card.CardButton.Desaturate = true;
                            }
                            button.interactable = false;
                        }
                    }
				}					

                // Sent on each frame that more than one card is pressable.
                if(num_cards_active > 1)
                {
                    Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CardsReady");
                }

                // Don't let cards be used if a limit break card will be shown
                if (show_hints_for_limitbreak)
                {
                    foreach (var slot in CardSlots)
                    {
                        if (!slot.LimitBreak && slot.CardUI)
                        {
                            var button = slot.CardUI.Button;
                            if (button)
                            {
                                button.interactable = false;
                            }
                        }
                    }
                }
            }
			else
			{
                // When the panel is not ready and showing, all buttons are disabled. Desaturation
                // is cleared only once fully Hidden, so the cards come back unfaded next time.
                LimitBreakButton.interactable = false;
				// Move the cards offscreen
				foreach (var slot in CardSlots)
				{
					var card_ui = slot.CardUI;
					if (card_ui)
					{
						var button = card_ui.Button;
						if (button)
						{
                            if (IsInState(State.Hidden) && card_ui && card_ui.Card && card_ui.Card.CardButton)
                            {   
                                card_ui.Card.CardButton.Desaturate = false;
                            }
							button.interactable = false;
						}
					}
				}
			}

            // Update charge of limit break
            bool has_unlimited_charge = false;
            float current_charge_amount = 0;
            int cur_charge_amount_int = 0;
            // Returns the charge as a fraction. Through the refs it also reports whether the
            // charge is of the unlimited kind, a fractional amount and an integer amount.
            float charge_percent = Combatant.GetLimitBreakCharge(ref has_unlimited_charge, ref current_charge_amount, ref cur_charge_amount_int);

            // The charging particles play while the charge is more than 0.01 ahead of the
            // displayed fill. With charge 0.5 and fill 0.3 they play; they stop once the fill
            // reaches about 0.49.
            if(charge_percent > LimitBreakChargeFill.fillAmount + 0.01f)
            {
                if(LimitBreakChargingParticles.isStopped)
                {
                    LimitBreakChargingParticles.Play();
                }
            }
            else
            {
                if (!LimitBreakChargingParticles.isStopped)
                {
                    LimitBreakChargingParticles.Stop();
                }
            }

            if (LimitBreakChargeFill)
            {
                // For unlimited charge, an empty charge snaps the fill to 0 at once; above zero it
                // eases at TraitFillSpeed.
                if (has_unlimited_charge)
                {
                    if(charge_percent > 0)
                    {
                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent, Time.deltaTime * TraitFillSpeed);
                    }
                    else
                    {
                        LimitBreakChargeFill.fillAmount = charge_percent;
                    }
                }
                else
                {
                    if (charge_percent >= 1)
                    {
                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent, Time.deltaTime * 10);
                    }
                    else
                    {
                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent, Time.deltaTime * 10);
                    }
                }

                // A lerp only approaches its target, so the fill is set to exactly 1 once it is
                // within 0.01 of full.
                if (charge_percent >= 1 && LimitBreakChargeFill.fillAmount > 0.99f)
                {
                    LimitBreakChargeFill.fillAmount = 1;
                }

                // Unlimited charge shows the floored percentage, so a fill of 0.456 reads "45%".
                // Otherwise a fractional amount of zero shows the integer count, and any other
                // amount shows one decimal, such as "2.5".
                if (has_unlimited_charge)
                {
                    LimitBreakChargeText.text = ((int)Mathf.Floor(LimitBreakChargeFill.fillAmount * 100)) + "%";
                }
                else if(current_charge_amount == 0)
                {
                    LimitBreakChargeText.text = string.Format("{0}", cur_charge_amount_int);
                }
                else
                {
                    LimitBreakChargeText.text = string.Format("{0:0.0}", current_charge_amount);
                }

                // A full unlimited charge, or any limited charge, shows the icon sprite. Text is
                // blanked for unlimited charge or while a limit break card is in play; a partly
                // charged unlimited meter keeps the charge-fill sprite.
                if ((has_unlimited_charge && charge_percent >= 1)
                    || !has_unlimited_charge)
                {
                    if (Combatant && Combatant.Archetype)
                    {
                        LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakIcon;
                        LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakIcon;
                    }

                    // Don't have numbers for used-up traits
                    if (has_unlimited_charge || (Combatant.CardInPlay && Combatant.CardInPlay.LimitBreak))
                    {
                        LimitBreakChargeText.text = string.Empty;
                    }
                }
                else
                {
                    LimitBreakChargeFill.sprite = Combatant.Archetype.limitBreakChargeFill;
                    LimitBreakChargeFillDesat.sprite = Combatant.Archetype.limitBreakChargeFill;
                }
            }

            bool make_charged_particles = false;
            // Entering the full-and-ready state creates the particles and plays TRAIT_READY once.
            // Leaving it stops them and drops the reference, so the next entry plays both again.
            if (has_unlimited_charge && charge_percent >= 1 && ready_to_play)
            {
                make_charged_particles = true;
            }

            if (make_charged_particles)
            {
                if (LimitBreakChargedParticles == null)
                {
                    CreateLimitBreakChargedParticles();

                    LimitBreakChargedParticles.Play();
                    Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.TRAIT_READY);
                }
            }
            else
            {
                if (LimitBreakChargedParticles)
                {
                    LimitBreakChargedParticles.Stop();
                    LimitBreakChargedParticles = null;
                }
            }




            // Update fixed burn cards
            foreach (var slot in CardSlots)
            {
                if (slot.CardUI && slot.Slot)
                {
                    var effects = slot.CardUI.Card.GetActiveEffectsOfType<DestroyCard>(false);
                    for (int i = 0; i < effects.Count; i++)
                    {
                        effects[i].UpdateDestruction(); // keep updating
												slot.CardUI.HidePerked();
                    }

                    // Limit break slots whose card has a Charge component repeat the meter update.
                    // They only play or stop existing charged particles and never create them.
                    if(slot.LimitBreak)
                    {
                        var charge = slot.CardUI.Card.GetComponent<Charge>();
                        if(charge)
                        {
                            bool has_unlimited_charge2 = false;
                            float current_charge_amount2 = 0;
                            int cur_charge_amount_int2 = 0;
                            float charge_percent2 = Combatant.GetLimitBreakCharge(ref has_unlimited_charge2, ref current_charge_amount2, ref cur_charge_amount_int2);

                            if (LimitBreakChargeFill)
                            {
                                if (has_unlimited_charge2)
                                {
                                    if (charge_percent2 > 0)
                                    {
                                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent2, Time.deltaTime * 10);
                                    }
                                    else
                                    {
                                        LimitBreakChargeFill.fillAmount = charge_percent2;
                                    }
                                }
                                else
                                {
                                    if (charge_percent2 >= 1)
                                    {
                                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent2, Time.deltaTime * 10);
                                    }
                                    else
                                    {
                                        LimitBreakChargeFill.fillAmount = Mathf.Lerp(LimitBreakChargeFill.fillAmount, charge_percent2, Time.deltaTime * 10);
                                    }
                                }

                                if (charge_percent2 >= 1 && LimitBreakChargeFill.fillAmount > 0.99f)
                                {
                                    LimitBreakChargeFill.fillAmount = 1;
                                }


                                if (has_unlimited_charge2)
                                {
                                    LimitBreakChargeText.text = ((int)Mathf.Floor(LimitBreakChargeFill.fillAmount * 100)) + "%";
                                }
                                else if (current_charge_amount2 == 0)
                                {
                                    LimitBreakChargeText.text = string.Format("{0}", cur_charge_amount_int2);
                                }
                                else
                                {
                                    LimitBreakChargeText.text = string.Format("{0:0.0}", current_charge_amount2);
                                }
                            }

                            bool make_charged_particles2 = false;
                            if (has_unlimited_charge2 && charge_percent2 >= 1 && ready_to_play)
                            {
                                make_charged_particles2 = true;
                            }

                            if (make_charged_particles2)
                            {
                                if(LimitBreakChargedParticles && LimitBreakChargedParticles.isStopped)
                                {
                                    LimitBreakChargedParticles.Play();
                                }
                            }
                            else
                            {
                                if (LimitBreakChargedParticles && !LimitBreakChargedParticles.isStopped)
                                {
                                    LimitBreakChargedParticles.Stop();
                                }
                            }
                        }
                    }
                }
            }
        }
	}

	protected override void OnAnimationStateChanged(int prev_state, int new_state)
	{
	}

	/// <summary>
	/// Collects the Card components under the combatant, keeps only Inactive ones, and passes each
	/// to CreateCard in hierarchy order. Any limit break card among them only restyles the banner,
	/// and slots must already exist from SetUpUI.
	/// </summary>
	public void TakeControlOfCards()
	{
		if (Combatant)
		{
			var cards = Combatant.GetComponentsInChildren<Card>().ToList();
			
			// Get rid of the trait
			cards.RemoveAll(x=>x.CurrentState != Card.ECardState.Inactive);

			// Add existing cards
			foreach (var card in cards)
			{
				CreateCard(card);
			}
		}
	}

	/// <summary>
	/// With an enabled Animator, Hidden and Showing map to the Hidden and Idle animator states;
	/// otherwise the stored state is compared directly.
	/// </summary>
	public bool IsInState(State state)
	{
		if (Animator && Animator.enabled)
		{
			switch (state)
			{
			case State.Hidden: return IsInState(HiddenStateID);
			case State.Showing: return IsInState(IdleStateID);
			default: return false;
			}
		}
		else
		{
			return CurrentState == state;
		}
	}

	/// <summary>
	/// On the fallback path, "Show" plays CARDS_APPEAR and runs the appear tweens, "Hide" runs the
	/// hide tweens, and any other trigger name is ignored.
	/// </summary>
	public override void SetTrigger (string trigger)
	{		
		if (Animator && Animator.enabled)
		{
			base.SetTrigger(trigger);
		}
		else
		{
			if (trigger == "Show")
			{
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARDS_APPEAR);
				DoAppearAnimation();
			}
			else if (trigger == "Hide")
			{
				DoHideAnimation();
			}
		}
	}

	// Need a way to init without playing animations
	private void SetHidden()
	{
        // Set up animation
        HeroInfo.transform.localPosition = HeroInfoDefaultPos - new Vector3(HeroInfoOffscreenPos, 0, 0);
        LimitBreakContainer.transform.localPosition = LimitBreakInfoDefaultPos - new Vector3(0, LimitBreakOffscreenPos, 0);
        UpdateBoardAlpha(0);
		OnHidden();
	}

	/// <summary>
	/// HeroInfo slides in and the board fades in over AppearTime. Each filled slot tweens to its
	/// origin after a growing delay, and the delay grows for empty slots too. Showing is set when
	/// the limit break container tween ends at AppearTime, so with five cards state reaches Showing
	/// at 0.2 s while the last card settles at 0.4 s.
	/// </summary>
	private void DoAppearAnimation()
	{
		float delay = 0;

        // Bring the info in
        iTween.MoveTo(HeroInfo, iTween.Hash("position", HeroInfoDefaultPos, "islocal", true, "easetype", iTween.EaseType.easeOutCubic, "time", AppearTime));

        iTween.ValueTo(BoardBG, iTween.Hash("from", 0f, "to", 1f, "time", AppearTime, "onupdate", "UpdateBoardAlpha", "onupdatetarget", gameObject, "easetype", iTween.EaseType.easeOutCubic));


		// Move the cards on
		foreach (var slot in CardSlots)
		{
			if (slot.CardUI)
			{
                iTween.MoveTo(slot.Slot.gameObject, iTween.Hash("position", new Vector3(0,0,0), "time", AppearTime, "delay", delay, "easetype", iTween.EaseType.easeOutBack, "islocal", true));
			}

			delay += AppearTime * AppearOverlap;
		}

		// Keep track of when we're done
		iTween.MoveTo(LimitBreakContainer, iTween.Hash("position", LimitBreakInfoDefaultPos, "islocal", true, "easetype", iTween.EaseType.easeOutBack, "time", AppearTime, "oncomplete", "OnAppear", "oncompletetarget", gameObject));
		
		CurrentState = State.Appearing;
	}

	private void OnAppear()
	{
		CurrentState = State.Showing;
	}

	/// <summary>
	/// The state becomes Hiding immediately. Because hide_time is 0, each slot tween has zero
	/// duration and delay stays 0.
	/// </summary>
	private void DoHideAnimation()
	{
		CurrentState = State.Hiding;
		
		float delay = 0;

		// Bring the info out
        iTween.MoveTo(HeroInfo, iTween.Hash("position", HeroInfoDefaultPos - new Vector3(HeroInfoOffscreenPos, 0, 0), "time", AppearTime, "easetype", iTween.EaseType.easeInCubic, "islocal", true, "oncompletetarget", gameObject));

        iTween.ValueTo(BoardBG, iTween.Hash("from", 1f, "to", 0f, "time", AppearTime, "onupdate", "UpdateBoardAlpha", "onupdatetarget", gameObject, "easetype", iTween.EaseType.easeOutCubic));

		// Remove the cards
		float hide_time = 0;
		foreach (var slot in CardSlots)
		{
			if (slot.CardUI)
			{
                iTween.MoveTo(slot.Slot.gameObject, iTween.Hash("position", new Vector3(0, -CardOffScreenPos, 0), "time", hide_time, "delay", delay, "easetype", iTween.EaseType.easeInBack, "islocal", true));
			}
			
			delay += hide_time * AppearOverlap;
		}

		// Keep track of when we're done
		iTween.MoveTo(LimitBreakContainer, iTween.Hash("position", LimitBreakInfoDefaultPos - new Vector3(0, LimitBreakOffscreenPos, 0), "easetype", iTween.EaseType.easeInCubic, "islocal", true, "time", AppearTime * 0.25f, "oncomplete", "OnHidden", "oncompletetarget", gameObject));
	}

    /// <summary>
    /// iTween calls this by name each update of the board fade, and SetHidden calls it directly.
    /// The board's CanvasGroup is optional.
    /// </summary>
    public void UpdateBoardAlpha(float alpha)
    {
        if (BoardBG)
        {
            var cg = BoardBG.GetComponent<CanvasGroup>();
            if(cg)
            {
                cg.alpha = alpha;
            }
        }
    }

    /// <summary>
    /// Activates the limit break only when the charge is unlimited and full and the combatant is
    /// ready: it plays TRAIT_ACTIVATED and sends "UseCard" to the combatant. The activation effect
    /// spawns at the meter only while charged particles exist. Otherwise the card is shown in the
    /// info box, unless it already is.
    /// </summary>
    public void DoLimitBreak()
    {
        if (Combatant.LimitBreakCard)
        {
            bool unlimited_charge = false;
            float current_charge = 0;
            int cur_charge_int = 0;
            float charge_percent = Combatant.GetLimitBreakCharge(ref unlimited_charge, ref current_charge, ref cur_charge_int);
            if(unlimited_charge && charge_percent >= 1 && Game.Instance.GameManager.IsCombatantReadyToPlayCard(Combatant, false))
            {
                Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.TRAIT_ACTIVATED);

                Combatant.SendMessage("UseCard", Combatant.LimitBreakCard);

                if (LimitBreakChargedParticles)
                {
                    GameObject new_fx = GameObject.Instantiate(LimitActivateParticlePrefab);
                    new_fx.transform.SetParent(Game.Instance.CardUI.transform, false);
                    new_fx.transform.position = LimitBreakChargeFill.transform.position;
                }
            }
            else
            {
                if(InfoBoxUI.Instance && InfoBoxUI.Instance.InfoCard == Combatant.LimitBreakCard)
                {
                    return;
                }
                InfoBoxUI.Show(Combatant.LimitBreakCard);
            }
        }
    }

	/// <summary>
	/// Invoked by name as the oncomplete of the hide tween, and by SetHidden.
	/// </summary>
	private void OnHidden()
	{
		CurrentState = State.Hidden;
	}

    /// <summary>
    /// True if any slot's button asked for the deck effect. Update resets those flags each frame
    /// while the panel is ready and showing.
    /// </summary>
    public bool WantsToShowDeckEffect()
    {
        foreach (var slot in CardSlots)
        {
            if (slot != null && slot.CardUI != null && slot.CardUI.WantsToShowDeckEffect)
            {
                return true;
            }
        }

        return false;
    }
}
