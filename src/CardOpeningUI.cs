/*
 * Runs the shop pack-opening screen: OpenCards or OpenMaterials stores a pack's contents and sends
 * "Activate" to a sibling StateMachine, and OnStateMachineStateChange reacts to each transition.
 * On entering "OpenPack" the closed pack is shown; on "OpenPack" to "ShowCards" every item is
 * built face down in a CardContainer, registered with RevealHelper, and fanned into an arc. Each
 * reveal flips one item and lowers CardsToReveal. Once that count reaches zero, Update sends
 * onboarding events and animates any queued "pack_purchase" bonus rewards. CloseCardOpening
 * deactivates only after both the cards and the bonus animation are done.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using AdvancedInspector;
using TMPro;

/// <summary>
/// The state names used throughout are the strings "Inactive", "OpenPack", "ShowCards" and
/// "CardDetails"; they must match the states on the StateMachine component.
/// </summary>
public class CardOpeningUI : Singleton<CardOpeningUI>
{
    // Card spread 
    public float ActionCardScale = 1.15f;
    public float PackSpreadTime = 0.3f;
    /// <summary>
    /// Vertical offset between the centre card and the end cards of a five-card spread; it is
    /// multiplied by the card count divided by five, so smaller packs get a flatter arc.
    /// </summary>
    public float ArcHeight = 200f;
    /// <summary>
    /// Full tilt span of the fan: the first and last cards are rotated by minus and plus half of
    /// this value, for example -22.5 and 22.5 degrees at 45.
    /// </summary>
    public float MaxArcAngle = 45f;

    private StateMachine _SM;
    public StateMachine SM { get { return _SM; } }

    public GameObject CardOpeningScreens;
    public GameObject Background;

    public GameObject PackBackgroundEffectPrefab;
    private GameObject PackBackgroundEffect;

    public GameObject PackScreen;
    public Image CardPackImage;

    public GameObject CardsScreen;
    public GameObject CardLayout;

    public GameObject swipeToReveal;
    public GameObject tapToContinue;

    public GameObject materialPrefab;

    public CardRevealHelper RevealHelper;

	public TextMeshProUGUI openPackText;
	public TextMeshProUGUI BonusItemsTitle;
	public RewardCollection rewardCollection;
    public float PerRewardDelay;
    public float RewardAppearTime;
    public AudioSource RewardAudio;
    public GameObject PackOpenForegroundEffectPrefab;
    private GameObject PackOpenForegroundEffect;
    public GameObject PackOpenBackgroundEffectPrefab;
    private GameObject PackOpenBackgroundEffect;
    /// <summary>
    /// Indexed by casting each item's rarity enum to int; an entry left null means that rarity gets
    /// no glow effect when flipped.
    /// </summary>
    [Collection(typeof(Card.ECardRarity))]
    public List<GameObject> RarityGlowPrefabs;

    /// <summary>
    /// These hold the caller's own list references and are drained with RemoveAt while the cards
    /// are built, so the lists passed to OpenCards end up empty.
    /// </summary>
    private List<Card> CardsInPack;
    private List<KeyValuePair<FeederCard, int>> feederCardsInPack;
    private Dictionary<CraftingMaterial, int> materialsInPack;
    private List<Wildcard> wildcardsInPack;
    private BaseShopPack Pack;

    public bool RewardsToShow { get; set; }
    public bool FragmentsReceived { get; set; }
    /// <summary>
    /// Number of bonus-reward animations still running; CloseCardOpening refuses to close until it
    /// is back to zero.
    /// </summary>
    private int RewardsToReveal { get; set; }

    /// <summary>
    /// Raised by each Create call and lowered by each FlipCard, so it counts items still face down;
    /// a feeder stack counts as one item.
    /// </summary>
    private int CardsToReveal;


    /// <summary>
    /// Set when the opened pack holds a legendary card, and cleared once the matching onboarding
    /// event has been sent.
    /// </summary>
    private bool SSRAwarded { get; set; }

    private ActivationController activation = new ActivationController();

    protected override void Awake()
    {
        base.Awake();

        _SM = GetComponent<StateMachine>();

        // Each rule is re-evaluated on every activation.Update and turns its object on or off to
        // match the current state.
        activation.Add(CardOpeningScreens, () => { return _SM.CurrentState != "Inactive"; });
        activation.Add(PackScreen, () => { return _SM.CurrentState == "OpenPack"; });
        activation.Add(CardsScreen, () => { return _SM.CurrentState == "ShowCards" || _SM.CurrentState == "CardDetails"; });
        activation.Add(swipeToReveal, () => { return _SM.CurrentState == "ShowCards" && !AllCardsRevealed(); });
        activation.Add(tapToContinue, () => { return _SM.CurrentState == "ShowCards" && AllCardsRevealed();  });

        // Activation rules are only applied when a FrontEnd or Game instance exists.
        if (Singleton<FrontEnd>.Instance  || Game.Instance)
        {
            activation.Update();
        }
    }

    private void Start()
    {
        // Registered here rather than in Awake; the rule reads ShopUI's gacha box so the backdrop
        // also stays on while that box shows a reward, even with this screen inactive.
        activation.Add(Background, () => { return (_SM.CurrentState != "Inactive") || Singleton<ShopUI>.Instance.gachaBoxUI.IsShowingReward(); });

        if (Singleton<FrontEnd>.Instance || Game.Instance)
        {
            activation.Update();
        }
    }

    void Update()
    {
        if (Singleton<FrontEnd>.Instance || Game.Instance)
        {
            activation.Update();
        }

        // This condition stays true for every frame after the last flip until the state changes,
        // so the events below are sent on each such frame, while the one-time parts are guarded by
        // their own flags.
        if (_SM.CurrentState == "ShowCards" &&
            AllCardsRevealed())
        {
            Onboarding.OnboardingManager.Instance.SendEvent("AllCardsRevealed");

            // Sent once per pack; the flag is cleared right after sending.
            if(SSRAwarded)
            {
                Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");

                SSRAwarded = false;
            }


            // RewardsToShow is cleared at the end of this block, so the bonus reveal runs only
            // once per pack opening.
            if (RewardsToShow)
            {
                Onboarding.OnboardingManager.Instance.SendEvent("ShopRewards");

                // Moves the card fan up to make room for the rewards; when the tween ends, iTween
                // calls BonusItemsRevealed on this object, which brings RewardsToReveal back down.
                iTween.MoveTo(CardLayout.gameObject, iTween.Hash("position", new Vector3(0, 250, 0), "islocal", true, "easetype", iTween.EaseType.easeOutQuad, "oncomplete", "BonusItemsRevealed", "oncompletetarget", this.gameObject, "time", 0.55f));

                BonusItemsTitle.gameObject.SetActive(true);
                // The title starts at zero scale and pops to full size after a 0.3 second delay,
                // overlapping the fan's 0.55 second move.
                BonusItemsTitle.transform.localScale = new Vector3(0, 0, 1);
                iTween.ScaleTo(BonusItemsTitle.gameObject, iTween.Hash("scale", new Vector3(1, 1, 1), "easetype", iTween.EaseType.easeOutBack, "delay", 0.3f, "time", 0.2f));

                // All reward kinds are read under the same "pack_purchase" tag and are then
                // cleared below, so the same rewards are not shown again on the next opening.
                var rewards = Singleton<ReceivedRewardsManager>.Instance.GetRewards(new List<string>() { "pack_purchase" });
                var cardRewards = Singleton<ReceivedRewardsManager>.Instance.GetCardRewards(new List<string>() { "pack_purchase" });
                var feederCardRewards = Singleton<ReceivedRewardsManager>.Instance.GetFeederCardRewards(new List<string>() { "pack_purchase" });
                var craftingRewards = Singleton<ReceivedRewardsManager>.Instance.GetCraftingMaterialRewards(new List<string>() { "pack_purchase" });
                var ptRewards = Singleton<ReceivedRewardsManager>.Instance.GetPremiumTimeRewards(new List<string>() { "pack_purchase" });

                rewardCollection.Initialise(rewards, feeder_card_rewards: feederCardRewards, crafting_material_rewards: craftingRewards, card_rewards: cardRewards, premium_time_item_rewards: ptRewards);
                rewardCollection.Layout();
                rewardCollection.Reveal(RewardAppearTime, PerRewardDelay, RewardAudio, rewardCollection.transform.parent, () => { });

                Singleton<ReceivedRewardsManager>.Instance.Clear("pack_purchase");

                if(FragmentsReceived)
                {
                    Onboarding.OnboardingManager.Instance.SendEvent("FragmentsIntro1");
                }

                RewardsToShow = false;
                FragmentsReceived = false;
            }

        }
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Leaving "ShowCards", whether into details or out of the screen, destroys the pack-open
        // effects created on entry.
        if(change.From == "ShowCards")
        {
            if (PackOpenForegroundEffect)
            {
                Destroy(PackOpenForegroundEffect);
            }
            if (PackOpenBackgroundEffect)
            {
                Destroy(PackOpenBackgroundEffect);
            }
        }

        if (Singleton<FrontEnd>.Instance || Game.Instance)
        {
            activation.Update();
        }

        APPDebug.Log(string.Format("CardOpening [{0}] : {1} > {2}", change.EventTrigger, change.From, change.To));

        if (change.To == "OpenPack")
        {
            Singleton<FrontEnd>.Instance.FlashWhite();

            CreateBackgroundEffect();

            // Falls back to ShopUI's sprite table, indexed by the pack's SpriteType, when the pack
            // has no sprite reference of its own.
            CardPackImage.sprite = Pack.sprite.IsNull ? Singleton<ShopUI>.Instance.PackSprites[(int)Pack.SpriteType] : Pack.sprite.GetReference();
      
            // Packs carrying a ShopHeroCardPack component get the open-cards prompt; every other
            // pack gets the open-materials prompt.
            if(Pack.GetComponent<ShopHeroCardPack>() != null)
            {
				openPackText.text = "CARD_OPENING_OPEN_CARDS".Localise();
            }
            else
			{
				openPackText.text = "CARD_OPENING_OPEN_MATERIALS".Localise();
            }
        }

        // The fan is only built on the step out of "OpenPack"; returning to "ShowCards" from the
        // details view skips all of this.
        if (change.To == "ShowCards" && change.From == "OpenPack")
        {
            // Reset before the Create calls below, since each of them increments the counter.
            CardsToReveal = 0;
            if(RewardsToShow)
            {
                // Counts the bonus-reward tween that Update will start once every card is flipped.
                RewardsToReveal++;
            }

            RevealHelper.Clear();

            Singleton<FrontEnd>.Instance.FlashWhite();

            ShutdownBackgroundEffect();

            // Only the main card list is checked for legendaries, and only one hit is needed to
            // set the flag.
            foreach(var card in CardsInPack)
            {
                if(card.IsLegendary())
                {
                    SSRAwarded = true;
                    break;
                }
            }

            var cards = new List<GameObject>();

            if (Pack.GetComponent<BaseShopPack>() != null)
            {
                // Interleaves the three lists. While both cards and feeders remain, each step
                // picks either one at a coin flip; once feeders run out, the remaining cards
                // follow in order; wildcards are only taken once both other lists are empty, so
                // they always come last.
                while(CardsInPack.Count > 0 || feederCardsInPack.Count > 0 || wildcardsInPack.Count > 0)
                {
                    if(CardsInPack.Count > 0 && (UnityEngine.Random.Range(0, 2) == 0 || feederCardsInPack.Count <= 0))
                    {
                        cards.Add(CreateCard(CardsInPack[0]));
                        CardsInPack.RemoveAt(0);
                    }
                    else if(feederCardsInPack.Count > 0)
                    {
                        var reward = feederCardsInPack[0];
                        cards.Add(CreateCard(reward.Key, reward.Value));
                        feederCardsInPack.RemoveAt(0);
                    }
                    else
                    {
                        cards.Add(CreateCard(wildcardsInPack[0]));
                        wildcardsInPack.RemoveAt(0);
                    }
                }
            }
            else
            {
                // Expands the counts into one entry per unit, for example {A:2, B:1} becomes [A,
                // A, B]. Items are then drawn at random without replacement, which shuffles the
                // reveal order.
                var flat_mat_list = new List<CraftingMaterial>();
                foreach(var mat in materialsInPack.Keys)
                {
                    for(int i = 0; i < materialsInPack[mat]; i++)
                    {
                        flat_mat_list.Add(mat);
                    }
                }

                while (flat_mat_list.Count > 0)
                {
                    var index = UnityEngine.Random.Range(0, flat_mat_list.Count);
                    cards.Add(CreateMaterial(flat_mat_list[index]));
                    flat_mat_list.RemoveAt(index);
                }
            }

            // A background click only closes the screen once CloseCardOpening's conditions hold.
            RevealHelper.OnClickBG = CloseCardOpening;


            var layoutTR = CardLayout.transform as RectTransform;

            // Five cards fill the layout width minus 400 units; fewer cards shrink both the width
            // and the arc height in proportion.
            float totalRatio = (float)cards.Count / 5f;
            float totalWidth = (layoutTR.rect.width - 400f) * totalRatio;

            layoutTR.localPosition = Vector3.zero;


            for (int i = 0; i < cards.Count; i++)
            {
                cards[i].transform.localPosition = Vector3.zero;

                // Every Create method returns an object whose parent is its CardContainer, so it
                // is the container that gets moved and rotated here.
                var slot = cards[i].transform.parent.gameObject;

                slot.transform.localPosition = Vector3.zero;

                // r runs from 0 to 1 across the cards and is then shifted to the range -0.5 to
                // 0.5; a single card gets 0, which is shifted to -0.5, so x and angle are forced
                // to 0 for that case.
                float r = cards.Count == 1 ? 0f : (float)i / (float)(cards.Count - 1);
                float w = r;
                r -= 0.5f;

                float x = cards.Count == 1 ? 0f : r * totalWidth;
                // cos(r*PI) is 1 at the centre and 0 at either end, so y goes from 0.5 at the
                // centre to -0.5 at the ends. With five cards, a width of 1400 and the defaults,
                // the first card goes to (-500, -100) at -22.5 degrees and the middle card to (0,
                // 100) at 0 degrees.
                float y = Mathf.Cos((r) * Mathf.PI) - 0.5f;

                iTween.MoveTo(slot, iTween.Hash("position", new Vector3(x, y * ArcHeight * totalRatio, 0), "islocal", true, "easetype", iTween.EaseType.easeInOutSine, "time", PackSpreadTime));

                float angle = cards.Count == 1 ? 0f : MaxArcAngle * r;

                // The rotation is applied at once, while the position tweens over PackSpreadTime.
                slot.transform.localRotation = Quaternion.Euler(0, 0, angle);
            }

            // Effects are optional; when a prefab is unassigned, no effect is spawned.
            if (PackOpenForegroundEffectPrefab)
            {
                PackOpenForegroundEffect = Instantiate(PackOpenForegroundEffectPrefab);
                PackOpenForegroundEffect.transform.SetParent(transform, false);
            }

            if (PackOpenBackgroundEffectPrefab)
            {
                PackOpenBackgroundEffect = Instantiate(PackOpenBackgroundEffectPrefab);
                PackOpenBackgroundEffect.transform.SetParent(Background.transform, false);
            }

            Onboarding.OnboardingManager.Instance.SendEvent("PackOpened");
        }

        // Transitions with an empty From are skipped, so the closed event is only sent when the
        // screen really closes.
        if(change.To == "Inactive" && change.From != string.Empty)
        {
            Onboarding.OnboardingManager.Instance.SendEvent("CardOpeningUIClosed");
        }
    }

    private void CreateBackgroundEffect()
    {
        PackBackgroundEffect = Instantiate(PackBackgroundEffectPrefab);
        PackBackgroundEffect.transform.SetParent(Background.transform, false);
    }

    private void ShutdownBackgroundEffect()
    {
        if (PackBackgroundEffect)
        {
            // The particle auto-destroy component, if present, is told to shut down before the
            // object itself is destroyed.
            var psad = PackBackgroundEffect.GetComponent<ParticleSystemAutoDestroy>();
            if (psad)
            {
                psad.ShutDown();
            }

            Destroy(PackBackgroundEffect);
        }
    }

    void CreateForegroundEffect(GameObject parent, GameObject effect_prefab)
    {
        var fxgo = Instantiate(effect_prefab); ;
        fxgo.transform.SetParent(parent.transform, false);

        // Both the button and its parent are added as scale influencers, so the parent passed in
        // must itself have a parent.
        var ps = fxgo.AddComponent<ParticleSystemScale>();
        ps.AddInfluencer(parent.transform);
        ps.AddInfluencer(parent.transform.parent.transform);
    }

    GameObject CreateMaterial(CraftingMaterial material)
    {
        CardsToReveal++;
        var cardcopy_go = Instantiate(materialPrefab);

        // Wraps the item in a new container so the spread loop can move and tilt the container
        // without touching the item's own flip rotation.
        var holder_go = new GameObject("CardContainer");
        cardcopy_go.transform.SetParent(holder_go.transform, false);

        holder_go.transform.SetParent(CardLayout.transform, false);

        var mat_button = cardcopy_go.GetComponent<CraftingMaterialButton>();
        
        mat_button.Material = material;

        // Shown when RevealHelper uses the item's second callback: a message box with the
        // localised name and use of the material type, left blank for any type not listed in the
        // switch.
        var lockedCallback = new Action(() =>
            {
                string type = string.Empty;
                string use = string.Empty;

                switch(material.materialType)
                {
                    case CraftingMaterial.MaterialType.HeroCrystal:
                        type = "INVENTORY_HERO_CRYSTAL".Localise();
                        use = "INVENTORY_HERO_CRYSTAL_USE".Localise();
                        break;

                    case CraftingMaterial.MaterialType.HeroRune:
                        type = "INVENTORY_HERO_RUNE".Localise();
                        use = "INVENTORY_HERO_RUNE_USE".Localise();
                        break;

                    case CraftingMaterial.MaterialType.EvolutionMaterial:
                        type = "INVENTORY_EVO_MATERIAL".Localise();
                        use = "INVENTORY_EVO_MATERIAL_USE".Localise();
                        break;
                }

                var msg = string.Format("{0}\n{1}", type, use);

                Singleton<MessageBoxManager>.Instance.Enqueue(msg, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            });

        // Turned 180 degrees about Y with the front hidden and the back shown, so it starts face
        // down until FlipCard rotates it back to 0.
        cardcopy_go.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
        mat_button.FrontCanvas.alpha = 0;
        mat_button.Back.SetActive(true);

        RevealHelper.AddItem(cardcopy_go.transform as RectTransform,
            () => {
                FlipCard(mat_button);
            }, 
            lockedCallback);

        return cardcopy_go;
    }

    GameObject CreateCard(FeederCard card, int quantity = 1)
    {
        CardsToReveal++;

        var holder_go = new GameObject("CardContainer");
        holder_go.transform.SetParent(CardLayout.transform, false);

        var cards = new List<FeederCardButton>();

        // Copies of a feeder card stack diagonally up to 40 units apart; three copies sit at
        // offsets (0,0), (20,-20) and (40,-40).
        float spread = 40;

        // quantity must be at least 1, because cards[0] is read after the loop.
        for (int i = 0; i < quantity; i++)
        {
            float r = quantity == 1 ? 0f : (float)i / (float)(quantity - 1);

            var slot_go = Instantiate(Singleton<Globals>.Instance.feederCardPrefab);
            var cardcopy_go = Instantiate(card.gameObject);

            cardcopy_go.transform.SetParent(slot_go.transform);

            slot_go.transform.SetParent(holder_go.transform, false);
            slot_go.transform.localPosition = Vector3.Lerp(Vector3.zero, new Vector3(spread, -spread, 0), r);

            var cardcopy = slot_go.GetComponent<FeederCardButton>();
            cardcopy.Card = cardcopy_go.GetComponent<FeederCard>();
            cardcopy.GetComponent<Button>().onClick.RemoveAllListeners();
            slot_go.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
            cardcopy.FrontCanvas.alpha = 0;
            cardcopy.Back.SetActive(true);

            cards.Add(cardcopy);
        }

        // Only the first copy is registered with RevealHelper. Its reveal fully flips that copy,
        // with effects and one counter decrement, and just rotates the other copies face up.
        RevealHelper.AddItem(cards[0].transform as RectTransform, 
            () => {
                for (int i = 0; i < cards.Count; i++ )
                {
                    if(i == 0)
                    {
                        FlipCard(cards[i]);
                    }
                    else
                    {
                        cards[i].RotateTo(0);
                    }
                }
            }, 
            ShowFeederCardDetails);

        // Returns the first copy's slot, whose parent is the container the spread loop moves.
        return cards[0].gameObject;
    }

    GameObject CreateCard(Card card)
    {
        CardsToReveal++;

        var slot_go = Instantiate(Singleton<Globals>.Instance.cardPrefab);
        var cardcopy_go = Instantiate(card.gameObject);

        cardcopy_go.transform.SetParent(slot_go.transform);
        var cardcopy = cardcopy_go.GetComponent<Card>();
        // The card's own effect objects are switched off on the copy so they do not play on the
        // opening screen.
        var effects = cardcopy_go.GetComponentsInChildren<CardEffectBase>();

        foreach(var e in effects)
        {
            e.gameObject.SetActive(false);
        }

        var holder_go = new GameObject("CardContainer");

        slot_go.transform.SetParent(holder_go.transform, false);
        holder_go.transform.SetParent(CardLayout.transform, false);

        slot_go.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);

        var cardcopy_button = slot_go.GetComponent<CardButton>();
        cardcopy_button.SetCard(cardcopy);
        // The existing click listeners are cleared so that tapping goes through RevealHelper's
        // reveal and details callbacks instead.
        cardcopy_button.GetComponent<Button>().onClick.RemoveAllListeners();
        cardcopy_button.MasterGroup.alpha = 0;
        cardcopy_button.Back.SetActive(true);

        RevealHelper.AddItem(slot_go.transform as RectTransform,
            () => {
                FlipCard(cardcopy_button);
            },
            () => {
                ShowCardDetails(cardcopy);
            });

        return slot_go;
    }

    GameObject CreateCard(Wildcard card)
    {
        CardsToReveal++;
        var rewardUIPrefab = Singleton<Globals>.Instance.wildcardPrefab;
        var rewardCopyUI = Instantiate(rewardUIPrefab);
        var rewardCopyObject = Instantiate(card.gameObject);
        rewardCopyObject.transform.SetParent(rewardCopyUI.transform);
        RewardUI rewardUI = rewardCopyUI.GetComponent<RewardUI>();
        rewardUI.SetQuantityActive(false);
        Wildcard wildcardCopy = rewardCopyObject.GetComponent<Wildcard>();

        var holder_go = new GameObject("CardContainer");
        rewardCopyUI.transform.SetParent(holder_go.transform, false);
        holder_go.transform.SetParent(CardLayout.transform, false);

        // Here the face-down rotation is set on the inner WildcardButton, not on the reward UI
        // root that is registered and returned.
        WildcardButton wildcardButton = rewardCopyUI.GetComponentInChildren<WildcardButton>();

        wildcardButton.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
        wildcardButton.Card = wildcardCopy;
        wildcardButton.GetComponent<Button>().onClick.RemoveAllListeners();

        RevealHelper.AddItem(rewardCopyUI.transform as RectTransform,
            () => {
                FlipCard(wildcardButton);
            }, 
            () => {});   // We don't have a message box explaining how to use wildcards.

        return rewardCopyUI;
    }

    void FlipCard(CardButton card_button)
    {
        // Only main cards send this onboarding event and get the ActionCardScale pop; the other
        // FlipCard overloads only rotate the item and add effects.
        Onboarding.OnboardingManager.Instance.SendEvent("ActionCardOpened");
        CardsToReveal--;
        card_button.RotateTo(0, 0, false);
        iTween.ScaleTo(card_button.gameObject, iTween.Hash("scale", Vector3.one * ActionCardScale, "time", 0.5f, "easetype", iTween.EaseType.easeOutBack));

        CreateForegroundEffect(card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);
        // The flip effect is always added; the rarity glow is added only when a prefab is set for
        // that rarity.
        if (RarityGlowPrefabs[(int)card_button.Card.CardRarity])
        {
            CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.CardRarity]);
        }
    }

    void FlipCard(FeederCardButton card_button)
    {
        CardsToReveal--;
        card_button.RotateTo(0);

        CreateForegroundEffect(card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);
        if (RarityGlowPrefabs[(int)card_button.Card.FeederRarity])
        {
            CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.FeederRarity]);
        }
    }

    void FlipCard(CraftingMaterialButton mat_button)
    {
        CardsToReveal--;
        mat_button.RotateTo(0);

        CreateForegroundEffect(mat_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);
        if (RarityGlowPrefabs[(int)mat_button.Material.rarity])
        {
            CreateForegroundEffect(mat_button.gameObject, RarityGlowPrefabs[(int)mat_button.Material.rarity]);
        }
    }

    void FlipCard(WildcardButton card_button)
    {
        CardsToReveal--;
        card_button.RotateTo(0);

        CreateForegroundEffect(card_button.gameObject, Singleton<Globals>.Instance.cardFlipEffect);
        if (RarityGlowPrefabs[(int)card_button.Card.rarity])
        {
            CreateForegroundEffect(card_button.gameObject, RarityGlowPrefabs[(int)card_button.Card.rarity]);
        }
    }

    void BonusItemsRevealed()
    {
        // Called through iTween's oncomplete from the fan move started in Update.
        RewardsToReveal--;
    }

    void CloseCardOpening()
    {
        // Requires the fan, every flip and the bonus-reward tween to be finished; until then,
        // background clicks do nothing.
        if ( _SM.CurrentState == "ShowCards" && 
                AllCardsRevealed() &&
                RewardsToReveal == 0)
        {
            _SM.SendEvent("Deactivate");
        }
    }

    void ShowCardDetails(Card card)
    {
        // Moves the state to "CardDetails", which keeps CardsScreen active and turns off the swipe
        // and tap prompts.
        _SM.SendEvent("Details");

        var fullDetails = Instantiate(Singleton<Globals>.Instance.cardDetailsWindow);
        fullDetails.transform.SetParent(CardsScreen.transform, false);

        var carddetails = fullDetails.GetComponent<CardDetails>();
        carddetails.detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        carddetails.Card = card;

        
        // The window can be closed by its back button, its tap-to-continue button or its onClose
        // action from ButtonInputManager; each one sends "CloseDetails" and destroys the window.
        var backbutton = fullDetails.GetComponent<Button>();
        ((UnityEngine.Events.UnityEvent)backbutton.onClick).AddListener(() => { _SM.SendEvent("CloseDetails"); Destroy(fullDetails); });

        var tapbutton = fullDetails.GetComponent<CardDetails>().tapToContinue;
        ((UnityEngine.Events.UnityEvent)tapbutton.onClick).AddListener(() =>
        {
            _SM.SendEvent("CloseDetails");
            Destroy(fullDetails);
        });

        Singleton<ButtonInputManager>.Instance.AddUIToClose(fullDetails.GetComponent<CardDetails>());

        fullDetails.GetComponent<CardDetails>().onClose = new Action(() => { _SM.SendEvent("CloseDetails"); Destroy(fullDetails); });

        // The window is first parented under CardsScreen and then moved to the FrontEnd overlay
        // canvas, so it is drawn above the pack screen.
        fullDetails.transform.SetParent(Singleton<FrontEnd>.Instance.OverlayCanvas.transform, false);
    }

    void ShowFeederCardDetails()
    {
        var str = "INVENTORY_FEEDER_CARD".Localise();
        var use = "INVENTORY_FEEDER_CARD_USE".Localise();

        var msg = string.Format("{0}\n{1}", str, use);

        Singleton<MessageBoxManager>.Instance.Enqueue(msg, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
    }

    public void OpenMaterials(BaseShopPack pack, Dictionary<CraftingMaterial, int> materials)
    {
        // Reset reward stuff
        RewardsToShow = false;
        FragmentsReceived = false;
        rewardCollection.Clear();
        BonusItemsTitle.gameObject.SetActive(false);

        // Clears the items from the previous opening; Unity's Destroy is deferred to the end of
        // the frame, so the children are still present during this loop.
        foreach (var card in CardLayout.transform)
        {
            Destroy(((Transform)card).gameObject);
        }

        materialsInPack = materials;
        Pack = pack;
        // The "Activate" transition runs OnStateMachineStateChange, which uses Pack and the stored
        // contents, so both are set before this call.
        _SM.SendEvent("Activate");
    }

    public void OpenCards(BaseShopPack pack, List<Card> cards, List<KeyValuePair<FeederCard, int>> feeder_cards, List<Wildcard> wildcards)
    {
        // Reset reward stuff
        RewardsToShow = false;
        FragmentsReceived = false;
        rewardCollection.Clear();
        BonusItemsTitle.gameObject.SetActive(false);

        foreach (var card in CardLayout.transform)
        {
            Destroy(((Transform)card).gameObject);
        }

        // The lists are kept by reference and used up when the "ShowCards" transition builds the
        // fan.
        CardsInPack = cards;
        feederCardsInPack = feeder_cards;
        wildcardsInPack = wildcards;
        Pack = pack;
        _SM.SendEvent("Activate");


    }

    bool AllCardsRevealed()
    {
        // Uses "less than or equal" rather than equality, so a count below zero also counts as all
        // revealed.
        return CardsToReveal <= 0;
    }

    public static bool IsActive()
    {
        // Static check that also handles a missing instance, for code that has no reference to
        // this screen.
        return Singleton<CardOpeningUI>.Instance != null &&
        Singleton<CardOpeningUI>.Instance.IsInstanceActive();
    }

    bool IsInstanceActive()
    {
        return _SM.CurrentState != "Inactive";
    }
}
