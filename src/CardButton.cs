/*
 * Drives the on-screen view of one Card. It fills sprites, tints, texts, status icons and named
 * particle effects from the card's data, and it manages the lazy loading of the card's icon image.
 * A four-state machine decides when the icon is loaded and when it is released, using coroutines
 * on the Session singleton. OnEnable, OnDisable, SetCard, Update and OnDestroy move that machine,
 * and a disable waits until the end of the frame before releasing anything. SetCard is the entry
 * point: it binds the card, resets the icon and calls UpdateAppearance, which in turn calls
 * SetCardGraphics. Update then fades the face in once the icon is visible, and LateUpdate eases
 * desaturation and swaps front and back by the Y rotation.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using System.Linq;
using TMPro;
using UnityEngine.UI;
using AdvancedInspector;

[AdvancedInspector(InspectDefaultItems = true)]
public class CardButton : MonoBehaviour, IOnDemandDisplayStatus
{
    /// <summary>
    /// Lifecycle of the on-demand icon image. Unloading is the window between OnDisable and the
    /// end-of-frame unload; re-enabling inside that window returns to Loaded without touching the
    /// image.
    /// </summary>
    enum LoadingState
    {
        Loading,
        Loaded,
        Unloading,
        Unloaded
    }

    /// <summary>
    /// Target opacity of the master group; Update multiplies it by PostLoadFader, so 0.5 here with
    /// a finished fader gives alpha 0.5. Awake starts it at 1.
    /// </summary>
    public float DesiredCardAlpha { get; set; }

    /// <summary>
    /// Fade-in progress from 0 to 1. Update holds it at 0 while the icon is under half opaque and
    /// ramps it otherwise; a finished image load sets it straight to 1.
    /// </summary>
    private float PostLoadFader { get; set; }

    public TextMeshProUGUI Title;
    public TextMeshProUGUI ValueText;
    public TextMeshProUGUI SpeedText;
    public TextMeshProUGUI BuffText;
    public Image Icon;
    public Image TypeIcon;
    public Image Shadow;
    public Image TopTip;
    public Image Tip;
    public Image Base;
    public Image Banner;
    public Image BannerBG;
    public Image BannerBGBrag;
    public Image BragEmblem;
    public Image SSRBorder;
    public GameObject Corners;
    public Image CornerTL;
    public Image CornerTR;
    public Image CornerBL;
    public Image CornerBR;
    public Image CardBorder;
    public Image IconBorder;
    public Image ElementBorder;
    public Image Element;
    public Image StarBase;
    public Image InfoBG;
    public Image SpeedBorder;
    public Image RarityIcon;
    public Image RarityIconBG;
    /// <summary>
    /// Value text colours: default when the current value equals the base value, buffed when it is
    /// higher, debuffed when it is lower.
    /// </summary>
    public Color DefaultValueColor;
    public Color BuffedValueColor;
    public Color DebuffedValueColor;
    public Color DefaultBuffValueColor;
    public Image BuffDirection;
    public Image RequiresHeroIcon;

    /// <summary>
    /// Level LateUpdate eases toward while Desaturate is set or the Button is not interactable;
    /// otherwise it eases toward 0.
    /// </summary>
    public float DesaturateAmount = 1;

    /// <summary>
    /// Found or added in Awake. When it exists, colours go through its SetDefaultColor instead of
    /// being assigned to the graphics directly.
    /// </summary>
    public UIDesaturate DesaturationHelper { get; set; }

    /// <summary>
    /// MasterGroup alpha is the visibility of the face: 0 until the icon loads, then PostLoadFader
    /// times DesiredCardAlpha, and forced to 0 by LateUpdate while the card is turned away.
    /// LevelAndXPGroup copies it.
    /// </summary>
    public CanvasGroup MasterGroup;
    public CanvasGroup LevelAndXPGroup;
    /// <summary>
    /// UpdateAppearance swaps these two by alpha: Buff and DeBuff cards show BuffGroup, other types
    /// show CardValueGroup.
    /// </summary>
    public CanvasGroup BuffGroup;
    public CanvasGroup CardValueGroup;

    /// <summary>
    /// Starts Unloaded so the first OnEnable moves it to Loading and the following Update starts
    /// the load.
    /// </summary>
    private LoadingState cardImageLoadingState = LoadingState.Unloaded;

    public LayoutGroup StatusIcons;
    public GameObject StatusIconPrefab;
    public GameObject PerkIconPrefab;
    /// <summary>
    /// Named particle effects, each keeping its prefab and its live Instance if any. Must be set
    /// before Awake, which reads its values.
    /// </summary>
    [Expandable]
    public CardParticleDictionary Particles;
    /// <summary>
    /// Snapshot of the dictionary's values taken in Awake for iteration in Update. The items are
    /// shared objects, so Instance changes made through the dictionary show here; entries added to
    /// the dictionary later do not.
    /// </summary>
    public List<CardParticleItem> ParticlesFastList;
    /// <summary>
    /// Set when the Targeted or TargetedFriendly effect is created; this class never clears it.
    /// </summary>
    public bool WantsToShowDeckEffect { get; set; }
    // Level and XP prefabs
    public GameObject levelAndXP;
    public TextMeshProUGUI levelText;
    public Image experienceBar;
    public GameObject quantity;
    public Button removeButton;
    /// <summary>
    /// Button on the same GameObject, looked up in Awake; null if there is none.
    /// </summary>
    public Button Button { get; set; }
    public GameObject selected;
    public GameObject note;
    public TextMeshProUGUI noteText;

    // Achievement display
    public GameObject AlertContainer;
    public GameObject AlertBadge;

    [HideInInspector]
    public Card Card;

    /// <summary>
    /// False whenever LateUpdate has zeroed the alpha because the card is turned past 90 degrees,
    /// as well as before the icon fades in.
    /// </summary>
    public bool IsFaceUp
    {
        get { return MasterGroup.alpha > 0; }
    }

    [HideInInspector]
    public GameObject PerkHighlight;

    /// <summary>
    /// Needs the load to have been started and the fade-in finished. Because a finished load sets
    /// PostLoadFader to 1, this can turn true in the frame the sprite arrives if the icon is then
    /// at least half opaque.
    /// </summary>
    public bool isReadyToDisplay
    {
        get
        {
            return cardImageLoadingState == LoadingState.Loaded && PostLoadFader >= 1f;
        }
    }

    public GameObject Front;
    public GameObject Back;
    public bool Desaturate;
    public bool DisableDrag { get; set; }

    public AudioClip PickUpSound;
    public AudioClip DropSound;

    public Transform ParticlePos;

    /// <summary>
    /// While set, Update clears it and calls RotateTo(0) on the first frame the icon is at least
    /// half opaque.
    /// </summary>
    public bool FaceDownUntilLoaded;

    /// <summary>
    /// Hides the card from the start: the icon becomes a transparent null sprite and the master
    /// alpha 0, so nothing shows until Update sees an opaque icon.
    /// </summary>
    private void Awake()
    {
        DesaturationHelper = GetComponent<UIDesaturate>();
        if (DesaturationHelper == null)
        {
            DesaturationHelper = gameObject.AddComponent<UIDesaturate>();
        }

        ParticlesFastList = Particles.Values.ToList();

        Button = GetComponent<Button>();

        Icon.sprite = null;
        Icon.color = new Color(1f, 1f, 1f, 0f);
        MasterGroup.alpha = 0f;

        if (LevelAndXPGroup)
        {
            LevelAndXPGroup.alpha = MasterGroup.alpha;
        }

        DesiredCardAlpha = 1f;
        PostLoadFader = 0;

        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Unloaded becomes Loading so Update starts a load. Unloading returns to Loaded, which cancels
    /// the pending unload because that coroutine checks for Unloading. Loading and Loaded are left
    /// as they are.
    /// </summary>
    void OnEnable()
    {
        if (cardImageLoadingState == LoadingState.Unloaded)
        {
            cardImageLoadingState = LoadingState.Loading;
        }
        else if (cardImageLoadingState == LoadingState.Unloading)
        {
            cardImageLoadingState = LoadingState.Loaded;
        }
    }

    /// <summary>
    /// A requested but unstarted load is simply dropped. A loaded image is released at the end of
    /// the frame through the Session singleton, since coroutines on this object stop when its
    /// GameObject is deactivated. Without a Session the state stays Unloading until re-enabled or
    /// destroyed.
    /// </summary>
    void OnDisable()
    {
        if (cardImageLoadingState == LoadingState.Loading)
        {
            cardImageLoadingState = LoadingState.Unloaded;
        }
        else if (cardImageLoadingState == LoadingState.Loaded)
        {
            cardImageLoadingState = LoadingState.Unloading;
            if (Singleton<Session>.Instance != null)
            {
                Singleton<Session>.Instance.StartCoroutine(this.UnloadCardImageNextFrame());
            }
        }
    }

    /// <summary>
    /// Runs on the Session object. The state check makes it a no-op if a re-enable, SetCard or
    /// OnDestroy moved the state away from Unloading in the meantime. Otherwise it restores the
    /// hidden look from Awake and resets the fader.
    /// </summary>
    private IEnumerator UnloadCardImageNextFrame()
    {
        yield return new WaitForEndOfFrame();

        if (this.Card != null && cardImageLoadingState == LoadingState.Unloading)
        {
            if (!this.Card.OnDemandIconImage.IsNull)
            {
                this.Card.OnDemandIconImage.Unload(true);
            }

            cardImageLoadingState = LoadingState.Unloaded;

            Icon.sprite = null;
            Icon.color = new Color(1f, 1f, 1f, 0f);
            MasterGroup.alpha = 0f;

            if (LevelAndXPGroup)
            {
                LevelAndXPGroup.alpha = MasterGroup.alpha;
            }

            PostLoadFader = 0;
        }
    }

    /// <summary>
    /// The bound card seen as an ICardFeeder; null when no card is set.
    /// </summary>
    public ICardFeeder Feeder
    {
        get
        {
            return this.Card;
        }
    }

    /// <summary>
    /// Picks sprites, visibility and tints from element and rarity. Both enums index CardManager
    /// arrays directly, so enum order must match array order: element selects the ElementSprites
    /// entry; rarity selects RarityGraphics, CardRarityGraphics and rarityIcons. Reads Brag and
    /// archetypeClass from the bound card.
    /// </summary>
    public void SetCardGraphics(Card.ECardElement element, Card.ECardRarity rarity)
    {
        // Neutral cards hide both the element icon and the element border.
        bool is_element = element != Card.ECardElement.Neutral;

        CardManager.CardGraphics elementals = Singleton<CardManager>.Instance.ElementSprites[(int)element].CardGraphics;

        if (null != elementals)
        {
            if (SpeedBorder && Card)
            {
                // The speed frame is chosen by the card's archetype class; a missing sprite keeps
                // the current one.
                Sprite CardFrame = elementals.SpeedBorder[(int)(Card.archetypeClass)];
                if (CardFrame)
                {
                    SpeedBorder.sprite = CardFrame;
                }
            }

            ElementBorder.gameObject.SetActive(is_element && rarity != Card.ECardRarity.SSRare);
            Element.gameObject.SetActive(is_element);

            if (is_element)
            {
                if (ElementBorder)
                {
                    ElementBorder.sprite = elementals.RarityGraphics[(int)rarity].ElementBorder;
                }

                if (Element)
                {
                    Element.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].ElementIcon;
                }
            }

            if (Banner) { Banner.sprite = elementals.Banner; }
            if (BragEmblem)
            {
                BragEmblem.sprite = Singleton<CardManager>.Instance.ElementSprites[(int)element].BragEmblem;
                BragEmblem.gameObject.SetActive(Card.Brag);
            }

            if (InfoBG)
            {
                InfoBG.sprite = elementals.InfoBG;
                InfoBG.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }

            if (Tip) { Tip.sprite = elementals.Tip; }
            if (TopTip)
            {
                TopTip.sprite = elementals.Tip;
            }

            // SSRBorder shows only for SSRare, which in turn hides ElementBorder, InfoBG, Shadow
            // and Base.
            if (SSRBorder)
            {
                SSRBorder.sprite = elementals.SSRBorder;
                SSRBorder.gameObject.SetActive(rarity == Card.ECardRarity.SSRare);
            }

            // Corner sprites are set only when all four corner images are assigned.
            if (CornerTL && CornerTR && CornerBL && CornerBR)
            {
                CornerBR.sprite = CornerBL.sprite = CornerTR.sprite = CornerTL.sprite = elementals.Corner;
            }
        }

        // Rarity-only frame pieces. Corners and tips appear only for SuperRare, and a border image
        // is shown only when the rarity supplies a sprite for it.
        CardManager.CardBorderComponents borders = Singleton<CardManager>.Instance.CardRarityGraphics[(int)rarity];
        if (null != borders)
        {
            Corners.SetActive(rarity == Card.ECardRarity.SuperRare);
            Tip.gameObject.SetActive(rarity == Card.ECardRarity.SuperRare);
            if (TopTip)
            {
                TopTip.gameObject.SetActive(rarity == Card.ECardRarity.SuperRare);
            }

            IconBorder.gameObject.SetActive(borders.IconBorder != null);
            CardBorder.gameObject.SetActive(borders.CardBorder != null);

            if (Shadow)
            {
                Shadow.sprite = borders.Shadow;
                Shadow.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }

            if (Base)
            {
                Base.sprite = borders.Base;
                Base.gameObject.SetActive(rarity != Card.ECardRarity.SSRare);
            }

            if (CardBorder && borders.CardBorder)
            {
                CardBorder.sprite = borders.CardBorder;
            }

            if (IconBorder && borders.IconBorder)
            {
                IconBorder.sprite = borders.IconBorder;
            }
        }

        // Brag cards swap the plain banner background for the brag one; after this, exactly one of
        // the two is active.
        if (Card.Brag)
        {
            BannerBG.gameObject.SetActive(false);
            BannerBGBrag.gameObject.SetActive(true);
        }
        else
        {
            BannerBG.gameObject.SetActive(true);
            BannerBGBrag.gameObject.SetActive(false);
        }

        // Tints come from the element-and-rarity entry, so one rarity can be tinted differently
        // per element. They must be applied before the next block, which records the current
        // colours.
        if (null != elementals)
        {
            CardManager.CardRarityStuff gfx = elementals.RarityGraphics[(int)rarity];
            Base.color = gfx.BaseTint;
            BannerBG.color = gfx.BannerBGTint;
            BannerBGBrag.color = gfx.BannerBGTint;
            CardBorder.color = gfx.BorderTint;
            IconBorder.color = gfx.CardBorderTint;
            StarBase.color = gfx.StarBaseTint;
            ElementBorder.color = gfx.ElementBGTint;
        }

        // Records the tints just applied as the helper's default colours. BannerBGBrag is given
        // BannerBG's colour, which equals its own because both took BannerBGTint above.
        if (DesaturationHelper)
        {
            DesaturationHelper.SetDefaultColor(Base, this.Base.color);
            DesaturationHelper.SetDefaultColor(BannerBG, this.BannerBG.color);
            DesaturationHelper.SetDefaultColor(BannerBGBrag, this.BannerBG.color);
            DesaturationHelper.SetDefaultColor(CardBorder, this.CardBorder.color);
            DesaturationHelper.SetDefaultColor(IconBorder, this.IconBorder.color);
            DesaturationHelper.SetDefaultColor(StarBase, this.StarBase.color);
            DesaturationHelper.SetDefaultColor(ElementBorder, this.ElementBorder.color);
        }

        if (this.Card)
        {
            // filledIcons holds one sprite per evolution level starting at 1, so level 3 uses
            // index 2, and level 0 hides the icon. If the rarity has fewer filled sprites than the
            // level, the block is skipped and both rarity images keep their previous sprites.
            if (RarityIcon && RarityIconBG && Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons.Count >= this.Card.EvolutionLevel)
            {             
                if (this.Card.EvolutionLevel > 0)
                {
                    RarityIcon.gameObject.SetActive(true);
                    RarityIcon.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].filledIcons[this.Card.EvolutionLevel - 1];
                }
                else
                {
                    RarityIcon.gameObject.SetActive(false);
                }
               
                RarityIconBG.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].bgIcon;
            }
        }
        else
        {
            // Without a bound card only the rarity background is shown.
            RarityIcon.gameObject.SetActive(false);
            RarityIconBG.sprite = Singleton<CardManager>.Instance.rarityIcons[(int)rarity].bgIcon;
        }
    }

    /// <summary>
    /// Refreshes texts, icons, value colours and value particles from the bound card, and calls
    /// SetCardGraphics for the frame. The early exit tests activeSelf, so a card under an inactive
    /// parent still updates.
    /// </summary>
    [Inspect]
    public void UpdateAppearance(bool particles = true, bool force = false)
    {
        if (!gameObject.activeSelf && !force)
        {
            // Don't bother updating appearance if we're not even the active GameObject anyway
            return;
        }

        if (Card)
        {
            // Passing false for particles removes the Maxed effect at once; no other effect
            // depends on that flag here.
            if (!particles && Particles.ContainsKey("Maxed"))
            {
                ShutdownParticleEffect("Maxed", true);
            }

            if (levelText != null)
            {
                // Shown one-based: a stored Level of 0 displays 1.
                levelText.text = string.Format("{0}", Card.Level + 1);
            }

            if (experienceBar != null)
            {
                if (Card.CanLevelUp)
                {
                    // Fraction of the way to the next level, e.g. 30 of 120 experience gives 0.25.
                    // Cards that cannot level show a full bar.
                    experienceBar.fillAmount = (float)Card.Experience / (float)Card.GetExperienceToNextLevel();
                }
                else
                {
                    experienceBar.fillAmount = 1f;
                }
            }

            // Refreshes buffs before the card's value is read further down.
            Card.UpdateBuffs();

            SetCardGraphics(Card.CardElement, Card.CardRarity);

            if (StatusIcons)
            {
                // Clear all existing icons
                if (!LockedPerkIcons)
                {
                    // Skipped while ShowPerked has locked the icons, because this rebuild would
                    // destroy the perk particle objects it activated. Destroy takes effect at the
                    // end of the frame, so old children remain until then.
                    foreach (Transform child in StatusIcons.transform)
                    {
                        Destroy(child.gameObject);
                    }

                    // Create a GameObject for each status icon

                    List<Sprite> status_icons = Card.GetStatusIcons();
                    foreach (Sprite icon in status_icons)
                    {
                        // One prefab per status sprite, in the order GetStatusIcons returns them;
                        // passing false to SetParent keeps the prefab's local layout values.
                        GameObject icon_go = Instantiate(StatusIconPrefab);
                        icon_go.transform.SetParent(StatusIcons.transform, false);

                        Image icon_image = icon_go.GetComponent<Image>();
                        if (icon_image && icon)
                        {
                            icon_image.sprite = icon;
                        }
                    }

                    // The perk icon, if any, is added after the status icons, so it comes last in
                    // the layout.
                    Sprite perk_icon = Card.GetPerkIcon();
                    if (perk_icon)
                    {
                        GameObject icon_go = Instantiate(PerkIconPrefab);
                        icon_go.transform.SetParent(StatusIcons.transform, false);

                        Image icon_image = icon_go.GetComponent<Image>();
                        if (icon_image)
                        {
                            icon_image.sprite = perk_icon;
                        }
                    }
                }
            }

            // Update Texts
            if (Title)
            {
                Title.text = Card.Title.Localise();
            }

            if (SpeedText)
            {
                // Compares the owner-modified notch count with the base count. Fewer notches tints
                // green and more tints red, then the tint is blended halfway to white, so green
                // becomes (0.5, 1, 0.5). The colour goes to the desaturation helper only.
                int notches = Card.GetChargeNotches();
                int orig_notches = notches;

                if (Card && Card.Owner)
                {
                    notches = Card.Owner.GetModifiedNotches(notches, Card);
                }

                SpeedText.text = notches.ToString();

                Color c = Color.white;

                if (notches < orig_notches)
                {
                    c = Color.green;
                }
                else if (notches > orig_notches)
                {
                    c = Color.red;
                }
                else
                {
                    c = Color.white;
                }

                c = Color.Lerp(Color.white, c, 0.5f);
                if (DesaturationHelper)
                {
                    DesaturationHelper.SetDefaultColor(SpeedText, c);
                }
            }

            // GetValue fills the base value, the current value and whether the value is a
            // percentage.
            int orig_val = 0, val = 0;
            bool is_perc = false;
            Card.GetValue(ref orig_val, ref val, ref is_perc);

            Color setColor = DefaultValueColor;

            // The card open in the upgrade UI skips the buffed check, so it gets neither the
            // Buffed effect nor the buffed colour, and an existing Buffed effect keeps running.
            // The debuffed check below always runs.
            bool check_app = true;

            if (Singleton<CardManagement>.Instance
                && Singleton<CardManagement>.Instance.upgradeUI
                && Singleton<CardManagement>.Instance.upgradeUI.Card
                && Singleton<CardManagement>.Instance.upgradeUI.Card.CardButton == this)
            {
                check_app = false;
            }

            if (check_app)
            {
                // E.g. base 10 and current 12 starts Buffed and picks the buffed colour; base 10
                // and current 8 starts Debuffed below instead. A persistent effect that already
                // exists is not created again, so repeated updates do not stack.
                if (val > orig_val)
                {
                    CreateParticleEffect("Buffed");
                    setColor = BuffedValueColor;
                }
                else
                {
                    ShutdownParticleEffect("Buffed");
                }
            }

            if (val < orig_val)
            {
                CreateParticleEffect("Debuffed");
                setColor = DebuffedValueColor;
            }
            else
            {
                ShutdownParticleEffect("Debuffed");
            }

            // Buff and DeBuff cards describe their effect in BuffText and leave ValueText empty;
            // other types show the plain number.
            if (Card.CardType == Card.ECardType.Buff
                || Card.CardType == Card.ECardType.DeBuff)
            {

                // Buffs/Debuffs use a different layout
                BuffGroup.alpha = 1f;
                CardValueGroup.alpha = 0f;

                if (BuffText)
                {
                    // A percentage shows as the buff text, a space, the value and a percent sign,
                    // with no sign; other values get a plus for Up and a minus for any other
                    // direction.
                    if (is_perc)
                    {
                        BuffText.text = Card.BuffText + " " + val.ToString() + "%";
                    }
                    else if (Card.BuffDirection == Card.EBuffDirection.Up)
                    {
                        BuffText.text = Card.BuffText + " +" + val.ToString();
                    }
                    else
                    {
                        BuffText.text = Card.BuffText + " -" + val.ToString();
                    }
                }

                if (BuffDirection)
                {
                    // Indexed by the BuffDirection enum value.
                    BuffDirection.sprite = Singleton<CardManager>.Instance.BuffDirectionIcons[(int)Card.BuffDirection];
                }

                if (ValueText)
                {
                    ValueText.text = string.Empty;
                }
            }
            else
            {
                BuffGroup.alpha = 0f;
                CardValueGroup.alpha = 1f;

                if (ValueText)
                {
                    ValueText.text = val.ToString();

                    // With a helper the colour is stored as its default so desaturation can blend
                    // from it; without one it is assigned directly.
                    if (DesaturationHelper)
                    {
                        DesaturationHelper.SetDefaultColor(ValueText, setColor);
                    }
                    else
                    {
                        ValueText.color = setColor;
                    }
                }

                if (TypeIcon)
                {
                    Sprite typeIcon = Card.GetCardTypeIcon();
                    // Hidden by disabling the Image when the card has no type icon.
                    if (typeIcon)
                    {
                        TypeIcon.enabled = true;
                        TypeIcon.sprite = Card.GetCardTypeIcon();
                    }
                    else
                    {
                        TypeIcon.enabled = false;
                    }
                }
            }
        }

        // Lets the helper record defaults for graphics not registered above; runs even when no
        // card is bound.
        if (DesaturationHelper)
        {
            DesaturationHelper.AddMissingDefaultStateItems();
        }
    }

    /// <summary>
    /// Shows the unbuffed value at the last level for the card's rarity: with 5 total levels the
    /// index passed is 4. Only ValueText changes; colours and particles stay as they are.
    /// </summary>
    public void ShowMaxValueForCurrentEvoLevel()
    {
        int orig_val = 0, val = 0;
        bool is_perc = false;
        Card.GetValue(Singleton<CardManager>.Instance.GetTotalLevels(Card.CardRarity) - 1, ref orig_val, ref val, ref is_perc);
        ValueText.text = orig_val.ToString();
    }

    /// <summary>
    /// Starts a pending icon load, toggles particles by drag state and runs the fade-in. The first
    /// two parts need a bound card.
    /// </summary>
    void Update()
    {
        if (Card != null)
        {
            // The load is only started here, so the state becomes Loaded once the request is made,
            // even when the card has no on-demand image or the load is still running.
            if (cardImageLoadingState == LoadingState.Loading)
            {
                if (!Card.OnDemandIconImage.IsNull)
                {
                    // Load returns a coroutine to run on the Session object. If a reference is
                    // already available, the sprite is set at once and the fader jumps to 1;
                    // otherwise LoadCardImageAndSetSprite waits for the coroutine and then does
                    // the same.
                    var load_coroutine = Card.OnDemandIconImage.Load(Singleton<Session>.Instance);
                    if(Card.OnDemandIconImage.GetReference() != null)
                    {
                        Singleton<Session>.Instance.StartCoroutine(load_coroutine);
                        this.Icon.sprite = Card.OnDemandIconImage.GetReference();
                        DesaturationHelper.SetDefaultColor(Icon, Color.white);
                        DesaturationHelper.UpdateAppearance();
                        PostLoadFader = 1f;
                    } else
                    {
                        Singleton<Session>.Instance.StartCoroutine(LoadCardImageAndSetSprite(load_coroutine, Card));
                    }
                }

                cardImageLoadingState = LoadingState.Loaded;
            }

            bool is_dragging = false;

            if (Card.Owner && Card.Owner.CardUI)
            {
                is_dragging = (Card.Owner.CardUI.DraggedCard == this.Card);
            }

            // Effects not allowed during a drag are hidden while this card is its owner's dragged
            // card, and shown again afterwards; instances are toggled here, never destroyed.
            for (int i = 0; i < ParticlesFastList.Count; i++)
            {
                CardParticleItem p = ParticlesFastList[i];

                if (p.Instance)
                {
                    if (p.CanShowWhileDragging)
                    {
                        p.Instance.SetActive(true);
                    }
                    else
                    {
                        p.Instance.SetActive(!is_dragging);
                    }
                }
            }
        }

        if (MasterGroup)
        {
            // The icon alpha gates the fade: below 0.5 the fader is held at 0 and MasterGroup
            // alpha is not changed here.
            if (Icon.color.a < 0.5f)
            {
                PostLoadFader = 0f;
            }
            else
            {
                // A card waiting face down flips up once, on the first frame its icon is visible.
                if (FaceDownUntilLoaded)
                {
                    FaceDownUntilLoaded = false;
                    RotateTo(0f);
                }

                if (PostLoadFader < 1f)
                {
                    // Ramps at 12 per second, so a full fade takes about a twelfth of a second; at
                    // 60 fps each frame adds about 0.2, reaching 1 after five frames.
                    PostLoadFader += Time.deltaTime * 12f;
                    PostLoadFader = Mathf.Clamp01(PostLoadFader);
                    MasterGroup.alpha = (PostLoadFader * DesiredCardAlpha);
                }
                else
                {
                    MasterGroup.alpha = (PostLoadFader * DesiredCardAlpha);
                }

                if (LevelAndXPGroup)
                {
                    LevelAndXPGroup.alpha = MasterGroup.alpha;
                }
            }
        }
    }

    /// <summary>
    /// Runs after Update, so its face-down check overrides the alpha Update set in the same frame.
    /// </summary>
    void LateUpdate()
    {
        if (DesaturationHelper)
        {
            Button b = GetComponent<Button>();
            if (b)
            {
                // Each frame closes a deltaTime * 10 share of the remaining gap, about a sixth at
                // 60 fps, giving an exponential approach. Nothing changes when this object has no
                // Button.
                if (Desaturate || !b.interactable)
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, DesaturateAmount, Time.deltaTime * 10f));
                }
                else
                {
                    DesaturationHelper.SetDesaturation(Mathf.Lerp(DesaturationHelper.CurrentDesaturation, 0f, Time.deltaTime * 10f));
                }
            }
        }

        if (MasterGroup && Back)
        {
            // eulerAngles.y lies in 0 to 360, so the front shows below 90 or above 270 and the
            // back between them: 180 shows the back and zeroes the face, while 300 shows the
            // front.
            float rot = transform.eulerAngles.y;
            if ((Mathf.Abs(rot) < 90f) || (Mathf.Abs(rot) > 270f))
            {
                Back.SetActive(false);
            }
            else
            {
                MasterGroup.alpha = 0f;
                Back.SetActive(true);
            }
        }

        if (Card && AlertContainer && AlertBadge)
        {
            // The badge follows the card's IsNew flag every frame while both alert objects are
            // assigned.
            AlertBadge.SetActive(Card.IsNew);
        }
    }

    /// <summary>
    /// Tweens local Y rotation to the angle over 0.5 s with an ease-out-back overshoot. The delay
    /// is a fraction of that duration, so a delay of 1 waits 0.5 s. The flip sound, if requested,
    /// uses the same delay.
    /// </summary>
    public void RotateTo(float angle, float delay = 0f, bool play_sound = false)
    {
        float anim_duration = 0.5f;

        iTween.RotateTo(this.gameObject, iTween.Hash(
            "rotation", new Vector3(0f, angle, 0f),
            "islocal", true,
            "easetype", iTween.EaseType.easeOutBack,
            "delay", delay * anim_duration,
            "time", anim_duration
            ));

        if (play_sound)
        {
            // Invoke finds PlayFlipSound by name, so renaming that method silences the flip.
            this.Invoke("PlayFlipSound", delay * anim_duration);
        }
    }

    void PlayFlipSound()
    {
        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.CARD_FLIP);
    }

    /// <summary>
    /// Snaps the rotation instantly. Face down sets 180 degrees so LateUpdate shows the back, and
    /// Update turns the card up after the icon loads; false snaps to 0 and cancels the pending
    /// flip.
    /// </summary>
    public void SetFaceDownUntilLoaded(bool face_down = true)
    {
        if (face_down)
        {
            transform.localRotation = Quaternion.AngleAxis(180f, Vector3.up);
            FaceDownUntilLoaded = true;
        }
        else
        {
            transform.localRotation = Quaternion.AngleAxis(0f, Vector3.up);
            FaceDownUntilLoaded = false;;
        }
    }

    /// <summary>
    /// Binds a card and restarts the icon lifecycle: the previous card's loaded image is released,
    /// and the next Update loads the new one. The icon is cleared so the fade-in starts over.
    /// Expects a non-null card, because it sets that card's CardButton.
    /// </summary>
    public void SetCard(Card card)
    {
        if (this.Card == card)
        {
            // Duplicate call probably due to a server response - don't let the icon flash
            return;
        }

        if (this.Card != null && cardImageLoadingState == LoadingState.Loaded)
        {
            if (!this.Card.OnDemandIconImage.IsNull)
            {
                this.Card.OnDemandIconImage.Unload(true);
            }

            cardImageLoadingState = LoadingState.Unloaded;
        }
        // Set regardless of the earlier state, so a pending end-of-frame unload finds Loading and
        // does nothing.
        cardImageLoadingState = LoadingState.Loading;

        Icon.sprite = null;
        Icon.color = new Color(1f, 1f, 1f, 0f);

        this.Card = card;
        this.Card.CardButton = this;

        // A card whose PerkActivator is already perked up triggers OnCardPerkedUp before the
        // appearance refresh.
        PerkActivator perk_activator = Card.GetComponent<PerkActivator>();
        if (perk_activator && perk_activator.PerkedUp)
        {
            this.OnCardPerkedUp();
        }

        UpdateAppearance();

        // Recreates deck effect particles for every active effect whose CardTargeting names one;
        // null, empty or None means no effect.
        List<GameObject> effects = card.GetActiveEffects();
        foreach (GameObject effect in effects)
        {
            CardTargeting ct = effect.GetComponent<CardTargeting>();
            if (ct && ct.DeckEffectorParticles != null && ct.DeckEffectorParticles != string.Empty && ct.DeckEffectorParticles != "None")
            {
                CreateParticleEffect(ct.DeckEffectorParticles);
            }
        }

        // Starts hidden and is shown only when the session's player cannot equip the card.
        if (RequiresHeroIcon)
        {
            RequiresHeroIcon.gameObject.SetActive(false);
            if (Singleton<Session>.Instance && Singleton<Session>.Instance.Player && !Singleton<Session>.Instance.Player.CanEquip(card))
            {
                // A Melee card with neutral element shows one fixed archetype's icon.
                // Otherwise every archetype able to equip the card sets the icon, so the last
                // match in the list wins.
                if (card.archetypeClass == Archetype.Class.Melee && card.CardElement == Card.ECardElement.Neutral)
                {
                    foreach (Archetype arch in Singleton<ArchetypeManager>.Instance.archetypes)
                    {
                        if (arch.archetypeName == "HERO_MIGHT_AIR_PALADIN")
                        {
                            RequiresHeroIcon.sprite = arch.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }
                else
                {
                    foreach (Archetype arch in Singleton<ArchetypeManager>.Instance.archetypes)
                    {
                        if (arch.CanEquip(card))
                        {
                            RequiresHeroIcon.sprite = arch.archetypeIcon;
                            RequiresHeroIcon.gameObject.SetActive(true);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Releases the image if a load was started or an unload is pending. It then marks the state
    /// Unloaded so the pending end-of-frame coroutine on the Session object finds nothing to do.
    /// </summary>
    void OnDestroy()
    {
        if (this.Card != null)
        {
            if (cardImageLoadingState == LoadingState.Loaded
               || cardImageLoadingState == LoadingState.Unloading)
            {
                if (!this.Card.OnDemandIconImage.IsNull)
                {
                    this.Card.OnDemandIconImage.Unload(true);
                }
            }

            cardImageLoadingState = LoadingState.Unloaded;
        }
    }

    /// <summary>
    /// Waits on the Session object for the load to finish. The this != null test uses Unity's
    /// destroyed-object check, so a button destroyed during the load leaves its Icon alone. It
    /// reads the card passed in, not the current Card field.
    /// </summary>
    private IEnumerator LoadCardImageAndSetSprite(IEnumerator load_coroutine, Card card)
    {
        yield return load_coroutine;

        if (this != null && card.OnDemandIconImage.GetReference() != null)
        {
            this.Icon.sprite = card.OnDemandIconImage.GetReference();
            DesaturationHelper.SetDefaultColor(Icon, Color.white);
            DesaturationHelper.UpdateAppearance();
            PostLoadFader = 1f;
        }
    }

    /// <summary>
    /// Does nothing when no highlight is set.
    /// </summary>
    public void DestroyPerkHighlight()
    {
        if (PerkHighlight != null)
        {
            Destroy(PerkHighlight);
        }
    }

    /// <summary>
    /// While true, UpdateAppearance leaves the status icon children alone. ShowPerked sets it and
    /// HidePerked clears it.
    /// </summary>
    bool LockedPerkIcons { get; set; }

    /// <summary>
    /// Activates every ParticleSystemAutoDestroy object under StatusIcons, inactive ones included,
    /// and adds this card and its slot container as scale influencers. Expects the card to have an
    /// owner with a CardUI, which it reads unchecked. Influencers are added again on each call.
    /// </summary>
    public void ShowPerked()
    {
        var pss = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        for (int i = 0; i < pss.Length; i++)
        {
            pss[i].gameObject.SetActive(true);
            ParticleSystemScale psc = pss[i].gameObject.GetComponent<ParticleSystemScale>();
            if (psc == null)
            {
                psc = pss[i].gameObject.AddComponent<ParticleSystemScale>();
            }

            if (psc)
            {
                psc.AddInfluencer(transform);

                CombatantCardUI.CardSlot slot = Card.Owner.CardUI.FindSlot(this.Card);

                if (slot != null && slot.SlotContainer != null)
                {
                    psc.AddInfluencer(slot.SlotContainer.transform);
                }
            }
        }

        LockedPerkIcons = true;
    }

    /// <summary>
    /// Only deactivates the perk particles, so a later ShowPerked can reuse them. Unlocking lets
    /// the next UpdateAppearance rebuild the icons.
    /// </summary>
    public void HidePerked()
    {
        var pss = StatusIcons.GetComponentsInChildren<ParticleSystemAutoDestroy>(true);
        for (int i = 0; i < pss.Length; i++)
        {
            pss[i].gameObject.SetActive(false);
        }

        LockedPerkIcons = false;
    }

    /// <summary>
    /// Unity's null check on Instance makes a destroyed instance count as none.
    /// </summary>
    GameObject GetParticleEffectInstance( string name )
    {
        if ( Particles.ContainsKey( name ) && Particles[name].Instance != null )
        {
            return Particles[name].Instance;
        }

        return null;
    }

    public bool HasParticleEffect( string name )
    {
        return GetParticleEffectInstance( name ) != null;
    }

    /// <summary>
    /// Instantiates the named effect under ParticlePos, or under this card if that is unset, and
    /// returns it. A persistent request for an effect that already has an instance returns null
    /// without creating anything, as do a missing prefab and an unknown name. A non-persistent
    /// request with a prefab creates a new instance and replaces the tracked one, leaving the old
    /// instance untracked.
    /// </summary>
    public GameObject CreateParticleEffect( string name, bool persistent = true, bool use_slot_scale = true )
    {
        // Tap also plays the pick-up sound at the card's position.
        if (name == "Tap")
        {
            AudioSource.PlayClipAtPoint(PickUpSound, transform.position);
        }

        if ( Particles.ContainsKey( name ) )
        {
            if ( Particles[ name ].Instance == null || !persistent )
            {
                if ( Particles[ name ].ParticlePrefab == null )
                {
                    APPDebug.LogError( "Card particle " + name + " has no prefab set" );
                }
                else
                {
                    if (name == "Targeted" || name == "TargetedFriendly")
                    {
                        WantsToShowDeckEffect = true;
                    }

                    Particles[name].Instance = GameObject.Instantiate( Particles[ name ].ParticlePrefab );
                    ParticleSystemScale psc = Particles[name].Instance.GetComponent<ParticleSystemScale>();
                    if ( psc == null )
                    {
                        psc = Particles[ name ].Instance.AddComponent<ParticleSystemScale>();
                    }

                    // Influencers are this card and, when use_slot_scale is true and the card has
                    // an owner with a CardUI, the slot container holding it.
                    if ( psc )
                    {
                        psc.TwoDee = true;
                        psc.AddInfluencer( transform );

                        if (Card && Card.Owner && Card.Owner.CardUI && use_slot_scale)
                        {
                            CombatantCardUI.CardSlot slot = Card.Owner.CardUI.FindSlot(this.Card);
                            if (slot != null && slot.SlotContainer != null)
                            {
                                psc.AddInfluencer(slot.SlotContainer.transform);
                            }
                        }
                    }

                    if (ParticlePos)
                    {
                        // Passing false keeps the prefab's local position, rotation and scale
                        // relative to the new parent.
                        Particles[name].Instance.transform.SetParent(ParticlePos, false);
                    }
                    else
                    {
                        Particles[name].Instance.transform.SetParent(transform, false);
                    }

                    return Particles[ name ].Instance;
                }
            }
        }
        else
        {
            APPDebug.LogError( "Uknown card particle type: " + name );
        }

        return null;
    }

    /// <summary>
    /// Creates the effect, then moves it under the main canvas while keeping its world position,
    /// and stops tracking it. A later create therefore makes a new instance, and
    /// ShutdownParticleEffect no longer reaches this one. Returns null whenever
    /// CreateParticleEffect does, including when a persistent instance already exists.
    /// </summary>
    public GameObject CreateDetatchedParticleEffect( string name, bool persistent = true )
    {
        // Create a particle in 2D
        GameObject instance = CreateParticleEffect( name, persistent );
        if ( instance == null )
        {
            return null;
        }

        // Change the instance to a UI object
        instance.transform.SetParent( Game.Instance.MainCanvas.transform, true );

        if( Particles.ContainsKey( name ) )
        {
            Particles[name].Instance = null;
        }

        return instance;
    }

    /// <summary>
    /// Stops the named effect and forgets its instance. Immediate destroys it at once; otherwise a
    /// ParticleSystemAutoDestroy, added if missing, is told to shut it down. Unknown names and
    /// effects with no instance are ignored.
    /// </summary>
    public void ShutdownParticleEffect( string name, bool immediate = false )
    {
        if( Particles != null && Particles.ContainsKey( name ) && Particles[ name ].Instance != null )
        {
            GameObject instance = Particles[ name ].Instance;
            if ( instance )
            {
                if ( immediate )
                {
                    Destroy( instance.gameObject );
                }
                else
                {
                    ParticleSystemAutoDestroy pp = instance.GetComponent<ParticleSystemAutoDestroy>();

                    if ( pp == null )
                    {
                        pp = instance.AddComponent<ParticleSystemAutoDestroy>();
                        pp.ShutDown();
                    }
                    else
                    {
                        pp.ShutDown();
                    }
                }

                Particles[name].Instance = null;
            }
        }
    }

    public void OnCardPerkedUp()
    {
    }

    public void OnClick()
    {
    }

    /// <summary>
    /// Inspector button that creates the Targeted effect, which also sets WantsToShowDeckEffect.
    /// </summary>
    [Inspect]
    public void Target()
    {
        CreateParticleEffect( "Targeted" );
    }
}
