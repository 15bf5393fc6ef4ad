/*
 * Fills a promotional offer panel from the reward dictionaries passed to SetContent: it sets the
 * gold text, then fills card, wildcard and booster slots and material icons, pairing the n-th
 * dictionary key with the n-th configured slot entry. Material icons start fully transparent and
 * are registered in streamers. UpdateMaterialImages, run at the end of SetContent and then every
 * frame from Update, reveals each icon once its sprite is ready. Tapping a card opens a details
 * window parented to this panel.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class OfferContentUI : MonoBehaviour
{
    /// <summary>
    /// One slot group: every GameObject in containers receives an instance of the reward, and the
    /// optional texts show quantity, rarity and title.
    /// </summary>
    [Serializable]
    public class ContentItem
    {
        public List<GameObject> containers;
        public TextMeshProUGUI amount;
        public TextMeshProUGUI rarity;
        public TextMeshProUGUI title;
    }

    public List<OfferContentUI.ContentItem> cardContainers;
    public List<OfferContentUI.ContentItem> feederContainers;
    public List<OfferContentUI.ContentItem> wildcardContainers;

    public List<Image> materialImages;
    public TextMeshProUGUI materialAmount;
    public TextMeshProUGUI materialTitle;
    public TextMeshProUGUI goldAmount;
    public TextMeshProUGUI goldTitle;

    /// <summary>
    /// Streamers whose images are still hidden; an entry is removed once UpdateMaterialImages
    /// reveals its image.
    /// </summary>
    private List<SpriteStreamer> streamers = new List<SpriteStreamer>();

    /// <summary>
    /// Keys beyond the number of configured slot groups of their kind are ignored; for example,
    /// three cards with two cardContainers fill only the first two groups.
    /// </summary>
    public void SetContent(Dictionary<Card, int> cards, Dictionary<FeederCard, int> feeders, Dictionary<Wildcard, int> wildcards, Dictionary<CraftingMaterial, int> materials, int gold)
    {
        // The localised string is used as a format pattern with the amount as its argument; the
        // same pattern is used for every quantity text below.
        goldAmount.text = string.Format("PROMO_UI_STRINGS_01".Localise(), gold);

        int index = 0;
        foreach (Card card in cards.Keys)
        {
            if (index >= cardContainers.Count)
                break;

            if (cardContainers[index].amount != null) { cardContainers[index].amount.text = string.Format("PROMO_UI_STRINGS_01".Localise(), cards[card]); }
            // The rarity enum value is used as an index into offerRarities, so that table needs an
            // entry for every rarity value in use.
            if (cardContainers[index].rarity != null) { cardContainers[index].rarity.text = Singleton<Globals>.Instance.offerRarities[(int)(card.CardRarity)].Localise(); }
            if (cardContainers[index].title != null) { cardContainers[index].title.text = "INVENTORY_ACTION_CARD".Localise(); }

            // Unlike wildcards, every container in the group gets a card, regardless of the
            // quantity.
            for (int i = 0; i < cardContainers[index].containers.Count; i++)
            {
                GameObject prefab = GameObject.Instantiate(Singleton<Globals>.Instance.cardPrefab);

                // Two clones per slot: card_instance keeps its normal state and is handed to the
                // details window on click, while card_copy is maxed out and is the one the button
                // displays.
                GameObject card_instance = GameObject.Instantiate(card.gameObject);
                GameObject card_copy = GameObject.Instantiate(card.gameObject);

                CardEffectBase[] effectBase = card_instance.GetComponentsInChildren<CardEffectBase>();
                foreach (CardEffectBase effect in effectBase)
                {
                    effect.gameObject.SetActive(false);
                }

                effectBase = card_copy.GetComponentsInChildren<CardEffectBase>();
                foreach (CardEffectBase effect in effectBase)
                {
                    effect.gameObject.SetActive(false);
                }

                card_copy.GetComponent<Card>().SetAllMaxedOut();

                // Both clones are parented under the button prefab, so they are destroyed along
                // with it.
                card_instance.transform.SetParent(prefab.transform);
                card_copy.transform.SetParent(prefab.transform);
                prefab.transform.SetParent(cardContainers[index].containers[i].transform, false);
                prefab.GetComponent<CardButton>().SetCard(card_copy.GetComponent<Card>());
                // Listeners already on the prefab are cleared so a tap only opens this card's
                // details.
                prefab.GetComponent<Button>().onClick.RemoveAllListeners();
                prefab.GetComponent<Button>().onClick.AddListener(() =>
                {
                    ShowCardDetails(card_instance.GetComponent<Card>());
                });
            }

            index++;
        }

        index = 0;
        foreach (Wildcard card in wildcards.Keys)
        {
            if (index >= wildcardContainers.Count)
                break;

            if (wildcardContainers[index].amount != null) { wildcardContainers[index].amount.text = string.Format("PROMO_UI_STRINGS_01".Localise(), wildcards[card]); }
            if (wildcardContainers[index].rarity != null) { wildcardContainers[index].rarity.text = Singleton<Globals>.Instance.offerRarities[(int)card.rarity].Localise(); }
            if (wildcardContainers[index].title != null) { wildcardContainers[index].title.text = "TITLE_WILDCARDS".Localise(); }

            // Fills at most min(container count, quantity) slots. For example, with 5 containers
            // and a quantity of 3, slots 0 to 2 get a wildcard and the next loop hides slots 3 and
            // 4.
            for (int i = 0; i < wildcardContainers[index].containers.Count && i < wildcards[card]; i++)
            {
                GameObject prefab = GameObject.Instantiate(Singleton<Globals>.Instance.wildcardPrefab);
                prefab.GetComponent<RewardUI>().SetQuantityActive(false);

                prefab.GetComponentInChildren<WildcardButton>().Card = card;
                prefab.transform.SetParent(wildcardContainers[index].containers[i].transform, false);
            }

            // When the quantity is at least the container count, this loop does not run.
            for (int i = wildcards[card]; i < wildcardContainers[index].containers.Count; i++)
            {
                wildcardContainers[index].containers[i].SetActive(false);
            }

            index++;
        }

        index = 0;
        foreach (FeederCard card in feeders.Keys)
        {
            if (index >= feederContainers.Count)
                break;

            if (feederContainers[index].amount != null) { feederContainers[index].amount.text = string.Format("PROMO_UI_STRINGS_01".Localise(), feeders[card]); }
            if (feederContainers[index].rarity != null) { feederContainers[index].rarity.text = Singleton<Globals>.Instance.offerRarities[(int)card.rarity].Localise(); }
            // The booster title is chosen by indexing offerBoosterTitles with the card's element
            // enum value.
            if (feederContainers[index].title != null) { feederContainers[index].title.text = Singleton<Globals>.Instance.offerBoosterTitles[(int)card.Element].Localise(); }

            for (int i = 0; i < feederContainers[index].containers.Count; i++)
            {
                GameObject prefab = GameObject.Instantiate(Singleton<Globals>.Instance.feederCardPrefab);

                prefab.GetComponent<FeederCardButton>().Card = card;
                prefab.transform.SetParent(feederContainers[index].containers[i].transform, false);
            }

            index++;
        }

        index = 0;
        int totalMaterials = 0;
        foreach (CraftingMaterial material in materials.Keys)
        {
            totalMaterials += materials[material];

            if (index >= materialImages.Count)
                break;

            SpriteStreamer streamer = materialImages[index].GetComponent<SpriteStreamer>();
            // The alpha is set to 0 so the image stays invisible until UpdateMaterialImages finds
            // its sprite ready.
            materialImages[index].color = new Color(materialImages[index].color.r, materialImages[index].color.g, materialImages[index].color.b, 0);

            if (streamer == null)
            {
                // A SpriteStreamer is added only when the image lacks one, so images reused across
                // calls keep a single streamer.
                streamer = materialImages[index].gameObject.AddComponent<SpriteStreamer>();
            }

            streamer.Sprite = material.onDemandUISprite;
            streamers.Add(streamer);

            index++;
        }

        if (materialAmount != null) { materialAmount.text = string.Format("PROMO_UI_STRINGS_01".Localise(), totalMaterials); }

        UpdateMaterialImages();
    }

    void Update()
    {
        UpdateMaterialImages();
    }

    private void UpdateMaterialImages()
    {
        if (streamers.Count == 0)
            return;

        // The loop runs over a copy because removing from a List while enumerating it with foreach
        // throws an InvalidOperationException.
        List<SpriteStreamer> clone = new List<SpriteStreamer>(streamers);

        foreach (SpriteStreamer s in clone)
        {
            if (s.isReadyToDisplay)
            {
                // Only alpha is raised to 1; the image's RGB tint is kept.
                s.GetComponent<Image>().color = new Color(s.GetComponent<Image>().color.r, s.GetComponent<Image>().color.g, s.GetComponent<Image>().color.b, 1);
                streamers.Remove(s);
            }
        }
    }

    /// <summary>
    /// The details window is parented to this panel. The backdrop button, the tapToContinue button
    /// and the onClose callback each destroy it.
    /// </summary>
    private void ShowCardDetails(Card card)
    {
        var detailsGO = GameObject.Instantiate(Singleton<Globals>.Instance.cardDetailsWindow);
        detailsGO.transform.SetParent(transform, false);
        detailsGO.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        detailsGO.GetComponent<CardDetails>().Card = card;
        detailsGO.GetComponent<Button>().onClick.AddListener(() => { Destroy(detailsGO); });
        detailsGO.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => { Destroy(detailsGO); });

        Singleton<ButtonInputManager>.Instance.AddUIToClose(detailsGO.GetComponent<CardDetails>());
        detailsGO.GetComponent<CardDetails>().onClose = () => { Destroy(detailsGO); };
    }
}
