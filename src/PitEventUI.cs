/*
 * Shows a Pit event popup driven by a StateMachine with "Inactive", "Active" and "ShowResults"
 * states. Awake registers which child objects are visible in each state. OnStateMachineStateChange
 * builds the content for the state being entered: a card preview for "Active", and a leaderboard
 * fetched over HTTP for "ShowResults". Update keeps the countdown text current and sends
 * "Deactivate" once the Pit's current event has ended or its next event has started. PitEvent must
 * be assigned before the machine enters "Active" or "ShowResults".
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PitEventUI : Singleton<PitEventUI>
{
    protected override bool Persistent { get { return false; } }

    public GameObject ui;
    public TextMeshProUGUI eventTitle;

    public List<Transform> cardPrefabPositions3Cards;
    public List<Transform> cardPrefabPositions2Cards;

    public GameObject eventItems;

    public GameObject resultsItems;
    public GameObject resultsDownloadItems;

    public Button tapToContinueButton;
    public Button collectRewardsButton;

    public TextMeshProUGUI eventDateInfoText;
    public TextMeshProUGUI eventDateInfoPrefix;

    public Image eventImage;
    public Image eventBanner;

    public TextMeshProUGUI eventEndTitle;
    public TextMeshProUGUI eventEndSubTitle;

    public ArenaLeaderboardEntryUI[] eventWinnerEntries;
    public ArenaLeaderboardEntryUI playerEntry;

    public TextMeshProUGUI playerRank;

    ActivationController activation = new ActivationController();

    public PitEvent PitEvent { get; set; }
    /// <summary>
    /// Callback invoked once when the popup next closes, then cleared.
    /// </summary>
    public Action OnCollectRewards { get; set; }
    public StateMachine SM { get; set; }

    protected override void Awake()
    {
        base.Awake();

        SM = GetComponent<StateMachine>();

        // The root ui is visible in both "Active" and "ShowResults", while each state's own items
        // and button are visible only in that state.
        activation.Add(ui, () => { return SM.CurrentState == "Active" || SM.CurrentState == "ShowResults"; });
        activation.Add(eventItems, () => { return SM.CurrentState == "Active"; });
        activation.Add(tapToContinueButton.gameObject, () => { return SM.CurrentState == "Active"; });
        activation.Add(resultsItems, () => { return SM.CurrentState == "ShowResults"; });
        activation.Add(collectRewardsButton.gameObject, () => { return SM.CurrentState == "ShowResults"; });

        // Applies the rules immediately so that objects start in the correct visibility before the
        // first Update.
        activation.Update();
    }

    void Update()
    {
        activation.Update();

        if (SM.CurrentState == "Inactive")
            return;

        // These checks follow the Pit's own current and next events, not the PitEvent this popup
        // shows.
        if (Singleton<Pit>.Instance.CurrentEvent != null)
        {
            if (Singleton<Pit>.Instance.SecondsToCurrentEventEnd <= 0)
            {
                SM.SendEvent("Deactivate");
            }
        }
        else if (Singleton<Pit>.Instance.NextEvent != null)
        {
            if (Singleton<Pit>.Instance.SecondsToNextEventStart <= 0)
            {
                SM.SendEvent("Deactivate");
            }
        }

        // The reference comparison picks the label. If PitEvent is neither the current nor the
        // next event, the texts are left as they were.
        if (this.PitEvent == Singleton<Pit>.Instance.CurrentEvent)
        {
            eventDateInfoPrefix.text = "Ends in:".Localise("ARENA_CURRENT_EVENT_END");
            // Whole seconds are turned into a TimeSpan for formatting; for example, 3725 becomes 1
            // hour, 2 minutes and 5 seconds.
            TimeSpan t = new TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToCurrentEventEnd);
            eventDateInfoText.text = RealtimeManager.TimeSpanToString(t);
        }
        else if (this.PitEvent == Singleton<Pit>.Instance.NextEvent)
        {
            eventDateInfoPrefix.text = "Starts in:".Localise("ARENA_NEXT_EVENT_START");
            TimeSpan t = new TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToNextEventStart);
            eventDateInfoText.text = RealtimeManager.TimeSpanToString(t);
        }
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        if (change.To == "ShowResults")
        {
            eventTitle.text = PitEvent.eventName.Localise();
            eventImage.color = PitEvent.backgroundColor;
            eventBanner.color = PitEvent.bannerColor;
            eventEndTitle.color = Color.Lerp(PitEvent.backgroundColor, Color.white, 0.25f);
            eventEndSubTitle.color = Color.Lerp(PitEvent.backgroundColor, Color.white, 0.5f);

            // The results rows stay hidden until the leaderboard response has filled them in.
            resultsDownloadItems.SetActive(false);

            // Each Push is balanced by the Pop at the start of the response callback.
            Singleton<ConnectingUI>.Instance.Push();
            // Requests ranks starting at 0, as many as there are winner rows.
            string uri = string.Format("v1/ranking/getrange?event={0}&start={1}&count={2}", Singleton<Pit>.Instance.PlayerEvent.Id, 0, eventWinnerEntries.Length);
            BestHTTP.HTTPRequest r = new BestHTTP.HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(uri)), BestHTTP.HTTPMethods.Get, (request, response) =>
            {
                Singleton<ConnectingUI>.Instance.Pop();

                PitUI.LeaderboardEntries entries = Newtonsoft.Json.JsonConvert.DeserializeObject<PitUI.LeaderboardEntries>(response.DataAsText);

                for (int i = 0; i < eventWinnerEntries.Length; ++i)
                {
                    if (i < entries.players.Count)
                    {
                        // Ranks are shown one-based, so a returned rank of 0 displays as "1".
                        eventWinnerEntries[i].playerRank.text = (entries.players[i].rank + 1).ToString();
                        eventWinnerEntries[i].playerName.text = entries.players[i].name;
                        eventWinnerEntries[i].score.text = entries.players[i].score.ToString();
                    }
                    else
                    {
                        // Rows without a returned player are hidden, so a leaderboard with two
                        // players leaves only two rows visible.
                        eventWinnerEntries[i].gameObject.SetActive(false);
                    }
                }

                playerEntry.playerRank.text = (Singleton<Pit>.Instance.PlayerEventRank + 1).ToString();
                playerEntry.playerName.text = Singleton<Session>.Instance.Player.PlayerName;
                playerEntry.score.text = Singleton<Pit>.Instance.Score.ToString();

                playerRank.text = Singleton<Pit>.Instance.PlayerEvent.RankedRewards.GetRankTitle(Singleton<Pit>.Instance.PlayerEventRank);

                resultsDownloadItems.SetActive(true);
            });
            Singleton<HTTPRequestManager>.Instance.AddRequest(r);
        }
        else if (change.To == "Active")
        {
            eventTitle.text = PitEvent.eventName.Localise();
            eventImage.color = PitEvent.backgroundColor;
            eventBanner.color = PitEvent.bannerColor;

            List<Card> cards = PitEvent.Cards;
            // The comparer sorts in descending order of rarity value, so the highest rarity card
            // comes first.
            cards.Sort((Card x, Card y) => { return y.CardRarity - x.CardRarity; });

            // Fewer than three cards use the two-slot layout; any cards beyond the number of
            // positions are not shown.
            List<Transform> positions = cards.Count < 3 ? cardPrefabPositions2Cards : cardPrefabPositions3Cards;

            for (int i = 0; i < cards.Count && i < positions.Count; ++i)
            {
                GameObject prefab = GameObject.Instantiate(Singleton<Globals>.Instance.cardPrefab.gameObject);

                GameObject card_copy = GameObject.Instantiate(cards[i].gameObject);

                CardEffectBase[] effectBase = card_copy.GetComponentsInChildren<CardEffectBase>();
                foreach (CardEffectBase effect in effectBase)
                {
                    effect.gameObject.SetActive(false);
                }

                card_copy.GetComponent<Card>().SetAllMaxedOut();

                card_copy.transform.SetParent(prefab.transform);
                prefab.transform.SetParent(positions[i], false);

                CardButton cardButton = prefab.GetComponent<CardButton>();
                cardButton.SetCard(card_copy.GetComponent<Card>());

                if (cardButton.RequiresHeroIcon)
                {
                    cardButton.RequiresHeroIcon.gameObject.SetActive(false);
                }

                // Each card starts turned 180° around Y and is rotated back to 0. The second
                // RotateTo argument grows with position: 0.75, 1.5 and 2.25 for three cards.
                cardButton.transform.localRotation = Quaternion.AngleAxis(180, Vector3.up);
                cardButton.RotateTo(0, (i + 1) * 0.75f);

                // The click handler keeps the event's original card, not the maxed-out copy the
                // button displays.
                GameObject card_instance = cards[i].gameObject;

                Button button = prefab.GetComponent<Button>();
                if (button)
                {
                    button.onClick.AddListener(() =>
                    {
                        Singleton<SoundManager>.Instance.PlaySound(SoundManager.ESound.BUTTON_GENERIC);

                        // The details window goes on the front-end canvas if there is one, else
                        // the game's main canvas, else any Canvas found. With no canvas, the click
                        // only plays the sound.
                        Canvas canvas = null;
                        if (Singleton<FrontEnd>.Instance)
                        {
                            canvas = Singleton<FrontEnd>.Instance.FrontEndCanvas;
                        }
                        else if (Game.Instance)
                        {
                            canvas = Game.Instance.MainCanvas;
                        }
                        else
                        {
                            canvas = GameObject.FindObjectOfType<Canvas>();
                        }

                        if (canvas)
                        {
                            GameObject details_go = GameObject.Instantiate(Singleton<Globals>.Instance.cardDetailsWindow);
                            details_go.transform.SetParent(canvas.transform, false);

                            // A fresh duplicate is made on every click, with its effects disabled.
                            // It is parented under the window, so closing the window also destroys
                            // it.
                            GameObject cardDupe = GameObject.Instantiate(card_instance);
                            CardEffectBase[] cardDupeEffectBase = cardDupe.GetComponentsInChildren<CardEffectBase>();
                            foreach (CardEffectBase effect in cardDupeEffectBase)
                            {
                                effect.gameObject.SetActive(false);
                            }
                            cardDupe.transform.SetParent(details_go.transform);

                            CardDetails cardDetails = details_go.GetComponent<CardDetails>();
                            cardDetails.detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
                            cardDetails.Card = cardDupe.GetComponent<Card>();
                            details_go.GetComponent<Button>().onClick.AddListener(() => { Destroy(details_go); });
                            cardDetails.tapToContinue.onClick.AddListener(() => { Destroy(details_go); });

                            Singleton<ButtonInputManager>.Instance.AddUIToClose(cardDetails);
                            cardDetails.onClose = () => { Destroy(details_go); };
                        }
                    });
                }
            }
        }
        else if (change.To == "Inactive" && change.From != String.Empty)
        {
            // Passing true also collects buttons on inactive objects, so every card spawned by
            // "Active" is destroyed.
            CardButton[] prefabInstances = GetComponentsInChildren<CardButton>(true);
            foreach (CardButton prefab in prefabInstances)
            {
                Destroy(prefab.gameObject);
            }

            if (OnCollectRewards != null)
            {
                OnCollectRewards.Invoke();
                // Clearing the callback prevents a later close from running it a second time.
                OnCollectRewards = null;
            }
            else if (Singleton<PitUI>.Instance.SM.CurrentState == "Inactive")
            {
                // The Pit UI is unloaded only when no rewards callback was pending and the main
                // PitUI is also inactive.
                Singleton<Pit>.Instance.UnloadUI(null);
            }
        }
    }

    public static bool IsActive()
    {
        // Returns false when no instance exists instead of failing on a null reference.
        return Singleton<PitEventUI>.Instance != null && Singleton<PitEventUI>.Instance.IsInstanceActive();
    }
    
    bool IsInstanceActive()
    {
        return (SM.CurrentState != "Inactive");
    }
}
