/*
 * Displays one special offer and runs its lifecycle through the attached StateMachine. Activate
 * stores the offer and fills the archetype-reward widgets. It also starts a coroutine that shows
 * the connecting indicator while card icons load, then sends "Activate". OnStateMachineStateChange
 * builds the card, wildcard, feeder, material, text, price and buy-button content on entering
 * Active. On Active to Inactive it unloads card icons, clears containers and asks
 * SpecialOfferController to destroy the screen. Update re-evaluates visibility rules, sends
 * "Deactivate" once Shop no longer lists the offer, fades in streamed material images and shows
 * the remaining time.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UI = UnityEngine.UI;

public class SpecialOfferUI : MonoBehaviour
{
    /// <summary>
    /// Null until Activate receives an offer; every visibility condition registered in Awake checks
    /// it first, so nothing offer-specific shows without one.
    /// </summary>
    SpecialOffer SpecialOffer { get; set; }

    public GameObject ui;

    public TextMeshProUGUI title;
    public TextMeshProUGUI subTitle;
    public TextMeshProUGUI timeLeft;
    public GameObject offerEnds;
    public UI.Text price;
    public List<GameObject> cardContainers;
    public TextMeshProUGUI cardsText;
    public GameObject cardPrefab;

    public List<GameObject> feederCardContainers;
    public TextMeshProUGUI feederCardsText;
    public GameObject feederCardPrefab;

    public GameObject firstWildcardContainer;
    public GameObject secondWildcardContainer;
    public TextMeshProUGUI wildcardText;
    public GameObject wildcardPrefab;

    public List<UI.Image> materialImages;
    public TextMeshProUGUI materialsText;

    public TextMeshProUGUI gemsText;
    public TextMeshProUGUI goldText;

    public UI.Button buyButton;
    public GameObject detailsWindow;

    public UI.Image hero1;
    public UI.Image hero2;

    public GameObject badge;
    public TextMeshProUGUI badgeText;

    public UI.Image classIconLeft;
    public UI.Image classIconRight;

    /// <summary>
    /// Each Add pairs a GameObject with a condition; activation.Update runs on every frame and on
    /// each state change, so the conditions are re-evaluated against current fields rather than
    /// their values at registration.
    /// </summary>
    ActivationController activation = new ActivationController();

    void Awake()
    {
        SpecialOffer = null;

        activation.Add(ui, () => GetComponent<StateMachine>().CurrentState != "Inactive");

        if (hero2 != null)
        {
            // The second hero needs two archetypes and the first needs one; both stay hidden for
            // archetype-reward offers because the lambdas read isArchetypeOffer each time they are
            // evaluated.
            activation.Add(hero2.gameObject, () => SpecialOffer != null && SpecialOffer.archetypes.Count > 1 && !isArchetypeOffer);
        }
        if (hero1 != null)
        {
            activation.Add(hero1.gameObject, () => SpecialOffer != null && SpecialOffer.archetypes.Count > 0 && !isArchetypeOffer);
        }

        if (offerEnds != null)
        {
            activation.Add(offerEnds, () => SpecialOffer != null && SpecialOffer.Expires);
        }

        if (classIconLeft != null)
        {
            activation.Add(classIconLeft.gameObject, () => { return SpecialOffer != null && SpecialOffer.classOffer; });
        }
        if (classIconRight != null)
        {
            activation.Add(classIconRight.gameObject, () => { return SpecialOffer != null && SpecialOffer.classOffer; });
        }
    }

    /// <summary>
    /// Set by Activate when the offer carries an ArchetypeReward component; read lazily by the hero
    /// visibility conditions.
    /// </summary>
    bool isArchetypeOffer = false;

    /// <summary>
    /// Material-image streamers whose sprite is not yet shown; UpdateMaterialImages drops each one
    /// once it is ready.
    /// </summary>
    List<SpriteStreamer> streamers = new List<SpriteStreamer>();

    public GameObject archetypeContainer;
    public UI.Image archetypeRewardImage;
    public TextMeshProUGUI archetypeRewardTitle;
    public TextMeshProUGUI archetypeRewardSpeech;
    public GameObject whenInTavernContainer;
    public TextMeshProUGUI whenInTavernTime;

    public void Activate (SpecialOffer o)
    {
        SpecialOffer = o;
        if (SpecialOffer == null)
        {
            return;
        }
        // StartCoroutine runs PreloadAndActivate up to its first yield before returning, so that
        // much happens before the archetype fields below are set.
        StartCoroutine(PreloadAndActivate());

        isArchetypeOffer = false;
        // The presence of an ArchetypeReward component on the offer selects the archetype layout
        // and hides the hero images.
        ArchetypeReward rewards = o.GetComponent<ArchetypeReward>();
        if (rewards)
        {
            if (archetypeContainer != null)
            {
                archetypeContainer.SetActive(true);
            }

            if (rewards.archetype && rewards.archetype.hasStartDate)
            {
                if (whenInTavernContainer != null)
                {
                    whenInTavernContainer.SetActive(true);
                }
                if (whenInTavernTime != null)
                {
                    // The start date fills {0} of the localised text; in a custom format string
                    // "/" is replaced by the current culture's date separator.
                    whenInTavernTime.text = string.Format(SpecialOffer.whenInTavernTime.Localise(), rewards.archetype.startDate.ToString("MM/dd/yyyy"));
                }
            }
            else
            {
                if (whenInTavernContainer != null)
                {
                    whenInTavernContainer.SetActive(false);
                }
            }

            if (archetypeRewardImage != null)
            {
                archetypeRewardImage.sprite = rewards.archetype.archetypeBodyIcon;
            }
            if (archetypeRewardTitle != null)
            {
                archetypeRewardTitle.text = SpecialOffer.archetypeRewardTitle.Localise();
            }
            if (archetypeRewardSpeech != null)
            {
                archetypeRewardSpeech.text = SpecialOffer.archetypeRewardSpeech.Localise();
            }

            // Set last so the hero conditions hide hero1 and hero2 for this offer from the next
            // activation.Update on.
            isArchetypeOffer = true;
        }
        else
        {
            if (archetypeContainer != null)
            {
                archetypeContainer.SetActive(false);
            }
            if (whenInTavernContainer != null)
            {
                whenInTavernContainer.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Any state other than "Inactive" counts, including a state entered before the preload has
    /// finished.
    /// </summary>
    public bool IsActive()
    {
        return GetComponent<StateMachine>().CurrentState != "Inactive";
    }


    /// <summary>
    /// Push and Pop bracket the preload, so the connecting indicator stays up while each card's
    /// icon loads. The loads run one after another, since each yield waits for the nested
    /// coroutine. With no cards the loop is skipped and "Activate" is sent in the same call.
    /// </summary>
    IEnumerator PreloadAndActivate()
    {
        Singleton<ConnectingUI>.Instance.Push();

        foreach (var c in SpecialOffer.Cards)
        {
            yield return StartCoroutine(c.OnDemandIconImage.Load(this));
        }

        Singleton<ConnectingUI>.Instance.Pop();

        GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void Deactivate ()
    {
        GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    /// <summary>
    /// Every close path, whether the window's own button, tap-to-continue, or onClose through
    /// ButtonInputManager, destroys the same instance, so whichever fires first removes the window.
    /// </summary>
    void ShowCardDetails(Card card)
    {
        GameObject go = Instantiate(detailsWindow);
        go.transform.SetParent(ui.transform, false);
        go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        go.GetComponent<CardDetails>().Card = card;
        go.GetComponent<UI.Button>().onClick.AddListener(() =>
        {
            Destroy(go);
        });
        go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() =>
        {
            Destroy(go);
        });
        Singleton<ButtonInputManager>.Instance.AddUIToClose(go.GetComponent<CardDetails>());
        go.GetComponent<CardDetails>().onClose = () =>
        {
            Destroy(go);
        };
    }

    /// <summary>
    /// activation.Update runs first so visibility follows the new state before any content is
    /// built.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();
        if (change.To == "Active")
        {
            if (SpecialOffer.classOffer)
            {
                if (classIconLeft != null)
                {
                    // The badge list is indexed by the archetypeClass enum value, so its order
                    // must match that enum.
                    classIconLeft.sprite = Singleton<Shop>.Instance.specialOfferClassBadges[(int)SpecialOffer.archetypeClass];
                }
                if (classIconRight != null)
                {
                    classIconRight.sprite = Singleton<Shop>.Instance.specialOfferClassBadges[(int)SpecialOffer.archetypeClass];
                }
            }
            // An OfferContentUI component takes over all content layout; without one, the fields
            // of this class are filled by hand below.
            if (GetComponent<OfferContentUI>() != null)
            {
                Dictionary<Card, int> cards;
                Dictionary<FeederCard, int> feederCards;
                Dictionary<CraftingMaterial, int> materials;
                Dictionary<Wildcard, int> wildcards;
                int gold;
                SpecialOffer.GetContent(out cards, out feederCards, out wildcards, out materials, out gold);
                GetComponent<OfferContentUI>().SetContent(cards, feederCards, wildcards, materials, gold);
            }
            else
            {
                // Bounded by both counts; for example, 5 cards and 3 containers give 3 buttons,
                // and the rest are not shown.
                for (int cardIndex = 0; cardIndex < SpecialOffer.Cards.Count && cardIndex < cardContainers.Count; ++cardIndex)
                {
                    GameObject cardButton = Instantiate(cardPrefab.gameObject);
                    // Two copies are made: this one opens in the details window, while the
                    // maxed-out duplicate is what the button displays. Card effects are switched
                    // off in both.
                    GameObject card_instance = Instantiate(SpecialOffer.Cards[cardIndex].gameObject);

                    GameObject card_dup = Instantiate(SpecialOffer.Cards[cardIndex].gameObject);

                    CardEffectBase[] effects = card_instance.GetComponentsInChildren<CardEffectBase>();
                    foreach (var effect in effects)
                    {
                        effect.gameObject.SetActive(false);
                    }

                    effects = card_dup.GetComponentsInChildren<CardEffectBase>();
                    foreach (var effect in effects)
                    {
                        effect.gameObject.SetActive(false);
                    }

                    card_dup.GetComponent<Card>().SetAllMaxedOut();

                    card_instance.transform.SetParent(cardButton.transform);
                    card_dup.transform.SetParent(cardButton.transform);

                    cardButton.transform.SetParent(cardContainers[cardIndex].transform, false);

                    cardButton.GetComponent<CardButton>().SetCard(card_dup.GetComponent<Card>());
                    // Clears listeners left on the prefab so a tap opens only one details window.
                    cardButton.GetComponent<UI.Button>().onClick.RemoveAllListeners();
                    cardButton.GetComponent<UI.Button>().onClick.AddListener(() =>
                    {
                        ShowCardDetails(card_instance.GetComponent<Card>());
                    });
                }

                // Only the first two wildcards are parented to a container; later ones are created
                // without being placed in either.
                int wildcardIndex = 0;
                foreach (var card in SpecialOffer.Wildcards.Keys)
                {
                    GameObject wildcardObject = Instantiate(wildcardPrefab);
                    wildcardObject.GetComponent<RewardUI>().SetQuantityActive(false);
                    wildcardObject.GetComponentInChildren<WildcardButton>().Card = card;
                    if (wildcardIndex == 0)
                    {
                        wildcardObject.transform.SetParent(firstWildcardContainer.transform, false);
                    }
                    else if (wildcardIndex == 1)
                    {
                        wildcardObject.transform.SetParent(secondWildcardContainer.transform, false);
                    }
                    wildcardIndex++;
                }

                {
                    int cardIndex = 0;
                    foreach (var card in SpecialOffer.FeederCards.Keys)
                    {
                        if (cardIndex >= feederCardContainers.Count)
                        {
                            break;
                        }

                        // cardIndex is shared across keys, so each feeder card fills as many
                        // containers as its count. With counts A:2 and B:3 and 4 containers, A
                        // fills slots 0 and 1, B fills 2 and 3, and the loop stops at 4.
                        for (int number = 0; number < SpecialOffer.FeederCards[card] && cardIndex < feederCardContainers.Count; ++cardIndex, ++number)
                        {
                            GameObject cardButton = Instantiate(feederCardPrefab);
                            cardButton.GetComponent<FeederCardButton>().Card = card;
                            cardButton.transform.SetParent(feederCardContainers[cardIndex].transform, false);
                        }
                    }
                }
                {
                    int materialIndex = 0;
                    foreach (var m in SpecialOffer.Materials.Keys)
                    {
                        if (materialIndex >= materialImages.Count)
                        {
                            break;
                        }

                        var streamer = materialImages[materialIndex].GetComponent<SpriteStreamer>();
                        // Alpha 0 hides the image until its streamer reports the sprite is
                        // displayed; UpdateMaterialImages then sets alpha back to 1.
                        materialImages[materialIndex].color = new Color(materialImages[materialIndex].color.r, materialImages[materialIndex].color.g, materialImages[materialIndex].color.b, 0);

                        if (streamer == null)
                        {
                            streamer = materialImages[materialIndex].gameObject.AddComponent<SpriteStreamer>();
                        }
                        // Assigning Sprite puts the streamer into its Loading state, so its own
                        // Update starts the load.
                        streamer.Sprite = m.onDemandUISprite;
                        streamers.Add(streamer);
                        materialIndex++;
                    }
                }

                // Reveals any images already ready now; the rest are revealed on later frames by
                // Update.
                UpdateMaterialImages();

                if (cardsText != null)
                {
                    // With exactly two archetypes the text is a format filled with the card count;
                    // otherwise it is used as-is.
                    if (SpecialOffer.archetypes.Count == 2)
                    {
                        cardsText.text = string.Format(SpecialOffer.actionCardsText.Localise(), SpecialOffer.Cards.Count);
                    }
                    else
                    {
                        cardsText.text = SpecialOffer.actionCardsText.Localise();
                    }
                }

                if (SpecialOffer.Wildcards.Count > 0)
                {
                    if (wildcardText != null)
                    {
                        wildcardText.text = SpecialOffer.wildcardsText.Localise();
                    }
                }

                if (feederCardsText != null)
                {
                    feederCardsText.text = string.Format(SpecialOffer.feederCardsText.Localise(), SpecialOffer.TotalFeederCards);
                }

                materialsText.text = string.Format(SpecialOffer.materialsText.Localise(), SpecialOffer.TotalMaterials);

                goldText.text = string.Format("SHOP_SPECIAL_OFFER_GOLD".Localise(), SpecialOffer.Gold);
                gemsText.text = string.Format("SHOP_SPECIAL_OFFER_GEMS".Localise(), SpecialOffer.Gems);
            }
            
            price.text = SpecialOffer.Price;
            subTitle.text = SpecialOffer.Name;

            // "Last chance" is shown only for a discounted offer that has no
            // notConvertedFollowUpOffer; every other case gets the plain title.
            title.text = SpecialOffer.isDiscountedOffer && SpecialOffer.notConvertedFollowUpOffer == null ? "SHOP_SPECIAL_OFFER_LAST_CHANCE".Localise() : "SHOP_SPECIAL_OFFER".Localise();

            // Cleared first so re-entering Active doesn't stack several purchase handlers on the
            // button.
            buyButton.onClick.RemoveAllListeners();
            buyButton.onClick.AddListener(() =>
            {
                Singleton<ConnectingUI>.Instance.Push();
                Singleton<Shop>.Instance.BuyIAP(SpecialOffer);
            });

            if (SpecialOffer.archetypes.Count > 0 && hero1 != null)
            {
                hero1.sprite = SpecialOffer.archetypes[0].archetypeBodyIcon;
            }

            if (SpecialOffer.archetypes.Count > 1 && hero2 != null)
            {
                hero2.sprite = SpecialOffer.archetypes[1].archetypeBodyIcon;
            }

            // The badge appears only for discounted offers and shows discountPercentage through
            // the localised format.
            if (SpecialOffer.isDiscountedOffer)
            {
                if (badge != null)
                {
                    badge.SetActive(true);
                }

                if (badgeText != null)
                {
                    badgeText.text = string.Format("SHOP_DISCOUNTED_AMOUNT".Localise(), SpecialOffer.discountPercentage);
                }
            }
            else
            {
                if (badge != null)
                {
                    badge.SetActive(false);
                }
            }
        }
        else if (change.To == "Inactive" && change.From == "Active")
        {
            if (SpecialOffer != null)
            {
                foreach (var card in SpecialOffer.Cards)
                {
                    card.OnDemandIconImage.Unload(true);
                }
            }

            foreach (var cardButtonContainer in cardContainers)
            {
                foreach (Transform transf in cardButtonContainer.transform)
                {
                    Destroy(transf.gameObject);
                }
            }

            foreach (var cardButtonContainer in feederCardContainers)
            {
                foreach (Transform transf in cardButtonContainer.transform)
                {
                    Destroy(transf.gameObject);
                }
            }

            // The controller then destroys this whole screen and clears its reference.
            Singleton<SpecialOfferController>.Instance.Deactivate();
        }
    }

    void UpdateMaterialImages()
    {
        if (streamers.Count == 0)
        {
            return;
        }

        // Iterates a copy so ready streamers can be removed from the list mid-loop; each one is
        // revealed and dropped once, then no longer checked.
        List<SpriteStreamer> readyToRemove = new List<SpriteStreamer>(streamers);
        foreach (var s in readyToRemove)
        {
            if (s.isReadyToDisplay)
            {
                s.GetComponent<UI.Image>().color = new Color(s.GetComponent<UI.Image>().color.r, s.GetComponent<UI.Image>().color.g, s.GetComponent<UI.Image>().color.b, 1);
                streamers.Remove(s);
            }
        }
    }

    /// <summary>
    /// Visibility is refreshed even while Inactive. Once Shop's ActiveSpecialOffers no longer has
    /// this offer's Id, "Deactivate" is sent.
    /// </summary>
    void Update()
    {
        if (SpecialOffer == null)
        {
            return;
        }

        activation.Update();

        if (GetComponent<StateMachine>().CurrentState == "Inactive")
        {
            return;
        }

        if (SpecialOffer == null || !Singleton<Shop>.Instance.ActiveSpecialOffers.ContainsKey(SpecialOffer.Id))
        {
            GetComponent<StateMachine>().SendEvent("Deactivate");
            return;
        }
        UpdateMaterialImages();

        // The remaining time is converted to whole seconds; for example, 90061 seconds formats
        // with "c" as "1.01:01:01".
        var timeSpan = new System.TimeSpan(0, 0, (int)Singleton<Shop>.Instance.ActiveSpecialOffers[SpecialOffer.Id]);

        timeLeft.text = string.Format("{0:c}", timeSpan);
    }

    /// <summary>
    /// Performs the same purchase steps as the buy button's listener.
    /// </summary>
    void fox()
    {
        Singleton<ConnectingUI>.Instance.Push();
        Singleton<Shop>.Instance.BuyIAP(SpecialOffer);
    }
}
