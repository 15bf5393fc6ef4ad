/*
 * Runs the guild screen. The string state machine `SM` on this object holds the screen state, and
 * `OnStateMachineStateChange` reacts to each transition. On a transition it fills the guild list,
 * starts a search, builds a draft guild, or loads and unloads crest sprites. Panel visibility is
 * not toggled directly: `Start` registers each panel with a predicate over `SM`, `DisplayGuild`,
 * `showJoinType` and the picker flags, and `Update` calls `activation.Update` every frame. The
 * detail panel `guildInfo` has its own state machine, and `ShowGuildInfo`, `Back` and `Close` send
 * events to one machine or both. While `onDemandReferenceLoader` exists, the canvas fades to
 * transparent and `Close` and `Back` do nothing.
 */
#pragma warning disable 168
#pragma warning disable 219
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System;

#pragma warning restore 168
#pragma warning restore 219
using UnityEngine;
using UnityEngine.UI;

public class GuildUI : Singleton<GuildUI> {
	/// <summary>
	/// `None` means no list has been picked yet. `ShowGuildsToJoin` and `ShowInvites` only send
	/// "JoinGuild" when the value changes, so resetting to `None` forces the next call to send it.
	/// </summary>
	public enum EShowJoinType {
		None, Normal, Invite
	}

	public GameObject ui;
	public CanvasGroup uiCanvas;
	public Button backButton;
	public Button dimmerButton;
	public TMPro.TextMeshProUGUI windowTitle;
	public ScrollRect guildScrollRect;
	public RectTransform guildList;
	public GameObject joinGuildBG;
	public GameObject joinGuildTabs;
	public GameObject joinGuildElements;
	public GameObject inviteElements;
	public UIDesaturate guildsTabDesat;
	public GameObject guildsTabBar;
	public UIDesaturate guildInvitationsTabDesat;
	public GameObject guildInvitationsTabBar;
	/// <summary>
	/// Desaturation given to the tab that is not selected; the selected tab gets 0.
	/// </summary>
	public float tabDesaturateAmount;
	public GameObject invitationsPip;
	public Toggle blockInvitesToggle;
	public GameObject searchGuild;
	public GameObject noSearchResults;
	public GameObject advancedSearchItems;
	/// <summary>
	/// Zero-based fame level, shown to the player as value + 1. It is shared by the guild search
	/// filter and the player search in the "InvitePlayers" state.
	/// </summary>
	[HideInInspector]
	public int searchMinFame;
	public TMPro.TextMeshProUGUI searchMinFameText;
	public Button searchButton;
	public InputField searchInput;
	public GameObject languages;
	public Text searchGuildLanguage;
	public GameObject selectCrestWindow;
	public Transform crestList;
	public GuildInfoUI guildInfo;
	public GameObject createGuild;
	public TMPro.TextMeshProUGUI createGuildCost;
	public GameObject guildButtonPrefab;
	public GameObject guildCrestPrefab;
	public GameObject rewardsReceivedPrefab;
	public List<OnDemandSprite> crestIcons;
	public List<Sprite> crestBackgrounds;
	public List<Sprite> crestBackgroundBorders;
	public List<Color> crestBackgroundColours;
	public Toggle searchJoinableToggle;
	public Toggle anyLanguageToggle;
	public GameObject messageAllPrefab;
	public Button toGuildWarsButton;
	/// <summary>
	/// Non-null only while crest icons are loading. `Update` clears it once `HasLoaded` is true,
	/// and that frees `Close`, `Back` and the routing out of "Active".
	/// </summary>
	OnDemandReferenceLoader onDemandReferenceLoader;
	public StateMachine SM;
	ActivationController activation = new ActivationController();

	/// <summary>
	/// Set by `ChooseLanguage` and cleared by `ConfirmLanguageChoice`; it drives the visibility of
	/// the languages panel and of the any-language toggle.
	/// </summary>
	public bool selectLanguage { get; set; }

	public bool selectCrest { get; set; }

	/// <summary>
	/// An empty string means any language. Otherwise it holds the localised label text of the
	/// chosen toggle, not an English name.
	/// </summary>
	public string SearchLanguage { get; private set; }

	protected override bool Persistent {
		get { return false; }
	}

	/// <summary>
	/// Stands in for `guildInfo.Guild`. Null means the detail panel has no guild, and the getter
	/// also returns null when `guildInfo` is unassigned, through Unity's object bool check.
	/// </summary>
	public Guild DisplayGuild {
		get {
			if (this.guildInfo) {
				return this.guildInfo.Guild;
			}
			return null;
		}
		set {
			if (this.guildInfo) {
				this.guildInfo.Guild = value;
			}
		}
	}

	public EShowJoinType showJoinType { get; set; }

	protected override void Awake() {
		base.Awake();
		this.SM = base.GetComponent<StateMachine>();
	}

	/// <summary>
	/// Language label used while editing a guild, kept apart from `SearchLanguage` so that a search
	/// choice and an edit choice do not overwrite each other.
	/// </summary>
	string editingLanguage;

	void Start() {
		// Search starts at the lowest fame level the controller allows.
		this.searchMinFame = Singleton<GuildController>.Instance.fameLevelRequired;

		this.searchJoinableToggle.isOn = false;

		// Each entry pairs an object with a predicate. The `this.guildInfo.SM` and `IsInEditMode`
		// reads assume `guildInfo` is assigned.
		activation.Add( this.ui,					() => this.SM.CurrentState != "Inactive" );
		activation.Add( this.guildScrollRect.gameObject,	() => (this.SM.CurrentState == "JoinGuild" || this.SM.CurrentState == "SearchGuild") && this.DisplayGuild == null );
		activation.Add( this.joinGuildTabs,			() => this.SM.CurrentState == "JoinGuild" && this.DisplayGuild == null );
		activation.Add( this.joinGuildElements,	        	() => this.SM.CurrentState == "JoinGuild" && this.DisplayGuild == null && this.showJoinType == EShowJoinType.Normal );
		activation.Add( this.inviteElements,		() => this.SM.CurrentState == "JoinGuild" && this.DisplayGuild == null && this.showJoinType == EShowJoinType.Invite );
		activation.Add( this.searchGuild,		() => this.SM.CurrentState == "SearchGuild" && this.DisplayGuild == null );
		// `guildList` children are removed with `Destroy`, which Unity defers to the end of the
		// frame, so this panel appears one frame after a list is cleared.
		activation.Add( this.noSearchResults,		() => this.SM.CurrentState == "SearchGuild" && this.guildList.childCount == 0 );
		activation.Add( this.createGuild.gameObject,	() => this.SM.CurrentState == "CreateGuild" );
		activation.Add( this.guildInfo.gameObject,	() => this.DisplayGuild != null || this.guildInfo.SM.CurrentState == "SearchGuild" );
		activation.Add( this.languages,			() => this.selectLanguage );
		activation.Add( this.selectCrestWindow,		() => this.selectCrest );
		activation.Add( this.invitationsPip,		() => this.HasInvites() );
		activation.Add( this.anyLanguageToggle.gameObject,	() => this.selectLanguage && !this.guildInfo.IsInEditMode() );
		activation.Add( this.toGuildWarsButton.gameObject, 	() => Singleton<GuildWarController>.Instance.ThereIsAnActiveGuildWarEvent() );

		// Removing listeners first, including any set in the Inspector, leaves this handler as the
		// only click action. `Close` is skipped while loading, but the battle log still opens.
		this.toGuildWarsButton.onClick.RemoveAllListeners();
		this.toGuildWarsButton.onClick.AddListener( 
			() => 
			{ 
				Close ();
				Singleton<GuildWarController>.Instance.ShowBattlelog();
			}
		);

		editingLanguage = Singleton<LocalisationManager>.Instance.ActivePackage.languageString;
		this.SearchLanguage = string.Empty;

		// The stored flag is written before the listener is attached, so setting the initial value
		// does not call `SetBlockInvites`.
		this.blockInvitesToggle.isOn = Singleton<Session>.Instance.Player.BlockInvites;
		this.blockInvitesToggle.onValueChanged.AddListener( (bool b) => 
		{
			Singleton<GuildController>.Instance.SetBlockInvites(b);
		});
	}

	void Update() {
		activation.Update();

		// Target alpha is 0 while crest sprites load and while the "OpenGuild" onboarding step is
		// incomplete.
		float ui_alpha = onDemandReferenceLoader != null ? 0f : 1f;

		// Do not show UI if onboarding has not completed
		if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted ("OpenGuild"))
		{
			ui_alpha = 0f;
		}

		// An eased fade. At 60 fps the factor is about 0.167, so alpha covers a sixth of the
		// remaining gap each frame; above a 0.1 s frame the factor passes 1, and `Lerp` clamps it
		// so the alpha snaps to the target.
		uiCanvas.alpha = Mathf.Lerp (uiCanvas.alpha, ui_alpha, Time.deltaTime * 10);

		if (onDemandReferenceLoader != null && !onDemandReferenceLoader.HasLoaded) {
			onDemandReferenceLoader.Update();
		}
		else {
			onDemandReferenceLoader = null;
		}

		// "Active" is a transit state that lasts until loading ends. A player in a guild opens it,
		// in "InvitePlayers" mode when they are its only member; a player without a guild goes to
		// invites if any exist, otherwise to the joinable list.
		if (this.SM.CurrentState == "Active" && this.onDemandReferenceLoader == null) {
			if (Singleton<GuildController>.Instance.PlayerGuild != null) {
				this.SM.SendEvent("OpenGuild");
				string mode = Singleton<GuildController>.Instance.PlayerGuild.members.Count <= 1 ? "InvitePlayers" : "OpenGuild";
				ShowGuildInfo(Singleton<GuildController>.Instance.PlayerGuild, mode);
			}
			else {
				// Resetting to `None` makes the following `ShowInvites` or `ShowGuildsToJoin` see
				// a change and send "JoinGuild", even if the last visit left the same type.
				this.showJoinType = EShowJoinType.None;

				if (HasInvites()) {
					this.ShowInvites();
				}
				else {
					this.ShowGuildsToJoin();
				}
			}
		}

		// With "joinable" on, the minimum cannot pass the player's own level. For example, a
		// minimum of 12 and a `FameLevel` of 9 give 9, shown as "10".
		if (this.searchJoinableToggle.isOn) {
			// Ensure that if the search is joinable, then the min fame doesn't go beyond the player's current fame level
			if (this.SM.CurrentState == "SearchGuild" || this.SM.CurrentState == "SearchGuildResults") {
				this.searchMinFame = Mathf.Min (this.searchMinFame, Singleton<Session>.Instance.Player.FameLevel);
				this.searchMinFameText.text = (this.searchMinFame+1).ToString();
			}
		}
	}
	
	public bool IsActive() {
		return this.SM.CurrentState != "Inactive";
	}
	
	/// <summary>
	/// Panels are refreshed first so they match the new state before the lists below are rebuilt.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change) {
		this.activation.Update();
		
		if (change.To == "Active") {
			// Alpha starts at 0 so `Update` fades the screen in, and clearing the shown guild lets
			// the routing in `Update` start from the lists.
			this.uiCanvas.alpha = 0f;
			this.DisplayGuild   = null;
		}
		else if (change.To == "JoinGuild") {
			this.windowTitle.text = "GUILD_BANNER_JOIN".Localise();

			// The selected tab is shown at full colour with its bar hidden; the other tab is
			// greyed and shows its bar.
			if (this.showJoinType == EShowJoinType.Normal) {
				this.guildsTabDesat.SetDesaturation(0f);
				this.guildsTabBar.SetActive(false);

				this.guildInvitationsTabDesat.SetDesaturation(tabDesaturateAmount);
				this.guildInvitationsTabBar.SetActive(true);
			}
			else {
				this.guildsTabDesat.SetDesaturation(tabDesaturateAmount);
				this.guildsTabBar.SetActive(true);

				this.guildInvitationsTabDesat.SetDesaturation(0f);
				this.guildInvitationsTabBar.SetActive(false);
			}

			// Passing the invite flag keeps the deny buttons and lets join skip the access-type
			// check.
			List<Guild> guild_list = this.showJoinType == EShowJoinType.Normal ? Singleton<GuildController>.Instance.GuildsToJoin : Singleton<GuildController>.Instance.GuildInvitations;
			AddGuildsToList(guild_list, this.showJoinType == EShowJoinType.Invite);
		}
		else if (change.To == "SearchGuild") {
			this.windowTitle.text = "GUILD_BANNER_FIND_A_GUILD".Localise();

			foreach (Transform child in this.guildList) {
				GameObject.Destroy(child.gameObject);
			}

			// A transition from "SearchGuild" into itself runs the query with the current filters;
			// entering from any other state resets the filters instead.
			if (change.From == "SearchGuild") {
				string search_string = this.searchInput.text.Trim();
				string language = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(this.searchGuildLanguage.text);
				int min_fame = this.searchMinFame;
				// "Joinable" caps the search at the player's current `FameLevel`; otherwise the
				// cap is `fameLevelCap`.
				int max_fame = this.searchJoinableToggle.isOn ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;

				// The search button stays hidden until the results callback runs, so a second
				// query cannot start while one is pending.
				this.searchButton.gameObject.SetActive(false);

				Singleton<GuildController>.Instance.SearchForGuild(search_string, this.searchJoinableToggle.isOn, language, min_fame, max_fame, delegate (List<Guild> results) {
					this.searchButton.gameObject.SetActive(true);
					AddGuildsToList(results);
				});
			}
			else {
				this.searchMinFame = Singleton<GuildController>.Instance.fameLevelRequired;
				this.searchMinFameText.text = (this.searchMinFame+1).ToString();

				this.searchGuildLanguage.text = this.SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : this.SearchLanguage;
			}
		}
		else if (change.To == "CreateGuild") {
			this.windowTitle.text = "GUILD_BUTTON_CREATE_GUILD".Localise();
			this.createGuildCost.text = Singleton<GuildController>.Instance.createGuildCost.ToString();

			// A draft with an empty name and the player as leader. `CreateGuild` refuses it until
			// a name is entered.
			Guild guild           = new Guild(string.Empty);
			guild.language        = Singleton<LocalisationManager>.Instance.ActiveLanguage;
			guild.minFameLevel    = Singleton<GuildController>.Instance.fameLevelRequired;
			guild.AddMember(EGuildPosition.Leader, Singleton<Session>.Instance.PlayerId, Singleton<Session>.Instance.Player);

			ShowGuildInfo(guild, "CreateGuild");
		}

		// Entering from "Inactive" registers every crest icon with a new loader, and `Update`
		// keeps the loader running until it reports `HasLoaded`.
		if (change.From == "Inactive" && change.To != "Inactive") {
			this.onDemandReferenceLoader = new OnDemandReferenceLoader();

			MapLocation guild_location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Guild);
			if (guild_location != null) {
				guild_location.ZoomIn();
			}

			foreach (OnDemandSprite crest in crestIcons) {
				this.onDemandReferenceLoader.AddReference(crest, null);
			}

			this.onDemandReferenceLoader.Load();
		}

		// The `string.Empty` check excludes the first entry into "Inactive", so teardown runs only
		// when an open screen is closed.
		if (change.To == "Inactive" && change.From != string.Empty && change.From != "Inactive") {
			this.guildInfo.SM.SendEvent("Quit");

			MapLocation guild_location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Guild);
			if (guild_location != null) {
				Singleton<WorldMap>.Instance.UpdateCameraActivation();
				guild_location.ZoomOut(false);
			}

			foreach (OnDemandSprite crest in crestIcons) {
				crest.Unload(true);
			}

            if(Singleton<GuildController>.Instance.PlayerGuild != null)
            {
                Chat.LeaveGuildChat();
            }
		
        }
	}

	/// <summary>
	/// Rebuilds the list and scrolls it back to the top. The click wiring depends on the
	/// `guildInfo` state at the moment of building, so calling this before that state changes
	/// leaves the older wiring on the buttons.
	/// </summary>
	public void AddGuildsToList(List<Guild> guild_list, bool invites = false) {
		foreach (Transform child in this.guildList)     { GameObject.Destroy(child.gameObject) ;}

		this.guildList.anchoredPosition = Vector2.zero;

		for (int i = 0; i < guild_list.Count; i++) {
			// Declared inside the loop so that each lambda captures its own guild.
			Guild guild = guild_list[i];

			GameObject guild_go  = GameObject.Instantiate(this.guildButtonPrefab);
			guild_go.transform.SetParent(this.guildList, false);

			GuildButton guild_button = guild_go.GetComponent<GuildButton>();
			guild_button.Guild = guild;

			// In the detail panel's "SearchGuild" state, a click only loads the guild into the
			// panel once its members arrive, and both the join and deny buttons are hidden.
			if (this.guildInfo.SM.CurrentState == "SearchGuild") {
				guild_button.button.onClick.AddListener(() => {
					Singleton<GuildController>.Instance.PullGuildMembers(guild, () => {
						this.guildInfo.Guild = guild;
					});
				});

				guild_button.joinButton.gameObject.SetActive(false);
				guild_button.denyButton.gameObject.SetActive(false);
			}
			else {
				guild_button.button.onClick.AddListener(() => {
					Singleton<GuildController>.Instance.PullGuildMembers(guild, () => {
						this.ShowGuildInfo(guild, "JoinGuild");
					});
				});

				guild_button.joinButton.onClick.AddListener(() => {
					// Open guilds and invitations join at once. Any other access type opens the
					// detail view in "JoinGuild" mode instead.
					if (guild.accessType == EGuildAccess.Open || invites) {
						JoinGuild(guild);
					}
					else {
						Singleton<GuildController>.Instance.PullGuildMembers(guild, delegate {
							this.ShowGuildInfo(guild, "JoinGuild");
						});
					}
				});

				guild_button.denyButton.onClick.AddListener(() => {
					DenyInvite(guild);
				});

				if (!invites) {
					guild_button.denyButton.gameObject.SetActive(false);
				}
			}
		}
	}

	public void ShowGuildsToJoin() {
		if (this.showJoinType != EShowJoinType.Normal) {
			this.showJoinType = EShowJoinType.Normal;
			this.SM.SendEvent("JoinGuild");
		}
	}

	public void ShowInvites() {
		if (this.showJoinType != EShowJoinType.Invite) {
			this.showJoinType = EShowJoinType.Invite;
			this.SM.SendEvent("JoinGuild");
		}
	}

	public bool HasInvites() {
		// False when the controller instance is missing or destroyed, through Unity's object bool
		// check.
		return Singleton<GuildController>.Instance && Singleton<GuildController>.Instance.HasInvites();
	}

	public void NextMembershipType() {
		if (this.guildInfo.IsInEditMode()) {
			NextMembershipType(ref this.guildInfo.Guild.accessType);
			// The key is built from the enum name in upper case; for example, `Closed` gives
			// "GUILD_MEMBERSHIP_TYPE_CLOSED".
			this.guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", this.guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
		}
	}

	public void PrevMembershipType() {
		if (this.guildInfo.IsInEditMode()) {
			PrevMembershipType(ref this.guildInfo.Guild.accessType);
			this.guildInfo.accessType.text = string.Format("GUILD_MEMBERSHIP_TYPE_{0}", this.guildInfo.Guild.accessType.ToString().ToUpper()).Localise();
		}
	}

	/// <summary>
	/// This cycles Open up to Closed and wraps around. It assumes the enum values are
	/// contiguous between those two members.
	/// </summary>
	public void NextMembershipType(ref EGuildAccess membership_type) {
		int type_int = (int)membership_type;
		type_int++;
		if (type_int > (int)EGuildAccess.Closed) {
			type_int = (int)EGuildAccess.Open;
		}

		membership_type = (EGuildAccess)type_int;
	}

	/// <summary>
	/// The mirror of the next-type method: `Open` - 1 wraps to `Closed`.
	/// </summary>
	public void PrevMembershipType(ref EGuildAccess membership_type) {
		int type_int = (int)membership_type;
		type_int--;
		if (type_int < (int)EGuildAccess.Open) {
			type_int = (int)EGuildAccess.Closed;
		}
		
		membership_type = (EGuildAccess)type_int;
	}

	/// <summary>
	/// The outer search states win first. After them come the player search in "InvitePlayers",
	/// which shares `searchMinFame`, and then the guild's own minimum in edit mode.
	/// </summary>
	public void NextMinFameLevel() {
		if (this.SM.CurrentState == "SearchGuild" || this.SM.CurrentState == "SearchGuildResults") {
			NextMinFameLevel(ref this.searchMinFame, this.searchJoinableToggle.isOn);
			this.searchMinFameText.text = (this.searchMinFame+1).ToString();
		}
		else if (this.guildInfo.SM.CurrentState == "InvitePlayers") {
			NextMinFameLevel(ref this.searchMinFame, false);
			this.guildInfo.playerSearchMinFameText.text = (this.searchMinFame+1).ToString();
		}
		else if (this.guildInfo.IsInEditMode()) {
			NextMinFameLevel(ref this.guildInfo.Guild.minFameLevel, false);
			this.guildInfo.minFameLevel.text = string.Format("{0}+", this.guildInfo.Guild.minFameLevel+1);
		}
	}

	/// <summary>
	/// The upper bound depends on the outer state: in the search states with "joinable" on it is
	/// `FameLevel`, and otherwise `fameLevelCap`. For example, with a required level of 2 and a cap
	/// of 10, 10 becomes 11, which is past the cap, so it wraps to 2.
	/// </summary>
	void NextMinFameLevel(ref int min_fame, bool joinable) {
		min_fame++;

		int fame_cap = Singleton<Session>.Instance.Player.fameLevelCap;
		if (this.SM.CurrentState == "SearchGuild" || this.SM.CurrentState == "SearchGuildResults") {
			fame_cap = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
		}

		if (min_fame > fame_cap) {
			min_fame = Singleton<GuildController>.Instance.fameLevelRequired;
		}
	}

	public void PrevMinFameLevel() {
		if (this.SM.CurrentState == "SearchGuild" || this.SM.CurrentState == "SearchGuildResults") {
			PrevMinFameLevel(ref this.searchMinFame, this.searchJoinableToggle.isOn);
			this.searchMinFameText.text = (this.searchMinFame+1).ToString();
		}
		else if (this.guildInfo.SM.CurrentState == "InvitePlayers") {
			PrevMinFameLevel(ref this.searchMinFame, false);
			this.guildInfo.playerSearchMinFameText.text = (this.searchMinFame+1).ToString();
		}
		else if (this.guildInfo.IsInEditMode()) {
			PrevMinFameLevel(ref this.guildInfo.Guild.minFameLevel, false);
			this.guildInfo.minFameLevel.text = string.Format("{0}+", this.guildInfo.Guild.minFameLevel+1);
		}
	}

	/// <summary>
	/// Going below `fameLevelRequired` wraps to the same cap the next-level method uses. For
	/// example, with a required level of 2, 2 becomes 1 and then wraps to the cap.
	/// </summary>
	public void PrevMinFameLevel(ref int min_fame, bool joinable) {
		min_fame--;
		
		int fame_cap = Singleton<Session>.Instance.Player.fameLevelCap;
		if (this.SM.CurrentState == "SearchGuild" || this.SM.CurrentState == "SearchGuildResults") {
			fame_cap = joinable ? Singleton<Session>.Instance.Player.FameLevel : Singleton<Session>.Instance.Player.fameLevelCap;
		}
		
		if (min_fame < Singleton<GuildController>.Instance.fameLevelRequired) {
			min_fame = fame_cap;
		}
	}

	/// <summary>
	/// Ignored while crests load; otherwise both state machines receive "Quit".
	/// </summary>
	void Close() {
		if (this.onDemandReferenceLoader == null) {
			this.SM.SendEvent("Quit");

			this.guildInfo.SM.SendEvent("Quit");
		}
	}
	
	/// <summary>
	/// "Back" goes to the detail panel when it shows a guild or is in its own "SearchGuild" state,
	/// and otherwise to the screen state machine.
	/// </summary>
	public void Back() {
		if (this.onDemandReferenceLoader == null) {

			if (this.DisplayGuild != null) {
				this.guildInfo.SM.SendEvent("Back");
			}	
			else if (this.guildInfo.SM.CurrentState == "SearchGuild") {
				this.guildInfo.SM.SendEvent("Back");
			}
			else {
				this.SM.SendEvent("Back");
			}
		}
	}

	/// <summary>
	/// Opens the picker with the toggle matching the current language turned on. The current
	/// language is `editingLanguage` in edit mode and `SearchLanguage` elsewhere. Passing `true`
	/// includes inactive toggles.
	/// </summary>
	public void ChooseLanguage() {
		if (this.guildInfo.IsInEditMode() || (this.SM.CurrentState == "SearchGuild" && this.guildInfo.Guild == null) || this.guildInfo.SM.CurrentState == "InvitePlayers") {
			
			string current_language = this.guildInfo.IsInEditMode() ? this.editingLanguage : this.SearchLanguage;

			Toggle[] checkbox_toggles = this.languages.GetComponentsInChildren<Toggle>(true);
			foreach (Toggle toggle in checkbox_toggles) {
				if (toggle == this.anyLanguageToggle) {
					toggle.isOn = current_language == string.Empty;
				}
				else {
					// A legacy `Text` label is tried first, then a TextMeshPro one, and the label
					// must match the stored string exactly.
					Text text = toggle.GetComponentInChildren<Text>();
					if (text) {
						if (text) {
							toggle.isOn = text.text == current_language;
						}
					}
					else {
						TMPro.TextMeshProUGUI tmp = toggle.GetComponentInChildren<TMPro.TextMeshProUGUI>();
						if (tmp) {
							toggle.isOn = tmp.text == current_language;
						}
					}
				}
			}
			
			this.selectLanguage = true;
		}
	}

	/// <summary>
	/// The first toggle that is on wins. If none is on, the stored languages keep their values.
	/// Choosing the any toggle clears only `SearchLanguage`.
	/// </summary>
	public void ConfirmLanguageChoice() {
		Toggle[] toggles = this.languages.GetComponentsInChildren<Toggle>(true);
		foreach (Toggle toggle in toggles) {
			if (toggle.isOn) {
				if (toggle == this.anyLanguageToggle) {
					this.SearchLanguage = string.Empty;
				}
				else {
					Text text = toggle.GetComponentInChildren<Text>();
					if (text) {
						if (text) {
							if (this.guildInfo.IsInEditMode()) {
								this.editingLanguage = text.text;
							}
							else {
								this.SearchLanguage = text.text;
							}
						}
					}
					else {
						TMPro.TextMeshProUGUI tmp = toggle.GetComponentInChildren<TMPro.TextMeshProUGUI>();
						if (tmp) {
							if (this.guildInfo.IsInEditMode()) {
								this.editingLanguage = tmp.text;
							}
							else {
								this.SearchLanguage = tmp.text;
							}
						}
					}
				}
				break;
			}
		}

		// The choice is written back to the search label, the player-search label, or, in the
		// remaining case, the guild. For the guild, the language is stored in English and the
		// label keeps the local text.
		if (this.SM.CurrentState == "SearchGuild") {
			this.searchGuildLanguage.text = this.SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : this.SearchLanguage;
		}
		else if (this.guildInfo.SM.CurrentState == "InvitePlayers") {
			if (this.guildInfo.Guild != null) {
				this.guildInfo.playerSearchLanguage.text = this.SearchLanguage == string.Empty ? "GUILD_LANGUAGE_ANY".Localise() : this.SearchLanguage;
			}
		}
		else {
			if (this.guildInfo.Guild != null) {
				this.guildInfo.Guild.language = Singleton<LocalisationManager>.Instance.LanguageInLocalToLanguageInEnglish(this.editingLanguage);
				this.guildInfo.language.text  = this.editingLanguage;
			}
		}

		this.selectLanguage = false;
	}

	/// <summary>
	/// The crest grid is built once, holding every colour × background × icon combination; for
	/// example, 4 colours, 3 backgrounds and 10 icons give 120 buttons.
	/// </summary>
	public void EditCrest() {
		if (this.guildInfo.IsInEditMode()) {
			this.selectCrest = true;

			if (this.crestList.transform.childCount == 0) {
				for (int bg_col_i = 0; bg_col_i < this.crestBackgroundColours.Count; bg_col_i++) {
					for (int bg_i = 0; bg_i < this.crestBackgrounds.Count; bg_i++) {
						for (int icon_i = 0; icon_i < this.crestIcons.Count; icon_i++) {
							GameObject crest_go = GameObject.Instantiate(this.guildCrestPrefab);
							
							GuildCrest crest = crest_go.GetComponent<GuildCrest>();
							crest.Set(bg_i, bg_col_i, icon_i);
							crest.transform.SetParent(this.crestList.transform, false);

							Button button = crest_go.AddComponent<Button>();
							// C# shares one `for` variable across iterations, so without these
							// copies every button would see the loop's final indices.
							int bg_i_copy = bg_i;
							int bg_col_i_copy = bg_col_i;
							int icon_i_copy = icon_i;
							button.onClick.AddListener(() => this.SelectCrest(bg_i_copy, bg_col_i_copy, icon_i_copy));
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Writes through `DisplayGuild`, so a guild must be shown; the picker only opens in edit mode.
	/// </summary>
	public void SelectCrest(int bg, int bg_color, int icon) {
		this.DisplayGuild.crestBG      = bg;
		this.DisplayGuild.crestBGColor = bg_color;
		this.DisplayGuild.crestIcon    = icon;
		if (this.guildInfo.crest) {
			this.guildInfo.crest.Set(bg, bg_color, icon);
		}
		this.selectCrest               = false;
	}

	/// <summary>
	/// Only while creating a guild. Blank or whitespace-only input is ignored and the previous name
	/// stays, while accepted input is stored untrimmed.
	/// </summary>
	public void EditGuildName() {
		if (this.guildInfo.IsInCreateMode()) {
			Singleton<TouchScreenKeyboardWrapper>.Instance.Activate((string guild_name) => {
				if (guild_name.Trim() != string.Empty) {
					this.DisplayGuild.name = guild_name;
					this.guildInfo.title.text = guild_name;
				}
			}, "ENTER_GUILD_NAME".Localise(), 16);
		}
	}
	
	/// <summary>
	/// Same pattern as the name edit, in edit mode; blank input keeps the old motto.
	/// </summary>
	public void EditGuildMotto() {
		if (this.guildInfo.IsInEditMode()) {
			Singleton<TouchScreenKeyboardWrapper>.Instance.Activate((string motto) => {
				if (motto.Trim() != string.Empty) {
					this.DisplayGuild.motto = motto;
					this.guildInfo.motto.text = motto;
				}
			}, "ENTER_GUILD_MOTTO".Localise(), 25);
		}
	}

	/// <summary>
	/// The guild is set and panels refreshed before the event is sent, so the detail panel is
	/// active when its state machine changes mode. The create-mode placeholder text is written
	/// after that.
	/// </summary>
	void ShowGuildInfo(Guild guild, string mode) {
		this.DisplayGuild = guild;

		this.activation.Update();

		this.guildInfo.SM.SendEvent(mode);

		if (mode == "CreateGuild") {
			this.guildInfo.title.text  = "GUILD_CREATE_GUILD_NAME_HERE".Localise();
			this.guildInfo.motto.text  = "GUILD_CREATE_GUILD_MOTTO_HERE".Localise();
		}
	}

	/// <summary>
	/// With invites left, `showJoinType` is already `Invite`, so `ShowInvites` would do nothing;
	/// sending "JoinGuild" directly rebuilds the invite list.
	/// </summary>
	public void DenyInvite(Guild guild) {
		Singleton<GuildController>.Instance.DenyInvite(guild);

		if (!HasInvites()) {
			this.ShowGuildsToJoin();
		}
		else {
			this.SM.SendEvent("JoinGuild");
		}
	}

	/// <summary>
	/// Runs only from the controller's completion callback, then opens the player's new guild.
	/// </summary>
	void JoinGuild(Guild guild) {
		Singleton<GuildController>.Instance.JoinGuild(guild, delegate() {
			this.SM.SendEvent("OpenGuild");
			this.ShowGuildInfo(Singleton<GuildController>.Instance.PlayerGuild, "OpenGuild");
		});
	}

	/// <summary>
	/// Only the name is checked here. On success the screen moves to "GuildCreated" and the detail
	/// panel to "InvitePlayers".
	/// </summary>
	public void CreateGuild() {
		if (this.DisplayGuild != null) {
			if (this.DisplayGuild.name.Trim() == string.Empty) {
				Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_GIVE_YOUR_GUILD_A_NAME".Localise(),
				                                              true,
				                                              new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
			}
			else {
				Singleton<GuildController>.Instance.CreateGuild(this.DisplayGuild, () => {
					this.SM.SendEvent("GuildCreated");
					this.guildInfo.SM.SendEvent("InvitePlayers");
				});
			}
		}
	}

	/// <summary>
	/// Checked in order: the guild-war ban on leaving, a sole member while deleting is forbidden,
	/// and a leader with other members, who only gets a notice. Only the last case offers a yes/no
	/// leave.
	/// </summary>
	public void LeaveGuild() {
		GuildMember member = Singleton<GuildController>.Instance.PlayerGuild.GetMember(Singleton<Session>.Instance.PlayerId);

		if ( Singleton<GuildWarController>.Instance.LeavingGuildForbidden )
		{
			Singleton<MessageBoxManager>.Instance.Enqueue
			( 
				StringExtension.Localise( "GW_GUILD_NO_LEAVE" ), 
				false,
				new System.Collections.Generic.List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise( "FE_OK"), MessageBox.ButtonData.ButtonType.Generic) } 
			);
		}
		else if (Singleton<GuildController>.Instance.PlayerGuild.members.Count == 1 && Singleton<GuildWarController>.Instance.DeletingGuildForbidden)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue
			( 
				StringExtension.Localise( "GW_GUILD_NO_LEAVE" ), 
				false,
				new System.Collections.Generic.List<MessageBox.ButtonData>() { new MessageBox.ButtonData(StringExtension.Localise( "FE_OK"), MessageBox.ButtonData.ButtonType.Generic) } 
			);
		}
		else if (member.position == EGuildPosition.Leader && Singleton<GuildController>.Instance.PlayerGuild.members.Count > 1) {
			Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT_LEADER".Localise(),
			                                              false,
			                                              new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
		}
		else {
			Singleton<MessageBoxManager>.Instance.Enqueue("GUILD_LEAVE_TEXT".Localise(),
			                                              false,
			                                              new List<MessageBox.ButtonData>() { new MessageBox.ButtonDataAction("FE_YES".Localise(), o => Singleton<GuildController>.Instance.LeaveGuild(), MessageBox.ButtonData.ButtonType.Generic),
			                                                                             			  new MessageBox.ButtonDataAction("FE_NO".Localise(), o => {}, MessageBox.ButtonData.ButtonType.Cancel) });
		}
	}

	/// <summary>
	/// The prefab is placed under `ui`, and its dismiss buttons destroy the whole instance.
	/// </summary>
	public void GiveRewards(string giver) {
		GameObject rewards_ui_go = GameObject.Instantiate(rewardsReceivedPrefab);
		RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();
		if (rewards_ui) {
			rewards_ui.transform.SetParent(this.ui.transform, false);
		
			rewards_ui.GenerateUI(new List<string>() { giver } );

			rewards_ui.SetupDismissButtons(() => {
				GameObject.Destroy(rewards_ui_go);
			});
		}
	}

	public void MessageAll() {
		if (Singleton<GuildController>.Instance.SecondsToNextMessageAll <= 0) {
			// Outside the cooldown, the keyboard's result goes straight to the controller's
			// `MessageAll`. During the cooldown, a box shows the remaining time with a predicate
			// that turns true once the cooldown reaches zero.
			Singleton<TouchScreenKeyboardWrapper>.Instance.Activate(Singleton<GuildController>.Instance.MessageAll, string.Empty, -1, 
			                                                        this.messageAllPrefab);
		}
		else {
			Singleton<MessageBoxManager>.Instance.Enqueue(MessageAllUnavailable, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
               		                                      () => Singleton<GuildController>.Instance.SecondsToNextMessageAll <= 0);
		}
	}

	string MessageAllUnavailable() {
		// Seconds become a `TimeSpan` for formatting; for example, 125 gives 00:02:05.
		TimeSpan time_left = new TimeSpan(0, 0, Singleton<GuildController>.Instance.SecondsToNextMessageAll);
		return string.Format("GUILD_MESSAGE_ALL_COOLDOWN".Localise(), time_left);
	}
}
