/*
 * Drives the guild war screen: a StateMachine on the same GameObject selects one of the Battlelog,
 * Guild, Leaderboard and Rewards tabs, or Inactive, and an ActivationController pairs panels and
 * buttons with condition delegates and is updated every frame and after each state change. Leaving
 * Inactive starts loading the guild crest sprites, and the battle log is built by SetupBattlelog
 * only once that loader has finished; AlreadySet then records the build, which lets the root panel
 * appear. SetupBattlelog fills the header with both guilds' names, scores and crests, then
 * prepares either the duel UI (war time) or only the log (cooldown). SetupLog rebuilds, sorts and
 * scrolls the list of log entries. Buttons lead to the shop, guild chat, key purchases, hero
 * requests and hero donations, reading and writing state through the GuildWarController and
 * Session singletons.
 */
using System.Linq;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;


/// <summary>
/// Singleton UI controller whose visible content is chosen by the string state of SM, compared here
/// against "Inactive", "Battlelog", "Guild", "Leaderboard" and "Rewards".
/// </summary>
public class GuildWarUI : Singleton<GuildWarUI> {

    // Set up GUI
    public GameObject        ui;
    /// <summary>
    /// Tab sprites: UpdateTabs gives activeTabImage to the tab matching the current state and
    /// inactiveTabImage to the other three.
    /// </summary>
    public Sprite            activeTabImage;
    public Sprite            inactiveTabImage;
    public Image             battleTab;
    public Image             guildTab;
    public Image             leaderboardTab;
    public Image             rewardsTab;
    /// <summary>
    /// Shows the player's current battle key count; it is refreshed on leaving Inactive, in
    /// SetupBattlelog and in OnKeysPurchased.
    /// </summary>
    public TextMeshProUGUI   BattleKeysText;
    public Button            purchaseMoreKeysButton;
    /// <summary>
    /// Written every frame by Update while an event is active, and also by SetupCurrentlyOnWar with
    /// a plain "{0:c}" timer.
    /// </summary>
    public TextMeshProUGUI   endOfEventCountdown;

    // Battlelog
    public GameObject battlelogElements;
    public GameObject guildsInfo;
    public Scrollbar battlelogScrollbar;
    /// <summary>
    /// Header for the war: index 1 is always the player's guild and index 2 the opponent, as set in
    /// SetupBattlelog.
    /// </summary>
    public Text guild1Name;
    public Text guild2Name;
    public TextMeshProUGUI guild1Score;
    public TextMeshProUGUI guild2Score;
    public GuildCrest guild1Crest;
    public GuildCrest guild2Crest;
    /// <summary>
    /// Score colours chosen by comparing the two guild scores: higher gets winningColor, lower
    /// losingColor, equal both drawColor.
    /// </summary>
    public Color winningColor;
    public Color losingColor;
    public Color drawColor;
    public Button requestHeroButton;
    /// <summary>
    /// Parent for the brag card; its children are destroyed and a new card is created on each
    /// SetupBattlelog.
    /// </summary>
    public GameObject helpCardPosition;
    public Button warBoxButton;
    public Button guildChatButton;
    public TextMeshProUGUI  currentTimerText;
    public TextMeshProUGUI  bragObjectiveText;
    public Button           attackButton;
    /// <summary>
    /// Instantiated as a child of this object by SetupCurrentlyOnWar when no usable duel UI exists.
    /// </summary>
    public GameObject battleUIPrefab;
    public GameObject logMessagePrefab;
    /// <summary>
    /// Entry prefabs: logMessagePrefab for war start and battle keys, endBattleMessagePrefab for
    /// war end, and the guild-specific prefabs for entries owned by the player's guild or the
    /// opponent.
    /// </summary>
    public GameObject endBattleMessagePrefab;
    public GameObject myGuildMessagePrefab;
    public GameObject opponentMessagePrefab;
    /// <summary>
    /// Content of the log scroll view; it must be a RectTransform, since
    /// UpdateLogElementsVisibility and JumpToBottomOfLog cast it to one.
    /// </summary>
    public Transform  logHistoryItems;
    public RectTransform logHistoryViewport;
    /// <summary>
    /// Duel UI instance created by SetupCurrentlyOnWar; null until then and after it is destroyed
    /// for being inactive.
    /// </summary>
    public GuildDuelUI battleUI {get; set; }

	// Guild Standing
	public GameObject            guildStandingElements;
	public GuildWarGuildStanding guildStanding;

    // Rewards
    public Button              rewardsButton;
    public GameObject          leaderboardElements;
    /// <summary>
    /// Leaderboard panel; entering the Leaderboard state enables its top prize button and zooms it
    /// to the player's guild.
    /// </summary>
    public GuildWarLeaderboard leaderboard;
    public GameObject          rewardsElements;
    public TextMeshProUGUI     currentRewardText;
    public Button              guildStandingButton;
    /// <summary>
    /// Donation picker: DonateArchetype fills archetypeDonationList with one button per owned
    /// archetype and CloseArchetypeDonationUI empties and hides it.
    /// </summary>
    public Button archetypeDonationUI;
    public GameObject archetypeDonationPrefab;
    public HorizontalLayoutGroup archetypeDonationList;
    public TextMeshProUGUI onlineText;
    /// <summary>
    /// Loads the crest sprites on demand; created on leaving Inactive, polled in Update and set to
    /// null once loaded, so null means either loaded or never started.
    /// </summary>
    private OnDemandReferenceLoader onDemandReferenceLoader;

    // Setup our states
    [HideInInspector]
    public StateMachine SM;

    /// <summary>
    /// Holds each registered GameObject with its visibility delegate; Update and
    /// OnStateMachineStateChange call activation.Update so the delegates are applied.
    /// </summary>
    ActivationController activation = new ActivationController();
    /// <summary>
    /// True once SetupBattlelog ran with crest icons loaded; reset to false on leaving Inactive. It
    /// gates the root ui delegate and stops Update from rebuilding the battle log again.
    /// </summary>
    bool AlreadySet = false;

    /// <summary>
    /// Clears battleUI before base.Awake and fetches SM here so the delegates registered in Start
    /// can read SM.CurrentState.
    /// </summary>
    protected override void Awake () {
        battleUI = null;
        base.Awake ();

        // Set up the state machine.
        SM = GetComponent<StateMachine>();
    }

    void Start ()
    {
        // The root panel shows only while the state is not Inactive, the battle log has been set
        // up, and neither the shop nor card management is open; a null ShopUI or CardManagement
        // instance counts as closed.
        activation.Add(ui,                delegate { return SM.CurrentState != "Inactive" && AlreadySet && (Singleton<ShopUI>.Instance == null || Singleton<Shop>.Instance.SM.CurrentState != "ShopOpen") && (Singleton<CardManagement>.Instance == null || !Singleton<CardManagement>.Instance.IsOpen()); });
        
        // Each content panel is tied to exactly one state, so switching state swaps which panel is
        // visible on the next activation.Update.
        activation.Add(battlelogElements,  delegate { return SM.CurrentState == "Battlelog"; });
        // Attacking and requesting a hero are only offered on the Battlelog tab while the
        // controller reports war time.
        activation.Add(attackButton.gameObject, delegate { return SM.CurrentState == "Battlelog" && Singleton<GuildWarController>.Instance.IsWarTime(); });
        activation.Add(requestHeroButton.gameObject, delegate { return SM.CurrentState == "Battlelog" && Singleton<GuildWarController>.Instance.IsWarTime(); });

        // The guild header also needs an active event and a current war, since SetupBattlelog only
        // fills it when both participants exist.
        activation.Add(guildsInfo, delegate { return SM.CurrentState == "Battlelog" && Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() && Singleton<GuildWarController>.Instance.CurrentGuildWar != null; });

		activation.Add(guildStandingElements, delegate { return SM.CurrentState == "Guild"; });
        activation.Add(rewardsElements, delegate { return SM.CurrentState == "Rewards"; });
        activation.Add(leaderboardElements, delegate { return SM.CurrentState == "Leaderboard"; });

        // Clearing listeners first keeps one handler per button even if Start's registrations run
        // again.
        warBoxButton.onClick.RemoveAllListeners();
        warBoxButton.onClick.AddListener(() => { OpenGuildWarGachaBox(); });

        guildChatButton.onClick.RemoveAllListeners();
        // Leaves this screen by sending "Back" before opening the guild UI.
        guildChatButton.onClick.AddListener(() => {
            Deactivate();
            Singleton<GuildController>.Instance.ShowUI();
        });

        // Unlike the other entries, this one ignores the tab and hides the purchase button
        // whenever the controller reports cooldown time.
        activation.Add(purchaseMoreKeysButton.gameObject, delegate { return !Singleton<GuildWarController>.Instance.IsCooldownTime(); });

        requestHeroButton.onClick.RemoveAllListeners();
        requestHeroButton.onClick.AddListener(() => {
            Singleton<GuildWarController>.Instance.RequestArchetype();
        });

        purchaseMoreKeysButton.onClick.RemoveAllListeners();
        purchaseMoreKeysButton.onClick.AddListener(() => {
            HandleBuyingBattleKeys();
        });

        rewardsButton.onClick.RemoveAllListeners();
        rewardsButton.onClick.AddListener(() => {
            SM.SendEvent("ShowRewards");
        });
        
        // Every scroll change recomputes which log entries lie inside the viewport.
        battlelogScrollbar.onValueChanged.AddListener( (float a) => {
            UpdateLogElementsVisibility();
        });
    }

    /// <summary>
    /// Opens the shop on the war box filter when the player's fame level reaches
    /// requiredFameLevelForCardsDownload; otherwise queues a one-button popup formatted with that
    /// level plus one, so a requirement of 5 shows 6.
    /// </summary>
    public void OpenGuildWarGachaBox() {
        if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload) {
            Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
        } else {
            string text = string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), (Singleton<Shop>.Instance.requiredFameLevelForCardsDownload + 1));

            //Displaying the pop up
            Singleton<MessageBoxManager>.Instance.Enqueue(text, true, new List<MessageBox.ButtonData>(new []
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }), null);
        }
    }

    /// <summary>
    /// Any state other than Inactive counts as active.
    /// </summary>
    public bool IsActive()
    {
        return SM.CurrentState != "Inactive";
    }

    /// <summary>
    /// Sends "Back" to the state machine; which state that reaches is decided by the state machine.
    /// </summary>
    public void Deactivate() {
        SM.SendEvent("Back");
    }

    /// <summary>
    /// True when no loader exists or the current one has finished; Update sets the loader to null
    /// once HasLoaded is true.
    /// </summary>
    public bool CrestIconsLoaded() {
        return (onDemandReferenceLoader == null || onDemandReferenceLoader.HasLoaded);
    }

    /// <summary>
    /// Shows only log entries overlapping the viewport. Each child's anchored y is treated as its
    /// vertical centre and shifted by the content scroll offset, giving its top and bottom measured
    /// down from the viewport top. Example: child y -150, height 100, content y 0 gives top 100 and
    /// bottom 200, visible in a 400-high viewport; with content y 300 it gives -200 and -100, so it
    /// is hidden.
    /// </summary>
    public void UpdateLogElementsVisibility()
	{
		RectTransform content_rect = logHistoryItems as RectTransform;
		for (int i = 0; i < logHistoryItems.transform.childCount; i++) {
			Transform    child_transform = logHistoryItems.transform.GetChild(i);
			RectTransform child_rect     = child_transform as RectTransform;

			// content_y is the entry's top edge and content_y_plus_height its bottom edge, both
			// measured downward from the top of the viewport.
			float content_y            = -(child_rect.anchoredPosition.y + child_rect.rect.height/2f + content_rect.anchoredPosition.y);
			float content_y_plus_height= -(child_rect.anchoredPosition.y - child_rect.rect.height/2f + content_rect.anchoredPosition.y);

			// Every child of logHistoryItems is expected to carry GuildWarBattleInfoUI, as all
			// entry prefabs built by SetupLog and AddArchetypeRequestLog do.
			GuildWarBattleInfoUI info = child_rect.GetComponent<GuildWarBattleInfoUI>();
			if (content_y_plus_height >= 0f && content_y <= logHistoryViewport.rect.height)
			{
				// Activate battle log entry when any part of it is visible.
				info.ActivateUI();
			}
			else
			{
				// Deactivate battle log entry when not at all visible.
				info.DeactivateUI();
			}

		}
	}
		
    /// <summary>
    /// Per frame: applies visibility rules, refreshes countdown texts, polls the crest loader, and
    /// performs the battle log setup that was deferred until the loader finished.
    /// </summary>
    void Update() {
        activation.Update();

        if (Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent()) {
            // End of event countdown
            TimeSpan timer = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEventEnd);
            endOfEventCountdown.text = string.Format("GW_EVENT_ENDS_IN".Localise(), timer);

            // The lower timer shows, in order of priority, the time left in the current war, the
            // time to the next war (only on the Battlelog tab during cooldown), or else the time
            // to event end.
            if (Singleton<GuildWarController>.Instance.IsWarTime()) {
                timer = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEndOfWar);
                currentTimerText.text = string.Format("GUILD_WARS_REMAINING_WAR_DURATION".Localise(), timer);
            } else if (Singleton<GuildWarController>.Instance.IsCooldownTime() && SM.CurrentState == "Battlelog") {
                timer = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToNextWar);
                currentTimerText.text = string.Format("GW_NEXT_BATTLE".Localise(), timer);
            } else {

                timer = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEventEnd);
                currentTimerText.text = string.Format("GW_EVENT_ENDS_IN".Localise(), timer);
            }
            
            // The online count is written only when the player has a guild, since it reads the
            // guild's member list.
            if (Singleton<GuildController>.Instance.PlayerGuild != null) {
                onlineText.text = string.Format("GUILD_SOCIAL_PLAYERS_ONLINE".Localise(), Singleton<GuildController>.Instance.ActiveMembers, Singleton<GuildController>.Instance.PlayerGuild.members.Count);
            }
        }

        // Keeps driving the loader until HasLoaded; afterwards, or when it was already null, the
        // field becomes null, which the check below and CrestIconsLoaded rely on.
        if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded) {
            onDemandReferenceLoader.Update();
        } else {
            onDemandReferenceLoader = null;
        }

        // Performs the setup skipped by OnStateMachineStateChange while crests were loading. Since
        // the loader is cleared above in the same frame it finishes, setup runs that frame, and
        // AlreadySet stops it running again.
        if (SM.CurrentState == "Battlelog" && onDemandReferenceLoader == null && !AlreadySet) {
            if (!Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent()) {
                APPDebug.LogError("Trying to access the Battlelog but there isn't an active war event");
                SM.SendEvent("Back");
            } else {
                SetupBattlelog();
            }
        }
    }

    /// <summary>
    /// Handles a state transition: refreshes visibility and tabs, starts crest loading when leaving
    /// Inactive, builds or refreshes the battle log, prepares the newly selected tab, and unloads
    /// crests when returning to Inactive.
    /// </summary>
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        activation.Update();

        UpdateTabs();

        // On leaving Inactive a new loader is started, so the Battlelog branch below sees a
        // non-null loader and defers setup to Update.
        if (change.From == "Inactive" && change.To != "Inactive")
        {
            onDemandReferenceLoader = new OnDemandReferenceLoader();
            foreach (OnDemandSprite icon in Singleton<GuildUI>.Instance.crestIcons) {
                onDemandReferenceLoader.AddReference(icon);
            }
            onDemandReferenceLoader.Load();

            // Forces a fresh battle log build for this visit and hides the root panel until that
            // build completes.
            AlreadySet = false;

            BattleKeysText.text     = Singleton<Session>.Instance.Player.BattleKeys.ToString();
        }

        // Only reached for tab switches after crest loading has finished, because leaving Inactive
        // always creates a loader.
        if (change.To == "Battlelog" && onDemandReferenceLoader == null)
        {
            if (!Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent()) {
                APPDebug.LogError("Trying to access the Battlelog but there isn't an active war event");
                SM.SendEvent("Back");
            } else {

                // An "Activate" trigger rebuilds the log immediately; other triggers call the
                // controller's Pull and leave the log as it is in this call.
                if (change.EventTrigger == "Activate") {
                    SetupBattlelog();
                } else {
                    Singleton<GuildWarController>.Instance.Pull(null, true);
                }
            }
        }

        if (change.To == "Guild")
		{
			guildStanding.Populate();
		} else if (change.To == "Leaderboard") {
            // The leaderboard is re-zoomed to the player's guild every time its tab is entered.
            leaderboard.TopPrizeButtonActive = true;
            leaderboard.ZoomToMyGuild();
        } else if (change.To == "Rewards") {
            SetupRewards();

        } else if (change.To == "Inactive" && change.From != "" && change.From != "Inactive") {
            foreach (OnDemandSprite icon in Singleton<GuildUI>.Instance.crestIcons) {
                icon.Unload(true);
            }
        }
    }

    /// <summary>
    /// Resets all four tabs before marking the current one, so the Inactive state leaves every tab
    /// inactive.
    /// </summary>
    private void UpdateTabs() {
        battleTab.sprite = inactiveTabImage;
        guildTab.sprite = inactiveTabImage;
        leaderboardTab.sprite = inactiveTabImage;
        rewardsTab.sprite = inactiveTabImage;

        if (SM.CurrentState == "Battlelog") {
            battleTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Guild") {
            guildTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Leaderboard") {
            leaderboardTab.sprite = activeTabImage;
        }
        else if (SM.CurrentState == "Rewards") {
            rewardsTab.sprite = activeTabImage;
        }
    }

    /// <summary>
    /// Builds a card button from the global card prefab under parent, then clones reference inside
    /// it and links its Card component through SetCard.
    /// </summary>
    GameObject InstantiateCard(GameObject reference, Transform parent)
    {
        GameObject card = Instantiate(Singleton<Globals>.Instance.cardPrefab);
        CardButton buttonComponent = card.GetComponent<CardButton>();
        buttonComponent.transform.SetParent(parent, false);
        buttonComponent.transform.localPosition = Vector3.zero;

        if (buttonComponent) {
            GameObject cardInstance = Instantiate(reference);
            cardInstance.transform.SetParent(buttonComponent.transform, false);
            Card cardComponent = cardInstance.GetComponent<Card>();
            buttonComponent.SetCard(cardComponent);
        }

        return card;
    }

    /// <summary>
    /// Rebuilds the Battlelog tab: war box desaturation, brag card and objective, key count, guild
    /// header, then the war or cooldown view. AlreadySet is set only if crests are loaded, so
    /// otherwise Update calls this again.
    /// </summary>
    public void SetupBattlelog() {
        //DESATURATING WAR BOX BUTTON
        UIDesaturate dess = warBoxButton.GetComponent<UIDesaturate>();
        if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload) {
                // Desaturation 0 shows the war box in full colour for players meeting the fame
                // requirement; 1 greys it out, matching the check in OpenGuildWarGachaBox.
                dess.SetDesaturation(0.0f);
        }
        else
        {
            dess.SetDesaturation(1.0f);
        }


        // The brag card and objective come from the controller's relevant event, whose bragCard is
        // read without a null check.
        GuildWarEvent activeGuildWar = Singleton<GuildWarController>.Instance.GetRelevantEvent(); 

        //CLEAR BRAG CARD CONTAINER
        foreach (Transform child in helpCardPosition.transform) {
            Destroy(child.gameObject);
        }
        //SET BRAG CARD
        var cardObj = RewardCollection.CreateCardGO(activeGuildWar.bragCard, activeGuildWar.bragCard.CardRarity, true, true, 1);
        if (cardObj) {
            cardObj.transform.SetParent(helpCardPosition.transform, false);
            cardObj.transform.localPosition = Vector3.zero;
            // Removing the card's EventTrigger leaves the Button listener added below as its click
            // handler, which opens the war box.
            Destroy(cardObj.GetComponent<UnityEngine.EventSystems.EventTrigger>());

            Button bragCardButton = cardObj.GetComponentInChildren<Button>();
            if (bragCardButton) {
                bragCardButton.onClick.RemoveAllListeners();
                bragCardButton.onClick.AddListener(() => { OpenGuildWarGachaBox(); });
            }

            CardButton cardbutton = cardObj.GetComponentInChildren<CardButton>();
            if (cardbutton) {
                if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Shop>.Instance.requiredFameLevelForCardsDownload) {
                    // The brag card uses the same fame check as the war box button, so both grey
                    // out together.
                    cardbutton.Desaturate = false;
                }
                else
                {
                    cardbutton.Desaturate = true;
                }
            }
        }

        // The objective text keeps its previous value when the event has no brag.
        if (activeGuildWar.eventBrag != null) {
            bragObjectiveText.text = activeGuildWar.eventBrag.Description;
        }

        //BATTLE KEYS
        BattleKeysText.text     = Singleton<Session>.Instance.Player.BattleKeys.ToString();

        //BATTLE
        GuildWar.GuildWarParticipant player_guild   = null;
        GuildWar.GuildWarParticipant opponent_guild = null;
        // Either out value may be null; the header below is filled only when there is a current
        // war and both are found.
        GetParticipantGuilds(out player_guild, out opponent_guild);

        if (Singleton<GuildWarController>.Instance.CurrentGuildWar != null && player_guild != null && opponent_guild != null) {
            guild1Name.text  = player_guild.guild.name;
            guild2Name.text  = opponent_guild.guild.name;
            guild1Score.text = string.Format("{0}", player_guild.score);
            guild2Score.text = string.Format("{0}", opponent_guild.score);
            guild1Crest.Set(player_guild.guild.crestBG, player_guild.guild.crestBGColor, player_guild.guild.crestIcon);
            guild2Crest.Set(opponent_guild.guild.crestBG, opponent_guild.guild.crestBGColor, opponent_guild.guild.crestIcon);

            // Example: 12 against 9 colours the player's score as winning and the opponent's as
            // losing; 9 against 9 colours both with drawColor.
            if (player_guild.score > opponent_guild.score) {
                guild1Score.color = winningColor;
                guild2Score.color = losingColor;
            } else if (player_guild.score < opponent_guild.score) {
                guild1Score.color = losingColor;
                guild2Score.color = winningColor;
            } else {
                guild1Score.color = drawColor;
                guild2Score.color = drawColor;
            }
        }

        // War time builds the duel UI and log; otherwise only the log is rebuilt, and only when
        // both guilds are known.
        if (Singleton<GuildWarController>.Instance.IsWarTime()) {
            SetupCurrentlyOnWar(player_guild, opponent_guild);
        } else {
            SetupCooldown(player_guild, opponent_guild);
        }

        // Without loaded crests the flag stays false and Update calls this method again once the
        // loader is done.
        if (CrestIconsLoaded()) {
            AlreadySet = true;
            activation.Update();
        }
    }

    /// <summary>
    /// Splits the current war's participants into the player's guild and an opponent. Any
    /// participant not matching the player's guild id is taken as opponent, and the loop stops once
    /// both are found: for participants A, B, then the player's guild, opponent ends as B. Both
    /// stay null without a current war.
    /// </summary>
    void GetParticipantGuilds(out GuildWar.GuildWarParticipant player_guild, out GuildWar.GuildWarParticipant opponent_guild) {
        player_guild   = null;
        opponent_guild = null;

        if (Singleton<GuildWarController>.Instance.CurrentGuildWar != null) {
            foreach(GuildWar.GuildWarParticipant participant in Singleton<GuildWarController>.Instance.CurrentGuildWar.participants) {
                if (Singleton<GuildController>.Instance.PlayerGuild.id == participant.guildId) {
                    player_guild = participant;
                } else {
                    opponent_guild = participant;
                }

                if (player_guild != null && opponent_guild != null) {
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Sets up the war-time view: builds the duel UI and attack handler if needed, rebuilds the
    /// log, and fills the duel member list with the opponent's members and scores. Logs an error
    /// when either guild is missing.
    /// </summary>
    void SetupCurrentlyOnWar(GuildWar.GuildWarParticipant player_guild, GuildWar.GuildWarParticipant opponent_guild) {
        if (player_guild != null && opponent_guild != null) {
            TimeSpan timer = new TimeSpan(0, 0, Singleton<GuildWarController>.Instance.SecondsToEndOfWar);
            // "{0:c}" is the invariant TimeSpan format, so 3725 seconds shows as 01:02:05.
            endOfEventCountdown.text = string.Format("{0:c}", timer);


            // An existing duel UI is kept while active; an inactive one is destroyed and rebuilt.
            if (battleUI != null && !battleUI.IsActive()) {
                GameObject.Destroy(battleUI.gameObject);
                battleUI = null;
            }

            if (battleUI == null) {
                GameObject battleObject = GameObject.Instantiate(battleUIPrefab);
                battleObject.transform.SetParent(transform, false);
                
                battleUI = battleObject.GetComponent<GuildDuelUI>();
                battleUI.SetUpDungeon(
                    DungeonFlow.EGameMode.GuildWarBattle,
                    Singleton<GuildWarController>.Instance.dungeon,
                    Singleton<GuildWarController>.Instance.sceneName,
                    Singleton<GuildWarController>.Instance.partySize
                );

                // The attack handler is replaced only when a new duel UI is created. Late
                // declarers and players who joined the guild during the event get an explanatory
                // popup instead of entering battle.
                attackButton.onClick.RemoveAllListeners();
                if (player_guild.guild.lateDeclarer) {
                    attackButton.onClick.AddListener(() => {
                        Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_WARS_LATE_DECLARER".Localise(), true, new List<MessageBox.ButtonData>(new []
                            {
                                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                            }), null);
                    });
                } else if (Singleton<GuildWarController>.Instance.JoinedGuildDuringEvent) {
                    attackButton.onClick.AddListener(() => {
                        Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_WARS_JOINED_DURING_EVENT".Localise(), true, new List<MessageBox.ButtonData>(new []
                            {
                                new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                            }), null);
                    });
                } else {
                    attackButton.onClick.AddListener(() => {
                        CheckAndEnterBattle();
                    });
                }
            }

            // The log is rebuilt on every call, whether or not the duel UI was recreated.
            SetupLog();
            battleUI.RebuildDuelMemberList(opponent_guild.guild.members, opponent_guild.scores);
        } else {
            APPDebug.LogError("There isn't an active guild war!");
        }
    }

    /// <summary>
    /// Cooldown view: rebuilds the log only when the war and both participants exist; otherwise
    /// only a log line is written.
    /// </summary>
    void SetupCooldown(GuildWar.GuildWarParticipant player_guild, GuildWar.GuildWarParticipant opponent_guild) {
        if (Singleton<GuildWarController>.Instance.CurrentGuildWar != null && player_guild != null && opponent_guild != null) {
            SetupLog();
        } else {
            APPDebug.Log("The guild just joined the event");
        }
    }

    /// <summary>
    /// Handles a key purchase request. With an active event and purchases allowed, it shows either
    /// a limit popup or the purchase popup. If purchases are not allowed but it is war time, it
    /// shows a timeout popup giving the cut-off in minutes; otherwise it logs an error.
    /// </summary>
    public void HandleBuyingBattleKeys() {
        GuildWarEvent activeGuildWarEvent = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent;
        if (activeGuildWarEvent != null && Singleton<GuildWarController>.Instance.CanBuyBattleKeys) {
            // Purchases count per war: reaching maximumPurchasableBattleKeys shows the exhausted
            // popup instead of the purchase popup.
            if (Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar >= activeGuildWarEvent.maximumPurchasableBattleKeys) {
                Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_WARS_KEYS_EXHAUSTED".Localise(), true, new List<MessageBox.ButtonData>(new []
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                    }), null);
            } else {
                GameObject battleKeysConfirm = GameObject.Instantiate(Singleton<GuildWarController>.Instance.battleKeysPopupPrefab);
                battleKeysConfirm.transform.SetParent(Singleton<MessageBoxManager>.Instance.Canvas.transform, false);
                // The controller keeps a reference to the open purchase popup.
                Singleton<GuildWarController>.Instance.BattleKeysPopupInstance = battleKeysConfirm;
            }
        } else if (Singleton<GuildWarController>.Instance.IsWarTime()){
            // Converts the cut-off from seconds to whole minutes, rounding halves away from zero:
            // 150 s gives 3, 90 s gives 2.
            int secondsBeforeWarEndPurchasingNotPermitted = (int)System.Math.Round(Singleton<GuildWarController>.Instance.secondsBeforeWarEndPurchasingNotPermitted / 60.0f, System.MidpointRounding.AwayFromZero);
            string msg = string.Format("GW_WAR_KEYS_TIMEOUT".Localise(), secondsBeforeWarEndPurchasingNotPermitted);
            Singleton<MessageBoxManager>.Instance.Enqueue(msg, true, new List<MessageBox.ButtonData>(new []
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }), null);
        } else {
            APPDebug.LogError("Trying to buy keys during cooldown");
        }
    }

    /// <summary>
    /// Attacks when the player holds at least battleKeyCost keys; with 0 keys and a cost of 1 it
    /// opens the purchase flow instead.
    /// </summary>
    void CheckAndEnterBattle() {
        if (Singleton<Session>.Instance.Player.BattleKeys < Singleton<GuildWarController>.Instance.battleKeyCost) {
            HandleBuyingBattleKeys();
        } else {
            battleUI.Activate();
        }
    }

    /// <summary>
    /// Rebuilds the whole log: clears old entries, then adds the war start, the latest battles or
    /// brags, the war end summary, and during war time the key status and hero requests, then sorts
    /// the entries and scrolls to the bottom.
    /// </summary>
    void SetupLog() {
        foreach (Transform child in logHistoryItems.transform) {
            Destroy(child.gameObject);
        }

        // Start of war
        GuildWarController.LogItemMessage startMsg = new GuildWarController.LogItemMessage();
        Guild   playerGuild = Singleton<GuildWarController>.Instance.GetPlayerGuild(Singleton<Session>.Instance.PlayerId);
        // With no opponent found for the player's guild, the war start entry is left out.
        Guild   opponentGuild = Singleton<GuildWarController>.Instance.CurrentGuildWar.GetOpponent(playerGuild);
        if (opponentGuild != null) {
            startMsg.messageType = GuildWarController.LogItemMessage.MessageType.WarStart;
            startMsg.message     = string.Format("GW_BATTLELOG_BATTLE_BEGUN".Localise(), playerGuild.name, opponentGuild.name);
            startMsg.timestamp   = Singleton<GuildWarController>.Instance.CurrentGuildWar.startTime;

            GameObject itemObj = Instantiate(logMessagePrefab);
            GuildWarBattleInfoUI infoUI = itemObj.GetComponent<GuildWarBattleInfoUI>();
            infoUI.Message = startMsg;
            itemObj.transform.SetParent(logHistoryItems, false);
        }

        //Battles
        int num_group_entries = 0;
        // Walks battles from newest to oldest and stops after maxBattleLogEntries: with 30 battles
        // and a limit of 20, indices 29 down to 10 are shown.
        for (int i = Singleton<GuildWarController>.Instance.CurrentGuildWar.battles.Count-1; i >= 0 && num_group_entries < Singleton<GuildWarController>.Instance.maxBattleLogEntries; num_group_entries++, i--) {
            GuildWarBattle battle = Singleton<GuildWarController>.Instance.CurrentGuildWar.battles[i];
            Guild playerGuild2 = Singleton<GuildWarController>.Instance.GetPlayerGuild(battle.initiator.playerId);
            // A battle that completed a brag is shown as a brag announcement instead of a normal
            // result line.
            if (!string.IsNullOrEmpty(battle.completedBragId)) {
                GuildWarController.LogItemMessage bragMsg = new GuildWarController.LogItemMessage();
                bragMsg.messageType = GuildWarController.LogItemMessage.MessageType.Brag;

                string initiatorName = Singleton<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId);
                string opponentName  = Singleton<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId);
                string bragAnnounceText = string.Format("GW_BRAG_GUILD_POST".Localise(), initiatorName);
                // The event brag's BattleLogText is used as a format string, with the initiator's
                // name as {0} and the opponent's name as {1}.
                string bragEventText = string.Format(Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.eventBrag.BattleLogText, initiatorName, opponentName);
                bragMsg.message = string.Format("{0} {1}", bragAnnounceText, bragEventText);
                bragMsg.timestamp = battle.endOfBattleTimestamp;
                bragMsg.crest_bg = playerGuild2.crestBG;
                bragMsg.crest_bgBorder = playerGuild2.crestBGColor;
                bragMsg.crest_icon = playerGuild2.crestIcon;

                // The prefab depends on whether the initiator belongs to the player's guild; the
                // crest always shows the initiator's guild.
                GameObject msgObject = (playerGuild2.id == Singleton<GuildController>.Instance.PlayerGuild.id) ? Instantiate(myGuildMessagePrefab) : Instantiate(opponentMessagePrefab);
                GuildWarBattleInfoUI infoUI = msgObject.GetComponent<GuildWarBattleInfoUI>();
                infoUI.Message = bragMsg;
                msgObject.transform.SetParent(logHistoryItems, false);
            } else {
                GuildWarController.LogItemMessage battleMsg = new GuildWarController.LogItemMessage();
                battleMsg.messageType = GuildWarController.LogItemMessage.MessageType.Battle;

                // The initiator's winner flag picks the success or failure text; both take the
                // initiator's name, then the opponent's.
                battleMsg.message = (battle.initiator.winner)? string.Format("GW_BATTLELOG_RESULTS_SUCCESS".Localise(), Singleton<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId), Singleton<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId)) : string.Format("GW_BATTLELOG_RESULTS_FAIL".Localise(), Singleton<GuildWarController>.Instance.GetPlayerName(battle.initiator.playerId), Singleton<GuildWarController>.Instance.GetPlayerName(battle.opponent.playerId));
                battleMsg.timestamp = battle.endOfBattleTimestamp;
                battleMsg.crest_bg = playerGuild2.crestBG;
                battleMsg.crest_bgBorder = playerGuild2.crestBGColor;
                battleMsg.crest_icon = playerGuild2.crestIcon;

                GameObject itemObj = (playerGuild2.id == Singleton<GuildController>.Instance.PlayerGuild.id) ? Instantiate(myGuildMessagePrefab) : Instantiate(opponentMessagePrefab);
                GuildWarBattleInfoUI infoUI = itemObj.GetComponent<GuildWarBattleInfoUI>();
                infoUI.Message = battleMsg;
                itemObj.transform.SetParent(logHistoryItems, false);
            }
        }

        // End of War
        if (Singleton<GuildWarController>.Instance.CurrentGuildWar.Ended) {
            GuildWar.GuildWarParticipant winner = Singleton<GuildWarController>.Instance.CurrentGuildWar.Winner;
            GuildWar.GuildWarParticipant loser  = Singleton<GuildWarController>.Instance.CurrentGuildWar.Loser;
            // A win needs the player's guild to be the winner with a strictly higher score, so a
            // tie gives no bonus.
            bool didWin = winner.guildId == Singleton<GuildController>.Instance.PlayerGuild.id && winner.score > loser.score;
            // Selects the player's own participant: the winner if its id matches the player's
            // guild, otherwise the loser.
            GuildWar.GuildWarParticipant player = winner.guildId == Singleton<GuildController>.Instance.PlayerGuild.id ? winner : loser;

            int scoreToProcess = player.GetTotalBattleScore();
            // The bonus percentage is shown only for a win and is 0 otherwise.
            int bonusMultiplier =  didWin ? Singleton<GuildWarController>.Instance.guildWinBonusPointsPercentage : 0;


            GuildWarController.LogItemMessage endMsg = new GuildWarController.LogItemMessage();
            endMsg.messageType = GuildWarController.LogItemMessage.MessageType.WarEnd;
            // Equal scores produce a draw message naming the player's guild first, whichever
            // participant was marked winner.
            if (winner.score == loser.score) {
                Guild otherGuild = Singleton<GuildWarController>.Instance.CurrentGuildWar.GetOpponent(Singleton<GuildController>.Instance.PlayerGuild);
                endMsg.message = string.Format("GW_GUILD_DRAW".Localise(), Singleton<GuildController>.Instance.PlayerGuild.name, otherGuild.name);
            } else {
                endMsg.message = string.Format("GW_GUILD_WINNER_ANNOUNCE".Localise(), winner.guild.name, loser.guild.name);
            }
            // Appends the summary lines: battle score total, win multiplier, the participant's war
            // score and the guild's event score.
            endMsg.message += "\n" + string.Format("GW_GUILD_SCORE".Localise(), scoreToProcess);
            endMsg.message += "\n" + string.Format("GW_WIN_MULTIPLIER".Localise(), bonusMultiplier);
            endMsg.message += "\n" + string.Format("GW_GUILD_BATTLE_TOTAL".Localise(), player.score);
            endMsg.message += "\n" + string.Format("GW_TOTAL_GUILD_SCORE".Localise(), Singleton<GuildWarController>.Instance.EventScore);

            // The reward tier line is added only when the controller reports a tier.
            if (Singleton<GuildWarController>.Instance.GetGuildRewardsTier() != null) {
                endMsg.message += "\n" + string.Format("GW_CURRENT_REWARD_TIER".Localise(), Singleton<GuildWarController>.Instance.GetGuildRewardsTier().GetTierTitle());
            }

            endMsg.timestamp = Singleton<GuildWarController>.Instance.CurrentGuildWar.endTime;
            endMsg.crest_bg = Singleton<GuildController>.Instance.PlayerGuild.crestBG;
            endMsg.crest_bgBorder = Singleton<GuildController>.Instance.PlayerGuild.crestBGColor;
            endMsg.crest_icon = Singleton<GuildController>.Instance.PlayerGuild.crestIcon;

            GameObject itemObj = Instantiate(endBattleMessagePrefab);
            GuildWarBattleInfoUI infoUI = itemObj.GetComponent<GuildWarBattleInfoUI>();
            infoUI.Message = endMsg;
            itemObj.transform.SetParent(logHistoryItems, false);
        }

        // During war time the log also gets the key status entry and hero requests, which are
        // absent during cooldown.
        if (Singleton<GuildWarController>.Instance.IsWarTime()) {
            GuildWarController.LogItemMessage battleKeysMsg = new GuildWarController.LogItemMessage();
            // The key entry stores GetBattleKeyMessage as a delegate instead of fixed text.
            battleKeysMsg.dynamicMessage = GetBattleKeyMessage;
            battleKeysMsg.messageType = GuildWarController.LogItemMessage.MessageType.BattleKeys;
            GameObject itemObj = Instantiate(logMessagePrefab);
            GuildWarBattleInfoUI infoUI = itemObj.GetComponent<GuildWarBattleInfoUI>();
            infoUI.Message = battleKeysMsg;
            itemObj.transform.SetParent(logHistoryItems, false);

            //Requests
            num_group_entries = 0;
            // Requests are read newest first, but only fulfilled requests from the player's guild
            // increase the counter, so open requests are not capped. Example: with a limit of 2
            // and requests open, donated, donated (newest first), all three are added and the loop
            // then stops.
            for (int i = Singleton<GuildWarController>.Instance.ArchetypeRequests.Count-1; i >= 0 && num_group_entries < Singleton<GuildWarController>.Instance.maxDonationLogEntries; i--) {
                var request = Singleton<GuildWarController>.Instance.ArchetypeRequests[i];
                AddArchetypeRequestLog(request, ref num_group_entries);
            }
        }

        // Sort the elements in the battle log.
        List<GuildWarBattleInfoUI> entryBattleLogs = logHistoryItems.GetComponentsInChildren<GuildWarBattleInfoUI>().ToList();
        // Orders entries: when either one is WarStart, WarEnd or BattleKeys, they are compared by
        // the numeric value of their MessageType; otherwise by timestamp. The comparison never
        // returns 0, so equal timestamps come out as 1.
        entryBattleLogs.Sort(delegate(GuildWarBattleInfoUI x, GuildWarBattleInfoUI y) {
            if (x.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarStart ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarStart ||
                x.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarEnd   ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.WarEnd   ||
                x.Message.messageType == GuildWarController.LogItemMessage.MessageType.BattleKeys    ||
                y.Message.messageType == GuildWarController.LogItemMessage.MessageType.BattleKeys )
                return x.Message.messageType < y.Message.messageType ? -1 : 1;
            else
                return x.Message.timestamp < y.Message.timestamp ? -1 : 1;
        });
        //Set UI Sibling Indices in the case of arbitrary ordering
        for (int i = 0; i < entryBattleLogs.Count; ++i) {
            // Child order drives the layout, so sibling indices are rewritten to match the sorted
            // list.
            entryBattleLogs[i].transform.SetSiblingIndex(i);
        }

        // Scrolling waits in a coroutine until the root panel is active.
        StartCoroutine(JumpToBottomOfLog());
    }

    /// <summary>
    /// Adds a log entry for a hero request from the player's guild and ignores other guilds. An
    /// open request (no donor and no archetype) gets a Donate button unless the local player made
    /// it; a fulfilled one names donor, hero and requester and increments entries. Each call also
    /// starts a scroll to the bottom.
    /// </summary>
    public void AddArchetypeRequestLog(GuildWar.GuildWarArchetypeRequest r, ref int entries) {
        if (r.guildId != Singleton<GuildController>.Instance.PlayerGuild.id) {
            return;
        }

        GameObject itemObj = Instantiate(myGuildMessagePrefab);
        GuildWarBattleInfoUI infoUI = itemObj.GetComponent<GuildWarBattleInfoUI>();
        GuildWarController.LogItemMessage requestMsg = new GuildWarController.LogItemMessage();
        requestMsg.messageType = GuildWarController.LogItemMessage.MessageType.ArchetypeRequest;
        requestMsg.crest_bg = Singleton<GuildController>.Instance.PlayerGuild.crestBG;
        requestMsg.crest_bgBorder = Singleton<GuildController>.Instance.PlayerGuild.crestBGColor;
        requestMsg.crest_icon = Singleton<GuildController>.Instance.PlayerGuild.crestIcon;
        requestMsg.timestamp = r.timeStamp;
        requestMsg.request = r;

        if (r.donorId == null && r.archetypeId == null) {
            requestMsg.message = string.Format("GW_HERO_REQUEST_NEED_HERO".Localise(), Singleton<GuildWarController>.Instance.GetPlayerName(r.requesterId));
            if (r.requesterId != Singleton<Session>.Instance.PlayerId) {
                infoUI.button.gameObject.SetActive(true);
                // The requester id is copied into a local so the button callback keeps this
                // request's id.
                string requester_id = r.requesterId;
                infoUI.button.onClick.AddListener(() => {
                    DonateArchetype(requester_id);
                });
                infoUI.button.GetComponentInChildren<TextMeshProUGUI>().text = "GUILD_BUTTON_DONATE".Localise();
            }
        } else {
            requestMsg.message = string.Format("GW_CHAT_DONATED_A_HERO".Localise(),
                Singleton<GuildWarController>.Instance.GetPlayerName(r.donorId),
                    Singleton<ArchetypeManager>.Instance.archetypes.Find(x => x.Id == r.archetypeId).archetypeName.Localise(),
                Singleton<GuildWarController>.Instance.GetPlayerName(r.requesterId));

            entries++;
        }
        infoUI.Message = requestMsg;
        itemObj.transform.SetParent(logHistoryItems, false);
        StartCoroutine(JumpToBottomOfLog());
    }

    /// <summary>
    /// Waits until the root panel is active, forces a layout rebuild so heights are current, then
    /// scrolls so the bottom of the content lines up with the bottom of the viewport: 1000 of
    /// content in a 400 viewport sets the offset to 600. Shorter content is not moved.
    /// </summary>
    public IEnumerator JumpToBottomOfLog() {
        while (!ui.activeSelf) {
            yield return new WaitForEndOfFrame();
        }

        RectTransform log_content = logHistoryItems as RectTransform;
        LayoutRebuilder.ForceRebuildLayoutImmediate(log_content);

        if (log_content.rect.height > logHistoryViewport.rect.height) {
            log_content.anchoredPosition = new Vector2(0f, log_content.rect.height-logHistoryViewport.rect.height);
        }

        UpdateLogElementsVisibility();
    }

    /// <summary>
    /// Deactivates the duel UI only when it exists and is active.
    /// </summary>
    public void OnWarEnded() {
        if (battleUI != null && battleUI.IsActive()) {
            battleUI.Deactivate();
        }
    }

    /// <summary>
    /// Shows the current reward tier when the controller reports one, and wires the guild standing
    /// button to switch to the Guild tab.
    /// </summary>
    void SetupRewards() {
        GuildWarEventRewardsTier activeTier = Singleton<GuildWarController>.Instance.GetGuildRewardsTier();
        if (activeTier != null) {
            currentRewardText.text    = string.Format("GW_CURRENT_REWARD_TIER".Localise(), activeTier.GetTierTitle());
        }

        if (guildStandingButton != null) {
            guildStandingButton.onClick.RemoveAllListeners();
            guildStandingButton.onClick.AddListener(() => {
                SM.SendEvent("ShowGuild");
            });
        }
    }

    /// <summary>
    /// Coroutine run after a key purchase: refreshes the count, pulses the text at up to double
    /// scale for 0.7 seconds, then removes the pulse. If the purchase limit is reached, the log is
    /// rebuilt.
    /// </summary>
    public IEnumerator OnKeysPurchased() {
        BattleKeysText.text     = Singleton<Session>.Instance.Player.BattleKeys.ToString();

        BattleKeysText.gameObject.AddComponent<UIPulse>();
        UIPulse pulse = BattleKeysText.gameObject.GetComponent<UIPulse>();
        pulse.MaxScale = 2.0f;

        yield return new WaitForSeconds(0.7f);

        pulse.Remove();

        if (Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar >= Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys) {
            SetupLog();
        }
    }

    /// <summary>
    /// Empties the donation list and hides the picker; nothing happens when it is already hidden.
    /// </summary>
    public void CloseArchetypeDonationUI() {
        if (archetypeDonationUI.gameObject.activeInHierarchy) {
            foreach (Transform child in archetypeDonationList.transform) {
                Destroy(child.gameObject);
            }
            archetypeDonationUI.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the key status text as two localised parts joined by a space: keys held with the
    /// refill count, and purchases left with the maximum. Example: a maximum of 5 with 2 bought
    /// gives 3 left.
    /// </summary>
    private static string GetBattleKeyMessage() {
        var remainingKeyPurchases = Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys -
                                    Singleton<Session>.Instance.Player.BattleKeysPurchasedDuringCurrentWar;
        string battle_key_amount = string.Format("GW_BATTLE_KEYS_REMAINING".Localise(),
                Singleton<Session>.Instance.Player.BattleKeys,
                Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.battleKeyRefillCount) + " " +
            string.Format("GW_BATTLE_KEYS_LEFT_2_BUY".Localise(), remainingKeyPurchases,
                Singleton<GuildWarController>.Instance.ActiveGuildWarEvent.maximumPurchasableBattleKeys);
        return battle_key_amount;
    }

    /// <summary>
    /// Opens the hero donation picker for a requester, unless the player's donations this war
    /// already reach maxArchetypeDonationsPerWar, in which case a popup is shown. Heroes already
    /// donated are greyed out with no click handler; the others donate through the controller and
    /// then close the picker.
    /// </summary>
    public void DonateArchetype(string requester_id) {
        if (Singleton<GuildWarController>.Instance.DonatedArchetypes.Count >= Singleton<GuildWarController>.Instance.maxArchetypeDonationsPerWar) {
            Singleton<MessageBoxManager>.Instance.Enqueue("GW_DONATE_MAXIMUM_REACHED".Localise(), true, new List<MessageBox.ButtonData>(new []
                {
                    new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                }), null);
            return;
        }

        archetypeDonationUI.gameObject.SetActive(true);

        foreach(Archetype _arch in Singleton<Session>.Instance.Player.Archetypes) {
            // The per-iteration copy is what the click callback captures, so each button donates
            // its own archetype.
            Archetype copy = _arch;
            var archetypeButton = Instantiate(archetypeDonationPrefab);
            archetypeButton.GetComponent<HeroCollectionItem>().Archetype = copy;
            if (Singleton<GuildWarController>.Instance.DonatedArchetypes.Contains(copy.Id)) {
                archetypeButton.GetComponent<UIDesaturate>().SetDesaturation(1.0f);
            } else {
                archetypeButton.GetComponent<Button>().onClick.AddListener(() => {
                    Singleton<GuildWarController>.Instance.DonateArchetype(requester_id, copy.Id);
                    CloseArchetypeDonationUI();
                });
            }

            archetypeButton.transform.SetParent(archetypeDonationList.transform, false);
        }
    }
}
