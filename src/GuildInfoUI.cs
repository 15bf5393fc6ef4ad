/*
 * Runs a guild panel whose visible sections follow the string state of a StateMachine. Awake pairs
 * each panel object with a condition, and the ActivationController is updated every frame in
 * Update and again at the end of OnStateMachineStateChange. State changes rebuild the member list,
 * the player search results or the chat history. The chat history merges messages, join requests
 * and booster requests from GuildController, sorts them by timestamp and appends one UI item each.
 * The donate and view-donation windows share boosterRequestDonatingTo and loadingItems, and the
 * donate canvas stays transparent until every loading card is ready. Entering Manage snapshots the
 * guild's editable data; leaving Manage either sends an edit command or restores that snapshot.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;


/// <summary>
/// Overrides Refresh from GuildInfoBase so that a base refresh rebuilds the member list, which also
/// refreshes the shared UI elements.
/// </summary>
public class GuildInfoUI : GuildInfoBase
{
	public GuildUI guildUI;
	
	public GameObject guildItems;
	public GameObject searchItems;
	
	public Button searchButton;
	public InputField searchInput;

	public ScrollRect guildmemberListcrollRect;
	public RectTransform guildMemberList;
	public GameObject guildMemberButtonPrefab;
	public GameObject guildInviteButtonPrefab;

	public GameObject neutralChatPrefab;
	public GameObject playerChatPrefab;
	public GameObject requestBoosterPrefab;
	public GameObject requestJoinPrefab;
	public GameObject infoChatPrefab;

	public GameObject guildEmptyElements;
	public GameObject createGuildElements;
	public GameObject joinGuildElements;
	public TextMeshProUGUI joinButtonText;
	public Button joinButton;
	public GameObject guildHubElements;
	public GameObject manageGuildElements;
	public GameObject saveButton;
	/// <summary>
	/// Snapshot of the guild's editable data, taken on entering Manage when the player can edit.
	/// Leaving Manage without Save copies it back, and either way it is reset to null.
	/// </summary>
	Guild preEditedGuildData;
	public GameObject denyButton;
	public GameObject inviteButton;
	public GameObject messageAllButton;

	public GameObject guildInfoElements;
	
	public GameObject chatElements;
	
	public GameObject memberInfoElements;
	public GuildMemberInfo memberInfo;
	public GameObject mottoContainer;
	
	public GameObject guildTabs;
	public UIDesaturate chatTabDesat;
	public UIDesaturate myGuildTabDesat;
	public UIDesaturate searchTabDesat;
	public UIDesaturate guildTabDesat;
	public GameObject chatTabBar;
	public GameObject myGuildTabBar;
	public GameObject searchTabBar;
	public GameObject guildTabBar;
	public RectTransform searchResultsList;
	public TextMeshProUGUI playerSearchMinFameText;
	public Text playerSearchLanguage;
	public GameObject advancedSearchElements;
	
	public Transform chatHistoryItems;
	public RectTransform chatViewport;
	public TextMeshProUGUI requestButtonText;
	public Button requestButton;
	public GameObject requestBoostersWindow;
	public Transform requestBoosterList;
	public GameObject requestBoosterButtonPrefab;
	/// <summary>
	/// While true, the request-boosters window is active; RequestBoosters sets it back to false
	/// before sending the request.
	/// </summary>
	public bool requestingBoosters { get; set; }
	
	public GameObject donateBoostersWindow;
	public CanvasGroup donateBoosterCanvas;
	public Transform donateBoosterList;
	public GameObject boosterRequestReceivingTitle;
	public GameObject boosterRequestDonatingTitle;
	public GameObject boosterDonorPrefab;
	public Transform boosterDonorList;
	/// <summary>
	/// Request shown in the donate or view-donation window. Any non-null value keeps the donate
	/// window active. Whether the request has donations chooses between the receiving title with
	/// the donor list and the donating title.
	/// </summary>
	GuildBoosterCardRequest boosterRequestDonatingTo { get; set; }
	
	public Image giftPointsBarFill;
	public Button giftCollectButton;
	public List<GameObject> editIcons;
	public GameObject editNameIcon;
	public Button chatButton;
	
	public TextMeshProUGUI onlineText;
	
	public GameObject onlineGroup;

	public TextMeshProUGUI giftPointsResetTimer;
	
	/// <summary>
	/// Counts of donatable booster requests above and below the chat viewport, written by
	/// CheckForOffscreenBooster. Each counter's container is active only while its count is above
	/// zero.
	/// </summary>
	int numRequestsAbove = 0;
	int numRequestsBelow = 0;
	public TextMeshProUGUI numRequestsAboveText;
	public TextMeshProUGUI numRequestsBelowText;
	public GameObject numRequestsAboveContainer;
	public GameObject numRequestsBelowContainer;
	public Button saySomethingButton;

	[HideInInspector] public GuildDuelUI guildDuel;
	public GameObject guildDuelPrefab;
	public GameObject duelButton;
	
	// State machine and activation.
	public StateMachine SM;
	ActivationController activation;
	/// <summary>
	/// Feeder card buttons still loading in a donation window. Update drops entries that are null
	/// or ready, and the donate canvas is held at alpha 0 while any remain.
	/// </summary>
	List<IOnDemandDisplayStatus> loadingItems;

	/// <summary>
	/// SM is fetched before any condition is registered because almost every condition reads
	/// SM.CurrentState. The per-element request buttons are built here once for each instance.
	/// </summary>
	void Awake()
	{
		loadingItems = new List<IOnDemandDisplayStatus>();
		SM = this.GetComponent<StateMachine>();
		
		activation = new ActivationController();
		
		// Set up activations.
		activation.Add(guildItems, () => 
		{ 
			// Hides the guild items while inviting players, and while searching for a guild with
			// none selected.
			return SM.CurrentState != "InvitePlayers" && !(SM.CurrentState == "SearchGuild" && this.Guild == null); 
		});
		activation.Add(searchItems, () => { return SM.CurrentState == "InvitePlayers"; });
		activation.Add(createGuildElements, () => { return SM.CurrentState == "CreateGuild"; });
		// IsEmpty is true only when the player has a guild with one member or fewer, so this area
		// appears in GuildHub for a solo guild.
		activation.Add(guildEmptyElements, () => { return SM.CurrentState == "GuildHub" && IsEmpty(); });
		activation.Add(joinGuildElements, () => { return SM.CurrentState == "JoinGuild"; });
		activation.Add(guildHubElements, () => { return SM.CurrentState == "GuildHub"; });
		activation.Add(manageGuildElements, () => { return SM.CurrentState == "Manage"; });
		activation.Add(saveButton.gameObject, () => { return SM.CurrentState == "Manage" && IsInEditMode(); });
		activation.Add(memberInfoElements, () => { return SM.CurrentState == "Manage" && memberInfo.GuildMember != null; });
		// Denying applies only to a guild other than the player's own while GuildUI is showing an
		// invitation.
		activation.Add(denyButton, () => { return this.Guild != null && !IsPlayersGuild() && guildUI.showJoinType == GuildUI.EShowJoinType.Invite; });
		activation.Add(joinButton.gameObject, JoinButtonAvailable);
		// Needs invite rights for the session player and room below maximumSize. For example, with
		// maximumSize 30 a guild of 29 shows the button and a guild of 30 hides it.
		activation.Add(inviteButton, () => { return this.Guild != null && this.Guild.CanInvite(Singleton<Session>.Instance.PlayerId) && this.Guild.GetMemberCount() < Singleton<GuildController>.Instance.maximumSize; });
		activation.Add(messageAllButton, () => { return this.Guild != null && this.Guild.CanMessageAll(Singleton<Session>.Instance.PlayerId); });
		// The motto area also shows while editing, so an empty motto can still be typed in.
		activation.Add(mottoContainer, () => { return this.Guild != null && (this.Guild.motto != string.Empty || IsInEditMode()); });
		activation.Add(guildInfoElements, () => { return SM.CurrentState == "Manage" || SM.CurrentState == "CreateGuild" || SM.CurrentState == "JoinGuild" || SM.CurrentState == "InvitePlayers" || SM.CurrentState == "GuildHub" || (SM.CurrentState == "SearchGuild" && this.Guild != null); });
		// && binds tighter than ||, so the tabs show when (the state is not CreateGuild and the
		// shown guild is the player's) or when the state is SearchGuild, whatever guild is shown.
		activation.Add(guildTabs, () => { return SM.CurrentState != "CreateGuild" && IsPlayersGuild() || SM.CurrentState == "SearchGuild"; });
		activation.Add(chatElements, () => { return SM.CurrentState == "Chat"; });
		activation.Add(requestBoostersWindow, () => { return requestingBoosters; });
		activation.Add(donateBoostersWindow, () => { return boosterRequestDonatingTo != null; });
		activation.Add(boosterDonorList.gameObject, () => { return boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0; });
		activation.Add(boosterRequestReceivingTitle, () => { return boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count > 0; });
		activation.Add(boosterRequestDonatingTitle, () => { return boosterRequestDonatingTo != null && boosterRequestDonatingTo.donations.Count == 0; });
		activation.Add(numRequestsAboveContainer, () => { return numRequestsAbove > 0; });
		activation.Add(numRequestsBelowContainer, () => { return numRequestsBelow > 0; });
		activation.Add(duelButton, () => { return this.Guild != null && IsPlayersGuild() && this.Guild.GetMemberCount() > 1; });
		// Every edit icon gets the same edit-mode condition.
		foreach(var i in editIcons)
		{
			activation.Add(i, () => { return IsInEditMode(); });
		}
		activation.Add(editNameIcon, () => { return IsInCreateMode(); });
		activation.Add(onlineGroup, () => { return SM.CurrentState == "Chat"; });
		
		// Setting up request boosters buttons on runtime to avoid having to setup 1 button per booster type on every instance of the prefab
		foreach(Card.ECardElement element in System.Enum.GetValues(typeof(Card.ECardElement)))
		{
			GameObject buttonGameObject = Instantiate(requestBoosterButtonPrefab);
			buttonGameObject.transform.SetParent(requestBoosterList, false);
			
			GuildBoosterButton b = buttonGameObject.GetComponent<GuildBoosterButton>();
			b.Element = element;
			
			Button button = buttonGameObject.GetComponent<Button>();
			
			button.onClick.AddListener(() => RequestBoosters(element));			
		}
				
	}
	
	/// <summary>
	/// An approval guild the player has already asked to join hides the button even if fame,
	/// size and access would allow it, so the request is not sent twice.
	/// </summary>
	bool JoinButtonAvailable()
	{
		// Requires a shown guild, a player fame level at least the guild's minimum, access other
		// than Closed, and a member count below maximumSize.
		bool isAvailable = this.Guild != null && this.Guild.minFameLevel <= Singleton<Session>.Instance.Player.FameLevel && this.Guild.accessType != EGuildAccess.Closed && this.Guild.GetMemberCount() < Singleton<GuildController>.Instance.maximumSize;
		if(this.Guild != null && this.Guild.accessType == EGuildAccess.Approval && Singleton<GuildController>.Instance.PlayerJoinRequests.Contains(this.Guild.id))
		{
			return false;
		}
		return isAvailable;
	}

	/// <summary>
	/// Compares with == against the controller's PlayerGuild, so this is also true when both are
	/// null.
	/// </summary>
	bool IsPlayersGuild()
	{
		return Singleton<GuildController>.Instance.PlayerGuild == this.Guild;
	}
	
	bool IsEmpty()
	{
		return Singleton<GuildController>.Instance.PlayerGuild != null && Singleton<GuildController>.Instance.PlayerGuild.members.Count <= 1;
	}
	
	public bool IsInCreateMode()
	{
		return this.Guild != null && SM.CurrentState == "CreateGuild";
	}
	
	/// <summary>
	/// CreateGuild with a guild always counts as editing. Manage counts only when the session
	/// player passes CanEdit on the shown guild.
	/// </summary>
	public bool IsInEditMode()
	{
		return (this.Guild != null && SM.CurrentState == "CreateGuild") || (SM.CurrentState == "Manage" && this.Guild.CanEdit(Singleton<Session>.Instance.PlayerId));
	}

	void Update()
	{
		// The activation pass runs first, so visibility matches the current state before the
		// Chat-only refreshes below.
		activation.Update();
		
		// Remove read items from loading list.
		for(int i = loadingItems.Count - 1; i >= 0; --i)
		{
			if(loadingItems[i] == null || loadingItems[i].isReadyToDisplay)
			{
				loadingItems.RemoveAt(i);
			}
		}
		
		if(SM.CurrentState == "Chat")
		{
			CheckForOffscreenBooster();
			
			// Fills the localised pattern with the active member count and the total member count
			// of the player's guild.
			onlineText.text = string.Format("GUILD_SOCIAL_PLAYERS_ONLINE".Localise(), Singleton<GuildController>.Instance.ActiveMembers, Singleton<GuildController>.Instance.PlayerGuild.members.Count);

			// Fade in/out the donate window.
			if(loadingItems.Count > 0)
			{
				// While any card is still loading the window stays invisible. Once all are ready,
				// alpha eases toward 1 by deltaTime*10 of the remaining gap; at 60 fps that is
				// about a sixth per frame.
				donateBoosterCanvas.alpha = 0f;
			}
			else
			{
				donateBoosterCanvas.alpha = Mathf.Lerp(donateBoosterCanvas.alpha, 1f, Time.deltaTime * 10f);
			}

			// Booster request button
			if(Singleton<GuildController>.Instance.SecondsToNextRequest > 0)
			{
				// TimeSpan.ToString uses the constant format, so for example 90 seconds shows as
				// 00:01:30 while the button is disabled.
				TimeSpan timeSpan = TimeSpan.FromSeconds(Singleton<GuildController>.Instance.SecondsToNextRequest);
				requestButtonText.text = string.Format("GUILD_NEXT_REQUEST_COUNTDOWN".Localise(), timeSpan.ToString());
				requestButton.interactable = false;
			}
			else
			{
				requestButtonText.text = "GUILD_BUTTON_REQUEST_BOOSTERS".Localise();
				requestButton.interactable = true;	
			}

			// Gift points.
			int giftPoints = Guild.GetGiftPoints(Singleton<Session>.Instance.PlayerId);
			// Fraction of points earned toward the next reward. For example, with 100 points per
			// reward, 2 collections and 250 points: (250 - 200) / 100 = 0.5. The bar eases toward
			// this at deltaTime*5.
			float actualValue = (float)(giftPoints - (Singleton<GuildController>.Instance.giftPointsRequiredForReward * Singleton<GuildController>.Instance.GiftCollections)) / (float)Singleton<GuildController>.Instance.giftPointsRequiredForReward;
			if(giftPoints == 0)
			{
				// No pulse. Bar empty.
				giftPointsBarFill.fillAmount = 0f;
			}
			else
			{
				giftPointsBarFill.fillAmount = Mathf.Lerp(giftPointsBarFill.fillAmount, actualValue, Time.deltaTime * 5f);
			}

			// Collecting becomes possible once points reach required * (collections + 1). For
			// example, 100 per reward with 2 collections needs 300. The pulse component is added
			// only if it is not already there.
			if(giftPoints >= Singleton<GuildController>.Instance.giftPointsRequiredForReward * (Singleton<GuildController>.Instance.GiftCollections + 1))
			{
				// Pulse.
				UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
				if(pulse == null)
				{
					pulse = giftCollectButton.gameObject.AddComponent<UIPulse>();
					pulse.MaxScale = 1.1f;
				}
				giftCollectButton.interactable = true;
			}
			else
			{
				// No pulse.
				UIPulse pulse = giftCollectButton.GetComponent<UIPulse>();
				if(pulse != null)
				{
					pulse.Remove();
				}
				giftCollectButton.interactable = false;
			}
			
			// The reset timer shows only inside the warning window and for non-negative seconds.
			// "{0:c}" prints, for example, 45 seconds as 00:00:45; outside that window the text is
			// emptied.
			if(Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval < Singleton<GuildController>.Instance.giftPointsIntervalWarningInSeconds && Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval >= 0)
			{		
				TimeSpan timeSpan = new TimeSpan(0,0,Singleton<GuildController>.Instance.SecondsToNextGiftPointsInterval);
				giftPointsResetTimer.text = String.Format("{0:c}", timeSpan);
			}
			else
			{
				giftPointsResetTimer.text = string.Empty;	
			}
		}
		else if (SM.CurrentState == "JoinGuild")
		{
			// Join button
			if(this.Guild.accessType == EGuildAccess.Open || Singleton<GuildController>.Instance.GuildInvitations.Find(x => x.id == this.Guild.id) != null)
			{
				joinButtonText.text = "GUILD_BUTTON_JOIN".Localise();
			}
			else
			{
				joinButtonText.text = "GUILD_BUTTON_REQUEST_TO_JOIN".Localise();
			}
		}
	}
    
    /// <summary>
    /// The layout is rebuilt first so the content height includes newly added children. The offset
    /// is then content height minus viewport height; for example, content 1200 and viewport 400
    /// give y = 800. Content that fits is not moved.
    /// </summary>
    public void JumpToBottomOfChat()
    {
		RectTransform rt = this.chatHistoryItems as RectTransform;
			
		LayoutRebuilder.ForceRebuildLayoutImmediate(rt);
		if(rt.rect.height > chatViewport.rect.height)
		{
			rt.anchoredPosition = new Vector2(0,rt.rect.height - chatViewport.rect.height);
		}
    }

	/// <summary>
	/// Content that fits the viewport counts as at the bottom. Otherwise the scroll offset must be
	/// within 50 units of content minus viewport height. The Add methods use this to decide whether
	/// to follow new items.
	/// </summary>
	bool IsAtBottomOfChat()
	{
		RectTransform rt = this.chatHistoryItems as RectTransform;
		if(rt.rect.height > chatViewport.rect.height)
		{
			float y = rt.anchoredPosition.y;
			float ymax = rt.rect.height - chatViewport.rect.height;
			if(Mathf.Abs(y - ymax) > 50f) return false;
		}
		return true;
	}
	
	/// <summary>
	/// Counts are recomputed only when the content is taller than the viewport. y is an item's
	/// distance below the viewport top. For example, an item at anchored y -100 with scroll 500
	/// gives y = -400, so it is counted above; y greater than the viewport height is counted below.
	/// </summary>
	void CheckForOffscreenBooster()
	{
		RectTransform rt = this.chatHistoryItems as RectTransform;
		if(rt.rect.height > chatViewport.rect.height)
		{
			numRequestsAbove = 0;
			numRequestsBelow = 0;
			if(Singleton<GuildController>.Instance)
			{
				for(int i = 0; i < rt.transform.childCount; ++i)
				{
					Transform child = rt.transform.GetChild(i);
					GuildBoosterRequestMessageUI message = child.GetComponent<GuildBoosterRequestMessageUI>();
					if(message != null && message.CanDonateTo())
					{
						RectTransform rt2 = message.transform as RectTransform;
						float y = -(rt2.anchoredPosition.y + rt.anchoredPosition.y);
						if(y < 0f) 
						{
							++numRequestsAbove;
						}
						if(y > chatViewport.rect.height) 
						{
							++numRequestsBelow;
						}
					}
				}
			}
			
			// Update UI
			numRequestsAboveText.text = numRequestsAbove.ToString();
			numRequestsBelowText.text = numRequestsBelow.ToString();
		}
	}

    /// <summary>
    /// Scanning from the last child, the first donatable request above the view is the nearest one.
    /// Adding y brings it to the viewport top, and subtracting half the viewport centres it. For
    /// example, scroll 500, y -400 and viewport 400 give -100, which is clamped to 0. The counters
    /// are then recomputed.
    /// </summary>
    public void NextRequestAbove()
    {
		RectTransform rt = this.chatHistoryItems as RectTransform;
		if(rt.rect.height > chatViewport.rect.height)
		{
			// Iterate BACKWARDS because the AddChild() function of VerticalLayoutGroup works on the front
			for(int i = rt.transform.childCount - 1; i >= 0; --i)
			{
				Transform child = rt.transform.GetChild(i);
				GuildBoosterRequestMessageUI message = child.GetComponent<GuildBoosterRequestMessageUI>();
				if(message != null && message.CanDonateTo())
				{
					RectTransform rt2 = message.transform as RectTransform;
					float y = -(rt2.anchoredPosition.y + rt.anchoredPosition.y);
					if(y < 0f) 
					{
						Vector2 anchorPos = rt.anchoredPosition;
						anchorPos.y += y;
						anchorPos.y -= chatViewport.rect.height/2;
						anchorPos.y = Mathf.Clamp(anchorPos.y, 0f, rt.rect.height - chatViewport.rect.height);
						rt.anchoredPosition = anchorPos;
						CheckForOffscreenBooster();
						return;
					}
				}
			}
		}
    }

    /// <summary>
    /// Scanning forward, the first donatable request below the view is the nearest one. For
    /// example, scroll 0, y 900, viewport 400 and content 2000 give 0 + 900 - 200 = 700, which is
    /// within the clamp and puts the item at mid-viewport.
    /// </summary>
    public void NextRequestBelow()
    {
		RectTransform rt = this.chatHistoryItems as RectTransform;
		if(rt.rect.height > chatViewport.rect.height)
		{
			for(int i = 0; i < rt.transform.childCount; ++i)
			{
				Transform child = rt.transform.GetChild(i);
				GuildBoosterRequestMessageUI message = child.GetComponent<GuildBoosterRequestMessageUI>();
				if(message != null && message.CanDonateTo())
				{
					RectTransform rt2 = message.transform as RectTransform;
					float y = -(rt2.anchoredPosition.y + rt.anchoredPosition.y);
					if(y > chatViewport.rect.height) 
					{
						Vector2 anchorPos = rt.anchoredPosition;
						anchorPos.y += y - chatViewport.rect.height/2;
						anchorPos.y = Mathf.Clamp(anchorPos.y, 0f, rt.rect.height - chatViewport.rect.height);
						rt.anchoredPosition = anchorPos;
						CheckForOffscreenBooster();
						return;
					}
				}
			}
		}
    }

	/// <summary>
	/// All four tabs are first dimmed with their bars shown. Then the tab matching the current
	/// state gets full colour and its bar hidden. States not listed leave every tab dimmed.
	/// </summary>
	void UpdateTabs()
	{
		chatTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		myGuildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		searchTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		guildTabDesat.SetDesaturation(Singleton<GuildUI>.Instance.tabDesaturateAmount);
		
		chatTabBar.SetActive(true);
		myGuildTabBar.SetActive(true);
		searchTabBar.SetActive(true);
		guildTabBar.SetActive(true);
		
		if(SM.CurrentState == "Chat")
		{
			chatTabDesat.SetDesaturation(0f);
			chatTabBar.SetActive(false);
		}
		else if(SM.CurrentState == "GuildHub" || SM.CurrentState == "Manage")
		{
			myGuildTabDesat.SetDesaturation(0f);		
			myGuildTabBar.SetActive(false);
		}
		else if(SM.CurrentState == "InvitePlayers")
		{
			searchTabDesat.SetDesaturation(0f);		
			searchTabBar.SetActive(false);
		}
		else if(SM.CurrentState == "SearchGuild")
		{
			guildTabDesat.SetDesaturation(0f);		
			guildTabBar.SetActive(false);
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Guild shown before this change, used when leaving Manage.
		Guild managedGuild = this.Guild;
		
		// Leaving the guild search restores the player's own guild and asks GuildUI to open it.
		if(change.From == "SearchGuild")
		{
			this.Guild = Singleton<GuildController>.Instance.PlayerGuild;
			guildUI.SM.SendEvent("OpenGuild");
		}
		
		UpdateTabs();
		
		// A change whose From is empty is skipped here, so only a real transition into Inactive
		// sends events to GuildUI.
		if(change.To == "Inactive" && change.From != string.Empty)
		{
			if(change.EventTrigger == "Deny")
			{
				// The only one option (on the state machine) to deny a invitation is looking a guild that you have a pending invitation... so my guild's must be null.
				guildUI.DenyInvite(this.Guild);
			}
			else // this change is inactive when you come back from the GuildUI
			{
				// Leaving creation sends Back, and a player who has a guild also gets Quit, so
				// both events can be sent in one change.
				if(change.From == "CreateGuild")
				{	
					guildUI.SM.SendEvent("Back");
				}

				if(Singleton<GuildController>.Instance.PlayerGuild != null)
				{
					// go to my guild ("Quit", when the GuildHub activates, it will 'GoToMyGuild')
					guildUI.SM.SendEvent("Quit");
				}
			}
			
			guildUI.DisplayGuild = null;
		}
		else if(change.To == "CreateGuild")
		{
			guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
		}
		else if(change.To == "InvitePlayers")
		{
			searchInput.text = string.Empty;
			guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
			// The minimum fame starts at the player's guild setting. The label shows the stored
			// value plus one; for example, a stored 4 displays 5.
			guildUI.searchMinFame = Singleton<GuildController>.Instance.PlayerGuild.minFameLevel;
			SearchForPlayers(string.Empty);
			playerSearchMinFameText.text = (guildUI.searchMinFame + 1).ToString();
			playerSearchLanguage.text = Singleton<GuildUI>.Instance.SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : Singleton<GuildUI>.Instance.SearchLanguage;
		}
		else if (change.To == "JoinGuild")
		{
			RebuildMemberList();
		}
		else if(change.To == "Chat")
		{
			// Setting up the guild duel back button
			if(this.Guild != null && this.guildDuel == null)
			{
				GameObject duelGameObject = Instantiate(guildDuelPrefab);
				duelGameObject.transform.SetParent(this.transform, false);
				guildDuel = duelGameObject.GetComponent<GuildDuelUI>();
				guildDuel.SetUpDungeon(DungeonFlow.EGameMode.GuildDuel, Singleton<GuildController>.Instance.dungeon, Singleton<GuildController>.Instance.sceneName, Singleton<GuildController>.Instance.partySize);
				guildDuel.RebuildDuelMemberList(this.Guild.members);
				duelButton.GetComponent<Button>().onClick.RemoveAllListeners();
				duelButton.GetComponent<Button>().onClick.AddListener(() => {
					guildDuel.Activate();
				});
			}
			
			if(this.Guild.members.Count > 1)
			{
				guildUI.windowTitle.text = "GUILD_BANNER_YOUR_GUILD".Localise();
			}
			
			// Activation doing what it's meant to!
			activation.Update();
			AwardBoosterDonations();
			RebuildChatHistory();
		}
		else if (change.To == "Manage" && this.Guild.CanEdit(Singleton<Session>.Instance.PlayerId))
		{
			// Copies only the editable data, which is all that is restored if the player leaves
			// Manage without saving.
			preEditedGuildData = new Guild();
			preEditedGuildData.CopyEditableData(this.Guild);
			
			if(this.Guild.motto == string.Empty)
			{
				// Shows placeholder text for an empty motto; leaving Manage resets the text from
				// the guild's motto.
				motto.text = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
			}
		}
		else if (change.To == "SearchGuild")
		{
			// Entering the guild search clears the shown guild and forwards the event to GuildUI.
			this.Guild = null;
			guildUI.SM.SendEvent("SearchGuild");
		}
		
		if (change.From == "Manage")
		{
			// Save with edit rights sends the edit to the server. Any other exit with edit rights
			// and a snapshot copies the snapshot back and refreshes the UI.
			if(change.EventTrigger == "Save" && managedGuild.CanEdit(Singleton<Session>.Instance.PlayerId))
			{
				Singleton<GuildController>.Instance.SendEditCommand();
			}
			else if(managedGuild.CanEdit(Singleton<Session>.Instance.PlayerId) && preEditedGuildData != null)
			{
				managedGuild.CopyEditableData(preEditedGuildData);
				RefreshUIElements();
			}
			
			preEditedGuildData = null;
			motto.text = managedGuild.motto;
		}
		else if(change.From == "InvitePlayers")
		{
			RebuildMemberList();	// Player invitations could have changed
		}
		
		// Activation doing what it's meant to!
		activation.Update();
	}

	protected override void Refresh()
	{
		RebuildMemberList();
	}
	
	/// <summary>
	/// Destroy is deferred to the end of the frame, so the Transform enumeration stays intact while
	/// old buttons are scheduled for removal and new ones are added.
	/// </summary>
	public void RebuildMemberList()
	{
		RefreshUIElements();
		
		// Destroy old members.
		foreach(Transform child in guildMemberList)
		{
			GameObject.Destroy(child.gameObject);
		}
		
		// Reset scroll position.
		guildMemberList.anchoredPosition = Vector2.zero;
				
		// Go through and add new members.
		if(this.Guild != null)
		{
			for(int i = 0; i < this.Guild.members.Count; ++i)
			{
				GuildMember guildMember = this.Guild.members[i];
				
				GameObject go = Instantiate(guildMemberButtonPrefab);
				go.transform.SetParent(guildMemberList, false);
				GuildMemberButton button = go.GetComponent<GuildMemberButton>();
				button.GuildMember = guildMember;
				button.infoUI = this;
			}
		}
		
		if(this.Guild != null && guildDuel != null)
		{
			guildDuel.RebuildDuelMemberList(this.Guild.members);	// Player invitations could have changed
		}
	}
	
	/// <summary>
	/// While true, the Add methods skip their own scroll to the bottom, so a bulk rebuild ends with
	/// a single JumpToBottomOfChat.
	/// </summary>
	bool isRebuildingChat { get; set; }
	
	public void RebuildChatHistory()
	{
		// Destroy old members.
		foreach(Transform child in this.chatHistoryItems)
		{
			GameObject.Destroy(child.gameObject);
		}
		
		isRebuildingChat = true;
		
		// Merge all chat item lists.
		List<GuildController.ChatItemBase> allItems = new List<GuildController.ChatItemBase>();
		// The three lists are cast to the shared base type so they can be sorted together.
		allItems.AddRange(Singleton<GuildController>.Instance.MessageChatItems.Cast<GuildController.ChatItemBase>());
		allItems.AddRange(Singleton<GuildController>.Instance.JoinRequestChatItems.Cast<GuildController.ChatItemBase>());
		allItems.AddRange(Singleton<GuildController>.Instance.BoosterRequestChatItems.Cast<GuildController.ChatItemBase>());
		
		// Sort by time (latest goes last).
		allItems.Sort((x, y) => 
		{
			if(x.TimeStamp == y.TimeStamp)
			{
				return 0;
			}
			else if(x.TimeStamp < y.TimeStamp)
			{
				return -1;
			}
			else
			{
				return 1;
			}
		});
		
		// Messages whose running index is at or above this value are shown, which keeps the last
		// maxMessagesToShow. For example, 120 messages with a limit of 50 give 70, so messages 70
		// to 119 appear. Fewer messages than the limit give a negative value, and all are shown.
		// Requests ignore this limit.
		int maximumOldIndex = Singleton<GuildController>.Instance.MessageChatItems.Count - Singleton<GuildController>.Instance.maxMessagesToShow;
		int chatMessageCount = 0;
		for(int itemsIndex = 0; itemsIndex <allItems.Count; itemsIndex++)
		{
			GuildController.ChatItemBase itemBase = allItems[itemsIndex];
			
			GuildController.ChatItemMessage chatItem = itemBase as GuildController.ChatItemMessage;
			if(chatItem != null)
			{
				if(chatMessageCount >= maximumOldIndex)
				{
					AddChatItem(chatItem);
				}
				
				// Track for appending latest messages.
				chatMessageCount++;
			}
			
			GuildController.ChatItemBoosterRequest boosterRequestItem = itemBase as GuildController.ChatItemBoosterRequest;
			if(boosterRequestItem != null)
			{
				AddChatBoosterRequest(boosterRequestItem);
			}
			
			GuildController.ChatItemJoinRequest joinRequestItem = itemBase as GuildController.ChatItemJoinRequest;
			if(joinRequestItem != null)
			{		
				AddJoinRequest(joinRequestItem);
			}
		}
		
		isRebuildingChat = false;
		
		JumpToBottomOfChat();
	}

	/// <summary>
	/// Hiding the history also marks it as rebuilding, so items added while hidden do not try to
	/// scroll.
	/// </summary>
	public void ActivateChatHistoryItems(bool activate)
	{	
		isRebuildingChat = !activate;
		chatHistoryItems.gameObject.SetActive(activate);
	}
	
	public void DoSearch()
	{
		SearchForPlayers(searchInput.text);
	}
	
	/// <summary>
	/// Old results are destroyed, the scroll is reset and the search button is hidden until the
	/// callback arrives. The language label is converted to its English name before sending. Each
	/// result gets an invite button that sends an invite for the shown guild and then destroys
	/// itself.
	/// </summary>
	public void SearchForPlayers(string search)
	{
		// Destroy old members.
		foreach(Transform child in this.searchResultsList)
		{
			GameObject.Destroy(child.gameObject);
		}
		
		// Reset scroll position.
		searchResultsList.anchoredPosition = Vector2.zero;
		
		string language = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(playerSearchLanguage.text);
		int minimumFame = guildUI.searchMinFame;
		
		searchButton.gameObject.SetActive(false);
		Singleton<GuildController>.Instance.SearchForPlayers(
			search, 
			language, 
			minimumFame,
			(List<PlayerInfo> players) =>
			{		
				searchButton.gameObject.SetActive(true);
				
				// Go through and add new list members.
				foreach(PlayerInfo player in players)
				{
					GameObject invite_go = Instantiate(guildInviteButtonPrefab);
					invite_go.transform.SetParent(searchResultsList, false);
					GuildInviteButton guildInviteButton = invite_go.GetComponent<GuildInviteButton>();
					guildInviteButton.Player = player;
					
					// Save off player in a local variable for the lambda below
					PlayerInfo player_copy = player;
					
					// Set up invite button
					guildInviteButton.inviteButton.onClick.AddListener(
						() => 
						{
							Singleton<GuildController>.Instance.SendInvite(this.Guild, player_copy);
							
							// Remove this button - we don't want spam.
							Destroy(invite_go);
						}
					);
				}
			}
		);
	}
	
	public void SaySomething()
	{
		// Opens the keyboard wrapper with OnEndEditChatMessage as the callback that receives the
		// typed text.
		Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(OnEndEditChatMessage, string.Empty, -1, Singleton<GuildUI>.Instance.messageAllPrefab);
	}
	
	public void OnEndEditChatMessage(string s)
	{
		// Whitespace-only input is dropped. The untrimmed text is what gets published.
		string trimmed  = s.Trim();
		if(trimmed != string.Empty)
		{
			Chat.PublishMessage(s);
		}
	}
	
	public void AddChatItem(GuildController.ChatItemMessage message)
	{
		// Read before adding, because the new item grows the content and would otherwise move the
		// bottom away from the current scroll.
		bool isCloseToBottomBeforeAdd = this.IsAtBottomOfChat();		
		
		// Messages carrying data use the info prefab. Other messages use the player or neutral
		// prefab, depending on whether the sender is the session player. message.ui keeps the
		// created object.
		if(message.Message.data != string.Empty)
		{
			// This is an info message
			GameObject go = Instantiate(infoChatPrefab);
			message.ui = go;
			GuildInfoMessageUI guildCharEl = go.GetComponent<GuildInfoMessageUI>();
			guildCharEl.Message = message;
			
			// Add to end.
			go.transform.SetParent(this.chatHistoryItems, false);
		}
		else
		{
			GameObject go = message.Message.playerId == Singleton<Session>.Instance.PlayerId ? Instantiate(playerChatPrefab) : Instantiate(neutralChatPrefab);
			message.ui = go;
			GuildChatElement guildCharEl = go.GetComponent<GuildChatElement>();
			// When the guild cannot resolve the sender's id it returns "???", and the name stored
			// on the message is used instead.
			if(this.Guild.PlayerIdToName(message.Message.playerId) == "???")
			{
				guildCharEl.PlayerName = message.Message.playerName;
			}
			else
			{
				guildCharEl.PlayerName = this.Guild.PlayerIdToName(message.Message.playerId);
			}
			guildCharEl.Message = message;
			
			// Add to end.
			go.transform.SetParent(this.chatHistoryItems, false);
		}
		
		if(isCloseToBottomBeforeAdd && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}
	
	public void AddChatBoosterRequest(GuildController.ChatItemBoosterRequest request)
	{
		// Same follow-the-bottom rule as AddChatItem; the requester's name is resolved through the
		// guild.
		bool isCloseToBottomBeforeAdd = this.IsAtBottomOfChat();	
		
		GameObject go = Instantiate(requestBoosterPrefab);
		GuildBoosterRequestMessageUI request_ui = go.GetComponent<GuildBoosterRequestMessageUI>();
		request_ui.PlayerName = this.Guild.PlayerIdToName(request.Request.playerId);
		request_ui.BoosterRequest = request;
		
		go.transform.SetParent(this.chatHistoryItems, false);

		if(isCloseToBottomBeforeAdd && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}
	
	public void AddJoinRequest(GuildController.ChatItemJoinRequest request)
	{
		// Same follow-the-bottom rule as AddChatItem; join requests go to the end of the history
		// like the other items.
		bool isCloseToBottomBeforeAdd = this.IsAtBottomOfChat();	
		
		GameObject go = Instantiate(requestJoinPrefab);
		GuildJoinRequestMessageUI request_ui = go.GetComponent<GuildJoinRequestMessageUI>();
		request_ui.Request = request;
		
		go.transform.SetParent(this.chatHistoryItems, false);
		
		if(isCloseToBottomBeforeAdd && !isRebuildingChat)
		{
			JumpToBottomOfChat();
		}
	}
	
	/// <summary>
	/// Reconciles the visible history with the controller's lists without a full rebuild. Join
	/// requests are matched by player id and booster requests by request id. UIs with no matching
	/// item are destroyed, and items with no UI are appended. Both lists of existing UIs are taken
	/// before anything is destroyed.
	/// </summary>
	public void RefreshChatHistory()
	{
		// Remove "not" results.
		var join_request_uis = this.chatHistoryItems.GetComponentsInChildren<GuildJoinRequestMessageUI>().ToList();
		foreach(GuildJoinRequestMessageUI join_ui in join_request_uis)
		{
			if(Singleton<GuildController>.Instance.JoinRequestChatItems.Find(x => { return x.Request.playerId == join_ui.Request.Request.playerId; }) == null)
			{
				// Remove this one, it's not found in new data
				Destroy(join_ui.gameObject);
			}
		}
				
		// Add missing new ones.
		foreach(GuildController.ChatItemJoinRequest request in Singleton<GuildController>.Instance.JoinRequestChatItems)
		{
			if(join_request_uis.Find(x => { return x.Request.Request.playerId == request.Request.playerId; }) == null)
			{
				// See if it came alive while hidden.
				AddJoinRequest(request);
			}
		}

		
		// Do boosters.
		var booster_request_uis = this.chatHistoryItems.GetComponentsInChildren<GuildBoosterRequestMessageUI>().ToList();
		foreach(GuildBoosterRequestMessageUI booster_ui in booster_request_uis)
		{
			// Booster UIs that are still present are kept and refreshed; the loop below also
			// reassigns the new request object to each.
			if(Singleton<GuildController>.Instance.BoosterRequestChatItems.Find(x => { return x.Request.id == booster_ui.BoosterRequest.Request.id; }) == null)
			{
				// Remove this one, it's not found in new data
				Destroy(booster_ui.gameObject);
			}
			else
			{
				// Keep, but refresh.
				booster_ui.RefreshUI();
			}
		}
		
		// Add missing new ones.
		foreach(GuildController.ChatItemBoosterRequest request in Singleton<GuildController>.Instance.BoosterRequestChatItems)
		{
			GuildBoosterRequestMessageUI request_ui = booster_request_uis.Find(x => { return x.BoosterRequest.Request.id == request.Request.id; });
			if(request_ui == null)
			{
				// See if it came alive while hidden.
				AddChatBoosterRequest(request);
			}
			else
			{
				// Update existing
				request_ui.BoosterRequest = request;
			}
		}
	}
	
	// View donations
	public void PopulateViewDonationWindow(GuildBoosterCardRequest request, bool collect)
	{			
		donateBoosterCanvas.alpha = 0f;
		
		loadingItems.Clear();
		foreach(Transform child in donateBoosterList)
		{
			Destroy(child.gameObject);
		}
		
		foreach(Transform child in boosterDonorList)
		{
			Destroy(child.gameObject);
		}
		
		boosterRequestDonatingTo = request;
		
		List<FeederCard> added_feeders = new List<FeederCard>();
		
		for(int i = 0; i < request.donations.Count; ++i)
		{
			if(collect && request.donations[i].collected)
			{
				continue;
			}

			if(collect)
			{
				request.donations[i].collected = true;
			}
			
			FeederCard card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(request.donations[i].boosterId);
			if(card != null)
			{
				GameObject go = Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
				go.transform.SetParent(donateBoosterList, false);
				
				FeederCardButton feederCard = go.GetComponentInChildren<FeederCardButton>();
				if(feederCard)
				{
					feederCard.Card = card;
					loadingItems.Add(feederCard);
				}
				
				go = Instantiate(boosterDonorPrefab);
				go.transform.SetParent(boosterDonorList, false);
				// Donor names are added in the same order as the card tiles, one per shown
				// donation.
				Text donorname = go.GetComponentInChildren<Text>(true);
				if(donorname)
				{
					donorname.text = this.Guild.PlayerIdToName(request.donations[i].playerId);
				}
				
				// Collect feeder
				if(collect)
				{
					// Add to player (but do NOT save to server (to avoid a separate command, this will be saved with the collect command) or session level up (because the server is added through a command)
					Singleton<Session>.Instance.Player.AddFeederCard(card, false, 1, false);
					
					// Store for analytics
					added_feeders.Add(card);
				}
			}
		}
		
		if(collect)
		{
			// Inform server that these feeders have been collected using the udpate command (it will also store the modified player object)
			CommandManager.Command cmd = new CommandManager.Command();
			cmd.cmd = "guild_collect_booster_card_donation";
			cmd.args.Add("guildId", this.Guild.id);
			
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(cmd);
			packet.validate = (object response) => 
			{
				APPDebug.Log(APPDebug.Category.Online, response);
				Analytics.OnCollectBoosterCardDonations(added_feeders);

				return true;
			};
			
			Singleton<CommandManager>.Instance.AddPacket(packet);
		}
	}
	
	/// <summary>
	/// Lists each card of the requested element whose rarity is within maxGiftRarity, with the
	/// player's owned count. Owned cards can be clicked to donate, which also clears
	/// boosterRequestDonatingTo and so hides the window. Cards with a count of 0 are desaturated
	/// and get no listener.
	/// </summary>
	public void PopulateDonateBoosterWindow(GuildBoosterCardRequest request)
	{	
		// Only populate if donations left
		if(Singleton<GuildController>.Instance.BoosterDonationsLeft > 0)
		{
			donateBoosterCanvas.alpha = 0f;
			
			foreach(Transform child in donateBoosterList)
			{
				Destroy(child.gameObject);
			}
			
			foreach(Transform child in boosterDonorList)
			{
				Destroy(child.gameObject);
			}
			
			boosterRequestDonatingTo = request;
			
			List<FeederCard> cards = Singleton<ConfigResourceManager>.Instance.GetResources<FeederCard>();
			Dictionary<string, int> card_list = new Dictionary<string, int>();
			for(int i = 0; i < cards.Count; ++i)
			{
				FeederCard card = cards[i];
				if(card.Element == request.element && card.rarity <= Singleton<GuildController>.Instance.maxGiftRarity)
				{
					card_list.Add(card.Id, 0);
				}
			}
			
			// What does the player have these cards?
			for(int i = 0; i < Singleton<Session>.Instance.Player.FeederCards.Count; ++i)
			{
				FeederCard card = Singleton<Session>.Instance.Player.FeederCards[i];
				if(card_list.ContainsKey(card.Id))
				{
					// Each owned copy adds one, so a card held three times shows a quantity of 3.
					++card_list[card.Id];
				}
			}
			
			foreach(var i in card_list)
			{
				FeederCard card = Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(i.Key);
				if(card != null)
				{
					GameObject go = Instantiate(Singleton<Globals>.Instance.feederCardRewardUIPrefab);
					go.transform.SetParent(donateBoosterList, false);
					
					FeederCardButton feederCard = go.GetComponentInChildren<FeederCardButton>();
					if(feederCard)
					{
						feederCard.Card = card;
						loadingItems.Add(feederCard);
					}
					
					RewardUI reward = go.GetComponent<RewardUI>();
					if(reward)
					{
						reward.quantity.text = i.Value.ToString();
					}

					// Have this card in inventory?
					if(i.Value > 0)
					{
						Button button = go.GetComponentInChildren<Button>();
						if(button)
						{
							button.onClick.AddListener(() => 
							{
								Singleton<GuildController>.Instance.DonateBooster(request, card);
								boosterRequestDonatingTo = null;
							});
						}
					}
					else
					{
						UIDesaturate desaturate = go.AddComponent<UIDesaturate>();
						desaturate.SetDesaturation(1f);
					}
				}
			}
		}
		else
		{
			// Passes the string method itself, so the message can be rebuilt with the current
			// countdown.
			Singleton<MessageBoxManager>.Instance.Enqueue(NoDonationsLeftString, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, () => Singleton<GuildController>.Instance.BoosterDonationsLeft > 0);
		}
	}
	
	string NoDonationsLeftString()
	{
		TimeSpan timeSpan = new TimeSpan(0,0,Singleton<GuildController>.Instance.SecondsToNextBoosterDonationsInterval);
		// Turning {1} into {1:c} prints the countdown in constant format; for example, 3725
		// seconds becomes 01:02:05. {0} receives the donation cap.
		string text = "GUILD_DONATION_CAP_REACHED".Localise().Replace("{1}", "{1:c}");
		return string.Format(text, Singleton<GuildController>.Instance.maxBoosterDonationsPerInterval, timeSpan);
	}
	
	/// <summary>
	/// Clears the loading list and the shared request before destroying the tiles, so the donate
	/// window's condition turns false on the next activation pass.
	/// </summary>
	public void CloseDonateBoosterWindow()
	{
		loadingItems.Clear();
		boosterRequestDonatingTo = null;
		foreach(Transform child in donateBoosterList)
		{
			Destroy(child.gameObject);
		}
		
		foreach(Transform child in boosterDonorList)
		{
			Destroy(child.gameObject);
		}
	}
	
	public void RequestBoosters(Card.ECardElement element)
	{
		// Clearing the flag hides the request window before the request is sent.
		requestingBoosters = false;
		Singleton<GuildController>.Instance.RequestBoosters(element);
	}
	
	public void CollectBonusGift()
	{
		Singleton<GuildController>.Instance.CollectBonusGift();
	}
	
	public void JoinGuild()
	{
		if(this.Guild != null)
		{
			// Open access or a pending invitation joins directly. The callback switches to
			// OpenGuild and refreshes; otherwise only a join request is sent.
			if(this.Guild.accessType == EGuildAccess.Open || Singleton<GuildController>.Instance.GuildInvitations.Find(x => x.id == this.Guild.id) != null)
			{
				Singleton<GuildController>.Instance.JoinGuild(this.Guild, () => 
				{
					// Response from the server is then handled (eventstore) 
					SM.SendEvent("OpenGuild");
					Refresh();
				});
			}
			else
			{
				// Request to join needs approval from guildmaster (or at least a member)
				Singleton<GuildController>.Instance.RequestToJoinGuild(this.Guild);
			}
		}
	}
	
	// Manage members
	public bool CanEditMember(GuildMember other)
	{
		// Member editing is possible only in Manage, and then only as the guild's own CanEdit rule
		// allows for the session player and the other member.
		if(SM.CurrentState == "Manage")
		{
			return this.Guild.CanEdit(Singleton<Session>.Instance.PlayerId, other.playerId);
		}
		return false;
	}
	
	public void EditMember(GuildMember gm)
	{
		// A non-null member makes the member-info area active in Manage; FinishEditingMember
		// clears it again.
		memberInfo.GuildMember = gm;
		memberInfo.infoUI = this;
	}
	
	public void FinishEditingMember()
	{
		memberInfo.GuildMember = null;
	}

	/// <summary>
	/// Finds the session player's own request in their guild. If any donation is uncollected, it
	/// opens the view window in collect mode. Once the donation count reaches
	/// numberOfBoostersToRequest (for example 5 of 5), the request is deleted.
	/// </summary>
	public void AwardBoosterDonations()
	{
		// automatically collect
		GuildBoosterCardRequest request = Singleton<GuildController>.Instance.PlayerGuild.boosterCardRequests.Find(x => x.playerId == Singleton<Session>.Instance.PlayerId);
		if(request != null)
		{
			if(request.donations.Find(x => x.collected == false) != null)
			{
				PopulateViewDonationWindow(request, true);
				if(request.donations.Count >= Singleton<GuildController>.Instance.numberOfBoostersToRequest)
				{
					Singleton<GuildController>.Instance.DeleteBoosterRequest(request);
				}
			}
		}
	}
}
