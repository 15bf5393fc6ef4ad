/*
 * Drives the guild duel and guild war battle screen through a StateMachine with Inactive,
 * ChooseOpponent and ChooseTeam states. Panels are shown or hidden by predicates that combine the
 * current state with the game mode. SetUpDungeon stores the mode, dungeon, scene and party size,
 * and it belongs before Activate because those values feed the visibility rules, the background
 * and EnterBattle. RebuildDuelMemberList fills the opponent list. ChooseTeam builds the opponent's
 * two-hero panel and keeps GuildController's opponent archetypes in step with it. EnterBattle
 * copies both teams into DungeonFlow and starts the dungeon.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GuildDuelUI : MonoBehaviour
{
    public GameObject ui;
    public GameObject guildMembersContainer;
    public RectTransform guildMembersList;
    public GameObject guildDuelMemberButtonPrefab;
    public GameObject guildWarBattleMemberButtonPrefab;

    public GameObject duelContainer;
    public Button battleButton;
    public TextMeshProUGUI battleButtonText;
    public RectTransform mainPanel;
    public RectTransform chooseTeamLayout;

    public RectTransform selectedOpponentContainer;
    public TextMeshProUGUI title;
    public TextMeshProUGUI guildWarsTitle;
    public DonatedArchetypeUI donatedArchetypeUI;
    public GameObject shieldTitleImage;
    public GameObject guildWarsImage;
    public GameObject shieldSideImage;
    public GameObject bragObjectiveContainer;
    public TextMeshProUGUI bragObjectiveText;
    public GameObject battlegroundEffectContainer;
    public Image battlegroundEffectIcon;
    public TextMeshProUGUI battlegroundEffectText;
    public GameObject guildWarsBattleHeader;
    public GameObject normalBattleTitle;
    public GameObject guildWarsBattleTitle;
    public Image backgroundPanel;
    public Sprite normalSprite;
    public Sprite guildWarsSprite;
    public TextMeshProUGUI opponentRankText;

    /// <summary>
    /// Taken from the same GameObject in Awake; its state names are the strings compared throughout
    /// this class.
    /// </summary>
    private StateMachine _SM;
    private ActivationController activation;
    private PVPDungeon dungeon;
    private string sceneName;
    private int partySize;
    private DungeonFlow.EGameMode gameMode;

    /// <summary>
    /// The donated hero the player has paid to add in a guild war battle; null means none, and it
    /// is cleared each time ChooseTeam is entered with a donor available.
    /// </summary>
    private Archetype ExtraArchetype { get; set; }

    public StateMachine SM
    {
        get { return _SM; }
    }

    void Awake()
    {
        _SM = GetComponent<StateMachine>();

        activation = new ActivationController();
        // The predicates read the current state and gameMode, and activation.Update is called from
        // OnStateMachineStateChange on every state change.
        activation.Add(ui, () => _SM.CurrentState != "Inactive");
        activation.Add(guildMembersContainer, () => _SM.CurrentState == "ChooseOpponent");
        activation.Add(duelContainer, () => _SM.CurrentState == "ChooseTeam");
        activation.Add(bragObjectiveContainer, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);
        activation.Add(battlegroundEffectContainer, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);
        activation.Add(guildWarsBattleHeader, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(guildWarsBattleTitle, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(normalBattleTitle, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(guildWarsImage, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(shieldTitleImage, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseOpponent");
        activation.Add(shieldSideImage, () => gameMode != DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseTeam");
        // This panel also needs a donor with at least one archetype, which is the same check that
        // fills the panel when ChooseTeam is entered.
        activation.Add(donatedArchetypeUI.gameObject, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle && _SM.CurrentState == "ChooseTeam" && Singleton<GuildWarController>.Instance.Donor != null && Singleton<GuildWarController>.Instance.Donor.Archetypes.Count > 0);
        activation.Add(opponentRankText.gameObject, () => gameMode == DungeonFlow.EGameMode.GuildWarBattle);



        // The battle button starts disabled and fully desaturated, and it is later handed to
        // teamOrderWindow.Show.
        battleButton.interactable = false;
        UIDesaturate button_desaturator = battleButton.gameObject.GetComponent<UIDesaturate>();
        // A UIDesaturate is added when the button lacks one, so the desaturation call below has a
        // target.
        if (button_desaturator == null)
        {
            button_desaturator = battleButton.gameObject.AddComponent<UIDesaturate>();
        }
        if (button_desaturator)
        {
            button_desaturator.SetDesaturation(1f);
        }        
        battleButton.onClick.AddListener(delegate () { EnterBattle(); });


        ExtraArchetype = null;
    }

    /// <summary>
    /// Stores the values EnterBattle later copies into DungeonFlow and labels the battle button for
    /// the two handled modes; other modes leave the label unchanged.
    /// </summary>
    public void SetUpDungeon(DungeonFlow.EGameMode game_mode, PVPDungeon dungeon, string scene_name, int party_size)
    {
        gameMode = game_mode;
        this.dungeon = dungeon;
        this.sceneName = scene_name;
        partySize = party_size;

        if (gameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            battleButtonText.text = "GUILD_DUEL_TITLE".Localise();
        }
        else if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            battleButtonText.text = "GW_BUTTON_ATTACK".Localise();

            // The rank is shown one-based, so rank 0 reads as 1. With no opponent participant the
            // unranked label is used, and with no current war the text is left as it was.
            if (Singleton<GuildWarController>.Instance.CurrentGuildWar != null)
            {
                GuildWar.GuildWarParticipant opponent = Singleton<GuildWarController>.Instance.CurrentGuildWar.GetOpponentParticipant(Singleton<GuildController>.Instance.PlayerGuild);
                opponentRankText.text = string.Format("GW_TITLE_GUILD_RANK".Localise(), (opponent != null ? (opponent.rank + 1).ToString() : "ARENA_UNRANKED".Localise()));
            }

        }
    }

    public void Activate()
    {
        _SM.SendEvent("Activate");

        // The background depends on gameMode, so SetUpDungeon needs to have run first.
        backgroundPanel.sprite = (gameMode == DungeonFlow.EGameMode.GuildWarBattle ? guildWarsSprite : normalSprite);
    }

    public void Deactivate()
    {
        _SM.SendEvent("Deactivate");
    }

    public bool IsActive()
    {
        return _SM.CurrentState != "Inactive";
    }

    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Visibility is refreshed first, then the team selection window is torn down or set up,
        // depending on which side of ChooseTeam the change is on.
        activation.Update();

        // Leaving ChooseTeam for any state closes the team window and clears GuildController's
        // duel players.
        if (change.From == "ChooseTeam")
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
            Singleton<GuildController>.Instance.ClearDuelPlayers();
        }

        if (change.To == "ChooseTeam")
        {
            // The layout is rebuilt immediately so mainPanel has its size before the team window
            // is shown against chooseTeamLayout.
            LayoutRebuilder.ForceRebuildLayoutImmediate(mainPanel);
            Singleton<FrontEnd>.Instance.teamOrderWindow.Show(gameMode, partySize, Singleton<Session>.Instance.Player.Archetypes, battleButton, chooseTeamLayout);

            if(donatedArchetypeUI != null && Singleton<GuildWarController>.Instance.Donor != null && Singleton<GuildWarController>.Instance.Donor.Archetypes.Count > 0)
            {
                donatedArchetypeUI.teamItem.SetArchetype(Singleton<GuildWarController>.Instance.Donor.Archetypes[0]);
                donatedArchetypeUI.donor.text = string.Format("GW_GUILDMATE_HERO".Localise(), Singleton<GuildWarController>.Instance.Donor.PlayerName);
                donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
                // This runs on every entry to ChooseTeam with the same button, so old listeners
                // are removed first, and any earlier donated pick is discarded.
                donatedArchetypeUI.button.GetComponent<Button>().onClick.RemoveAllListeners();
                ExtraArchetype = null;
                donatedArchetypeUI.button.gameObject.SetActive(true);
                donatedArchetypeUI.button.GetComponent<Button>().onClick.AddListener(delegate () 
                {
                    // Taking the donated hero needs keys for the battle plus its extra cost. For
                    // example, costs of 1 and 2 with only 2 keys open the purchase flow and add
                    // nothing. Otherwise the first donated archetype is taken, its icon brightened
                    // and the button hidden.
                    if(Singleton<Session>.Instance.Player.BattleKeys < Singleton<GuildWarController>.Instance.battleKeyCost + Singleton<GuildWarController>.Instance.useDonatedArchetypeKeyCost)
                    {
                        Singleton<GuildWarUI>.Instance.HandleBuyingBattleKeys();
                    }
                    else
                    {
                        donatedArchetypeUI.GetComponentInChildren<UIDesaturate>().SetDesaturation(0f);
                        donatedArchetypeUI.button.gameObject.SetActive(false);
                        ExtraArchetype = Singleton<GuildWarController>.Instance.Donor.Archetypes[0];
                    }
                });
            }

            if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildWarEvent active_event = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent;
                // Without a brag objective the previous objective text stays.
                if(active_event.eventBrag != null)
                {
                    bragObjectiveText.text = active_event.eventBrag.Description;
				}
				// The localisation key is built from the upper-cased element name, so an element
				// named Water reads GW_BATTLEGROUND_WATER, formatted with the event's elementBuff.
				battlegroundEffectText.text = string.Format(("GW_BATTLEGROUND_" + active_event.eventElement.ToString().ToUpper()).Localise(), active_event.elementBuff);
                battlegroundEffectIcon.sprite = Singleton<CardManager>.Instance.GetElementIcon(active_event.eventElement);
			}
		}
	}

	/// <summary>
	/// Replaces the list with one button per guild member except the local player. scores is only
	/// read in guild war mode, and members without an entry keep the button's defaults.
	/// </summary>
	public void RebuildDuelMemberList(List<GuildMember> members, Dictionary<string,GuildWar.GuildWarGuildMemberScore> scores = null)
	{
		foreach(Transform child in guildMembersList)
		{
			// Destroy takes effect at the end of the frame, so the old buttons are still children
			// while the new ones are added.
			Destroy(child.gameObject);
		}
		// Resets the list's scroll offset to its origin.
		guildMembersList.anchoredPosition = Vector2.zero;

		for(int i=0; i<members.Count; i++)
		{
			GuildMember guildMember = members[i];
			if (guildMember.playerId == Singleton<Session>.Instance.PlayerId)
				continue;

			GameObject buttonObject = null;
            GuildMemberInfoBase memberInfoBase = null;
            // Only the duel and guild war modes create a button; in any other mode the member is
            // skipped.
            if(gameMode == DungeonFlow.EGameMode.GuildDuel)
            {
                buttonObject = Instantiate(guildDuelMemberButtonPrefab);
                memberInfoBase = buttonObject.GetComponent<GuildDuelMemberButton>();
            }
            else if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                buttonObject = Instantiate(guildWarBattleMemberButtonPrefab);
                memberInfoBase = buttonObject.GetComponent<GuildWarBattleMemberButton>();

                GuildWarBattleMemberButton gw_button = memberInfoBase as GuildWarBattleMemberButton;
                if(scores != null && scores.ContainsKey(guildMember.playerId))
                {
                    gw_button.SetUpScores(scores[guildMember.playerId]);
                }
            }

            if(buttonObject != null && memberInfoBase != null)
            {
                // Passing false keeps the prefab's local layout values under the list.
                buttonObject.transform.SetParent(guildMembersList, false);
                memberInfoBase.GuildMember = guildMember;
			}            
		}
	}

	public void ChooseTeam()
	{
		// Sending the event first runs the state change handler, which shows the team window,
		// before the opponent panel is built. RefreshRating runs last, after the opponent
		// archetypes are stored.
		_SM.SendEvent("ChooseTeam");

		// Destroy the old opponent team
		foreach(PitOpponentUI opponent in selectedOpponentContainer.GetComponentsInChildren<PitOpponentUI>())
		{
			Destroy(opponent.gameObject);
		}

        // Create new opponent team
        PitOpponentUI opponentPrefab = Instantiate(Singleton<Pit>.Instance.opponentPrefab);
        PitOpponentUI opponent_ui = opponentPrefab.GetComponent<PitOpponentUI>();
        opponent_ui.transform.SetParent(selectedOpponentContainer.transform, false);

        // Setup the new opponent team
        opponent_ui.Opponent = Singleton<GuildController>.Instance.opponentPlayer;
        opponent_ui.selectButton.SetActive(false);
        opponent_ui.pointsContainer.SetActive(false);
        opponent_ui.refreshButton.SetActive(true);
        // The listener goes on a freshly created panel, so it is attached once per panel.
        opponent_ui.refreshButton.GetComponent<Button>().onClick.AddListener(delegate() { RefreshOpponentTeam(); });
        opponent_ui.battleButton.gameObject.SetActive(false);

        // Tapping either opponent hero cycles that slot; the click is wired only when the hero
        // item and its Button both exist.
        HeroCollectionItem item = opponent_ui.Hero1Parent.GetComponentInChildren<HeroCollectionItem>();
        if(item != null && item.GetComponent<Button>() != null)
        {
            item.GetComponent<Button>().onClick.AddListener(CycleArchetype1);
        }
        item = opponent_ui.Hero2Parent.GetComponentInChildren<HeroCollectionItem>();
        if (item != null && item.GetComponent<Button>() != null)
        {
            item.GetComponent<Button>().onClick.AddListener(CycleArchetype2);
        }

        // EnterBattle builds the opponent team from these two fields, so they must match what the
        // panel shows.
        Singleton<GuildController>.Instance.opponentArchetype1 = opponent_ui.Archetype1;
        Singleton<GuildController>.Instance.opponentArchetype2 = opponent_ui.Archetype2;

        Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
    }

    /// <summary>
    /// Keeps GuildController's first opponent archetype in step with the panel after cycling, and
    /// refreshes the rating even when no panel is found.
    /// </summary>
    private void CycleArchetype1()
    {
        // Cycle opponent archetypes
        PitOpponentUI opponent_ui = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();
        if (opponent_ui)
        {
            opponent_ui.CycleArchetype1();
            Singleton<GuildController>.Instance.opponentArchetype1 = opponent_ui.Archetype1;
        }
        Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
    }

    /// <summary>
    /// Same as CycleArchetype1, for the second opponent slot.
    /// </summary>
    private void CycleArchetype2()
    {
        // Cycle opponent archetypes
        PitOpponentUI opponent_ui = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();
        if (opponent_ui)
        {
            opponent_ui.CycleArchetype2();
            Singleton<GuildController>.Instance.opponentArchetype2 = opponent_ui.Archetype2;
        }
        Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
    }

    /// <summary>
    /// Rerolls both opponent heroes on the panel and copies them to GuildController before the
    /// rating is refreshed.
    /// </summary>
    public void RefreshOpponentTeam()
	{
		PitOpponentUI opponent_ui = selectedOpponentContainer.GetComponentInChildren<PitOpponentUI>();
		if (opponent_ui)
		{
			opponent_ui.RefreshArchetypes();
			Singleton<GuildController>.Instance.opponentArchetype1 = opponent_ui.Archetype1;
			Singleton<GuildController>.Instance.opponentArchetype2 = opponent_ui.Archetype2;
		}
		Singleton<FrontEnd>.Instance.teamOrderWindow.RefreshRating();
    }

    public void EnterBattle()
    {
		// An incomplete team stops here with a single-button message box, and nothing in
		// DungeonFlow is changed.
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
            Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("DC_TEAM_INCOMPLETE"), true, new List<MessageBox.ButtonData>
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                    });
			return;
		}

		// Setup Opponent Team
		Singleton<DungeonFlow>.Instance.SceneName = sceneName;
        Singleton<DungeonFlow>.Instance.GameMode = gameMode;
        Singleton<DungeonFlow>.Instance.Dungeon = dungeon;
        
		// The opponent team always gets exactly the two archetypes stored on GuildController,
		// whatever partySize is.
		Singleton<DungeonFlow>.Instance.OpponentTeam.Initialise(partySize);
        Singleton<DungeonFlow>.Instance.OpponentTeam.player = Singleton<GuildController>.Instance.opponentPlayer.player;
        Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(Singleton<GuildController>.Instance.opponentArchetype1);
        Singleton<DungeonFlow>.Instance.OpponentTeam.AddTeamMember(Singleton<GuildController>.Instance.opponentArchetype2);

		// Setup Player Team
		Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(partySize);
		foreach (var team_member in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
		{
            // In guild war battles each chosen archetype is reported to BragManager before it
            // joins the player team.
            if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                Singleton<BragManager>.Instance.OnArchetypeChosen(team_member.Archetype);
            }

            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(team_member.Archetype);
        }

        // The donated hero is added after the player's own picks, and only in guild war battles.
        if (gameMode == DungeonFlow.EGameMode.GuildWarBattle && ExtraArchetype != null)
        {
            Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(ExtraArchetype);
        }

        // The dungeon starts only after both teams are filled; guild war brag tracking and
        // analytics follow the start.
        Singleton<FrontEnd>.Instance.StartDungeonCrawl();
        Singleton<DungeonFlow>.Instance.StartDungeon();

        if (gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            Singleton<BragManager>.Instance.OnBattleBegin();
        }

        if(gameMode == DungeonFlow.EGameMode.GuildWarBattle)
        {
            Analytics.OnGuildWarBattleStart();
        }
    }    
}
