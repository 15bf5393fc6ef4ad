/*
 * Drives the guild war event pop-up. A StateMachine component on the same object holds the current
 * screen, and an ActivationController shows or hides each panel by re-checking predicates over
 * that state. It does this on every state change and every frame. State changes call
 * OnStateMachineStateChange, which builds the main screen (cards first, once per opening), the
 * end-of-event text or the winners list. Update advances the crest icon loader, refreshes
 * countdowns and keeps requesting winners until they are set. Buttons are rewired each time a
 * screen is built, with old listeners cleared first so repeated builds don't stack handlers.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using TMPro;

public class GuildWarEventPopUp : MonoBehaviour {
	// A UI instance that we popped
	public GameObject ui;

	// States
	public GameObject mainScreen;
	public GameObject infoPopUp;
	public GameObject warningPopUp;
	public GameObject declaredPopUp;
	public GameObject endOfEventPopUp;
	public GameObject winnersAnnouncedPopUp;

	// Main Screen widgets
	public TextMeshProUGUI eventNameText;
	public GameObject startBox;
	public TextMeshProUGUI startText;
	public GameObject endBox;
	public TextMeshProUGUI endText;
	public GameObject importantInfoContainer;
	public TextMeshProUGUI importantInfoText;
	public TextMeshProUGUI noteDescriptionText;
	public TextMeshProUGUI countdownText;
	public TextMeshProUGUI battlegroundEffectText;
	public Image battlegroundEffectIcon;
	public TextMeshProUGUI bragObjectiveText;
	public TextMeshProUGUI extraInfoText;
	public TextMeshProUGUI eventStartedText;
	public GameObject effectIconPosition;
	public GameObject bestRewardPosition;
	public GameObject helpCardPosition;
	public Button helpButton;
	public Button backButton;
	public Button infoButton;
	public Button rewardsButton;
	public Button warButton;
	public Button joinGuildButton;
	public Button signUpButton;
	public Button goToGuildButton;

	// Info widgets
	public TextMeshProUGUI infoBragText;
	public TextMeshProUGUI infoSpecialCardText;
	public Button infoCloseButton;

	// Warning widgets
	public TextMeshProUGUI warningMinPlayersText;
	public Button recruitButton;
	public Button warningCloseButton;

	// Declared widgets
	public TextMeshProUGUI guildmasterText;
	public TextMeshProUGUI eventStartCountdownText;
	public TextMeshProUGUI pointsMultiplierText;
	public GameObject bragCardPosition;
	public Button declaredCloseButton;
	public Button tellGuildButton;
	public Button warBoxButton;

	// End of Event widgets
	public TextMeshProUGUI endGuildmasterText;
	public Button endCloseButton;
	public Button endRewardsButton;

	public TextMeshProUGUI winnersCongratsText;
	public GameObject topWinnersEntries;
	public GameObject topWinnersPrefab;
	public Button winnersCloseButton;
	public Button winnersRewardsButton;

	/// <summary>
	/// Loads the guild crest icons when the pop-up opens. Update drops it to null once loading
	/// ends, and the winners screen waits for that null before it is filled.
	/// </summary>
	private OnDemandReferenceLoader onDemandReferenceLoader;

	// Private
	private ActivationController activation = new ActivationController( );
	/// <summary>
	/// True once SetupWinnersAnnounced has run. The winners panel stays hidden until then, and the
	/// flag is cleared each time the state machine leaves Inactive.
	/// </summary>
	private bool AlreadySet;
	/// <summary>
	/// True once SetUpCards has built the brag card and best reward. It gates the main screen panel
	/// and is reset on closing, so the next opening rebuilds them.
	/// </summary>
	private bool Ready;

	// Components
	private StateMachine _SM;
	public StateMachine SM { get { return _SM; } }

	// Getters
	public bool Active { get { return SM.CurrentState != "Inactive"; } }

	/// <summary>
	/// Registers one visibility rule per panel, each read later by activation.Update. The root ui
	/// rule also hides everything while the shop is open or card management is open.
	/// </summary>
	private void Awake( ) {
		// Get Components
		_SM = GetComponent<StateMachine>( );

		// Setup State Activations
		activation.Add( ui, delegate ( ) { return _SM.CurrentState != "Inactive" && ( ShopUI.Instance == null || Shop.Instance.SM.CurrentState != "ShopOpen" ) && ( CardManagement.Instance == null || !CardManagement.Instance.IsOpen() ); }, false );
		// The main screen stays active behind the info, warning and declared pop-ups, since it
		// holds in every state except Inactive, EndOfEvent and WinnersAnnounced, and only once
		// Ready.
		activation.Add( mainScreen, delegate ( ) { return Ready && _SM.CurrentState != "Inactive" && _SM.CurrentState != "EndOfEvent" && _SM.CurrentState != "WinnersAnnounced"; }, false );
		activation.Add( infoPopUp, delegate ( ) { return _SM.CurrentState == "InfoPopUp"; }, false );
		activation.Add( warningPopUp, delegate ( ) { return _SM.CurrentState == "WarningPopUp"; }, false );
		activation.Add( declaredPopUp, delegate ( ) { return _SM.CurrentState == "DeclaredPopUp"; }, false );
		activation.Add( endOfEventPopUp, delegate ( ) { return _SM.CurrentState == "EndOfEvent"; }, false );
		// The winners panel also waits for AlreadySet and for any active daily login UI to close,
		// so it is not shown empty or over that UI.
		activation.Add( winnersAnnouncedPopUp, delegate ( ) { return _SM.CurrentState == "WinnersAnnounced" && AlreadySet && (DailyLoginUI.Instance == null || !DailyLoginUI.Instance.IsActive()); }, false );
	}

	// Called by external sources
	public void Deactivate( ) {
		// External callers close through the same Back event that the close buttons send; where
		// Back leads is set up in the state machine.
		SM.SendEvent( "Back" );
	}

	/// <summary>
	/// Panels are refreshed first, then the entered screen is filled. The winners request here is
	/// skipped while a crest loader is pending; Update retries it once loading ends.
	/// </summary>
	public void OnStateMachineStateChange( StateMachine.StateChange change ) {
		activation.Update();
		// Cards are built only on the first entry after opening, since Ready stays true while
		// returning from the sub pop-ups. Text and buttons are rebuilt on every entry.
		if ( change.To == "MainScreen" ) {
			if (!Ready)
				SetUpCards();

			SetUpMainScreen();
		}

		if ( change.To == "EndOfEvent" )
			SetupEndOfEvent();

		if ( change.To == "WinnersAnnounced" && onDemandReferenceLoader == null ) {
			GuildWarController.Instance.GetEventWinners(
			() => {
			SetupWinnersAnnounced();
			} );
		}

		// Starting the State Machine
		if ( change.From == "Inactive" && change.To != "Inactive" ) {
			// Setup On Demand Loading
			onDemandReferenceLoader = new OnDemandReferenceLoader();
			// Each crest sprite of the guild UI is queued for on-demand loading with no callback.
			// The loader is then advanced in Update until HasLoaded.
			foreach( OnDemandSprite crestIcon in GuildUI.Instance.crestIcons ) {
				onDemandReferenceLoader.AddReference( crestIcon, null );
			}
			onDemandReferenceLoader.Load();

			// Clearing this lets the winners screen be filled anew for this opening.
			AlreadySet = false;
		}

		// Closing State Machine
		if ( change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive" ) {
			// Unload the crest icons
			foreach( OnDemandSprite crestIcon in GuildUI.Instance.crestIcons ) {
				// Reached only on a real close: a From of Inactive or an empty string is excluded
				// above, so an initial entry into Inactive unloads nothing.
				crestIcon.Unload( true );
			}

			// Reset
			Ready = false;
		}
	}

	void Update( ) {
		// Wait for the On Demand Loader
		if ( onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded ) {
			onDemandReferenceLoader.Update();
		}
		else {
			// Null means loading is done or was never started, which the winners check below
			// relies on.
			onDemandReferenceLoader = null;
		}

		// Re-evaluated every frame because the rules also read outside state, such as the shop and
		// daily login UI.
		activation.Update();

		TimeSpan timeSpan;
		if ( GuildWarController.Instance.ThereIsAnActiveGuildWarEvent( ) ) {
			// Seconds become a span for the localised template, e.g. 3725 becomes 1 hour 2 minutes
			// 5 seconds. During an event it counts to the end, otherwise to the start.
			timeSpan = new TimeSpan( 0, 0, GuildWarController.Instance.SecondsToEventEnd );

			if( _SM.CurrentState == "MainScreen" )
				countdownText.text = string.Format( "GW_ENDS_IN".Localise(), timeSpan );
		}
		else {
			timeSpan = new TimeSpan( 0, 0, GuildWarController.Instance.SecondsToEventStart );
			if ( _SM.CurrentState == "MainScreen" )
				countdownText.text = string.Format( "GW_ALERT_BEGINS".Localise(), timeSpan );

			// Only the pre-event branch updates the declared pop-up, which is opened only when
			// signing up before an event.
			if ( _SM.CurrentState == "DeclaredPopUp" )
				eventStartCountdownText.text = string.Format( "GW_EVENT_BEGINS_IN".Localise(), timeSpan );
		}

		// Retried each frame until a callback has run SetupWinnersAnnounced and set AlreadySet. A
		// request may therefore be sent on several frames before that happens.
		if( SM.CurrentState == "WinnersAnnounced" && onDemandReferenceLoader == null && !AlreadySet ) {
			GuildWarController.Instance.GetEventWinners(
			() => {
			SetupWinnersAnnounced();
			} );
		}
	}

	private void SetUpMainScreen( ) {
		// commandAllowed is true only for a Leader or CoLeader. With no guild or no member entry
		// for the player, it is false.
		GuildMember guildMember = GuildController.Instance.PlayerGuild != null ? GuildController.Instance.PlayerGuild.GetMember(Session.Instance.PlayerId) : null;
		bool commandAllowed = guildMember != null && (guildMember.position == EGuildPosition.Leader || guildMember.position == EGuildPosition.CoLeader );

		if ( backButton != null ) {
			backButton.onClick.RemoveAllListeners( );
			backButton.onClick.AddListener( ( ) => {
				_SM.SendEvent( "Back" );
			} );
		}

		if ( infoButton != null ) {
			infoButton.onClick.RemoveAllListeners( );
			infoButton.onClick.AddListener( ( ) => {
				ShowInfoBox();
			} );
		}

		if ( rewardsButton != null ) {
			rewardsButton.onClick.RemoveAllListeners( );
			rewardsButton.onClick.AddListener( ( ) => {
				GuildWarController.Instance.InstantiateRewardsUI();
			} );
		}

		if ( helpButton != null ) {
			helpButton.onClick.RemoveAllListeners( );
			helpButton.onClick.AddListener( ( ) => {
				OpenGuildWarGachaBox();
			} );

			// Greys the help button below the fame level needed for card downloads.
			// OpenGuildWarGachaBox uses the same check, so the grey state matches what a click
			// will do.
			UIDesaturate helpDesaturate = helpButton.GetComponent<UIDesaturate>();
			if( Session.Instance.Player.FameLevel >= Shop.Instance.requiredFameLevelForCardsDownload ) {
				helpDesaturate.SetDesaturation( 0.0f );
			}
			else {
				helpDesaturate.SetDesaturation( 1.0f );
			}
		}

		if ( warButton != null ) {
			// Shown only when in a guild, signed up and an event is running. A click opens the
			// battle log and closes this pop-up.
			warButton.gameObject.SetActive( GuildController.Instance.PlayerGuild != null && GuildWarController.Instance.SignedUp && GuildWarController.Instance.ThereIsAnActiveGuildWarEvent() );
			warButton.onClick.RemoveAllListeners( );
			warButton.onClick.AddListener( ( ) => {
				GuildWarController.Instance.ShowBattlelog();
				_SM.SendEvent( "Back" );
			} );
		}

		if ( joinGuildButton != null ) {
			joinGuildButton.gameObject.SetActive( GuildController.Instance.PlayerGuild == null );
			joinGuildButton.onClick.RemoveAllListeners( );
			joinGuildButton.onClick.AddListener( ( ) => {
				GuildController.Instance.ShowUI();
				_SM.SendEvent( "Back" );
			} );
		}

		if ( signUpButton != null ) {
			// Only a Leader or CoLeader of a guild not yet signed up sees this button.
			signUpButton.gameObject.SetActive( GuildController.Instance.PlayerGuild != null && !GuildWarController.Instance.SignedUp && commandAllowed );
			signUpButton.onClick.RemoveAllListeners( );
			signUpButton.onClick.AddListener( ( ) => {
				// Signing up needs the minimum member count, otherwise the warning pop-up opens.
				// During a running event, the battle log opens once sign up completes and this
				// pop-up closes; before the event, the declared pop-up shows instead.
				if( GuildWarController.Instance.GuildHasNumberOfPlayersRequired() ) {
					if ( GuildWarController.Instance.ThereIsAnActiveGuildWarEvent() ) {
						GuildWarController.Instance.EventSignUp(() => {GuildWarController.Instance.ShowBattlelog();} );
						_SM.SendEvent( "Back" );
					}
					else {
						GuildWarController.Instance.EventSignUp(null);
						ShowDeclaredBox();
					}
				}
				else {
					ShowRecruitPlayersBox();
				}
			} );
		}

		if ( goToGuildButton != null ) {
			// With a guild, the button shows before the event when signed up or for a non-leader.
			// During the event it shows only for a non-leader whose guild isn't signed up. E.g. a
			// leader not yet signed up sees sign up instead. Without a guild it stays hidden.
			bool condition = false;
			if( GuildController.Instance.PlayerGuild != null ) {
				if( !GuildWarController.Instance.ThereIsAnActiveGuildWarEvent() ) {
					if( GuildWarController.Instance.SignedUp || !commandAllowed ) {
						condition = true;
					}
				}
				else if ( !GuildWarController.Instance.SignedUp && !commandAllowed ) {
					condition = true;
				}
			}

			goToGuildButton.gameObject.SetActive( condition );
			goToGuildButton.onClick.RemoveAllListeners( );
			goToGuildButton.onClick.AddListener( ( ) => {
				GuildController.Instance.ShowUI();
				_SM.SendEvent( "Back" );
			} );
		}

		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		// The relevant event is read with no null check, so one must exist whenever the main
		// screen is built.
		noteDescriptionText.text = "GW_LEAVING_NOTIFY".Localise() + " " + string.Format("GW_GUILD_SIZE_NOTIFY".Localise(), guildWarEvent.minPlayersGuild);

		// During a running event, the start and end boxes give way to a status line. The info text
		// then explains whether and why the player can still join.
		if ( GuildWarController.Instance.ThereIsAnActiveGuildWarEvent() ) {
			eventStartedText.gameObject.SetActive( true );
			startBox.SetActive( false );
			endBox.SetActive( false );

			if ( GuildWarController.Instance.SignedUp ) {
				eventStartedText.text = "GW_EVENT_STARTED".Localise();
				importantInfoContainer.SetActive( false );
			}
			else {
				eventStartedText.text = "GW_LATE_TO_PARTY".Localise();

				if ( GuildController.Instance.PlayerGuild == null ) {
					extraInfoText.gameObject.SetActive( false );
					importantInfoContainer.SetActive( true );
					importantInfoText.text = "GW_BE_IN_GUILD".Localise();
				}
				else if ( !commandAllowed ) {
					extraInfoText.gameObject.SetActive( true );
					extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();

					importantInfoContainer.SetActive( true );
					importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
				}
				else {
					importantInfoContainer.SetActive( false );
					extraInfoText.gameObject.SetActive( false );
				}
			}
		}
		else {
			eventStartedText.gameObject.SetActive( false );
			startBox.SetActive( true );
			endBox.SetActive( true );
			// Dates are shown in local time as day/month/two-digit year, with 24 hour time and no
			// leading zero on the hour.
			startText.text = string.Format( "GW_START_TIME".Localise(), guildWarEvent.startDate.ToLocalTime().ToString( "dd/MM/yy" ), guildWarEvent.startDate.ToLocalTime().ToString( "H:mm:ss" ) );
			endText.text = string.Format( "GW_ENDS_TIME".Localise(), guildWarEvent.endDate.ToLocalTime().ToString( "dd/MM/yy" ), guildWarEvent.endDate.ToLocalTime().ToString( "H:mm:ss" ) );

			if ( GuildWarController.Instance.SignedUp ) {
				extraInfoText.gameObject.SetActive( false );
				importantInfoContainer.SetActive( true );
				importantInfoText.text = "GW_GUILD_DECLARED".Localise();
			}
			else if ( GuildController.Instance.PlayerGuild == null ) {
				extraInfoText.gameObject.SetActive( false );
				importantInfoContainer.SetActive( true );
				importantInfoText.text = "GW_BE_IN_GUILD".Localise();
			}
			else if ( !commandAllowed ) {
				extraInfoText.gameObject.SetActive( true );
				extraInfoText.text = "GW_TELL_TO_DECLARE".Localise();

				importantInfoContainer.SetActive( true );
				importantInfoText.text = "GW_CANNOT_DECLARE".Localise();
			}
			else {
				importantInfoContainer.SetActive( false );
				extraInfoText.gameObject.SetActive( false );
			}
		}

		eventNameText.text = guildWarEvent.eventName.Localise();
		// A missing brag leaves the previous objective text in place.
		if ( guildWarEvent.eventBrag != null ) {
			bragObjectiveText.text = guildWarEvent.eventBrag.Description;
		}
		// The upper-cased element name picks the key, e.g. an element named Water would select
		// GW_BATTLEGROUND_WATER, formatted with elementBuff.
		battlegroundEffectText.text = string.Format( ( "GW_BATTLEGROUND_" + guildWarEvent.eventElement.ToString().ToUpper() ).Localise(), guildWarEvent.elementBuff );
		battlegroundEffectIcon.sprite = CardManager.Instance.GetElementIcon( guildWarEvent.eventElement );
	}

	/// <summary>
	/// Builds the brag card and best reward between a push and pop of the connecting indicator,
	/// then sets Ready so the main screen panel may activate.
	/// </summary>
	private void SetUpCards( ) {
		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		ConnectingUI.Instance.Push();

		// Brag Card
		{
			foreach ( Transform child in helpCardPosition.transform ) {
				// Destroyed children are removed at the end of the frame, so old and new cards
				// coexist until then.
				GameObject.Destroy( child.gameObject );
			}

			GameObject cardBase3D = RewardCollection.CreateCardGO( guildWarEvent.bragCard, guildWarEvent.bragCard.CardRarity, true, true, 1 );
			if ( cardBase3D ) {
				cardBase3D.transform.SetParent( helpCardPosition.transform, false );
				cardBase3D.transform.localPosition = Vector3.zero;
				// Removing the card's EventTrigger and rewiring its inner button makes a click
				// open the war box shop instead of the card's own behaviour.
				GameObject.Destroy( cardBase3D.GetComponent<EventTrigger>() );

				Button dummyButton = cardBase3D.GetComponentInChildren<Button>();
				if ( dummyButton ) {
					dummyButton.onClick.RemoveAllListeners();
					dummyButton.onClick.AddListener( ( ) => {
						OpenGuildWarGachaBox();
					} );
				}

				CardButton cardButton = cardBase3D.GetComponentInChildren<CardButton>();
				if( cardButton ) {
					// Uses the same fame level gate as the help button, so the card looks disabled
					// exactly when the shop would refuse.
					if( Session.Instance.Player.FameLevel >= Shop.Instance.requiredFameLevelForCardsDownload ) {
						cardButton.Desaturate = false;
					}
					else {
						cardButton.Desaturate = true;
					}
				}
			}
		}

		// Rewards
		{
			foreach ( Transform child in bestRewardPosition.transform ) {
				GameObject.Destroy( child.gameObject );
			}

			// With no best reward, the slot is just left empty.
			RewardContainer reward = guildWarEvent.GetBestReward();
			if ( reward != null ) {
				GameObject rewardGO = reward.CreateRewardGO(false, true);
				rewardGO.transform.SetParent( bestRewardPosition.transform, false );
				rewardGO.transform.localPosition = Vector3.zero;
			}
		}

		// Update State
		ConnectingUI.Instance.Pop();
		Ready = true;
	}

	/// <summary>
	/// Rewires the close and rewards buttons, then joins three localised sentences with spaces into
	/// one message.
	/// </summary>
	private void SetupEndOfEvent( ) {
		if ( endCloseButton != null ) {
			endCloseButton.onClick.RemoveAllListeners( );
			endCloseButton.onClick.AddListener( ( ) => {
				_SM.SendEvent( "Back" );
			} );
		}

		if ( endRewardsButton != null ) {
			endRewardsButton.onClick.RemoveAllListeners( );
			endRewardsButton.onClick.AddListener( ( ) => {
				GuildWarController.Instance.InstantiateRewardsUI();
			} );
		}

		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		string eventNameLocalised = string.Format( "GW_EVENT_ENDED".Localise(), guildWarEvent.eventName.Localise() );
		endGuildmasterText.text = eventNameLocalised + " " + "GW_WINNER_ANNOUNCED_SOON".Localise() + " " + "GW_PEACETIME".Localise();
	}

	private void SetupWinnersAnnounced( ) {
		if ( winnersCloseButton != null ) {
			winnersCloseButton.onClick.RemoveAllListeners( );
			winnersCloseButton.onClick.AddListener( ( ) => {
				_SM.SendEvent( "Back" );
			} );
		}

		if ( winnersRewardsButton != null ) {
			winnersRewardsButton.onClick.RemoveAllListeners( );
			winnersRewardsButton.onClick.AddListener( ( ) => {
				ShowRewardsWheel();
			} );
		}

		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		string response = string.Format( "GW_WINNERS_ANNOUNCED".Localise(), guildWarEvent.eventName.Localise() ) + "\n";
		// A rank of -1 in either field means no reward. The rewards button is greyed and disabled,
		// so ShowRewardsWheel cannot be reached from it.
		if ( GuildWarController.Instance.Rank == -1 || GuildWarController.Instance.RankWithinGuild == -1 ) {
			response += "GW_NOT_IN_GUILD_REWARD".Localise();

			UIDesaturate winnersRewardsDesaturate = winnersRewardsButton.GetComponent<UIDesaturate>();
			winnersRewardsDesaturate.SetDesaturation( 1.0f );
			winnersRewardsButton.enabled = false;
		}
		else {
			GuildWarEventRewardsTier tier = GuildWarController.Instance.GetGuildRewardsTier();

			if ( tier != null ) {
				// Percentage tiers show maxPercentage. Ranked tiers show the rank plus one, so
				// rank 0 reads as 1. A null tier adds no line.
				if( tier.isPercentage ) {
					response += string.Format( "GW_ACHIEVED_REWARD_TIER".Localise(), tier.maxPercentage, tier.GetTierTitle() );
				}
				else {
					response += string.Format( "GW_ACHIEVED_RANKED_TIER".Localise(), GuildWarController.Instance.Rank + 1, tier.GetTierTitle() );
				}
			}

			UIDesaturate winnersRewardsDesaturate = winnersRewardsButton.GetComponent<UIDesaturate>();
			winnersRewardsDesaturate.SetDesaturation( 0.0f );
			winnersRewardsButton.enabled = true;
		}
		winnersCongratsText.text = response;

		// Setup Leaderboard Entries
		{
			foreach ( Transform child in topWinnersEntries.transform ) {
				GameObject.Destroy( child.gameObject );
			}

			// At most three winners are listed. The count is checked after each entry is added, so
			// the loop stops right after the third.
			int count = 0;
			foreach ( GuildWarController.LeaderboardEntry leaderboardEntry in GuildWarController.Instance.EventWinners ) {
				GameObject leaderboardEntryGO = GameObject.Instantiate(topWinnersPrefab);
				leaderboardEntryGO.transform.SetParent( topWinnersEntries.transform, false );
				GuildWarTopGuild topGuild = leaderboardEntryGO.GetComponent<GuildWarTopGuild>();
				topGuild.LeaderboardEntry = leaderboardEntry;

				count++;
				if ( count >= 3 )
					break;
			}
		}

		AlreadySet = true;
	}

	#region Sub-State ShowHidePopUps
	/// <summary>
	/// Each helper fills its pop-up's content and buttons before sending the state event, so the
	/// pop-up is complete when it is activated.
	/// </summary>
	private void ShowInfoBox() {
		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		infoBragText.text = string.Format( "GW_INFO_DETAIL_BRAG".Localise(), guildWarEvent.maximumBragBattleKeysAwardable );
		infoSpecialCardText.text = string.Format( "GW_INFO_DETAIL_BRAG_CARD".Localise(), guildWarEvent.bragCardBonusPointsPercentage );

		infoCloseButton.onClick.RemoveAllListeners();
		infoCloseButton.onClick.AddListener( ( ) => {
			_SM.SendEvent( "Back" );
		} );

		_SM.SendEvent("ShowInfoPopUp");
	}

	private void ShowDeclaredBox() {
		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		// Uses the player's guild directly; this is reached only from the sign-up button, which is
		// shown only to a guild member.
		guildmasterText.text = string.Format( "GW_PARTICIPATING".Localise(), GuildController.Instance.PlayerGuild.name, guildWarEvent.eventName.Localise() );
		pointsMultiplierText.text = string.Format( "GW_BRAG_CARD_QUICK_SELL".Localise(), guildWarEvent.bragCardBonusPointsPercentage );

		GameObject bragCard = RewardCollection.CreateCardGO( guildWarEvent.bragCard, guildWarEvent.bragCard.CardRarity, true, true, 1 );
		if ( bragCard ) {
			bragCard.transform.SetParent( bragCardPosition.transform, false );
			bragCard.transform.localPosition = Vector3.zero;
		}

		TimeSpan timeSpan = new TimeSpan( 0, 0, GuildWarController.Instance.SecondsToEventStart );
		eventStartCountdownText.text = string.Format( "GW_EVENT_BEGINS_IN".Localise(), timeSpan );

		declaredCloseButton.onClick.RemoveAllListeners();
		declaredCloseButton.onClick.AddListener( ( ) => {
			_SM.SendEvent( "Back" );
		} );

		tellGuildButton.gameObject.SetActive( true );
		tellGuildButton.onClick.RemoveAllListeners();
		tellGuildButton.onClick.AddListener( ( ) => {
			GuildController.Instance.ShowUI();
			// Inactivate closes the whole pop-up rather than going Back to the main screen, since
			// the guild UI takes over.
			_SM.SendEvent( "Inactivate" );
		} );

		warBoxButton.onClick.RemoveAllListeners();
		warBoxButton.onClick.AddListener( ( ) => {
			OpenGuildWarGachaBox();
		} );

		// Same fame level gate as the help button, so the war box button looks disabled when the
		// shop would refuse.
		UIDesaturate warBoxDesaturate = warBoxButton.GetComponent<UIDesaturate>();
		if( Session.Instance.Player.FameLevel >= Shop.Instance.requiredFameLevelForCardsDownload ) {
			warBoxDesaturate.SetDesaturation( 0.0f );
		}
		else {
			warBoxDesaturate.SetDesaturation( 1.0f );
		}

		_SM.SendEvent("ShowDeclaredPopUp");
	}

	private void ShowRecruitPlayersBox() {
		GuildWarEvent guildWarEvent = GuildWarController.Instance.GetRelevantEvent();
		// Shows the required minimum next to the guild's current member count.
		warningMinPlayersText.text = string.Format( "GW_MINIMUM_REQUIREMENTS_NOT_MET".Localise(), guildWarEvent.minPlayersGuild, GuildController.Instance.PlayerGuild.members.Count );

		warningCloseButton.onClick.RemoveAllListeners();
		warningCloseButton.onClick.AddListener( ( ) => {
			_SM.SendEvent( "Back" );
		} );

		recruitButton.gameObject.SetActive( true );
		recruitButton.onClick.RemoveAllListeners();
		recruitButton.onClick.AddListener( ( ) => {
			GuildController.Instance.ShowUI();
			// The invite step is sent only if the guild UI and its info panel exist after ShowUI.
			if ( GuildUI.Instance != null && GuildUI.Instance.guildInfo != null ) {
				GuildUI.Instance.guildInfo.SM.SendEvent( "InvitePlayers" );
			}
			_SM.SendEvent( "Inactivate" );
		} );

		_SM.SendEvent("ShowWarningPopUp");
	}

	private void ShowRewardsWheel( ) {
		// Does nothing if no wheel object is returned. Otherwise the wheel is given the guild's
		// tier before Populate runs.
		GameObject rewardWheelGO = GuildWarController.Instance.InstantiateRewardWheelUI( );
		if ( rewardWheelGO ) {
			GuildWarRewardWheelUI rewardWheel = rewardWheelGO.GetComponent<GuildWarRewardWheelUI>( );
			rewardWheel.RewardsTier = GuildWarController.Instance.GetGuildRewardsTier( );
			rewardWheel.Populate( );
		}
	}
	#endregion

	/// <summary>
	/// Public entry to the war box shop, gated by the card download fame level. Below that level, a
	/// message with one OK button is queued instead of opening the shop.
	/// </summary>
	public void OpenGuildWarGachaBox( ) {
		if ( Session.Instance.Player.FameLevel >= Shop.Instance.requiredFameLevelForCardsDownload ) {
			Shop.Instance.OpenShop( ShopUI.ShopContentFilter.WarBox, "guild_war" );
		}
		else {
			string localisedText = string.Format( "BOUNTY_UNLOCK_FAME_LEVEL".Localise(), Shop.Instance.requiredFameLevelForCardsDownload + 1);
			MessageBoxManager.Instance.Enqueue( localisedText, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData( "FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic ) }, null, null, null);
		}
	}
}
