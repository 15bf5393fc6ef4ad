/*
 * Drives a combatant's on-screen HUD, which follows its performer in the world. Each LateUpdate
 * eases the master canvas toward shown or hidden based on round state, a running performer, the
 * letterbox, an open info box and camera intros. It also maps the performer's position into UI
 * space and refreshes the limit-break bar, turn and speed indicators, shield fill and notch
 * markers. SetCardInPlay sets the action title, buff arrow, element sprites and whether the perked
 * effect should show, and LateUpdate plays or stops that effect while the HUD is visible.
 * SetTarget and ShowInfo rebuild weakness icons from active DefenseDown effects and open the info
 * box.
 */
using UnityEngine;
using System.Collections.Generic;
using TMPro;

public class CombatantUI : AnimationStateManager
{
    public UnityEngine.UI.Image ChargeBar;

    public TextMeshProUGUI Speed;
    public UnityEngine.UI.Image SpeedIcon;

    public TextMeshProUGUI ActionText;
    public UnityEngine.UI.Image ActionBG;

    public UnityEngine.UI.Image HealthBarFill;
    public UnityEngine.UI.Image HealthBarShieldedFill;
    public UnityEngine.UI.Image HealthBarPreviewFill;
    public UnityEngine.UI.Image HealthBarBG;
    public TextMeshProUGUI HealthBarText;

    public UnityEngine.UI.Image LimitBreakBarFill;
    public UnityEngine.UI.Image TurnProgress;
    public ParticleSystemAutoDestroy perkedEffect;

	public UnityEngine.UI.Image ShieldIcon;
    public UnityEngine.UI.Image ElementIcon;
    public UnityEngine.UI.Image ArrowIcon;
    public TextMeshProUGUI ShieldText;
    public CanvasGroup ChargeUI;

    public CanvasGroup MasterCanvas;

    public UnityEngine.UI.Image StatusStatusEffectType;
    public CanvasGroup StatusEffectGroup;
    public TextMeshProUGUI AIInfo;

    private float StatusEffectCycleTime = 2.0f;
    private float CurrStatusEffectTime = 0.0f;
    private int CurrStatusEffectIndex = 0;
    private List<CardEffectBase> StatusEffects;
    [HideInInspector]
    public bool StatusEffectsChanged = true;

    public CanvasGroup[] Notches;

    public Combatant Combatant { get; set; }

    public UIFader StrengthsAndWeaknessesFader;
    public UnityEngine.UI.LayoutGroup WeaknessIcons;
    public GameObject NoWeakness;
    public GameObject StrengthOrWeaknessIconPrefab;
    private float StrengthWeaknessTimer = 0.0f;
    private bool DisplayWeaknesses = false;

    /// <summary>
    /// Animator state id for "Base Layer.Hidden", registered in Awake and checked by IsHidden; it
    /// stays 0 until Awake has run.
    /// </summary>
    private int HiddenStateID = 0;
    /// <summary>
    /// Set by SetCardInPlay from the card's PerkActivator and read every LateUpdate, which plays or
    /// shuts down perkedEffect to match, but only while the HUD's target alpha is non-zero.
    /// </summary>
    private bool shouldShowPerkedEffect = false;
    public CombatantLog Logger { get; set; }
    /// <summary>
    /// Starts the HUD at alpha 0 so LateUpdate fades it in, and creates the CombatantLog with a
    /// back-reference to this UI.
    /// </summary>
    public override void Awake()
    {
        base.Awake();

        StatusEffects = new List<CardEffectBase>();
        StatusEffectsChanged = true;
        Animator = this.GetComponent<Animator>();
        HiddenStateID = RegisterState("Base Layer.Hidden");

        MasterCanvas.alpha = 0.0f;

        Logger = this.gameObject.AddComponent<CombatantLog>();
        Logger.UI = this;
    }
    /// <summary>
    /// Marks the perked effect as not to be destroyed and shuts it down, so it starts stopped and
    /// LateUpdate can Play it again when a perked card is set.
    /// </summary>
    void Start()
    {
        perkedEffect.DontActuallyDestroy = true;
        perkedEffect.ShutDown();
        shouldShowPerkedEffect = false;
    }
    /// <summary>
    /// Does nothing without a Combatant. Otherwise it clears the icon row, gathers each distinct
    /// element named in the BuffTypes of active DefenseDown effects, then adds one icon per element
    /// or shows the NoWeakness placeholder. For example, two DefenseDown effects that both list the
    /// same element give one icon, because the HashSet drops the duplicate.
    /// </summary>
    public void CreateStrengthAndWeaknessIcons()
    {
        if (this.Combatant)
        {
            foreach(Transform child in this.WeaknessIcons.transform)
            {
                // GameObject.Destroy defers removal to the end of the frame, so the old icons stay
                // under the layout group for the rest of this frame next to the new ones.
                GameObject.Destroy(child.gameObject);
            }

            HashSet<Card.ECardElement> Weaknesses = new HashSet<Card.ECardElement>();

            foreach(DefenseDown dd in this.Combatant.GetActiveEffectsOfType<DefenseDown>(true))
            {
                foreach(BuffType bt in dd.BuffTypes)
                {
                    // Only element-typed buff entries count; other DefenseDown buff types add no
                    // icon.
                    if(bt.IsElement())
                    {
                        Weaknesses.Add(bt.Element);
                    }
                }
            }


            TMPro.TextMeshProUGUI Header = StrengthsAndWeaknessesFader.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            if(Header)
            {
                Header.text = "DC_WEAKNESS".Localise();
            }

            if(Weaknesses.Count > 0)
            {
                NoWeakness.SetActive(false);
                foreach(Card.ECardElement weakness in Weaknesses)
                {
                    GameObject weaknessIcon = GameObject.Instantiate(this.StrengthOrWeaknessIconPrefab);
                    // The parent is set with worldPositionStays true, so scale and position are
                    // reset straight after to put the icon at the layout's local origin at unit
                    // scale.
                    weaknessIcon.transform.SetParent(WeaknessIcons.transform, true);
                    weaknessIcon.transform.localScale = Vector3.one;
                    weaknessIcon.transform.localPosition = Vector3.zero;
                    UnityEngine.UI.Image Img = weaknessIcon.GetComponent<UnityEngine.UI.Image>();
                    if(Img)
                    {
                        Img.sprite = Singleton<CardManager>.Instance.GetElementIcon(weakness);
                    }
                }
            }
            else
            {
                NoWeakness.SetActive(true);

                TMPro.TextMeshProUGUI NoWeaknessText = NoWeakness.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                if(NoWeaknessText)
                {
                    NoWeaknessText.text = "HUD_WEAKNESS_NONE".Localise();
                }
            }
        }
    }
    public override void LateUpdate()
    {
        base.LateUpdate();

        if(LimitBreakBarFill && this.Combatant)
        {
            bool Flashing = false;
            float FlashTimer = 0;
            int Notches = 0;
            // GetLimitBreakCharge fills Flashing, FlashTimer and Notches by reference; only
            // Flashing and the returned charge fraction are used here.
            float Charge = this.Combatant.GetLimitBreakCharge(ref Flashing, ref FlashTimer, ref Notches);

            // While flashing or full, the bar eases toward the charge at rate Time.deltaTime * 10,
            // so at 60 fps each frame closes about a sixth of the gap; below full and not flashing
            // it snaps to the charge.
            if (Flashing)
            {
                LimitBreakBarFill.fillAmount = Mathf.Lerp(LimitBreakBarFill.fillAmount, Charge, Time.deltaTime * 10.0f);
            }
            else if(Charge >= 1.0f)
            {
				// Show 'full'
				LimitBreakBarFill.fillAmount = Mathf.Lerp(LimitBreakBarFill.fillAmount, Charge, Time.deltaTime * 10.0f);
            }
            else
            {
                LimitBreakBarFill.fillAmount = Charge;
            }
        }

        // Target alpha starts at visible and drops to 0 when no round is playing, when the
        // performer is running, or when the letterbox is not fully off. The info-box test stands
        // apart from that chain, so an open info box hides the HUD in every case.
        float TargetMasterAlpha = 1.0f;
        if(Game.Instance.GameManager.IsPlayingRound() == false)
        {
            TargetMasterAlpha = 0.0f;
        }
        else if(this.Combatant && this.Combatant.Performer && this.Combatant.Performer.IsRunning())
        {
            TargetMasterAlpha = 0.0f;
        }
        else if (Singleton<LetterBox>.Instance && Singleton<LetterBox>.Instance.IsFullyOff() == false)
        {
            TargetMasterAlpha = 0.0f;
        }

        if (InfoBoxUI.Instance)
        {
            TargetMasterAlpha = 0.0f;
        }

        // Unscaled time keeps the fade moving when the time scale is 0 or slowed.
        MasterCanvas.alpha = Mathf.Lerp(MasterCanvas.alpha, TargetMasterAlpha, Time.unscaledDeltaTime * 10.0f);

        if(Game.Instance && Game.Instance.UICamera && Game.Instance.MainCamera && this.Combatant != null && this.Combatant.Performer != null)
        {
            Vector3 targetPos = this.transform.localPosition;
            // WorldPosToUI writes into targetPos by reference; when it returns false the HUD is
            // hidden at once by zeroing both alpha and target instead of fading.
            if (Game.Instance.WorldPosToUI(this.Combatant.Performer.transform.position, ref targetPos))
            {
                this.transform.localPosition = targetPos;

                Vector3 TextPos = StrengthsAndWeaknessesFader.transform.localPosition;
                Transform textRootTransform = this.Combatant.Performer.GetAttachment(AttachmentPoint.TextRoot);
                if(textRootTransform && Game.Instance.WorldPosToUI(textRootTransform.position, ref TextPos))
                {
                    // The weakness panel is moved under this HUD's parent so its local position is
                    // in the same space as the text-root point just converted.
                    StrengthsAndWeaknessesFader.transform.SetParent(this.transform.parent, true);
                    StrengthsAndWeaknessesFader.transform.localPosition = TextPos;
                    StrengthsAndWeaknessesFader.transform.SetParent(this.transform.parent, true);
                }
            }
            else
            {
                TargetMasterAlpha = MasterCanvas.alpha = 0.0f;
            }
        }

        // During a camera intro the HUD is hidden at once rather than faded.
        if(GameCamera.IsActive() && GameCamera.IsDoingIntro())
        {
            TargetMasterAlpha = MasterCanvas.alpha = 0.0f;
        }

        // The perked effect's GameObject is active only while target alpha is non-zero; then it is
        // played if it is stopped and should show, or shut down if it is running and shouldn't.
        if (TargetMasterAlpha == 0.0f)
        {
            perkedEffect.gameObject.SetActive(false);
        }
        else
        {
            perkedEffect.gameObject.SetActive(true);
            if (shouldShowPerkedEffect)
            {
                if(perkedEffect.isStopped)
                {
                    perkedEffect.Play();
                }
            }
            else if (!perkedEffect.isStopped)
            {
               perkedEffect.ShutDown();
            }
        }

        if (TurnProgress && Game.Instance.GameManager)
        {
            // The fill is the negated RemainingNotchCharge, so -0.3 gives a 30% fill.
            TurnProgress.fillAmount = -Game.Instance.GameManager.RemainingNotchCharge;
            
        }

        if (SpeedIcon && Game.Instance.GameManager)
        {
            float filler = -Game.Instance.GameManager.RemainingNotchCharge;

            // A zero or negative result, from a non-negative remaining charge, shows the speed pip
            // full instead of empty.
            if (filler <= 0.0f)
            {
                filler = 1.0f;
            }
            SpeedIcon.fillAmount = filler;
        }


        // The shield fill is CurrentHealth / TotalHealth clamped to 0..1, or 0 when TotalHealth is
        // 0, eased at rate 5; 30 of 120 gives 0.25. With no shield the fill eases to 0 but the
        // icon hides at once.
        if (this.Combatant && this.Combatant.CurrentShield)
        {
            HealthBarShieldedFill.gameObject.SetActive(true);
            ShieldIcon.gameObject.SetActive(true);
            float totalHealth = (float)this.Combatant.CurrentShield.TotalHealth;
            float fillAmount = 0.0f;
            if(totalHealth > 0.0f)
                fillAmount = Mathf.Clamp01((float)this.Combatant.CurrentShield.CurrentHealth / totalHealth);
            HealthBarShieldedFill.fillAmount = Mathf.Lerp(HealthBarShieldedFill.fillAmount, fillAmount, Time.deltaTime * 5.0f);
        }
        else
        {
            HealthBarShieldedFill.fillAmount = Mathf.Lerp(HealthBarShieldedFill.fillAmount, 0.0f, Time.deltaTime * 5.0f);
            ShieldIcon.gameObject.SetActive(false);
        }

        if (this.Combatant)
        {
            int TurnTime = 0;
            int RemainingTurnTime = 0;
            // GetChargeNotches returns the turn time and the remaining turn time by reference.
            this.Combatant.GetChargeNotches(ref TurnTime, ref RemainingTurnTime);

            for(int nc = 0; nc < this.Notches.Length; nc++)
            {
                // Only the notch at index TurnTime - 2 is shown, so TurnTime 4 lights Notches[2];
                // a TurnTime below 2 or past the array's end lights none.
                Notches[nc].alpha = (nc == TurnTime - 2 ? 1 : 0);
            }
            if(Speed)
            {
                HealthComponent h = this.Combatant.GetComponent<HealthComponent>();
                string speedString = string.Empty;
                // The speed text is TurnTime - RemainingTurnTime when positive (5 - 2 shows "3"),
                // "!" when it isn't positive but a card is in play, and "?" otherwise.
                int delta = TurnTime - RemainingTurnTime;
                if(delta > 0)
                {
                    speedString = delta.ToString();
                }
                else if(this.Combatant.CardInPlay)
                {
                    speedString = "!";
                }
                else
                {
                    speedString = "?";
                }

                // A resurrecting combatant gets the resurrect message as its action text and "?"
                // as its speed, whatever was chosen above.
                if(h && h.Resurrecting)
                {
                    ActionText.text = "HUD_WAITING_TO_RESURRECT".Localise();
                    speedString = "?";
                }

                // "!" pulses between scale 1 and 1.4 on a sine of level time. Any other new text
                // pops the label to 1.6, and it then eases back to 1 at rate 20.
                if(speedString == "!")
                {
                    Speed.transform.localScale = Vector3.Lerp(Vector3.one, Vector3.one * 1.4f, Mathf.Sin(Time.timeSinceLevelLoad * 5.0f) * 0.5f + 0.5f);
                }
                else
                {
                    if(speedString != Speed.text)
                    {
                        Speed.transform.localScale = Vector3.one * 1.6f;
                    }
                    Speed.transform.localScale = Vector3.Lerp(Speed.transform.localScale, Vector3.one, Time.deltaTime * 20.0f);
                }
                Speed.text = speedString;
            }
        }
    }

    /// <summary>
    /// Shows targeting when there is a Combatant, rebuilds and fades in the weakness panel, opens
    /// the info box only during a round, and sends the "CombatantTapped" onboarding event in every
    /// case.
    /// </summary>
    public void SetTarget()
    {
        if (this.Combatant)
        {
            Game.Instance.ShowTargetingForCombatant(this.Combatant);
        }

        CreateStrengthAndWeaknessIcons();
        StrengthsAndWeaknessesFader.Show(0.25f, 1.0f, 0.25f);



        if(Game.Instance.GameManager.IsPlayingRound())
        {
            InfoBoxUI.Show(this.Combatant);
        }

        Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CombatantTapped");
    }
    
    /// <summary>
    /// Unlike SetTarget, does nothing outside a round or while an info box is already open, and
    /// sends no targeting or onboarding event.
    /// </summary>
    public void ShowInfo()
    {
        if (Game.Instance.GameManager.IsPlayingRound())
        {
            if (InfoBoxUI.Instance == null)
            {
                CreateStrengthAndWeaknessIcons();
                StrengthsAndWeaknessesFader.Show(0.25f, 1.0f, 0.25f);
                InfoBoxUI.Show(this.Combatant);
            }
        }
    }

    /// <summary>
    /// Closes the open info box only when this HUD has a Combatant.
    /// </summary>
    public void HideInfo()
    {
        if (this.Combatant)
        {
            if (InfoBoxUI.Instance)
            {
                InfoBoxUI.Instance.Close();
            }
        }
    }

    protected override void OnAnimationStateChanged(int prev_state, int new_state)
    {
        APPDebug.Log("Combatant UI (" + this.Combatant.name + ") State Changed " + GetStateName(prev_state) + " > " + GetStateName(new_state));
    }

    /// <summary>
    /// A missing or disabled Animator counts as hidden; otherwise the answer is whether the
    /// animator is in the Hidden state registered in Awake.
    /// </summary>
    public bool IsHidden()
    {
        if (this.Animator != null && this.Animator.enabled)
        {
            return IsInState(HiddenStateID);
        }
        else
        {
            return true;
        }
    }
	
	public void SetCardInPlay(Card card)
    {
        // colourIndex is the card's element cast to int and indexes CardManager.ElementSprites.
        // With no card it stays 0, which picks the first entry's speed pip and title bar and hides
        // the element icon.
        int colourIndex = 0;
        ArrowIcon.gameObject.SetActive(false);
        if(card)
        {
            colourIndex = (int)card.CardElement;
            ActionText.text = card.GetColouredTitle();

            int min = 0;
            int cur = 0;
            bool weak = false;
            card.GetValue(ref min, ref cur, ref weak);
            // GetValue reports a base and a current value by reference. Current above base shows
            // BuffDirectionIcons[0], below shows [1], and when they are equal the arrow stays
            // hidden from the reset above.
            if(cur > min)
            {
                ArrowIcon.gameObject.SetActive(true);
                ArrowIcon.sprite = Singleton<CardManager>.Instance.BuffDirectionIcons[0]; 
            }
            else if(cur < min)
            {
                ArrowIcon.gameObject.SetActive(true);
                ArrowIcon.sprite = Singleton<CardManager>.Instance.BuffDirectionIcons[1];
            }

            PerkActivator pa = card.GetComponent<PerkActivator>();
            // A card without a PerkActivator leaves shouldShowPerkedEffect at its previous value.
            if(pa)
            {
                shouldShowPerkedEffect = pa.PerkedUp;
            }
        }
        else
        {
            ActionText.text = string.Empty;
            shouldShowPerkedEffect = false;
        }

        SpeedIcon.sprite = Singleton<CardManager>.Instance.ElementSprites[colourIndex].SpeedPip;
        ActionBG.sprite = Singleton<CardManager>.Instance.ElementSprites[colourIndex].ActionTitleBar;

        if(colourIndex != 0)
        {
            ElementIcon.gameObject.SetActive(true);
            ElementIcon.sprite = Singleton<CardManager>.Instance.ElementSprites[colourIndex].ElementIcon;
        }
        else
        {
            ElementIcon.gameObject.SetActive(false);
        }
        
    }

    public void OnBeginRound()
    {
        if(Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("ShowWeaknesses") == true)
        {
            return;
        }
    }
}
