/*
 * Drives the screen that merges a legendary card with a duplicate of its related SR card. A state
 * machine moves between Inactive, MergeOverview, CardsSelection and Result;
 * OnStateMachineStateChange builds each screen, and the ActivationController shows or hides panels
 * from the current state. While the overview is open, the legendary card is temporarily evolved in
 * memory to preview the merged result: CacheCard snapshots its evolution, level, experience and
 * results when the screen opens, and ResetCard restores that snapshot before each preview and on
 * close. Merging sends a command to the server and applies the evolution locally only once the
 * response reports success.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Newtonsoft.Json.Linq;
using System.Linq;

public class MergeLegendaryUI : Singleton<MergeLegendaryUI>
{
    public GameObject ui;
    
    public Button backButton;
    public Button shopButton;
    public Button mergeButton;
    public TextMeshProUGUI loreText;

    public GameObject cardButtonPosition;

    public GameObject bonusEffect;
    public TextMeshProUGUI bonusEffectText;
    public GameObject perkEffect;
    public TextMeshProUGUI perkEffectText;

    public GameObject selectedCardPosition;


    public GameObject cardsSelection;
    public GameObject cardsList;
    public Button closeButton;
    
    /// <summary>
    /// Each registered object is shown only while its condition holds; conditions are re-evaluated
    /// in Update and on every state change.
    /// </summary>
    ActivationController activation = new ActivationController();

    public RewardsReceivedUI rewardPopUp;

    /// <summary>
    /// Invoked after a successful server merge, just before the Result state is entered.
    /// </summary>
    System.Action callback;

    private Card Card { get; set; }
    private CardButton CardButton { get; set; }
    /// <summary>
    /// The SR card to be consumed by the merge; picked automatically on activation and replaceable
    /// from the cards selection list.
    /// </summary>
    private Card SelectedDupe { get; set; }
    private CardButton SelectedDupeCardButton { get; set; }

    /// <summary>
    /// Snapshot of the legendary card taken by CacheCard; ResetCard writes these back so preview
    /// evolutions never pile up on the real values.
    /// </summary>
    private int evolutionLevelCached, levelCached, experienceCached;
    private List<Card.EvolutionResult> evolutionResultsCached;

    StateMachine _SM;
    public StateMachine SM
    {
        get { return _SM; }
    }

    protected override void Awake()
    {
        base.Awake();

        // The StateMachine must sit on the same GameObject; every state check and event in this
        // class goes through it.
        _SM = GetComponent<StateMachine>();

        this.Card = null;
        this.CardButton = null;
        this.SelectedDupe = null;
        this.SelectedDupeCardButton = null;
    }

    protected override bool Persistent { get { return false; } }

    private void Start()
    {
        // The main panel stays hidden while the shop or gold conversion is open over it, even when
        // the merge state machine is active.
        activation.Add(ui, () => _SM.CurrentState != "Inactive" && (Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") && (Singleton<GoldConversion>.Instance == null || !Singleton<GoldConversion>.Instance.IsOpen()));
        activation.Add(cardsSelection, () => _SM.CurrentState == "CardsSelection");
        activation.Add(rewardPopUp.gameObject, () => _SM.CurrentState == "Result");

        this.loreText.text = "MERGE_INFO_3".Localise() + "MERGE_INFO_3b".Localise();

        this.backButton.onClick.RemoveAllListeners();
        this.backButton.onClick.AddListener(delegate () { _SM.SendEvent("Deactivate"); });
        this.shopButton.onClick.RemoveAllListeners();
        this.shopButton.onClick.AddListener(delegate () { Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "crafting"); });
        this.closeButton.onClick.RemoveAllListeners();
        this.closeButton.onClick.AddListener(delegate () { _SM.SendEvent("Back"); });
        this.mergeButton.onClick.RemoveAllListeners();
        this.mergeButton.onClick.AddListener(delegate () { Merge(); });        

        if (Singleton<CardManagement>.Instance)
            Singleton<CardManagement>.Instance.RefreshCollectionData();
    }

    /// <summary>
    /// Card and callback are set before Activate is sent because the MergeOverview handler reads
    /// Card as soon as the state changes.
    /// </summary>
    public void Activate(Card selected_card, System.Action action)
    {
        this.Card = selected_card;
        this.callback = action;
        _SM.SendEvent("Activate");
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    void Update()
    {
        activation.Update();
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "MergeOverview")
        {
            if (this.Card != null && this.Card.IsLegendary())
            {
                // Only a fresh activation takes the snapshot; on return from CardsSelection the
                // card still holds preview values, and caching them would overwrite its real ones.
                if (change.EventTrigger == "Activate")
                    CacheCard();

                // A fresh activation always picks the best duplicate; returning from the selection
                // list keeps the card picked there.
                if(change.EventTrigger == "Activate" || SelectedDupe == null)       
                    SelectedDupe = GetBestSRDupe(this.Card);

                SetUpSelectedSRDupe();

                // The merge button stays clickable when merging is not allowed; it is only greyed
                // out, and Merge shows a message explaining why.
                if (CanMerge())
                    this.mergeButton.GetComponent<UIDesaturate>().SetDesaturation(0f);
                else
                    this.mergeButton.GetComponent<UIDesaturate>().SetDesaturation(1f);

                SetUpMergeOverview();
            }
            else
                APPDebug.LogError("No card selected to be merged (or wrong rarity)");
        }
        else if (change.To == "CardsSelection")
        {
            if (Singleton<CardManagement>.Instance)
                Singleton<CardManagement>.Instance.RefreshCollectionData();

            SetUpCardsSelection();
        }
        else if (change.To == "Result")
        {
            string rewardId = "merge_reward";
            // The reward is registered under a fixed id only long enough for the popup to build
            // from it, then cleared.
            Singleton<ReceivedRewardsManager>.Instance.AddCardReward(rewardId, this.Card);

            this.rewardPopUp.GenerateUI(new List<string> { rewardId });

            this.rewardPopUp.GetComponent<RewardsReceivedUI>().SetupDismissButtons(() => Deactivate());

            Singleton<ReceivedRewardsManager>.Instance.Clear(rewardId);
        }

        // Cleanup runs only when leaving a real state, not on the state machine's initial entry
        // with an empty From. It restores the legendary's real values, forgets both cards and
        // destroys the spawned card buttons, so the next activation creates them again.
        if (change.To == "Inactive" && change.From != String.Empty && change.From != "Inactive")
        {
            ResetCard();
            this.Card = null;
            this.CardButton = null;
            this.SelectedDupe = null;
            this.SelectedDupeCardButton = null;

            foreach (Transform t in cardButtonPosition.transform)
                Destroy(t.gameObject);

            foreach (Transform t in selectedCardPosition.transform)
                Destroy(t.gameObject);
        }
    }

    #region MergesOverview
    /// <summary>
    /// Creates the legendary's card button once and reuses it. Each call restores the snapshot and,
    /// if the selected duplicate allows a merge, previews the card evolved to one below the
    /// duplicate's evolution level: a duplicate at evolution 3 previews the legendary at evolution
    /// 2.
    /// </summary>
    private void SetUpMergeOverview()
    {
        if (this.CardButton == null)
        {
            var cardPrefab = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            this.CardButton = cardPrefab.GetComponent<CardButton>();
            this.CardButton.transform.SetParent(cardButtonPosition.transform, false);

            if (this.CardButton.GetComponent<Button>())
            {
                this.CardButton.GetComponent<Button>().onClick.RemoveAllListeners();
                this.CardButton.GetComponent<Button>().onClick.AddListener(() => { ShowCardPreviewDetails(); });
            }
        }

        ResetCard();

        if(CanMerge())
            MaxEvolveCard(this.SelectedDupe.EvolutionLevel - 1);
            
        SetEffectsText();

        this.CardButton.Card = this.Card;
        this.CardButton.UpdateAppearance(true);
    }

    /// <summary>
    /// Returns every collection card whose Id matches the legendary's RelevantSRConfigId, most
    /// evolved first; a null or empty id gives an empty list.
    /// </summary>
    public static List<Card> GetSRDupes(Card card)
    {
        if (card.RelevantSRConfigId != null && !card.RelevantSRConfigId.Equals(string.Empty))
        {
            List<Card> result = Singleton<Session>.Instance.Player.Collection.FindAll(x => x.Id == card.RelevantSRConfigId);
            result = result.OrderByDescending(x => x.EvolutionLevel).ToList();

            return result;
        }

        return new List<Card>();
    }

    /// <summary>
    /// Walks the duplicates from most to least evolved and returns the first one at evolution 2 or
    /// higher that is not in any deck. With levels 4 (in a deck), 3 and 1 it returns the level 3
    /// card. If none qualifies it falls back to the most evolved one so the overview still has a
    /// card to show; it returns null only when there are no duplicates.
    /// </summary>
    public static Card GetBestSRDupe(Card card)
    {
        List<Card> deckedCards = Singleton<Session>.Instance.Player.GetCardsInDecks();
        List<Card> srDupes = GetSRDupes(card);

        if (srDupes.Count == 0)
            return null;

        int i = 0;

        while (i < srDupes.Count)
        {
            if (deckedCards.Contains(srDupes[i]) || srDupes[i].EvolutionLevel < 2)
                i++;
            else
                break;
        }

        if (i < srDupes.Count)
            return srDupes[i];

        return srDupes[0];    
    }

    /// <summary>
    /// Creates the duplicate's button once; tapping it opens the selection list. Unusable
    /// duplicates get a note and are greyed out, with the not-evolved reason taking priority over
    /// the in-deck one.
    /// </summary>
    private void SetUpSelectedSRDupe()
    {
        if (SelectedDupe == null)
            return;

        if (this.SelectedDupeCardButton == null)
        {
            var cardPrefab = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            this.SelectedDupeCardButton = cardPrefab.GetComponent<CardButton>();
            this.SelectedDupeCardButton.transform.SetParent(selectedCardPosition.transform, false);

            if (this.SelectedDupeCardButton.GetComponent<Button>())
            {
                this.SelectedDupeCardButton.GetComponent<Button>().onClick.RemoveAllListeners();
                this.SelectedDupeCardButton.GetComponent<Button>().onClick.AddListener(() => { _SM.SendEvent("OpenCardsSelection"); });
            }
        }

        List<Card> deckedCards = Singleton<Session>.Instance.Player.GetCardsInDecks();

        if (SelectedDupe.EvolutionLevel < 2 || deckedCards.Contains(SelectedDupe))
        {
            SelectedDupeCardButton.note.SetActive(true);
            SelectedDupeCardButton.noteText.text = (SelectedDupe.EvolutionLevel < 2) ? "MERGE_SR_NOT_EVOLVED".Localise() : "MERGE_SR_CARD_IN_DECK".Localise();
            SelectedDupeCardButton.Desaturate = true;
        }
        else
        {
            SelectedDupeCardButton.note.SetActive(false);
            SelectedDupeCardButton.Desaturate = false;
        }

        this.SelectedDupeCardButton.Card = this.SelectedDupe;
        this.SelectedDupeCardButton.UpdateAppearance(true);
    }

    /// <summary>
    /// Fills the perk and bonus panels from the card in its current preview state, so it must run
    /// after MaxEvolveCard. Bonus lines come from the second evolution recipe target and are joined
    /// with newlines; with fewer than two targets the bonus text is left as it was.
    /// </summary>
    void SetEffectsText()
    {
        // Legendary Card Perks - Max Out SR effects
        Card.InfoItem perkInfoItem = this.Card.GetInfoItemPerk(true);

        if (perkInfoItem != null)
        {
            perkEffect.SetActive(true);
            perkEffectText.text = perkInfoItem.Description;
        }
        else
            perkEffect.SetActive(false);
        
        // Legendary Card Bonus Effects - Max Out SR effects 
        if (this.Card.evolutionRecipeTargets.Count > 1)
        {
            List<Card.InfoItem> cardEffects = new List<Card.InfoItem>();
            this.Card.GetInfoItemCardEffect(ref cardEffects, this.Card.evolutionRecipeTargets[1], true);

            for (int i = 0; i < cardEffects.Count; i++)
            {
                if (i == 0)
                    bonusEffectText.text = cardEffects[i].Description;
                else
                    bonusEffectText.text += ("\n" + cardEffects[i].Description);
            }
        }
    }
    #endregion


    #region CardsSelection
    /// <summary>
    /// Rebuilds the list on every entry. Each button selects its duplicate and sends Back, which
    /// returns to MergeOverview and redraws the preview with that card. Unusable duplicates get the
    /// same note as in SetUpSelectedSRDupe but can still be selected.
    /// </summary>
    private void SetUpCardsSelection()
    {
        foreach (Transform t in cardsList.transform)
            Destroy(t.gameObject);

        List<Card> srDupes = GetSRDupes(this.Card);

        foreach (Card card in srDupes)
        {
            var cardPrefab = Instantiate(Singleton<Globals>.Instance.cardPrefab);
            var cardButton = cardPrefab.GetComponent<CardButton>();
            cardButton.transform.SetParent(cardsList.transform, false);

            if (cardButton.GetComponent<Button>())
            {
                cardButton.GetComponent<Button>().onClick.RemoveAllListeners();

                // Captured per iteration so each listener selects its own card.
                Card copy = card;
                cardButton.GetComponent<Button>().onClick.AddListener(delegate ()
                {
                    SwapSelectedCard(copy);
                    _SM.SendEvent("Back");
                });
            }

            List<Card> deckedCards = Singleton<Session>.Instance.Player.GetCardsInDecks();
            if (card.EvolutionLevel < 2 || deckedCards.Contains(card))
            {
                cardButton.note.SetActive(true);
                cardButton.noteText.text = (card.EvolutionLevel < 2) ? "MERGE_SR_NOT_EVOLVED".Localise() : "MERGE_SR_CARD_IN_DECK".Localise();
                cardButton.Desaturate = true;
            }

            cardButton.Card = card;
            cardButton.UpdateAppearance(true);
        }
    }

    void SwapSelectedCard(Card card)
    {
        this.SelectedDupe = card;
    }

    /// <summary>
    /// Opens a details window for the legendary in its current preview state; the window destroys
    /// itself from its background button, its tap-to-continue button or its onClose handler.
    /// </summary>
    public void ShowCardPreviewDetails()
    {
        var window_go = GameObject.Instantiate(Globals.GetGlobals().cardDetailsWindow);
        window_go.transform.SetParent(this.transform, false);
        window_go.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
        window_go.GetComponent<CardDetails>().Card = this.Card;

        window_go.GetComponent<Button>().onClick.AddListener(() => { Destroy(window_go); });

        window_go.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => { Destroy(window_go); });
        Singleton<ButtonInputManager>.Instance.AddUIToClose(window_go.GetComponent<CardDetails>());
        window_go.GetComponent<CardDetails>().onClose = () =>
        {
            Destroy(window_go);
        };
    }
    #endregion

    #region MaxOutCard
    /// <summary>
    /// Raises EvolutionLevel one step at a time up to newEvoLevel, recording an evolution result
    /// with weight 1 for every target of each level passed, after zeroing level and experience.
    /// Starting at evolution 0 with newEvoLevel 2, results for levels 0 and 1 are added and the
    /// card ends at evolution 2. Nothing is added if the card is already at or above newEvoLevel.
    /// </summary>
    private void MaxEvolveCard(int newEvoLevel)
    {
        // make the card fully evolved 
        this.Card.Level = 0;
        this.Card.Experience = 0;

        for (int i = this.Card.EvolutionLevel; i < newEvoLevel; i++)
        {
            foreach (var target in this.Card.evolutionLevels[this.Card.EvolutionLevel].targets)
                this.Card.AddEvolutionResult((target.target as IConfigResource).Id, this.Card.EvolutionLevel, 1f);

            this.Card.EvolutionLevel += 1;
        }
    }
    #endregion

    #region Merge
    /// <summary>
    /// Restores the snapshot first so the card that is sent and later evolved is the real one, not
    /// the preview. A blocked merge shows a message: an evolved duplicate can only be blocked by
    /// sitting in a deck, otherwise the generic message is used. If no owned archetype of the
    /// card's class and element reaches the level needed to equip a legendary, the player must
    /// confirm before DoMerge runs.
    /// </summary>
    private void Merge()
    {
        if (this.Card == null)
        {
            APPDebug.LogError("Error merging. The Legendary is null");
            return;
        }

        ResetCard();

        if (!CanMerge())
        {
            if (SelectedDupe != null && SelectedDupe.EvolutionLevel >= 2)
                Singleton<MessageBoxManager>.Instance.Enqueue("MERGE_NOT_AVAILABLE_CARD_IN_DECK".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            else
                Singleton<MessageBoxManager>.Instance.Enqueue("MERGE_NOT_AVAILABLE".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });

            return;
        }

        // Check if an archetype with the legendary card's archetype/element is high enough level
        List<Archetype> usableArchetypes = Singleton<Session>.Instance.Player.GetArchetypes(this.Card.archetypeClass, this.Card.CardElement);
        bool mergable = false;

        foreach (Archetype arcehtype in usableArchetypes)
        {
            if (arcehtype.Level >= Singleton<CardManager>.Instance.archetypeLevelToEquipLegendary)
                mergable = true;
        }

        if (!mergable)
        {
            // The warning shows the configured archetype threshold plus one.
            string warning = string.Format("MERGE_WARNING_HERO_LEVEL".Localise(), (Singleton<CardManager>.Instance.archetypeLevelToEquipLegendary + 1));

            Singleton<MessageBoxManager>.Instance.Enqueue(warning, false, new List<MessageBox.ButtonData>()
            {
                new MessageBox.ButtonDataAction("FE_YES".Localise(), delegate (MessageBox.ButtonData o) { DoMerge(); } ),
                new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel),
            });
        }
        else

            DoMerge();
    }

    /// <summary>
    /// Sends the merge command with both cards' persistence ids and keeps the connecting overlay up
    /// until the response arrives.
    /// </summary>
    private void DoMerge()
    {
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Command cmd = new CommandManager.Command();
        cmd.cmd = "merge_legendary_card";
        cmd.args.Add("legendary_id", this.Card.PersistenceId);
        cmd.args.Add("sr_id", this.SelectedDupe.PersistenceId);

        CommandManager.Packet packet = new CommandManager.Packet();
        packet.commands.Add(cmd);

        // The response is read as an array whose first entry holds a resp object with a success
        // flag. On failure only the overlay is removed. On success the legendary is evolved for
        // real and re-snapshotted so closing keeps the new state, the duplicate leaves the
        // collection, and the callback runs before the Result state.
        packet.validate = (object response) =>
        {
            Singleton<ConnectingUI>.Instance.Pop();
            APPDebug.Log(APPDebug.Category.ClusterCommunication, "Server  response: " + response);
            JArray j = response as JArray;

            JObject resp = j[0]["resp"] as JObject;
            bool success = (bool)resp["success"];

            if (success)
            {
                MaxEvolveCard(this.SelectedDupe.EvolutionLevel - 1);

                CacheCard();
                this.CardButton.UpdateAppearance(true);

                Singleton<Session>.Instance.Player.RemoveCard(this.SelectedDupe);

                if (Singleton<CardManagement>.Instance)
                    Singleton<CardManagement>.Instance.OnRemoveCards(new List<Card>() { this.SelectedDupe });

                Analytics.OnMergeLegendary(this.Card, this.SelectedDupe);

                if (callback != null)
                    callback();

                _SM.SendEvent("ShowResult");
            }

            return true;
        };

        Singleton<CommandManager>.Instance.SendImmediate(packet);
    }

    /// <summary>
    /// A merge needs a selected duplicate at evolution 2 or higher that is not in any deck.
    /// </summary>
    private bool CanMerge()
    {
        List<Card> deckedCards = Singleton<Session>.Instance.Player.GetCardsInDecks();

        return this.SelectedDupe != null && this.SelectedDupe.EvolutionLevel >= 2 && !deckedCards.Contains(this.SelectedDupe);
    }
    #endregion

    /// <summary>
    /// Copies the results into a new list, so later additions from MaxEvolveCard do not change the
    /// snapshot.
    /// </summary>
    private void CacheCard()
    {
        this.evolutionLevelCached = this.Card.EvolutionLevel;
        this.levelCached = this.Card.Level;
        this.experienceCached = this.Card.Experience;
        this.evolutionResultsCached = new List<Card.EvolutionResult>();

        foreach (var res in this.Card.evolutionResults)
            this.evolutionResultsCached.Add(res);
    }

    /// <summary>
    /// Needs CacheCard to have run for the current card, since it rebuilds the results list from
    /// the snapshot.
    /// </summary>
    private void ResetCard()
    {
        this.Card.EvolutionLevel = this.evolutionLevelCached;
        this.Card.Level = this.levelCached;
        this.Card.Experience = this.experienceCached;

        this.Card.evolutionResults = new List<Card.EvolutionResult>();

        foreach (var res in this.evolutionResultsCached)
            this.Card.evolutionResults.Add(res);
    }
}
