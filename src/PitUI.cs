/*
 * Runs the arena screen. A StateMachine on the same object holds the current state name, and an
 * ActivationController shows or hides each panel from a predicate over that name, showLeaderboard
 * and Pit values. Start registers the predicates and button handlers. Update refreshes keys,
 * timers and tier buttons each frame. OnStateMachineStateChange does the per-state work: starting
 * matchmaking, listing opponents, building the opponent team for VS and fetching ranking results
 * after a fight. Leaderboard paging keeps LeaderboardRankToShow, MaxKnownRank and DisplayTier
 * between calls, and each PopulateLeaderboard sends an HTTP ranking request whose callback
 * rebuilds the rows. Start must run before the other methods, since _SM is assigned there.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PitUI : Singleton<PitUI>
{
    protected override bool Persistent { get { return false; } }

    public GameObject vsUI;
    public TextMeshProUGUI getExtraKeyText;
    public TextMeshProUGUI keyPrice;
    public GameObject getExtraKeyUI;
    public TextMeshProUGUI finalScore;
    public GameObject ui;
    public TextMeshProUGUI keysLeft;
    public TextMeshProUGUI moreKeys;
    public Button getExtraKey;
    public MilestoneRewardUI milestone;
    public GameObject selectedOpponentContainer;
    /// <summary>
    /// Created lazily by Battle(PitOpponentUI) under selectedOpponentContainer and reused for later
    /// selections.
    /// </summary>
    PitOpponentUI selectedOpponent;
    public Image milestoneProgress;
    public Image milestoneProgressContainer;
    public Button eventDetailsButton;
    public Button leaderboardButton;
    public Button arenaRewardsButton;
    public Button tournamentRewardsButton;
    public GameObject autoBattleGO;
    public Toggle autoBattleToggle;
    public Button battleButton;
    public Button backButton;
    public TextMeshProUGUI rank;
    public TextMeshProUGUI rankTitle;
    public Image rankIcon;
    public Sprite rankIconSprite;
    public Sprite scoreIconSprite;

    public GameObject mainPanel;
    public GameObject sidePanel;

    public Button okButton;
    public Button buyKeyButton;

    public Transform matchmakingList;

    public GameObject matchMakingContainer;
    public GameObject nonLeaderboardWindow;

    public GameObject leaderboardWindow;
    public GameObject leaderboardEntries;
    public GameObject leaderboardEntryPrefab;
    public GameObject leaderboardUpButtonPrefab;
    public GameObject leaderboardDownButtonPrefab;
    public Button prevLeaderboardTierButton;
    public Button nextLeaderboardTierButton;
    public Button myRankButton;
    /// <summary>
    /// Decides whether the leaderboard window or nonLeaderboardWindow is shown. DoBack clears it
    /// before any Back event is sent, and HideLeaderboard clears it too.
    /// </summary>
    public bool showLeaderboard { get; set; }
    
    public RankedRewardUI currentRankedReward;

    public GameObject teamSelectionPanel;
    public RectTransform TeamOrderLayout;

    public GameObject rankedRewardPrefab;

    /// <summary>
    /// Set when Battle in Entry finds no keys and routes to GetExtraKey. On the next Entry from
    /// GetExtraKey it makes Battle run again. okButton clears it, so backing out of the popup does
    /// not start a fight.
    /// </summary>
    bool battleAfterBuy = false;

    private StateMachine _SM;

    public StateMachine SM
    {
        get { return _SM; }
    }

    /// <summary>
    /// Each entry pairs a GameObject with a visibility predicate. activation.Update() runs in
    /// Start, every frame and on every state change, so panels follow both the state and Pit values
    /// such as stamina.
    /// </summary>
    private ActivationController activation = new ActivationController();



    // Use this for initialization
    void Start()
    {
        // Must be assigned before activation.Update below, because every predicate reads
        // _SM.CurrentState.
        _SM = GetComponent<StateMachine>();

        // The root ui is hidden in Inactive, Victory and Defeat, and whenever the card opening or
        // evolution screen is active.
        activation.Add(ui, () => { return _SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive() && _SM.CurrentState != "Victory" && _SM.CurrentState != "Defeat" && !Singleton<EvolutionUI>.Instance.IsActive(); });
        activation.Add(mainPanel, () => { return _SM.CurrentState != "VS"; });
        // The team selection, battle button and auto-battle toggle share this rule, so they stay
        // visible while the GetExtraKey popup is up.
        activation.Add(teamSelectionPanel, () => { return _SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"; });
        activation.Add(battleButton.gameObject, () => { return _SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"; });
        activation.Add(autoBattleGO, () => { return _SM.CurrentState == "Entry" || _SM.CurrentState == "GetExtraKey"; });
        activation.Add(matchMakingContainer.gameObject, () => { return _SM.CurrentState == "ChooseOpponent"; });
        // The two windows are not complementary. The leaderboard also needs Entry or
        // ChooseOpponent, while nonLeaderboardWindow depends only on the flag.
        activation.Add(leaderboardWindow.gameObject, () => { return showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });
        activation.Add(nonLeaderboardWindow.gameObject, () => { return !showLeaderboard; });
        activation.Add(vsUI, () => { return _SM.CurrentState == "VS"; });
        activation.Add(moreKeys.gameObject, () => { return Singleton<Pit>.Instance.Stamina < Singleton<Pit>.Instance.MaxStamina; });
        // Shown only at exactly zero keys. Battle treats any value <= 0 as out of keys.
        activation.Add(getExtraKey.gameObject, () => { return Singleton<Pit>.Instance.Stamina == 0; });
        activation.Add(getExtraKeyUI, () => { return _SM.CurrentState == "GetExtraKey"; });
        // These three milestone widgets share one predicate: visible while there is an event and
        // the score is still below its MaxScore.
        activation.Add(milestoneProgress.gameObject, () => { return Singleton<Pit>.Instance.CurrentEvent != null && Singleton<Pit>.Instance.CurrentEvent.MaxScore > Singleton<Pit>.Instance.Score; });
        activation.Add(milestoneProgressContainer.gameObject, () => { return Singleton<Pit>.Instance.CurrentEvent != null && Singleton<Pit>.Instance.CurrentEvent.MaxScore > Singleton<Pit>.Instance.Score; });
        activation.Add(milestone.gameObject, () => { return Singleton<Pit>.Instance.CurrentEvent != null && Singleton<Pit>.Instance.CurrentEvent.MaxScore > Singleton<Pit>.Instance.Score; });
        // In Entry or ChooseOpponent with the leaderboard closed, events with ranked rewards show
        // the leaderboard button and events without them show arena rewards. With the leaderboard
        // open, arena and tournament rewards both show.
        activation.Add(leaderboardButton.gameObject, () => { return !showLeaderboard && HasRankedRewards() && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });
        activation.Add(eventDetailsButton.gameObject, () => {  return !showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });
        activation.Add(arenaRewardsButton.gameObject, () => { return (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent") && (showLeaderboard || !HasRankedRewards()); });
        activation.Add(tournamentRewardsButton.gameObject, () => { return showLeaderboard && (_SM.CurrentState == "Entry" || _SM.CurrentState == "ChooseOpponent"); });
        // The side panel is hidden only while matchmaking is running.
        activation.Add(sidePanel, () => { return _SM.CurrentState != "MatchMaking"; });

        // Applied once here so the first frame already matches the starting state.
        activation.Update();

        // Goes through DoBack, so an open leaderboard is closed first instead of leaving the
        // screen.
        backButton.onClick.AddListener(() => { DoBack(); });
        battleButton.onClick.AddListener(() => { Battle(); });
        leaderboardButton.onClick.AddListener(() => { ShowLeaderboard(); });

        // Enters GetExtraKey without setting battleAfterBuy, so buying keys from here does not
        // start a fight afterwards.
        getExtraKey.onClick.AddListener(() => { _SM.SendEvent("GetExtraKey"); });

        if (okButton)
        {
            // Cleared before adding, so calling Start again cannot stack duplicate code-added
            // handlers.
            okButton.onClick.RemoveAllListeners();
            okButton.onClick.AddListener(()=> 
            {
                battleAfterBuy = false;
                _SM.SendEvent("Back");
            });
        }

        if(buyKeyButton)
        {
            buyKeyButton.onClick.RemoveAllListeners();
            buyKeyButton.onClick.AddListener(() => 
            {
                // Only refills stamina. No state event is sent here, and the popup is left through
                // okButton's Back event.
                Singleton<Pit>.Instance.RefillStamina();
            });
        }

        // Stored as 0 or 1 under ARENA_AUTO_BATTLE. A missing key reads as 0, so auto-battle
        // starts off.
        autoBattleToggle.isOn = PlayerPrefs.GetInt("ARENA_AUTO_BATTLE", 0) == 1 ? true : false;
        autoBattleToggle.onValueChanged.AddListener((b) =>
        {
            // Until the CanAutoBattle onboarding step is complete, 0 is stored even if the toggle
            // shows on. Update also disables the toggle in that case.
            if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
            {
                b = false;
            }

            PlayerPrefs.SetInt("ARENA_AUTO_BATTLE", (b) ? 1 : 0);
            // Writes the preference to disk at once instead of waiting for the application to
            // quit.
            PlayerPrefs.Save();
        });
    }

    /// <summary>
    /// True only when there is a current event and it carries a RankedRewards set. It drives which
    /// reward and leaderboard buttons appear.
    /// </summary>
    bool HasRankedRewards()
    {
        if(Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards != null)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Back takes two steps: the first press closes the leaderboard, and the next sends Back to the
    /// state machine.
    /// </summary>
    void DoBack()
    {
        if(showLeaderboard)
        {
            showLeaderboard = false;
        }
        else
        {
            _SM.SendEvent("Back");
        }
    }

    /// <summary>
    /// Sends the same Close event that Update sends once the current event has run out of time.
    /// </summary>
    public void Deactivate()
    {
        _SM.SendEvent("Close");
    }

    // Update is called once per frame
    void Update ()
    {
        // Re-evaluated every frame because several predicates read stamina and score, which change
        // without any state change.
        activation.Update();

        if (Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards)
        {
            // The prev button is enabled below the last tier index, and next above 0. With 4
            // tiers, DisplayTier 3 disables prev and 0 disables next. PreviousLeaderboardTier goes
            // to DisplayTier + 1 and NextLeaderboardTier to DisplayTier - 1. This block runs even
            // while Inactive.
            prevLeaderboardTierButton.interactable = DisplayTier < Singleton<Pit>.Instance.CurrentEvent.RankedRewards.RankedRewards.Count - 1;
            nextLeaderboardTierButton.interactable = DisplayTier > 0;
            // -1 is the rank value that ZoomToMyRank treats as unranked.
            myRankButton.interactable = Singleton<Pit>.Instance.Rank != -1;
        }

        // Everything below applies only while the screen is in some non-inactive state.
        if (_SM.CurrentState == "Inactive")
        {
            return;
        }

        // Checked every frame, so Close keeps being sent while an expired event remains current
        // and the state is not Inactive.
        if (Singleton<Pit>.Instance.CurrentEvent != null && Singleton<Pit>.Instance.SecondsToCurrentEventEnd <= 0)
        {
            _SM.SendEvent("Close");
        }

        keysLeft.text = string.Format(": {0}", Singleton<Pit>.Instance.Stamina);
        // The key count turns red at zero or below, and white otherwise.
        if(Singleton<Pit>.Instance.Stamina <= 0)
        {
            keysLeft.color = Color.red;
        }
        else
        {
            keysLeft.color = Color.white;
        }

        if (Singleton<Pit>.Instance.Stamina < Singleton<Pit>.Instance.MaxStamina)
        {
            // TimeSpan(0, 0, s) with {0:c} prints hh:mm:ss, so 3725 seconds shows as 01:02:05.
            TimeSpan timePeriod = new TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToMoreStamina);
            moreKeys.text = string.Format("More keys in {0:c}".Localise("ARENA_MORE_KEYS_IN"),timePeriod);
        }

        if(_SM.CurrentState == "GetExtraKey")
        {
            TimeSpan timePeriod = new TimeSpan(0, 0, Singleton<Pit>.Instance.SecondsToMoreStamina);
            // The format fills three slots in order: the countdown, MaxStamina as the size of a
            // bought set, and ExtraStaminaCost in gems.
            getExtraKeyText.text = string.Format("You have used all your keys! You will get a free one in {0:c}. You can also buy a new set of {1} for the modest price of {2} Gems.".Localise("ARENA_NO_MORE_KEYS"), timePeriod, Singleton<Pit>.Instance.MaxStamina, Singleton<Pit>.Instance.ExtraStaminaCost);
            keyPrice.text = string.Format("{0}", Singleton<Pit>.Instance.ExtraStaminaCost);
        }

        // Only applied when the auto-battle object has a UIDesaturate. When auto-battle is not
        // allowed, the object is fully desaturated (1) and the toggle is disabled.
        var desaturate = autoBattleGO.GetComponent<UIDesaturate>();
        if (desaturate)
        {
            desaturate.SetDesaturation(CanAutoBattle() ? 0f : 1f);
            autoBattleToggle.enabled = CanAutoBattle();
        }
    }

    /// <summary>
    /// Events with ranked rewards show the rank string and rank icon; others show the raw score and
    /// score icon. The score is then pushed into the milestone controller, and the bar fills by
    /// progress from the previous milestone to the current one: previous 100, current 200, score
    /// 150 gives 0.5.
    /// </summary>
    void UpdateRankAndScore()
    {
  
        if (Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards)
        {
            rank.text = Singleton<Pit>.Instance.RankString;
            rankTitle.text = "ARENA_RANK".Localise();
            rankIcon.sprite = rankIconSprite;
        }
        else
        {
            rankTitle.text = "ARENA_SCORE_TITLE".Localise();
            rank.text = Singleton<Pit>.Instance.Score.ToString();
            rankIcon.sprite = scoreIconSprite;
        }

        Singleton<Pit>.Instance.milestoneRewardsController.Score = Singleton<Pit>.Instance.Score;
        milestone.MilestoneReward = Singleton<Pit>.Instance.milestoneRewardsController.CurrentMilestone;
        milestone.title.text = milestone.MilestoneReward.score.ToString();
        milestoneProgress.fillAmount = (float)(Singleton<Pit>.Instance.Score - Singleton<Pit>.Instance.milestoneRewardsController.PreviousMilestoneScore)/(float)(Singleton<Pit>.Instance.milestoneRewardsController.CurrentMilestone.score - Singleton<Pit>.Instance.milestoneRewardsController.PreviousMilestoneScore);
    }

    /// <summary>
    /// Reacts to each transition. The branches key on change.To, and the checks after them on
    /// change.From.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Refreshed first, so panels match the new state before the branch-specific work runs.
        activation.Update();

        if (change.To == "Inactive")
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
        }
        else if (change.To == "MatchMaking")
        {
            // Milestones are re-initialised with rewards cleared only on a fresh entry. After a
            // fight, the completion screen's dismiss handler has already set up the controller,
            // and only PitQuest is cleared.
            if (change.From != "Victory" && change.From != "Defeat")
            {
                Singleton<Pit>.Instance.milestoneRewardsController.Initialise(Singleton<Pit>.Instance.CurrentEvent.Milestones, Singleton<Pit>.Instance.Score, Singleton<Pit>.Instance.CurrentEvent.MaxScore, clear_rewards: true);
            }
            else
            {
                Singleton<Pit>.Instance.PitQuest = null;
            }
            // Matchmaking completes through this callback. ChooseOpponent is sent only once it
            // fires.
            Singleton<Matchmaking>.Instance.FindMatches(() => { _SM.SendEvent("ChooseOpponent"); });
        }
        else if (change.To == "Entry")
        {
            UpdateRankAndScore();
            // The rating refresh is skipped when returning from the GetExtraKey popup.
            if (change.From != "GetExtraKey")
            {
                Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
            }

            // Resumes a Battle interrupted for lack of keys. The flag is cleared first, so Battle
            // can set it again if stamina is still zero.
            if (change.From == "GetExtraKey" && battleAfterBuy)
            {
                battleAfterBuy = false;
                Battle();
            }
        }
        else if (change.To == "ChooseOpponent")
        {
            UpdateRankAndScore();

            if (change.From == "MatchMaking")
            {
                Analytics.OnNavAction("kings_arena", "main_area", "enter");

                // The team order window is opened only on arrival from MatchMaking, and only if it
                // is not already open. Its Quest is then set from PitQuest.
                if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
                {
                    Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Pit, 2, Singleton<Session>.Instance.Player.Archetypes, battleButton, TeamOrderLayout);
                    Singleton<FrontEnd>.Instance.teamOrderWindow.Quest = Singleton<Pit>.Instance.PitQuest;
                }
            }
            
            // Copied into a new list, so the rows below use a snapshot of the current opponents.
            List<Matchmaking.Opponent> opponents = new List<Matchmaking.Opponent>(Singleton<Matchmaking>.Instance.Opponents);
            // With no opponents, a message is queued and Back is sent. The code then continues,
            // clears the list and creates no rows.
            if (opponents.Count == 0)
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("MATCHMAKING_NO_MATCH".Localise(), true, new List<MessageBox.ButtonData> () { new MessageBox.ButtonData("FE_OK".Localise()) });
                _SM.SendEvent("Back");
            }

            foreach (Transform child in matchmakingList)
            {
                Destroy(child.gameObject);
            }

            // At most three rows are built. obj is declared inside the loop, so each button's
            // handler captures its own row.
            for (int i = 0; i < 3 && i < opponents.Count; ++i)
            {
                GameObject obj = Instantiate(Singleton<Pit>.Instance.opponentPrefab.gameObject);
                obj.GetComponent<PitOpponentUI>().Opponent = opponents[i];
                obj.transform.SetParent(matchmakingList, false);
                obj.GetComponent<PitOpponentUI>().battleButton.onClick.AddListener(() => { Battle(obj.GetComponent<PitOpponentUI>()); });
            }
        }
        else if (change.To == "VS")
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();

            // The opponent team is rebuilt from the player and two archetypes recorded by
            // Battle(PitOpponentUI), so an opponent must be chosen before VS is reached.
            Singleton<DungeonFlow>.Instance.OpponentTeam.Initialise(2);
            Singleton<DungeonFlow>.Instance.OpponentTeam.player = opponentPlayer;
            Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(opponentArchetype1, false);
            Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(opponentArchetype2, false);
        }
        else if (change.To == "Victory" || change.To == "Defeat")
        {
            PullResultsAndShowCompletionScreen(change.To == "Victory");
        }


        // Any transition out of Inactive notifies onboarding that the arena was opened.
        if (change.From == "Inactive")
        {
            Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenArena");
        }

        // A transition into Inactive with an empty From does not clear the quest or unload the UI.
        if (change.To == "Inactive" && change.From != string.Empty)
        {
            Singleton<Pit>.Instance.PitQuest = null;
            Singleton<Pit>.Instance.UnloadUI(null);
        }
    }

    // If there is an opponent selected we return their element type.
    // We don't have to check the player as this is the only place it's used.
    public void GetOpponentElements(ref List<Card.ECardElement> opponent_elements)
    {
        // Appends to the caller's list without clearing it. It reads only the first element of
        // each recorded archetype.
        if (opponentArchetype1)
        {
            opponent_elements.Add(opponentArchetype1.elements[0]);
        }

        if (opponentArchetype2)
        {
            opponent_elements.Add(opponentArchetype2.elements[0]);
        }
    }

    /// <summary>
    /// Records the chosen opponent in Pit and locally for the VS branch, and shows a copy of its
    /// card with the select button hidden. It then continues through the state-driven Battle().
    /// </summary>
    public void Battle(PitOpponentUI opponent_ui)
    {
        Singleton<Pit>.Instance.Opponent = opponent_ui.Opponent;
        opponentPlayer = opponent_ui.Opponent.player;
        opponentArchetype1 = opponent_ui.Archetype1;
        opponentArchetype2 = opponent_ui.Archetype2;

        if (selectedOpponent == null)
        {
            PitOpponentUI obj = Instantiate(Singleton<Pit>.Instance.opponentPrefab);
            selectedOpponent = obj.GetComponent<PitOpponentUI>();
            selectedOpponent.transform.SetParent(selectedOpponentContainer.transform, false);
        }
        if (selectedOpponent)
        {
            selectedOpponent.CopyInfo(opponent_ui);
            selectedOpponent.selectButton.SetActive(false);
        }

        Battle();
    }

    /// <summary>
    /// Acts on the current state. In Entry it checks the team, then keys, then starts the fight.
    /// ChooseOpponent moves on to team choice, and VS starts the fight directly. RankBeforeFight is
    /// captured just after Enter and is later passed to the completion screen.
    /// </summary>
    void Battle()
    {
        if (_SM.CurrentState == "Entry")
        {
            if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
            {
                Singleton<MessageBoxManager>.Instance.Enqueue("DC_TEAM_INCOMPLETE".Localise(), true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise()) });
            }
            else if (Singleton<Pit>.Instance.Stamina <= 0)
            {
                _SM.SendEvent("GetExtraKey");
                // Lets the return to Entry from GetExtraKey retry this battle automatically.
                battleAfterBuy = true;
            }
            else
            {
                _SM.SendEvent("VS");

                bool finished = false;

                if (!finished)
                {
                    Singleton<FrontEnd>.Instance.teamOrderWindow.SaveTeamOrder();
                    Singleton<Pit>.Instance.Enter();
                    Singleton<Pit>.Instance.RankBeforeFight = Singleton<Pit>.Instance.Rank;
                }
            }
        }
        else if (_SM.CurrentState == "ChooseOpponent")
        {
            _SM.SendEvent("ChooseTeam");
        }
        else if (_SM.CurrentState == "VS")
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.SaveTeamOrder();
            Singleton<Pit>.Instance.Enter();
            Singleton<Pit>.Instance.RankBeforeFight = Singleton<Pit>.Instance.Rank;
        }
    }

    public void ShowRewards()
    {
        // Opens the milestone rewards UI. ShowLeaderboard falls back to this when the event has no
        // ranked rewards.
        Singleton<Pit>.Instance.milestoneRewardsController.ActivateUI(false);
    }

    public void ShowRankedRewards()
    {
        // A new popup is created on every call under the front-end canvas. Both its back button
        // and its own root Button destroy it. The event must have RankedRewards.
        var obj = Instantiate(rankedRewardPrefab);
        obj.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
        RankedRewardsUI rr_ui = obj.GetComponent<RankedRewardsUI>();
        rr_ui.Rewards = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.RankedRewards;
        rr_ui.backButton.onClick.AddListener(() => { Destroy(rr_ui.gameObject); });
        rr_ui.GetComponent<Button>().onClick.AddListener(() => { Destroy(rr_ui.gameObject); });
    }

    public void ShowLeaderboard()
    {
        // Only events with ranked rewards get a leaderboard, opened at the player's own position.
        if (Singleton<Pit>.Instance.CurrentEvent && Singleton<Pit>.Instance.CurrentEvent.RankedRewards)
        {
            showLeaderboard = true;
            ZoomToMyRank();
        }
        else
        {
            ShowRewards();
        }
    }

    public void HideLeaderboard()
    {
        showLeaderboard = false;
    }

    /// <summary>
    /// LeaderboardRankToShow is the zero-based first rank requested. MaxKnownRank is the
    /// totalPlayers from the last response, or -1 before any response. NumLeaderboardEntries is the
    /// page size.
    /// </summary>
    int LeaderboardRankToShow = 0;
    int MaxKnownRank = -1;
    public int NumLeaderboardEntries;
    // DisplayTier is the tier that the leaderboard we are displaying is showing
    int DisplayTier = 0;

    public void ZoomToMyRank()
    {
        LeaderboardRankToShow = Singleton<Pit>.Instance.Rank;
        // An unranked player (-1) gets the top of the board instead of a query around their own
        // entry.
        if (LeaderboardRankToShow == -1)
        {
            LeaderboardRankToShow = 0;
            PopulateLeaderboard();
            ;
        }
        else
        {
            // The relative query also refreshes Pit's rank and score in its callback.
            PopulateLeaderboard(relative_to_player: true);
        }
    }

    public void ZoomToTop()
    {
        LeaderboardRankToShow = 0;
        PopulateLeaderboard();
    }

    public void NextLeaderboardPage()
    {
        LeaderboardRankToShow += NumLeaderboardEntries;
        // Clamps to the last full page. With page size 10 and 45 players, moving from 30 to 40
        // overshoots, so it becomes 35 and shows ranks 35–44. A MaxKnownRank of -1 skips the
        // clamp.
        if (MaxKnownRank > 0 && (LeaderboardRankToShow + NumLeaderboardEntries) > MaxKnownRank)
        {
            LeaderboardRankToShow = MaxKnownRank - NumLeaderboardEntries;
        }

        PopulateLeaderboard();
    }

    public void PreviousLeaderboardPage()
    {
        LeaderboardRankToShow -= NumLeaderboardEntries;
        // Clamped at the top, so paging up from 5 with a page size of 10 gives 0.
        if (LeaderboardRankToShow < 0)
        {
            LeaderboardRankToShow = 0;
        }
        PopulateLeaderboard();
    }

    public void NextLeaderboardTier()
    {
        // Jumps to the first rank of tier DisplayTier - 1 and shows only that tier's rows. Update
        // enables this button only while DisplayTier > 0.
        LeaderboardRankToShow = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetRankForTier(DisplayTier - 1);
        PopulateLeaderboard(only_display_tier: true);
    }

    public void PreviousLeaderboardTier()
    {
        LeaderboardRankToShow = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetRankForTier(DisplayTier + 1);
        // A negative rank returned for the target tier is clamped to the top of the board.
        if (LeaderboardRankToShow < 0)
        {
            LeaderboardRankToShow = 0;
        }
        PopulateLeaderboard(only_display_tier: true);
    }

    private void ShowDetails(PitEvent pit_event)
    {
        // Hands the event to the PitEventUI singleton and activates its state machine.
        // CloseDetails sends the matching Deactivate.
        Singleton<PitEventUI>.Instance.PitEvent = pit_event;
        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
    }

    public void ShowDetails()
    {
        ShowDetails(Singleton<Pit>.Instance.CurrentEvent);
    }

    public void CloseDetails()
    {
        Singleton<PitEventUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
    }

    public void Back()
    {
        _SM.SendEvent("Back");
    }

    public void RefreshOpponents()
    {
        // The rows are cleared at once. They are rebuilt on the next entry into ChooseOpponent.
        foreach (Transform child in matchmakingList)
        {
            Destroy(child.gameObject);
        }
        SM.SendEvent("Refresh");
    }

    public static bool IsActive()
    {
        // False when there is no instance, or when its state machine is Inactive.
        return Singleton<PitUI>.Instance != null && Singleton<PitUI>.Instance.IsInstanceActive();
    }

    private bool IsInstanceActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Set by Battle(PitOpponentUI). Read by the VS branch and by GetOpponentElements, and kept
    /// until the next selection.
    /// </summary>
    Player opponentPlayer;
    Archetype opponentArchetype1;
    Archetype opponentArchetype2;


    /// <summary>
    /// Shape of one row in the ranking response. rank is zero-based, as the +1 when it is displayed
    /// shows.
    /// </summary>
    public class LeaderBoardEntry
    {
        public float score;
        public int rank;
        public int fameLevel;
        public string name;
        public string id;
        public bool premiumTime = false;
    }

    /// <summary>
    /// Deserialized ranking response. totalPlayers feeds MaxKnownRank, and rootPlayerRank and
    /// rootPlayerScore are read only after a rootPlayer query.
    /// </summary>
    public class LeaderboardEntries
    {
        public int totalPlayers;
        public int rootPlayerRank;
        public int rootPlayerScore;
        public List<LeaderBoardEntry> players = new List<LeaderBoardEntry>();
    }

    void PullResultsAndShowCompletionScreen(bool victory)
    {
		// Pushes the connecting indicator. The request callback pops it.
		Singleton<ConnectingUI>.Instance.Push();

        int range_start = -2;
        // Asks for five entries starting at offset -2 with this player as rootPlayer.
        string url = string.Format("v1/ranking/getrange?start={0}&count={1}&rootPlayer={2}", range_start, 5, Singleton<Session>.Instance.PlayerId);
		var request = new BestHTTP.HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(url)), BestHTTP.HTTPMethods.Get,
            (request_response, response) =>
            {
				Singleton<ConnectingUI>.Instance.Pop();

                var entries = Newtonsoft.Json.JsonConvert.DeserializeObject<LeaderboardEntries>(response.DataAsText);

                GameObject go = GameObject.Instantiate(Singleton<Pit>.Instance.dungeonCompletionUI);
                go.SetActive(true);
                go.transform.SetParent(ui.transform, false);
                DungeonCompletionUI completionUI = go.GetComponent<DungeonCompletionUI>();
                // If the event changed or ended, the controller is rebuilt from the player's
                // event, starting at the pre-fight score, and then given the new score. If
                // MaxScore was already reached before the fight, it goes straight back to
                // matchmaking. Otherwise it sends Again and shows milestone rewards, reopening the
                // arena UI when they close.
                completionUI.onDismiss = new Action(() =>
                {
                    int prev = Singleton<Pit>.Instance.milestoneRewardsController.PreviousScore;
                    if (Singleton<Pit>.Instance.CurrentEvent == null || Singleton<Pit>.Instance.PlayerEvent.Id != Singleton<Pit>.Instance.CurrentEvent.Id)
                    {
                        Singleton<Pit>.Instance.milestoneRewardsController.Initialise(Singleton<Pit>.Instance.PlayerEvent.Milestones, prev, Singleton<Pit>.Instance.PlayerEvent.MaxScore, false);
                        Singleton<Pit>.Instance.milestoneRewardsController.Score = Singleton<Pit>.Instance.Score;
                    }
                    if (Singleton<Pit>.Instance.milestoneRewardsController.MaxScore <= prev)
                    {
                        _SM.SendEvent("Matchmaking");
                        Singleton<Pit>.Instance.ShowUI();
                    }
                    else
                    {
                        _SM.SendEvent("Again");
                        Singleton<Pit>.Instance.milestoneRewardsController.OnDeactivate = () => { Singleton<Pit>.Instance.ShowUI(); };
                        Singleton<Pit>.Instance.milestoneRewardsController.ActivateUI(false);
                    }

                    Destroy(go);
                });

			    List<string> miniQuestInfo = new List<string>();
			    List<Func<string>> statInfo = new List<Func<string>>();

                // Re-parented from ui to this object. The one-argument SetParent keeps the world
                // position.
                go.transform.SetParent(transform);
			    completionUI.Show(new List<string>(), miniQuestInfo, statInfo);

                int pointsAdded = 0;

                if (victory)
                {
                    // Indexed by the opponent's difficulty cast to int, so winPoints and
                    // lossPoints need an entry for every difficulty value.
                    pointsAdded = Singleton<Pit>.Instance.winPoints[(int)Singleton<Pit>.Instance.Opponent.difficulty];
                }
                else
                {
                    pointsAdded = Singleton<Pit>.Instance.lossPoints[(int)Singleton<Pit>.Instance.Opponent.difficulty];
                }

                // Backs out the points just earned. A LastMatchPoints of 120 after a 20-point win
                // gives a pre-fight score of 100.
                int preFightScore = Singleton<Pit>.Instance.LastMatchPoints - pointsAdded;
                completionUI.SetPitInfo(pointsAdded, preFightScore, entries, Singleton<Pit>.Instance.RankBeforeFight);
			});

		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    void PopulateLeaderboard(bool relative_to_player = false, bool only_display_tier = false)
    {
        // Old rows are removed before the request is sent. New rows appear only in the callback.
        foreach (Transform child in leaderboardEntries.transform)
        {
            Destroy(child.gameObject);
        }

		Singleton<ConnectingUI>.Instance.Push();

        int rangeStart = LeaderboardRankToShow;
        if (relative_to_player)
        {
            // A relative query ignores LeaderboardRankToShow and asks for offset -2 around the
            // player.
            rangeStart = -2;
        }
		string url = string.Format("v1/ranking/getrange?start={0}&count={1}", rangeStart, NumLeaderboardEntries);
        if (relative_to_player)
        {
            url += "&rootPlayer=" + Singleton<Session>.Instance.PlayerId;
        }
		var request = new BestHTTP.HTTPRequest(new Uri(Singleton<Session>.Instance.GetUri(url)), BestHTTP.HTTPMethods.Get,
			(request_response, response) =>
			{
				Singleton<ConnectingUI>.Instance.Pop();
                
                var entries = Newtonsoft.Json.JsonConvert.DeserializeObject<LeaderboardEntries>(response.DataAsText);

                if (relative_to_player)
                {
                    // Pit's rank is updated from the server here, before the row matching below
                    // reads it.
                    Singleton<Pit>.Instance.UpdatePlayerRankAndScore(entries.rootPlayerRank, entries.rootPlayerScore);
                    UpdateRankAndScore();
                }

                MaxKnownRank = entries.totalPlayers;

                int rootPlayerEntry = -1;
                int playerEntry = -1;

                // rootPlayerEntry is the first row holding the player's rank, and playerEntry is
                // the row carrying the player's id.
                for (int i = 0; i < entries.players.Count; i++)
                {
                    if (rootPlayerEntry == -1 && entries.players[i].rank == Singleton<Pit>.Instance.Rank)
                    {
                        rootPlayerEntry = i;
                    }
                    if (Singleton<Session>.Instance.PlayerId == entries.players[i].id)
                    {
                        playerEntry = i;
                    }
                }

                int TierForPlayersRank = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetTierForRank(Singleton<Pit>.Instance.Rank);
                // TierForPlayersRank marks the reward panel as current. DisplayTier follows the
                // first requested rank, with negative tiers clamped to 0.
                DisplayTier = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetTierForRank(LeaderboardRankToShow);
                if(DisplayTier < 0)
                {
                    DisplayTier = 0;
                }

                // An up button is added when the first row is not rank 0, so the top of the board
                // has none.
                if (entries.players.Count > 0 && entries.players[0].rank > 0)
                {
                    var up_go = Instantiate(leaderboardUpButtonPrefab);
                    up_go.transform.SetParent(leaderboardEntries.transform, false);
                    var up = up_go.GetComponent<Button>();
                    up.onClick.AddListener(() => { PreviousLeaderboardPage(); }); ;
                }

                // The player's row is placed at the slot of their rank. If the response has it
                // elsewhere it is moved there. If it is missing, a row built from local data is
                // inserted, which adds one row to the page.
                if (rootPlayerEntry != -1)
                {
                    if (playerEntry != -1)
                    {
                        var tmp = entries.players[playerEntry];
                        entries.players.RemoveAt(playerEntry);
                        entries.players.Insert(rootPlayerEntry, tmp);
                    }
                    else
                    {
                        var tmp = new LeaderBoardEntry();
                        tmp.score = Singleton<Pit>.Instance.Score;
                        tmp.rank = Singleton<Pit>.Instance.Rank;
                        tmp.fameLevel = Singleton<Session>.Instance.Player.FameLevel;
                        tmp.name = Singleton<Session>.Instance.Player.PlayerName;
                        tmp.id = Singleton<Session>.Instance.PlayerId;
                        tmp.premiumTime = Singleton<Session>.Instance.Player.PremiumTimeRemaining > 0;

                        entries.players.Insert(rootPlayerEntry, tmp);
                    }
                }

                for (int i = 0; i < entries.players.Count; i++)
                {
                    var entry = entries.players[i];

                    // Tier paging shows only rows whose rank falls in DisplayTier.
                    if(only_display_tier && Singleton<Pit>.Instance.CurrentEvent.RankedRewards.GetTierForRank(entry.rank) != DisplayTier)
                    {
                        continue;
                    }

                    var go = Instantiate(leaderboardEntryPrefab);
                    go.transform.SetParent(leaderboardEntries.transform, false);

                    var entry_ui = go.GetComponent<ArenaLeaderboardEntryUI>();
                    // Displayed one-based, so rank 0 shows as "#1 :".
                    entry_ui.playerRank.text = string.Format("#{0} :", entry.rank + 1);
                    entry_ui.playerName.text = entry.name;
                    entry_ui.score.text = entry.score.ToString();
                    entry_ui.SetCurrentPlayer(Singleton<Session>.Instance.PlayerId == entry.id, entry.premiumTime);
                }

                // A down button is added while a full page remains below. With 45 players and page
                // size 10, start 30 shows it, but 35 does not.
                if (MaxKnownRank > -1 && LeaderboardRankToShow < MaxKnownRank - NumLeaderboardEntries)
                {
                    var down_go = Instantiate(leaderboardDownButtonPrefab);
                    down_go.transform.SetParent(leaderboardEntries.transform, false);
                    var down = down_go.GetComponent<Button>();
                    down.onClick.AddListener(() => { NextLeaderboardPage(); }); ;
                }

                // Shows the reward for DisplayTier, marked current when that tier holds the
                // player's rank. It is hidden when the tier is out of range.
                if(DisplayTier >= 0 && DisplayTier<Singleton<Pit>.Instance.CurrentEvent.RankedRewards.RankedRewards.Count)
                {
                    RankedReward rr = Singleton<Pit>.Instance.CurrentEvent.RankedRewards.RankedRewards[DisplayTier];
                    currentRankedReward.MilestoneReward = rr;
                    currentRankedReward.isCurrent = DisplayTier == TierForPlayersRank;
                    currentRankedReward.Populate();
                    currentRankedReward.gameObject.SetActive(true);
                }
                else
                {
                    currentRankedReward.gameObject.SetActive(false);
                }

            });

		Singleton<HTTPRequestManager>.Instance.AddRequest(request, true);
    }

    /// <summary>
    /// Auto-battle needs a complete team and the CanAutoBattle onboarding step. IsAutoBattle also
    /// requires the toggle to be on.
    /// </summary>
    bool CanAutoBattle()
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            return false;
        }

        if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
        {
            return false;
        }

        return true;
    }

    public bool IsAutoBattle()
    {
        return CanAutoBattle() && autoBattleToggle.isOn;
    }
}
