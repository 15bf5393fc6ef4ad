/*
 * Lets the player pick feeder cards and duplicate action cards to feed into one card, shows the
 * result on that card as a live preview, and sends an upgrade command once the gold is spent.
 * Owned and selected counts are kept per card Id in four dictionaries; Refresh rebuilds them from
 * the player's data and OnAddCards extends them. Select and UnSelect move one count and add or
 * subtract that card's feed value directly on Card.Experience, so the preview must be undone by
 * Cancel. Every selection change goes through OnSelectionUpdated, which tweens the shown cost and
 * re-tints every button, while FilterList, SortList and AddLockedCards arrange the grid of
 * proxies. Confirm builds and queues the server packet only inside the SpendGold callback, then
 * removes the used cards locally and rebuilds the view at the end of the frame.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json.Linq;

/// <summary>
/// Responsible for upgrading / feeding cards.
/// </summary>
public class CardUpgradeUI : MonoBehaviour
{
    /// <summary>
    /// Shared card-detail panel; the Card property stores the upgraded card in it, and its
    /// cardButton and experienceParticles carry the preview effects.
    /// </summary>
    public CardDetailsSharedElements detailsElements;
    /// <summary>
    /// Shows currentCost, which Update copies in every frame, so the label follows the tweened
    /// value rather than the final cost.
    /// </summary>
    public TextMeshProUGUI upgradeCost;
    public Button confirmButton;
    public Button evolveButton;
    public Button cancelButton;
    public GridLayoutGroup collection;
    public ScrollRect scrollRect;
    public GameObject feederCardPrefab;
    public GameObject cardPrefab;
    /// <summary>
    /// Instantiated once per confirmed upgrade under the detail panel's card position; the live
    /// copy is kept in instancedUpgradeFX.
    /// </summary>
    public GameObject upgradeFX;
    /// <summary>
    /// Plays while the shown cost is tweening and stops when the tween completes or the grid is
    /// rebuilt.
    /// </summary>
    public ParticleSystem goldParticles;
    /// <summary>
    /// Shows either the unchanged main stat or the before and after values; see
    /// RefreshMainStatText.
    /// </summary>
    public TextMeshProUGUI mainStatIncrease;

    public Button sortButton;
    /// <summary>
    /// Each filter toggle reacts only when it turns on; being switched off does nothing, so one
    /// toggle going off never changes the filter by itself.
    /// </summary>
    public Toggle allToggle;
    public Toggle xpToggle;
    public Toggle duplicatesToggle;
    public Toggle elementalToggle;

    /// <summary>
    /// Instantiated once per distinct feeder card Id by CreateFeederCardButton; duplicate buttons
    /// use CardManagement's card proxy prefab instead.
    /// </summary>
    public GameObject feederCardProxyPrefab;

    /// <summary>
    /// Which buttons FilterList leaves active: All shows both kinds, XP only feeder cards,
    /// Duplicates only duplicate action cards, and Elemental either kind whose element matches the
    /// upgraded card.
    /// </summary>
    public enum Filter
    {
        All,
        XP,
        Duplicates,
        Elemental,
    }

    /// <summary>
    /// Starts on Type, so the first grid shows feeder cards before duplicates; SwitchSorting cycles
    /// it.
    /// </summary>
    private Sorting currentSorting = Sorting.Type;
    /// <summary>
    /// Defaults to All, the enum's first value, until a toggle calls SetFilter.
    /// </summary>
    private Filter currentFilter;
    /// <summary>
    /// Holds the show and hide rules for the confirm and evolve buttons registered in Start; Update
    /// re-evaluates them every frame.
    /// </summary>
    private ActivationController activation = new ActivationController();
    /// <summary>
    /// Owned feeder cards counted per Id, e.g. three feeder cards sharing Id x give feederCards[x]
    /// = 3; only one button is made per Id.
    /// </summary>
    private Dictionary<string, int> feederCards = new Dictionary<string, int>();
    /// <summary>
    /// How many of each feeder Id are selected; Select and UnSelect keep it between 0 and the
    /// matching feederCards count, and Cancel, Refresh and Confirm reset it.
    /// </summary>
    private Dictionary<string, int> feederCardsUsed = new Dictionary<string, int>();
    /// <summary>
    /// Duplicate action cards counted per Id, built from CardManagement's Duplicates list the same
    /// way as feederCards.
    /// </summary>
    private Dictionary<string, int> actionCards = new Dictionary<string, int>();
    /// <summary>
    /// Selected count per duplicate Id; Confirm takes this many entries from the Duplicates list
    /// for the command, so it must not exceed the matching actionCards count.
    /// </summary>
    private Dictionary<string, int> actionCardsUsed = new Dictionary<string, int>();
    private GameObject instancedUpgradeFX;
    /// <summary>
    /// Cost currently shown, animated toward GetUpgradeCost by the tween in OnSelectionUpdated;
    /// spending always recomputes the cost instead of reading this.
    /// </summary>
    private int currentCost;

    /// <summary>
    /// Level and main stat when the card was set or last upgraded; the stat is the before value in
    /// RefreshMainStatText and the level gives the level gain reported by Confirm.
    /// </summary>
    private int levelBeforeUpgrade;
    private int mainStatBeforeUpgrade;

    /// <summary>
    /// Final ordering that SortList applies after its name and element passes: Rarity puts higher
    /// rarity first, Element puts the upgraded card's element first, Type puts feeder cards before
    /// duplicates. SwitchSorting visits them in declaration order.
    /// </summary>
    public enum Sorting
    {
        Rarity,
        Element,
        Type,
    }

    /// <summary>
    /// Setting a card also snapshots its level and main stat, so setting it again resets the
    /// baseline that the before and after display and the level gain are measured from.
    /// </summary>
    public Card Card
    {
        get { return this.detailsElements.Card; }
        set
        {
            this.detailsElements.Card = value;
            this.detailsElements.Refresh(false);

            this.levelBeforeUpgrade = value.Level;
            int buffedValue = 0;
            bool percentageBuff = false;

            // Only the main stat is kept. The buffed value and the percent flag are discarded.
            value.GetValue(ref this.mainStatBeforeUpgrade, ref buffedValue, ref percentageBuff);
        }
    }

    /// <summary>
    /// Returns weather a card was fed or not.
    /// </summary>
    /// <returns></returns>
    public bool HasUsedAnyCards()
    {
        // Feeder counts are scanned first; any positive count returns true at once, while empty
        // dictionaries or all-zero counts give false.
        foreach (KeyValuePair<string, int> kvp in this.feederCardsUsed)
        {
            if (kvp.Value > 0)
            {
                return true;
            }
        }
        foreach (KeyValuePair<string, int> kvp in this.actionCardsUsed)
        {
            if (kvp.Value > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Wires the buttons once. Confirm's GameObject is shown when the card can still level up or
    /// something is selected; evolve is shown only when it cannot level up, nothing is selected and
    /// it is not at its highest evolution. Both rules require a card to be set.
    /// </summary>
    void Start()
    {

        this.activation.Add(this.confirmButton.gameObject, () => this.Card && (this.Card.CanLevelUp || this.HasUsedAnyCards()));
        this.activation.Add(this.evolveButton.gameObject, () => this.Card && !this.Card.CanLevelUp && !this.HasUsedAnyCards() && !this.Card.IsMaxEvolutionLevel);

        this.confirmButton.onClick.AddListener(delegate { this.Confirm(); });
        this.evolveButton.onClick.AddListener(delegate { this.Evolve(); });
        this.cancelButton.onClick.AddListener(delegate { this.Cancel(); });

        this.sortButton.onClick.AddListener(delegate { this.SwitchSorting(); });

        this.allToggle.onValueChanged.AddListener(delegate(bool b) { if (b) this.SetFilter(Filter.All); });
        this.xpToggle.onValueChanged.AddListener(delegate(bool b) { if (b) this.SetFilter(Filter.XP); });
        this.duplicatesToggle.onValueChanged.AddListener(delegate(bool b) { if (b) this.SetFilter(Filter.Duplicates); });
        this.elementalToggle.onValueChanged.AddListener(delegate(bool b) { if (b) this.SetFilter(Filter.Elemental); });

    }

    /// <summary>
    /// Runs every frame: re-applies the activation rules, copies the tweened cost into the label,
    /// and makes confirm and cancel clickable and fully coloured only while the selection costs
    /// more than zero.
    /// </summary>
    void Update()
    {
        this.activation.Update();

        this.upgradeCost.text = this.currentCost.ToString();

        // The assignment inside the condition sets interactable and tests the same value, so
        // confirm's tint always matches its clickability.
        if ((this.confirmButton.interactable = this.GetUpgradeCost() > 0))
        {
            this.confirmButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
        }
        else
        {
            this.confirmButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        }

        this.cancelButton.interactable = this.GetUpgradeCost() > 0;

        if (this.cancelButton.interactable)
        {
            this.cancelButton.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
        }
        else
        {
            this.cancelButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        }
    }

    /// <summary>
    /// Sets the card, which takes a fresh level and stat snapshot, rebuilds the grid from the
    /// player's cards and updates the stat text. The elemental toggle's label is a localisation key
    /// built from the element name, e.g. an element named Fire gives CM_FIRE_CARDS. Both buttons
    /// start greyed and Update corrects them on the next frame.
    /// </summary>
    public void Open(Card card)
    {
        this.Card = card;
        this.Refresh();
        this.RefreshMainStatText();

        if (this.Card != null)
        {
            this.elementalToggle.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("CM_{0}_CARDS", this.Card.CardElement.ToString().ToUpper()).Localise();
        }

        this.confirmButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        this.cancelButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
    }

    /// <summary>
    /// Leaves the screen: stops the buffed glow, cancels every selection so the preview experience
    /// is taken back off the card, and removes any upgrade effect still showing.
    /// </summary>
    public void Close()
    {
        if (this.detailsElements != null && this.detailsElements.cardButton)
        {
            this.detailsElements.cardButton.ShutdownParticleEffect("Buffed", true);
        }

        this.Cancel();

        if (this.instancedUpgradeFX != null)
            Destroy(this.instancedUpgradeFX);
    }

    /// <summary>
    /// Reads the card's current main stat, which already includes preview experience, and compares
    /// it with the snapshot. Equal values show one number and stop the buffed glow; different
    /// values show both, e.g. 120 before and 135 now gives 120, the arrow sprite, then 135, and the
    /// glow starts only if it is not already running.
    /// </summary>
    private void RefreshMainStatText()
    {
        if (this.Card == null)
        {
            return;
        }

        int mainStat = 0;
        int maxValue = 0;
        bool isPercent = false;

        // Only mainStat is used here; the other two outputs are ignored.
        this.Card.GetValue(ref mainStat, ref maxValue, ref isPercent);

        if (this.detailsElements != null && this.detailsElements.cardButton)
        {
            this.detailsElements.cardButton.UpdateAppearance(true, false);
        }

        if (this.mainStatBeforeUpgrade == mainStat)
        {
            this.mainStatIncrease.text = string.Format("{0}", mainStatBeforeUpgrade);

            if (this.detailsElements != null && this.detailsElements.cardButton)
            {
                this.detailsElements.cardButton.ShutdownParticleEffect("Buffed", true);
            }
        }
        else
        {
            this.mainStatIncrease.text = string.Format("{0} <sprite=6> {1}", mainStatBeforeUpgrade, mainStat);

            if (this.detailsElements != null && this.detailsElements.cardButton && !this.detailsElements.cardButton.HasParticleEffect("Buffed"))
            {
                this.detailsElements.cardButton.CreateParticleEffect("Buffed", true, false);
            }
        }
    }

    /// <summary>
    /// Rebuilds the grid from the player's data. The shown cost, the cost tween and the gold
    /// particles are reset, every grid child is removed, and all four dictionaries are cleared and
    /// recounted, so earlier selection counts are dropped; experience already added to the card is
    /// not touched here.
    /// </summary>
    private void Refresh()
    {
        this.currentCost = 0;

        iTween.Stop(this.gameObject);

        this.goldParticles.Stop();

        // Proxies are removed through their own Destroy method; any other child, such as a locked
        // placeholder, is destroyed directly.
        foreach (Transform child in this.collection.transform)
        {
            if (child.GetComponent<CardButtonProxy>() != null)
            {
                child.GetComponent<CardButtonProxy>().Destroy();
            }
            else if (child.GetComponent<FeederCardButtonProxy>() != null)
            {
                child.GetComponent<FeederCardButtonProxy>().Destroy();
            }
            else
            {
                Destroy(child.gameObject);
            }
        }

        this.feederCards.Clear();
        this.feederCardsUsed.Clear();
        this.actionCards.Clear();
        this.actionCardsUsed.Clear();

        // One count per owned feeder card; the selected count is set to zero for every Id seen.
        foreach (FeederCard card in Session.Instance.Player.FeederCards)
        {
            this.feederCardsUsed[card.Id] = 0;

            if (!this.feederCards.ContainsKey(card.Id))
            {
                this.feederCards[card.Id] = 0;
            }

            this.feederCards[card.Id]++;
        }

        List<Card> duplicates = CardManagement.Instance.Duplicates;

        // Same counting for duplicates, keyed by card Id, so several copies of one card share a
        // single button.
        foreach (Card card in duplicates)
        {
            this.actionCardsUsed[card.Id] = 0;

            if (!this.actionCards.ContainsKey(card.Id))
            {
                this.actionCards[card.Id] = 0;
            }

            this.actionCards[card.Id]++;
        }

        foreach (string card_id in this.feederCards.Keys)
        {
            FeederCard card = Session.Instance.Player.FeederCards.Find(x => x.Id == card_id);
            this.CreateFeederCardButton(card);
        }

        foreach (string card_id in this.actionCards.Keys)
        {
            // Each duplicate button shows the copy with no level, experience or evolution; the
            // cost, experience and cancel sums look copies up with the same match.
            Card card = duplicates.Find(x => x.Id == card_id && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0);
            this.CreateDuplicateButton(card);
        }

        this.detailsElements.Refresh(false);

        // Applies the current filter and sort and queues the locked placeholders.
        this.RefreshFilteringAndSorting();
    }

    public void TurnOffParticleEffects()
    {
        goldParticles.Stop();
        if (this.detailsElements.experienceParticles != null)
        {
            this.detailsElements.experienceParticles.Stop();
        }
    }

    /// <summary>
    /// Runs when a duplicate proxy becomes visible and fills its CardButton. Listeners are cleared
    /// before being added so a proxy shown again does not stack click handlers. The badge shows the
    /// owned count, the remove button appears only while some of this Id are selected, and the
    /// button is greyed when the card cannot level up or every copy is already selected.
    /// </summary>
    private void OnCardButtonVisible(GameObject proxy)
    {
        GameObject button = proxy.GetComponentInChildren<CardButton>().gameObject;

        button.GetComponent<Button>().onClick.RemoveAllListeners();
        button.GetComponent<Button>().onClick.AddListener(delegate { this.Select(button); });

        CardButton cb = button.GetComponent<CardButton>();
        cb.SetCard(proxy.GetComponent<CardButtonProxy>().Content);
        cb.levelAndXP.SetActive(false);
        cb.quantity.SetActive(true);
        cb.quantity.GetComponentInChildren<TextMeshProUGUI>().text = this.actionCards[proxy.GetComponent<CardButtonProxy>().Content.Id].ToString();
        cb.removeButton.gameObject.SetActive(this.actionCardsUsed[proxy.GetComponent<CardButtonProxy>().Content.Id] > 0);

        cb.removeButton.onClick.RemoveAllListeners();
        cb.removeButton.onClick.AddListener(delegate { this.UnSelect(button); });

        if (this.Card.CanLevelUp == false || this.actionCardsUsed[proxy.GetComponent<CardButtonProxy>().Content.Id] >= this.actionCards[proxy.GetComponent<CardButtonProxy>().Content.Id])
        {
            button.GetComponent<CardButton>().Desaturate = true;
        }
        else
        {
            button.GetComponent<CardButton>().Desaturate = false;
        }

        Button button_comp = button.GetComponent<Button>();
        if (button_comp != null)
        {
            button_comp.interactable = true;
        }
    }

    /// <summary>
    /// Creates a proxy for one duplicate Id under the grid, passes it the scroll view's
    /// RectTransform, and sets a callback that fills the real button through OnCardButtonVisible.
    /// SetParent with false keeps the prefab's local layout values instead of its world position.
    /// </summary>
    private GameObject CreateDuplicateButton(Card card)
    {
        GameObject proxy = Instantiate(CardManagement.Instance.cardProxyPrefab);
        proxy.GetComponent<CardButtonProxy>().ParentRectTransform = this.scrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(this.collection.transform, false);

        proxy.GetComponent<CardButtonProxy>().Content = card;
        proxy.GetComponent<CardButtonProxy>().ExecuteOnVisible = () => this.OnCardButtonVisible(proxy);

        return proxy;
    }

    /// <summary>
    /// Feeder counterpart of OnCardButtonVisible: makes the front canvas fully transparent, rebinds
    /// clicks, and tints through UIDesaturate, where 1 is greyed and 0 full colour, using the same
    /// greying rule.
    /// </summary>
    private void OnFeederCardButtonVisible(GameObject proxy)
    {
        GameObject button = proxy.GetComponentInChildren<FeederCardButton>().gameObject;
        button.GetComponent<FeederCardButton>().FrontCanvas.alpha = 0.0f;
        button.GetComponent<Button>().onClick.RemoveAllListeners();
        button.GetComponent<Button>().onClick.AddListener(delegate { this.Select(button); });

        FeederCardButton fcb = button.GetComponent<FeederCardButton>();
        fcb.Card = proxy.GetComponent<FeederCardButtonProxy>().Content;
        fcb.amountLeft.SetActive(true);
        fcb.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = this.feederCards[proxy.GetComponent<FeederCardButtonProxy>().Content.Id].ToString();
        fcb.removeButton.gameObject.SetActive(this.feederCardsUsed[proxy.GetComponent<FeederCardButtonProxy>().Content.Id] > 0);

        fcb.removeButton.onClick.RemoveAllListeners();
        fcb.removeButton.onClick.AddListener(delegate { this.UnSelect(button); });

        if (this.Card.CanLevelUp == false || this.feederCardsUsed[proxy.GetComponent<FeederCardButtonProxy>().Content.Id] >= this.feederCards[proxy.GetComponent<FeederCardButtonProxy>().Content.Id])
        {
            button.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
        }
        else
        {
            button.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
        }
    }

    /// <summary>
    /// Feeder counterpart of CreateDuplicateButton, using feederCardProxyPrefab.
    /// </summary>
    GameObject CreateFeederCardButton(FeederCard card)
    {
        GameObject proxy = Instantiate(feederCardProxyPrefab);
        proxy.GetComponent<FeederCardButtonProxy>().ParentRectTransform = this.scrollRect.GetComponent<RectTransform>();
        proxy.transform.SetParent(this.collection.transform, false);

        proxy.GetComponent<FeederCardButtonProxy>().Content = card;
        proxy.GetComponent<FeederCardButtonProxy>().ExecuteOnVisible = () => this.OnFeederCardButtonVisible(proxy);

        return proxy;
    }

    /// <summary>
    /// Adds newly gained cards to an open screen without a full rebuild. Only cards found in the
    /// Duplicates list count; each raises its Id's owned count, creates a zero selected count if
    /// needed, and either reactivates and relabels the existing proxy or creates a new one. The
    /// final filter pass hides any reactivated proxy again if the current filter excludes it.
    /// </summary>
    public void OnAddCards(List<Card> cards, List<FeederCard> feeder_cards)
    {
        // Includes inactive proxies, since the filter may have hidden the one that matches a new
        // card.
        List<CardButtonProxy> button_proxies = this.collection.GetComponentsInChildren<CardButtonProxy>(true).ToList();
        foreach (Card card in cards)
        {
            if (CardManagement.Instance.Duplicates.Contains(card))
            {
                if (!this.actionCards.ContainsKey(card.Id))
                {
                    this.actionCards[card.Id] = 0;
                }

                this.actionCards[card.Id]++;

                if (!this.actionCardsUsed.ContainsKey(card.Id))
                {
                    this.actionCardsUsed[card.Id] = 0;
                }

                CardButtonProxy cb_proxy = button_proxies.Find(x => x.Content.Id == card.Id);
                CardButton card_button = null;

                if (cb_proxy != null)
                {
                    cb_proxy.gameObject.SetActive(true);
                    card_button = cb_proxy.GetComponentInChildren<CardButton>();

                    if (card_button != null)
                    {
                        TextMeshProUGUI quantity = card_button.quantity.GetComponentInChildren<TextMeshProUGUI>(true);

                        if (quantity != null)
                        {
                            // Shows what remains, e.g. 4 owned with 1 selected gives 3.
                            quantity.text = (this.actionCards[card.Id] - this.actionCardsUsed[card.Id]).ToString();
                        }
                    }
                }
                else
                {
                    GameObject go = this.CreateDuplicateButton(card);
                    cb_proxy = go.GetComponent<CardButtonProxy>();
                    button_proxies.Add(cb_proxy);
                }

                // Looked up again so a newly created proxy is tinted too; here the tint depends
                // only on whether the card can still level up.
                card_button = cb_proxy.GetComponentInChildren<CardButton>();

                if (card_button != null)
                {
                    if (this.Card.CanLevelUp == false)
                    {
                        card_button.Desaturate = true;
                    }
                    else
                    {
                        card_button.Desaturate = false;
                    }
                }
            }
        }

        // Do feeder cards
        List<FeederCardButtonProxy> feeder_buttons = this.collection.GetComponentsInChildren<FeederCardButtonProxy>(true).ToList();
        // Unlike action cards, every feeder card passed in is counted, with no membership check.
        foreach (FeederCard card in feeder_cards)
        {
            if (!this.feederCards.ContainsKey(card.Id))
            {
                this.feederCards[card.Id] = 0;
            }

            this.feederCards[card.Id]++;

            if (!this.feederCardsUsed.ContainsKey(card.Id))
            {
                this.feederCardsUsed[card.Id] = 0;
            }

            FeederCardButtonProxy fb_proxy = feeder_buttons.Find(x => x.Content.Id == card.Id);
            FeederCardButton card_button = null;

            if (fb_proxy != null)
            {
                card_button = fb_proxy.GetComponentInChildren<FeederCardButton>();
                fb_proxy.gameObject.SetActive(true); // in-case of re-draw

                if (card_button != null)
                {
                    TextMeshProUGUI quantity = card_button.amountLeft.GetComponentInChildren<TextMeshProUGUI>(true);

                    if (quantity != null)
                    {
                        quantity.text = (this.feederCards[card.Id] - this.feederCardsUsed[card.Id]).ToString();
                    }
                }
            }
            else
            {
                GameObject go = this.CreateFeederCardButton(card);
                fb_proxy = go.GetComponent<FeederCardButtonProxy>();
                feeder_buttons.Add(fb_proxy);
                card_button = fb_proxy.GetComponentInChildren<FeederCardButton>();
            }

            if (card_button != null)
            {
                if (this.Card.CanLevelUp == false)
                {
                    card_button.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
                }
                else
                {
                    card_button.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
                }
            }
        }

        this.RefreshFilteringAndSorting();
    }

    /// <summary>
    /// Waits for the end of the frame, by which time objects passed to Destroy this frame are gone,
    /// then counts active feeder buttons and duplicate proxies and tops the grid up to ten with
    /// locked placeholders, e.g. 7 entries get 3 and 12 get none. A filter that hides buttons
    /// therefore leaves room for more placeholders. Clicking one explains how to get action cards,
    /// but only once the CardUpgrade onboarding step is complete.
    /// </summary>
    IEnumerator AddLockedCards()
    {
        yield return new WaitForEndOfFrame();

        int count = this.collection.GetComponentsInChildren<FeederCardButton>().Length + this.collection.GetComponentsInChildren<CardButtonProxy>().Length;

        for (int i = count; i < 10; i++)
        {
            GameObject lockedCard = Instantiate(CardManagement.Instance.lockedCardPrefab);

            lockedCard.transform.SetParent(this.collection.transform, false);

            lockedCard.GetComponent<Button>().onClick.AddListener(delegate
            {
                if (Onboarding.OnboardingManager.Instance.HasCompleted("CardUpgrade"))
                {
                    MessageBoxManager.Instance.Enqueue(
                        "CM_HOW_TO_GET_ACTION_CARDS".Localise(),
                        true,
                        new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
                }
            });
        }
    }

    /// <summary>
    /// Shared follow-up to every selection change: plays a click, refreshes the detail panel,
    /// animates the shown cost, re-tints all buttons including hidden ones and updates the stat
    /// text. It reads the counts, so callers change them first.
    /// </summary>
    private void OnSelectionUpdated()
    {
        if (SoundManager.Instance)
        {
            SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);
        }

        this.detailsElements.Refresh(true);

        this.goldParticles.Play();

        // Stopping first keeps an unfinished tween from also writing currentCost. The new tween
        // starts from the value on screen, e.g. going from 150 to 350 passes through intermediate
        // integers over uiTweenTime, and completion snaps to the exact cost and stops the gold
        // particles.
        iTween.Stop(this.gameObject);
        iTween.ValueTo(
            this.gameObject,
            iTween.Hash(
                "from", this.currentCost,
                "to", this.GetUpgradeCost(),
                "time", Globals.Instance.uiTweenTime,
                "onupdate", new System.Action<object>((object o) => { this.currentCost = System.Convert.ToInt32(o); }),
                "oncomplete", new System.Action<object>((object o) => { this.currentCost = this.GetUpgradeCost(); this.goldParticles.Stop(); }),
                "easetype", iTween.EaseType.linear));

        // Greyed when nothing more can be fed or this Id is used up; the remove button shows only
        // for Ids with a selection.
        foreach (FeederCardButton button in this.collection.GetComponentsInChildren<FeederCardButton>(true))
        {
            if (this.Card.CanLevelUp == false || this.feederCardsUsed[button.Card.Id] >= this.feederCards[button.Card.Id])
            {
                button.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
            else
            {
                button.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
            }

            button.removeButton.gameObject.SetActive(this.feederCardsUsed[button.Card.Id] > 0);
        }

        foreach (CardButton button in this.collection.GetComponentsInChildren<CardButton>(true))
        {
            if (this.Card.CanLevelUp == false || this.actionCardsUsed[button.Card.Id] >= this.actionCards[button.Card.Id])
            {
                button.Desaturate = true;
            }
            else
            {
                button.Desaturate = false;
            }

            button.removeButton.gameObject.SetActive(this.actionCardsUsed[button.Card.Id] > 0);
        }

        this.RefreshMainStatText();
    }

    /// <summary>
    /// Total experience the selection adds: each card's feed value against the upgraded card times
    /// its selected count, summed over both kinds. Ids with nothing selected are skipped, so their
    /// lookups never run. Confirm passes the result to analytics.
    /// </summary>
    private int GetFeedingExperience()
    {
        int exp = 0;

        List<string> feeder_cards = new List<string>(this.feederCardsUsed.Keys);

        foreach (string card_id in feeder_cards)
        {
            if (this.feederCardsUsed[card_id] > 0)
            {
                FeederCard card = Session.Instance.Player.FeederCards.Find(x => x.Id == card_id);
                exp += card.GetExperienceFeedValue(this.Card) * this.feederCardsUsed[card_id];
            }
        }

        List<string> duplicates = new List<string>(this.actionCardsUsed.Keys);

        foreach (string card_id in duplicates)
        {
            if (this.actionCardsUsed[card_id] > 0)
            {
                // Duplicates are resolved from the whole collection with the same no-level,
                // no-experience, no-evolution match as the buttons.
                Card card = Session.Instance.Player.Collection.Find(x => x.Id == card_id && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0);
                exp += card.GetExperienceFeedValue(this.Card) * this.actionCardsUsed[card_id];
            }
        }

        return exp;
    }

    /// <summary>
    /// Gold needed for the selection, summed like GetFeedingExperience but with each card's feeding
    /// cost, e.g. two feeders at 50 and one duplicate at 200 give 300. Update and Confirm treat
    /// zero as nothing selected.
    /// </summary>
    private int GetUpgradeCost()
    {
        int cost = 0;

        List<string> feeder_cards = new List<string>(this.feederCardsUsed.Keys);

        foreach (string card_id in feeder_cards)
        {
            if (this.feederCardsUsed[card_id] > 0)
            {
                FeederCard card = Session.Instance.Player.FeederCards.Find(x => x.Id == card_id);
                cost += (card.GetFeedingCost() * this.feederCardsUsed[card_id]);
            }
        }

        List<string> duplicates = new List<string>(this.actionCardsUsed.Keys);

        foreach (string card_id in duplicates)
        {
            if (this.actionCardsUsed[card_id] > 0)
            {
                Card card = Session.Instance.Player.Collection.Find(x => x.Id == card_id && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0);
                cost += (card.GetFeedingCost() * this.actionCardsUsed[card_id]);
            }
        }

        return cost;
    }

    /// <summary>
    /// Feeds one copy of the clicked card. Nothing happens when the card cannot level up or every
    /// copy of that Id is already selected. Otherwise the feed value is added straight to
    /// Card.Experience, the count rises and the badge switches to selected/owned, e.g. the third of
    /// three shows 3/3 and the button is greyed.
    /// </summary>
    private void Select(GameObject go)
    {
        if (!this.Card.CanLevelUp)
        {
            return;
        }
        
        // The clicked object is either a feeder button or a duplicate CardButton; anything without
        // a FeederCardButton takes the duplicate branch.
        if (go.GetComponent<FeederCardButton>() != null)
        {
            FeederCardButton button = go.GetComponent<FeederCardButton>();

            if (this.feederCardsUsed[button.Card.Id] >= this.feederCards[button.Card.Id])
            {
                return;
            }

            // UnSelect and Cancel subtract this same feed value, so adding and removing must stay
            // symmetric for the preview to return to the card's real experience.
            this.Card.Experience += button.Card.GetExperienceFeedValue(this.Card);
            this.feederCardsUsed[button.Card.Id]++;

            if (this.feederCardsUsed[button.Card.Id] > 0)
            {
                button.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}/{1}", this.feederCardsUsed[button.Card.Id], this.feederCards[button.Card.Id]);
            }
            else
            {
                button.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}", this.feederCards[button.Card.Id]);
            }

            // Runs after the count change so the cost tween and tints see the new selection.
            this.OnSelectionUpdated();

            if (this.feederCardsUsed[button.Card.Id] >= this.feederCards[button.Card.Id])
            {
                go.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            }
        }
        else
        {
            CardButton button = go.GetComponent<CardButton>();

            if (this.actionCardsUsed[button.Card.Id] >= this.actionCards[button.Card.Id])
            {
                return;
            }

            this.Card.Experience += button.Card.GetExperienceFeedValue(this.Card);
            this.actionCardsUsed[button.Card.Id]++;

            if (this.actionCardsUsed[button.Card.Id] > 0)
            {
                button.quantity.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}/{1}", this.actionCardsUsed[button.Card.Id], this.actionCards[button.Card.Id]);
            }
            else
            {
                button.quantity.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}", this.actionCards[button.Card.Id]);
            }

            this.OnSelectionUpdated();

            if (this.actionCardsUsed[button.Card.Id] >= this.actionCards[button.Card.Id])
            {
                button.Desaturate = true;
            }
        }
    }

    /// <summary>
    /// Reverses one Select: nothing happens at zero, otherwise the same feed value is subtracted
    /// and the count drops. The badge shows selected/owned while any remain and the plain owned
    /// count at zero, e.g. 1/3 becomes 3. Unlike Select, it does not check whether the card can
    /// level up.
    /// </summary>
    private void UnSelect(GameObject go)
    {
        if (go.GetComponent<FeederCardButton>() != null)
        {
            FeederCardButton button = go.GetComponent<FeederCardButton>();

            if (this.feederCardsUsed[button.Card.Id] <= 0)
            {
                return;
            }

            this.Card.Experience -= button.Card.GetExperienceFeedValue(this.Card);
            this.feederCardsUsed[button.Card.Id]--;

            if (this.feederCardsUsed[button.Card.Id] > 0)
            {
                button.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}/{1}", this.feederCardsUsed[button.Card.Id], this.feederCards[button.Card.Id]);
            }
            else
            {
                button.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}", this.feederCards[button.Card.Id]);
            }

            this.OnSelectionUpdated();

            if (this.feederCardsUsed[button.Card.Id] < this.feederCards[button.Card.Id])
            {
                go.GetComponent<UIDesaturate>().SetDesaturation(0.0f);
            }
        }
        else
        {
            CardButton button = go.GetComponent<CardButton>();

            if (this.actionCardsUsed[button.Card.Id] <= 0)
            {
                return;
            }

            this.Card.Experience -= button.Card.GetExperienceFeedValue(this.Card);
            this.actionCardsUsed[button.Card.Id]--;

            if (this.actionCardsUsed[button.Card.Id] > 0)
            {
                button.quantity.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}/{1}", this.actionCardsUsed[button.Card.Id], this.actionCards[button.Card.Id]);
            }
            else
            {
                button.quantity.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("{0}", this.actionCards[button.Card.Id]);
            }

            this.OnSelectionUpdated();

            if (this.actionCardsUsed[button.Card.Id] < this.actionCards[button.Card.Id])
            {
                button.Desaturate = false;
            }
        }
    }

    /// <summary>
    /// Drops the whole selection: for each Id the feed value times its selected count is taken off
    /// the card's experience, e.g. two feeders worth 40 each remove 80, and the count is set to
    /// zero. Badges then show full owned counts and the cost tweens back to 0.
    /// </summary>
    public void Cancel()
    {
        List<string> feeder_cards = new List<string>(this.feederCardsUsed.Keys); // Because we can't iterate and remove

        foreach (string card_id in feeder_cards)
        {
            FeederCard card = Session.Instance.Player.FeederCards.Find(x => x.Id == card_id);
            this.Card.Experience -= card.GetExperienceFeedValue(this.Card) * this.feederCardsUsed[card_id];
            this.feederCardsUsed[card_id] = 0;
        }

        List<string> duplicates = new List<string>(this.actionCardsUsed.Keys); // Because we can't iterate and remove

        foreach (string card_id in duplicates)
        {
            Card card = Session.Instance.Player.Collection.Find(x => x.Id == card_id && x.Level == 0 && x.Experience == 0 && x.EvolutionLevel == 0);
            this.Card.Experience -= (card.GetExperienceFeedValue(this.Card) * this.actionCardsUsed[card_id]);
            this.actionCardsUsed[card_id] = 0;
        }

        this.RefreshBadges();
        this.OnSelectionUpdated();
    }

    /// <summary>
    /// Sets each badge to the remaining count, owned minus selected; GetComponentsInChildren
    /// without includeInactive skips buttons the filter has hidden.
    /// </summary>
    private void RefreshBadges()
    {
        foreach (FeederCardButton button in this.collection.GetComponentsInChildren<FeederCardButton>())
        {
            button.amountLeft.GetComponentInChildren<TextMeshProUGUI>().text = (this.feederCards[button.Card.Id] - this.feederCardsUsed[button.Card.Id]).ToString();
        }

        foreach (CardButton button in this.collection.GetComponentsInChildren<CardButton>())
        {
            button.quantity.GetComponentInChildren<TextMeshProUGUI>().text = (this.actionCards[button.Card.Id] - this.actionCardsUsed[button.Card.Id]).ToString();
        }
    }

    /// <summary>
    /// Runs after a confirmed upgrade: waits for the end of the frame, asks CardManagement to
    /// refresh its collection data, then rebuilds the grid and stat text from it.
    /// </summary>
    IEnumerator RefreshAtEndOfFrame()
    {
        yield return new WaitForEndOfFrame();

        CardManagement.Instance.RefreshCollectionData();
        this.Refresh();
        this.RefreshMainStatText();
    }

    /// <summary>
    /// Choosing the current filter again does nothing; otherwise the grid is re-filtered and
    /// scrolled back to its start.
    /// </summary>
    public void SetFilter(Filter filter)
    {
        if (filter != this.currentFilter)
        {
            this.currentFilter = filter;

            this.RefreshFilteringAndSorting();

            scrollRect.horizontalNormalizedPosition = 0.0f;
        }
    }

    /// <summary>
    /// Advances to the next Sorting value and wraps, e.g. Type at index 2 becomes 3, which equals
    /// the count of 3, so it wraps to 0, Rarity.
    /// </summary>
    public void SwitchSorting()
    {
        int value = System.Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().IndexOf(this.currentSorting);
        value++;

        if (value >= System.Enum.GetValues(typeof(Sorting)).Cast<Sorting>().ToList().Count)
        {
            value = 0;
        }

        this.currentSorting = ((Sorting[])System.Enum.GetValues(typeof(Sorting)))[value];

        this.RefreshFilteringAndSorting();

        scrollRect.horizontalNormalizedPosition = 0.0f;
    }

    /// <summary>
    /// Removes locked placeholders, filters then sorts, queues new placeholders for the end of the
    /// frame, and labels the sort button with a key such as CM_SORTING_RARITY.
    /// </summary>
    private void RefreshFilteringAndSorting()
    {
        foreach (Transform card in this.collection.transform)
        {
            // if no component, assume it's a locked card
            if (card.GetComponent<FeederCardButtonProxy>() == null && card.GetComponent<CardButtonProxy>() == null)
            {
                Destroy(card.gameObject);
            }
        }

        this.FilterList(this.collection.transform);
        this.SortList(this.collection.transform);

        this.StartCoroutine(this.AddLockedCards());

        sortButton.GetComponentInChildren<TextMeshProUGUI>().text = string.Format("CM_SORTING_{0}", this.currentSorting.ToString().ToUpper()).Localise();
    }

    /// <summary>
    /// Orders buttons in three passes. List.Sort is not stable, so each later pass breaks ties by
    /// the position saved in copyListForSorting from the previous pass, which makes the passes act
    /// as one sort on name, then element, then the chosen Sorting. Entries whose Feeder is null are
    /// left out.
    /// </summary>
    private void SortList(Transform card_list)
    {
        List<ICardFeederButton> button_list = card_list.GetComponentsInChildren(typeof(ICardFeederButton), true).Cast<ICardFeederButton>().ToList();

        button_list.RemoveAll(x => x.Feeder == null);

        button_list.Sort(delegate(ICardFeederButton x, ICardFeederButton y)
        {
            // First pass: alphabetical by feeder name.
            return string.Compare(x.Feeder.FeederName, y.Feeder.FeederName);
        });

        // so we can make sure order etc does not mess up
        List<ICardFeederButton> copyListForSorting = new List<ICardFeederButton>(button_list);

        // Sort by elemental flag
        button_list.Sort(delegate(ICardFeederButton x, ICardFeederButton y)
        {
            // Second pass: the upgraded card's element first, other elements by descending enum
            // value, names kept in order within each element.
            if (y.Feeder.FeederElement == this.Card.CardElement && x.Feeder.FeederElement != this.Card.CardElement)
            {
                return 1;
            }
            if (y.Feeder.FeederElement != this.Card.CardElement && x.Feeder.FeederElement == this.Card.CardElement)
            {
                return -1;
            }
            if (y.Feeder.FeederElement != x.Feeder.FeederElement)
            {
                return y.Feeder.FeederElement - x.Feeder.FeederElement;
            }

            return copyListForSorting.IndexOf(x) - copyListForSorting.IndexOf(y); // equal, because of alphabetical sorting before
        });

        // So we can fix list order etc
        copyListForSorting = new List<ICardFeederButton>(button_list);

        // Rarity compares y minus x, so x with rarity 3 against y with 1 returns 1 - 3 = -2 and x
        // comes first.
        if (this.currentSorting == Sorting.Rarity)
        {
            button_list.Sort(delegate(ICardFeederButton x, ICardFeederButton y)
            {
                if (y.Feeder.FeederRarity != x.Feeder.FeederRarity)
                {
                    return y.Feeder.FeederRarity - x.Feeder.FeederRarity;
                }

                return copyListForSorting.IndexOf(x) - copyListForSorting.IndexOf(y);
            });
        }
        else if (this.currentSorting == Sorting.Element)
        {
            // Element repeats the second pass, so the order from the name and element passes
            // stays.
            button_list.Sort(delegate(ICardFeederButton x, ICardFeederButton y)
            {
                if (y.Feeder.FeederElement == this.Card.CardElement && x.Feeder.FeederElement != this.Card.CardElement)
                {
                    return 1;
                }
                if (y.Feeder.FeederElement != this.Card.CardElement && x.Feeder.FeederElement == this.Card.CardElement)
                {
                    return -1;
                }
                if (y.Feeder.FeederElement != x.Feeder.FeederElement)
                {
                    return y.Feeder.FeederElement - x.Feeder.FeederElement;
                }

                return copyListForSorting.IndexOf(x) - copyListForSorting.IndexOf(y);
            });
        }
        else if (this.currentSorting == Sorting.Type)
        {
            // Type puts feeder proxies before duplicates, keeping the element order within each
            // group.
            button_list.Sort(delegate(ICardFeederButton x, ICardFeederButton y)
            {
                if ((x as MonoBehaviour).GetComponent<FeederCardButtonProxy>() == null && (y as MonoBehaviour).GetComponent<FeederCardButtonProxy>() != null)
                {
                    return 1;
                }
                if ((x as MonoBehaviour).GetComponent<FeederCardButtonProxy>() != null && (y as MonoBehaviour).GetComponent<FeederCardButtonProxy>() == null)
                {
                    return -1;
                }

                return copyListForSorting.IndexOf(x) - copyListForSorting.IndexOf(y);
            });
        }

        // Applies the order by sibling index, which the grid layout follows.
        for (int i = 0; i < button_list.Count; i++)
        {
            MonoBehaviour mb = button_list[i] as MonoBehaviour;
            mb.transform.SetSiblingIndex(i);
        }
    }

    /// <summary>
    /// Sets each proxy's active state for the current filter; entries with a null Feeder are left
    /// untouched. XP and Duplicates each hide the other kind, and Elemental compares each entry's
    /// element with the upgraded card's.
    /// </summary>
    private void FilterList(Transform card_list)
    {
        switch (this.currentFilter)
        {
            case Filter.All:
                {
                    // Inactive children are included so buttons hidden by another filter can be
                    // shown again.
                    List<ICardFeederButton> button_list = card_list.GetComponentsInChildren(typeof(ICardFeederButton), true).Cast<ICardFeederButton>().ToList();

                    button_list.RemoveAll(x => x.Feeder == null);
                    button_list.ForEach( delegate(ICardFeederButton x)
                    {
                        MonoBehaviour mb = x as MonoBehaviour;
                        mb.gameObject.SetActive(true);
                    } );
                    
                    break;
                }
            case Filter.XP:
                {
                    List<CardButtonProxy> button_list = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();

                    button_list.RemoveAll(x => x.Feeder == null);
                    button_list.ForEach(delegate(CardButtonProxy x)
                    {
                        x.gameObject.SetActive(false);
                    });

                    List<FeederCardButtonProxy> feeder_card_list = card_list.GetComponentsInChildren<FeederCardButtonProxy>(true).ToList();

                    feeder_card_list.RemoveAll(x => x.Feeder == null);
                    feeder_card_list.ForEach(delegate(FeederCardButtonProxy x)
                    {
                        x.gameObject.SetActive(true);
                    });

                    break;
                }
            case Filter.Duplicates:
                {
                    List<FeederCardButtonProxy> feeder_card_list = card_list.GetComponentsInChildren<FeederCardButtonProxy>(true).ToList();

                    feeder_card_list.RemoveAll(x => x.Feeder == null);
                    feeder_card_list.ForEach(delegate(FeederCardButtonProxy x)
                    {
                        x.gameObject.SetActive(false);
                    });

                    List<CardButtonProxy> button_list = card_list.GetComponentsInChildren<CardButtonProxy>(true).ToList();

                    button_list.RemoveAll(x => x.Feeder == null);
                    button_list.ForEach(delegate(CardButtonProxy x)
                    {
                        x.gameObject.SetActive(true);
                    });

                    break;
                }
            case Filter.Elemental:
                {
                    List<ICardFeederButton> button_list = card_list.GetComponentsInChildren(typeof(ICardFeederButton), true).Cast<ICardFeederButton>().ToList();

                    button_list.RemoveAll(x => x.Feeder == null);
                    button_list.ForEach( delegate(ICardFeederButton x)
                    {
                        MonoBehaviour mb = x as MonoBehaviour;

                        if (x.Feeder.FeederElement != this.Card.CardElement)
                        {
                            mb.gameObject.SetActive(false);
                        }
                        else
                        {
                            mb.gameObject.SetActive(true);
                        }
                    } );

                    break;
                }
            default:
                {
                    break;
                }
        }
    }

    /// <summary>
    /// Checks the player's fame against the first evolution artisan level. Below it, a message is
    /// shown whose format argument is fameLevelRequirement + 1. Otherwise three Back events are
    /// sent to CardManagement's state machine before the evolution screen opens with this card.
    /// </summary>
    public void Evolve()
    {
        if (Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Session.Instance.Player.FameLevel)
        {
            MessageBoxManager.Instance.Enqueue(
                string.Format("CM_INCREASE_FAME".Localise(), Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement + 1),
                true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
        }
        else
        {
            CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
            CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
            CardManagement.Instance.GetComponent<StateMachine>().SendEvent("Back");
            EvolutionUI.Instance.Open(this.Card);
        }
    }

    /// <summary>
    /// Sends the onboarding event at the end of the current frame rather than right away.
    /// </summary>
    private IEnumerator NotifyOnboardingNextFrame(string s)
    {
        yield return new WaitForEndOfFrame();
        Onboarding.OnboardingManager.Instance.SendEvent(s);
    }

    /// <summary>
    /// Applies the selection. An empty selection only shows a message. Otherwise gold is spent
    /// through SpendGold and the rest runs in its callback: analytics, building and queuing the
    /// upgrade_card packet, removing used cards locally, the upgrade effect, reporting the level
    /// gain, and a rebuild at the end of the frame.
    /// </summary>
    public void Confirm()
    {
        if (this.GetUpgradeCost() <= 0)
        {
            MessageBoxManager.Instance.Enqueue(
                "CM_SELECT_FEEDERS".Localise(),
                true,
                new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });

            return;
        }

        if (SoundManager.Instance)
        {
            SoundManager.Instance.PlaySound(SoundManager.ESound.BUTTON_CONFIRM);
        }

        Session.Instance.Player.SpendGold(this.GetUpgradeCost(), delegate
        {
            this.StartCoroutine(this.NotifyOnboardingNextFrame("FinishCardUpgrade"));
            
            // Called before any count is reset below, so cost and experience still describe this
            // selection.
            Analytics.OnUpgradeCard(this.Card, this.feederCardsUsed, this.actionCardsUsed, this.GetUpgradeCost(), this.GetFeedingExperience());

            // Feeder cards are server-side cards and cannot be sent by data. When validating on the server, we
            // must create a new card in order to make the level-up calculation. We can/should only create
            // such a card once we know we can afford the level-up, as it otherwise looks weird. So we need
            // to do all the gold-stuff first. Moving things around like this is not fun, but necessary... :S
            List<FeederCard> used_feeders = new List<FeederCard>();
            foreach (string card_id in this.feederCardsUsed.Keys)
            {
                if (this.feederCardsUsed[card_id] > 0)
                {
                    used_feeders.Add(Session.Instance.Player.FeederCards.Find(x => x.Id == card_id));
                }
            }

            // Create command
            CommandManager.Command cmd = new CommandManager.Command();
            cmd.cmd = "upgrade_card";
            // The card's persistent data already includes the experience added while selecting.
            cmd.args.Add("card", this.Card.GetPersistentData());

            // Make list of duplicates
            List<Card> used_cards = new List<Card>();

            foreach (string card_id in this.actionCardsUsed.Keys)
            {
                // Takes the first N duplicates with each Id, N being its selected count; GetRange
                // throws if fewer than N are in the Duplicates list.
                used_cards.AddRange(CardManagement.Instance.Duplicates.FindAll(x => x.Id == card_id).GetRange(0, this.actionCardsUsed[card_id]));
            }

            // Encode list
            List<Card.CardPersistence> card_list = new List<Card.CardPersistence>();
            foreach (Card card in used_cards)
            {
                card_list.Add(card.GetPersistentData());
            }
            cmd.args.Add("input_cards", card_list);

            // Make feeder card list
            List<string> feeder_card_id_list = new List<string>();
            // Each feeder Id is repeated once per selected copy, e.g. counts a = 2 and b = 0 give
            // the list a, a.
            foreach (string card_id in this.feederCardsUsed.Keys)
            {
                for (int i = 0; i < this.feederCardsUsed[card_id]; ++i)
                {
                    feeder_card_id_list.Add(card_id);
                }
            }

            cmd.args.Add("feeder_cards", feeder_card_id_list);
            
            CommandManager.Packet packet = new CommandManager.Packet();
            packet.commands.Add(cmd);

            // Captured now because the feeder counts are zeroed further down, after which
            // GetUpgradeCost would give a different value.
            int expectedCost = GetUpgradeCost();

            // Accepts the response only when the cost inside the first element's resp object
            // equals the cost computed here; a mismatch is also logged.
            packet.validate = delegate(object response)
            {
                APPDebug.Log(APPDebug.Category.Network, "Server  response: " + response);
                JArray response_json = response as JArray;
                JObject resp_json = response_json[0]["resp"] as JObject;
                int cost = (int)resp_json["cost"];

                if (cost != expectedCost)
                {
                    APPDebug.Log("Expected: " + expectedCost + ", Server: " + cost);
                }

                return cost == expectedCost;
            };

            CommandManager.Instance.AddPacket(packet);

            // Used cards are removed locally right after queuing, without waiting for the server's
            // answer.
            foreach (Card card in used_cards)
            {
                Session.Instance.Player.RemoveCard(card);
            }

            List<string> cards = new List<string>(this.feederCardsUsed.Keys); // Because we can't iterate and remove

            foreach (string card_id in cards)
            {
                for (int i = 0; i < this.feederCardsUsed[card_id]; ++i)
                {
                    FeederCard card = Session.Instance.Player.FeederCards.Find(x => x.Id == card_id);
                    Session.Instance.Player.RemoveFeederCard(card);
                }
                // Only feeder counts are reset here; action counts are cleared by the rebuild at
                // the end of the frame.
                this.feederCardsUsed[card_id] = 0;
            }

            // Any earlier effect is removed so only one plays at a time.
            if (this.instancedUpgradeFX != null)
            {
                Destroy(this.instancedUpgradeFX);
            }

            this.instancedUpgradeFX = Instantiate(upgradeFX);
            this.instancedUpgradeFX.transform.SetParent(this.detailsElements.CardPrefabPosition.transform, false);
           
            this.StartCoroutine(this.NotifyOnboardingNextFrame("CardUpgraded"));

            MissionManager.Instance.OnRefreshCardCount();
            QuestManager.Instance.OnRefreshCardCount();
            // Level gain since the last snapshot, e.g. 4 to 6 reports 2, or 0 when only experience
            // grew.
            MissionManager.Instance.OnUpgradeCard(this.Card, this.Card.Level - this.levelBeforeUpgrade);
            QuestManager.Instance.OnUpgradeCard(this.Card, this.Card.Level - this.levelBeforeUpgrade);

            if (this.Card.Level != this.levelBeforeUpgrade)
            {
                Analytics.OnLevelUpCard(this.Card, this.levelBeforeUpgrade);
            }
            // New baseline, so later previews compare against the upgraded card.
            this.levelBeforeUpgrade = this.Card.Level;

            int buffedValue = 0;
            bool percentageBuff = false;
            this.Card.GetValue(ref this.mainStatBeforeUpgrade, ref buffedValue, ref percentageBuff);

            if (this.detailsElements != null && this.detailsElements.cardButton)
            {
                this.detailsElements.cardButton.ShutdownParticleEffect("Buffed", true);
            }

            // Tells CardManagement which duplicate cards were consumed.
            CardManagement.Instance.OnRemoveCards(used_cards);

            this.StartCoroutine(this.RefreshAtEndOfFrame());
        });
    }
}
