/*
 * Drives the settings menu and, while in game, the game clock. A StateMachine on the same object
 * holds the menu state ("Inactive", "Active", "Languages"). The ActivationController shows panels
 * from that state and from which scene singletons exist. OnStateMachineStateChange refreshes
 * controls and saves audio on transitions, and Update sets Time.timeScale and the screen sleep
 * timeout each frame. The remaining public methods are UI callbacks that write volume, quality,
 * power-save and language choices to the session player, PlayerPrefs or the server.
 */
using UnityEngine;
using UnityEngine.UI;

using Onboarding;

public class Settings : Singleton<Settings>
{
	public GameObject ui;

	public Button pauseButton;
	public Button quitDungeon;
	public Button resume;
	public Button languagesButton;
	public Button clearCacheButton;
	public Button downloadAllButton;
	public Button kongButton;
	public Button achievementsButton;
	public Button googlePlaySignInButton;
	public Button googlePlaySignOutButton;

	public GameObject languagesPanel;

	public Slider masterVolume;
	public Slider musicVolume;

	public Slider qualityLevel;

	public Toggle english;
	public Toggle german;
	public Toggle french;
	public Toggle italian;
	public Toggle spanish;
	public Toggle turkish;
	public Toggle portuguese;
	public Toggle traditionalChinese;
	public Toggle simplifiedChinese;
	public Toggle korean;
	public Toggle japanese;
	public Toggle russian;

	public Button reportCheat;

	public GameObject arenaPanel;
	public Text arenaOpponentName;

	public bool powerSave { get; set; }
	public Toggle powerSaveToggle;

	public Toggle soakTestToggle;	
	public Toggle useCollectionCardsToggle;

	public StateMachine SM
	{
		get
		{
			return sm;
		}
	}

	private UIDesaturate quitDesat;

	private ActivationController activation = new ActivationController();
	private StateMachine sm;

	/// <summary>
	/// Set by ReportCheat and never cleared, so the report button's condition stays false for the
	/// rest of this object's life.
	/// </summary>
	private bool CheatReported;

	protected override bool Persistent {
		get {
			return false;
		}
	}

	// Update is called once per frame
	void Update ()
	{
		activation.Update();

		if(qualityLevel)
		{
			// GetMaxAllowedQuality returns 3, and the slider is interactive only when that exceeds
			// the slider's minimum.
			qualityLevel.maxValue = GetMaxAllowedQuality();
			qualityLevel.interactable = (GetMaxAllowedQuality() > (int)qualityLevel.minValue);
		}

		if(Game.Instance) // Only allow quitting dungeon when in game (ie. Not in main menu)
		{
			// Quitting is offered only mid-round and only after the onboarding step that unlocks
			// it; the desaturation mirrors the interactable state.
			if(Game.Instance.GameManager.IsPlayingRound() && Singleton<OnboardingManager>.Instance.HasCompleted("AllowQuitDungeon"))
			{
				quitDungeon.interactable = true;
				if(quitDesat != null) quitDesat.SetDesaturation(0.0f);
			}
			else
			{
				quitDungeon.interactable = false;
				if(quitDesat != null) quitDesat.SetDesaturation(1.0f);
			}
		}

		bool allowScreenSleep = true;

		if(Game.Instance) // Only allow pausing when in game (ie. Not in main menu)
		{
			if(Pit.Instance && Pit.Instance.Opponent != null && Pit.Instance.Opponent.player != null)
			{
				arenaOpponentName.text = Pit.Instance.Opponent.player.PlayerName;
			}

			// Priority order: an open menu pauses outright. An info box that asks for a pause
			// eases time toward 0 by 20% of the gap per frame. A debug speed above 1 is applied
			// directly. During or before a round, time eases toward GameSpeed by 10% per frame;
			// for example, from 0 with GameSpeed 2 it goes 0.2, 0.38, 0.54. Otherwise time eases
			// toward 1.
			if(sm.CurrentState == "Active")
			{
				Time.timeScale = 0.0f;
			}
			else
			{
				if(InfoBoxUI.Instance && InfoBoxUI.Instance.ShouldPauseGame())
				{
					Time.timeScale = Mathf.Lerp(Time.timeScale, 0, 0.2f);
				}
				else
				{
					if(Game.Instance.DebugGameSpeed > 1.0f)
					{
						Time.timeScale = Game.Instance.DebugGameSpeed;
					}
					else if(Game.Instance.GameManager.IsPlayingRound() || Game.Instance.GameManager.IsWaitingToStart())
					{          
						Time.timeScale = Mathf.Lerp(Time.timeScale, 1 * Game.Instance.GameSpeed, 0.1f);
					}
					else
					{
						Time.timeScale = Mathf.Lerp(Time.timeScale, 1.0f, 0.1f);
					}
				}
			}

			// The screen is kept awake only while time runs above 0.1 and the player's team has
			// auto-play heroes; in every other case, including outside a game, the system sleep
			// setting applies.
			if(Time.timeScale > 0.1f && DungeonFlow.Instance && DungeonFlow.Instance.PlayerTeam != null && DungeonFlow.Instance.PlayerTeam.HasAutoPlayHeroes())
			{
				allowScreenSleep = false;
			}
		}
	
		if(allowScreenSleep)
		{
			Screen.sleepTimeout = SleepTimeout.SystemSetting;
		}
		else
		{
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
		}
	}

	private bool AssetBundleButtonsAvailable()
	{
		return FrontEnd.Instance != null;
	}

	// Use this for initialization
	void Start ()
	{
		int powerSaveOn = PlayerPrefs.GetInt("PowerSave", 0);
		powerSave = (powerSaveOn == 1);
		powerSaveToggle.isOn = powerSave;

		sm = GetComponent<StateMachine>();

		// Each condition depends on menu state or on which singletons exist: Game.Instance is
		// non-null in game, and FrontEnd.Instance in the front end.
		activation.Add(ui, delegate { return sm.CurrentState != "Inactive"; });
		activation.Add(languagesPanel, delegate { return sm.CurrentState == "Languages"; });

		activation.Add(quitDungeon.transform.parent.gameObject, delegate { return Game.Instance != null; });
		activation.Add(resume.transform.parent.gameObject, delegate{ return Game.Instance != null; });
		activation.Add(languagesButton.transform.parent.gameObject, delegate { return FrontEnd.Instance != null; });
		activation.Add(clearCacheButton.transform.parent.gameObject, delegate { return AssetBundleButtonsAvailable(); });
		activation.Add(achievementsButton.gameObject, delegate { return Social.localUser.authenticated && FrontEnd.Instance != null; });
		activation.Add(googlePlaySignInButton.gameObject, delegate { return !Social.localUser.authenticated && FrontEnd.Instance != null; });
		activation.Add(googlePlaySignOutButton.gameObject, delegate { return Social.localUser.authenticated && FrontEnd.Instance != null; });

		// These two rows have a constant false condition, and their toggle handlers are empty.
		activation.Add(soakTestToggle.transform.parent.gameObject, delegate { return false; } );
		activation.Add(useCollectionCardsToggle.transform.parent.gameObject, delegate { return false; } );
		activation.Add(arenaPanel.gameObject, delegate { return Game.Instance != null && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit && Pit.Instance.Opponent != null; } );
		activation.Add(reportCheat.gameObject, delegate { return Game.Instance != null && !CheatReported; } );

		quitDesat = quitDungeon.gameObject.AddComponent<UIDesaturate>();

		musicVolume.value = Session.Instance.Player.MusicVolume;
		masterVolume.value = Session.Instance.Player.MasterVolume;

		clearCacheButton.onClick.AddListener(delegate{ Singleton<ContentDownloader>.Instance.CleanCache(); });
		downloadAllButton.onClick.AddListener(delegate{ Singleton<ContentDownloader>.Instance.DownloadAll(); });
	}

	public void GooglePlaySignOut()
	{
		// The flag is stored as 1 on sign-out and as 0 on sign-in; this class only writes it.
		PlayerPrefs.SetInt("failed_google_play_authentication", 1);
		if(GooglePlayGames.PlayGamesPlatform.Instance != null)
		{
			GooglePlayGames.PlayGamesPlatform.Instance.SignOut();
		}
	}

	public void GooglePlaySignIn()
	{
		PlayerPrefs.SetInt("failed_google_play_authentication", 0);
		Social.localUser.Authenticate((b) =>
		{
			if(b)
			{
				Social.LoadAchievements(null);
			}
		});
	}

	public void OpenPlatformAchievements()
	{
		Social.Active.ShowAchievementsUI();
	}

	public void QuitDungeon()
	{
		// Keys are paid and the dungeon's state machine is told to quit before this menu
		// deactivates. timeScale is then set to 1 directly, so play resumes at once instead of
		// easing up through Update's lerp.
		DungeonFlow.Instance.PayKeysForDungeon(true);
		DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Quit");
		sm.SendEvent("Deactivate");
		Time.timeScale = 1;

		Analytics.OnQuitBattle();

		if(DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
		{
			Pit.Instance.OnQuit();
			Pit.Instance.Quit = true;
		}

		BragManager.Instance.OnBattleEnd(DungeonFlow.Instance.GameMode, DungeonFlow.Instance.Success);
	}

	public void ReportCheat()
	{
		// The flag is set before the checks, so the button's condition turns false even when no
		// report is sent.
		CheatReported = true;

		if(Game.Instance != null && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit && Pit.Instance.Opponent != null)
		{
			// The report carries the opponent's name and id; the validate callback only logs the
			// response and returns true for any response.
			CommandManager.Command command = new CommandManager.Command();
			command.cmd = "report_cheat";
			command.args.Add("name", Pit.Instance.Opponent.player.PlayerName);
			command.args.Add("playerId", Pit.Instance.Opponent.playerId);

			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);

			packet.validate = delegate (object command_response)
			{
				APPDebug.Log(APPDebug.Category.RPC, "Server response: " + command_response);
				return true;
			};

			CommandManager.Instance.SendImmediate(packet);
		}
	}

	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// Analytics "enter" is logged only for Inactive to Active. Each entry to Active shows the
		// download-all row only in the front end while content is missing, and loads the current
		// quality level into the slider.
		if(change.To == "Active")
		{
			if(change.From == "Inactive")
			{
				Analytics.OnNavAction("settings", "main_area", "enter");
			}

			if(FrontEnd.Instance != null && !Singleton<ContentDownloader>.Instance.AllDownloaded)
			{
				downloadAllButton.transform.parent.gameObject.SetActive(true);
			}
			else
			{
				downloadAllButton.transform.parent.gameObject.SetActive(false);
			}

			qualityLevel.value = QualitySettings.GetQualityLevel();
		}
		else if(change.To == "Inactive" && change.From == "Active")
		{
			// The volume sliders update the player immediately, but the preferences are saved only
			// when the menu closes from Active.
			Session.Instance.Player.SaveAudioPreferences();
		}
		else if(change.To == "Languages")
		{
			SetLanguage();
		}
	}

	public void OnMasterVolumeChanged()
	{
		Session.Instance.Player.MasterVolume = masterVolume.value;
	}

	public void OnMusicVolumeChanged()
	{
		Session.Instance.Player.MusicVolume = musicVolume.value;
	}

	public static int GetMaxAllowedQuality()
	{
		// Fixed at 3, which is also the level AllowScreenSpaceEffects requires, so the top slider
		// position enables screen-space effects.
		int maxQuality = 3;

		return maxQuality;
	}

	public void OnPowerSaveChanged()
	{
		// Stored as 1 or 0 under PowerSave, the key Start reads back.
		powerSave = powerSaveToggle.isOn;
		int powerSaveOn = (powerSave) ? 1 : 0;
		PlayerPrefs.SetInt("PowerSave", powerSaveOn);
		PlayerPrefs.Save();

		if(powerSave)
		{
			Application.targetFrameRate = 15;
		}
		else
		{
			Application.targetFrameRate = 30;
		}
	}

	public void OnSoakTestChanged()
	{
	}

	public void OnUseCollectionCardsChanged()
	{
	}

	public void OnQualityChanged()
	{
		// The slider value is rounded, so 2.6 becomes level 3. The level is applied with expensive
		// changes allowed, stored under GraphicsQuality, and the camera effects are then switched
		// to match.
		int quality = (int)Mathf.Round(qualityLevel.value);
		QualitySettings.SetQualityLevel(quality, true);
		QualityLevelActivator.OnUpdateQualityLevel();
		PlayerPrefs.SetInt("GraphicsQuality", quality);
		PlayerPrefs.Save();

		Camera cam = null;
		
		// The game camera takes precedence and the world map's touch camera comes next; with
		// neither, only the quality level changes.
		if(Game.Instance)
		{
			cam = Game.Instance.MainCamera;
		}
		else if(WorldMap.Instance && WorldMap.Instance.TouchCamera)
		{
			cam = WorldMap.Instance.TouchCamera.GetComponent<Camera>();
		}
		
		if(cam)
		{
			FastFog fastFogEffect = cam.GetComponent<FastFog>();
			GlobalFog globalFogEffect = cam.GetComponent<GlobalFog>();
			MobileBloom bloomEffect = cam.GetComponent<MobileBloom>();
	
			// At level 3 or above, global fog and bloom replace fast fog; below it, only fast fog
			// is on. Missing components are skipped.
			if(AllowScreenSpaceEffects())
			{
				if(fastFogEffect) fastFogEffect.enabled = false;
				if(globalFogEffect) globalFogEffect.enabled = true;
				if(bloomEffect) bloomEffect.enabled = true;
			}
			else
			{
				if(fastFogEffect) fastFogEffect.enabled = true;
				if(globalFogEffect) globalFogEffect.enabled = false;
				if(bloomEffect) bloomEffect.enabled = false;
			}
		}
	}

	public static bool AllowScreenSpaceEffects()
	{
		return QualitySettings.GetQualityLevel() >= 3;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();

		// Resets time so the game is not left paused or slowed if the menu is destroyed while
		// Active.
		Time.timeScale = 1.0f;
	}
	
	void SetLanguage()
	{
		// Switches on the toggle for the active language; any name not listed falls back to
		// English.
		switch(LocalisationManager.Instance.ActiveLanguage)
		{
		case "French":
			french.isOn = true;
			break;
		case "German":
			german.isOn = true;
			break;
		case "Italian":
			italian.isOn = true;
			break;
		case "Spanish":
			spanish.isOn = true;
			break;
		case "TraditionalChinese":
			traditionalChinese.isOn = true;
			break;
		case "SimplifiedChinese":
			simplifiedChinese.isOn = true;
			break;
		case "Korean":
			korean.isOn = true;
			break;
		case "Japanese":
			japanese.isOn = true;
			break;
		case "Russian":
			russian.isOn = true;
			break;
		case "Turkish":
			turkish.isOn = true;
			break;
		case "Brazilian Portuguese":
			portuguese.isOn = true;
			break;
		case "English":
		default:
			english.isOn = true;
			break;
		}
	}
	
	public void OnLanguageChanged()
	{
		string lang = string.Empty;
		// The first switched-on toggle in this fixed order wins; if none is on, lang stays empty
		// and nothing changes.
		if(english.isOn)
		{
			lang = "English";
		}
		else if(french.isOn)
		{
			lang = "French";
		}
		else if(german.isOn)
		{
			lang = "German";
		}
		else if(italian.isOn)
		{
			lang = "Italian";
		}
		else if(spanish.isOn)
		{
			lang = "Spanish";
		}
		else if(portuguese.isOn)
		{
			lang = "Brazilian Portuguese";
		}
		else if(turkish.isOn)
		{
			lang = "Turkish";
		}
		else if(traditionalChinese.isOn)
		{
			lang = "TraditionalChinese";
		}
		else if(simplifiedChinese.isOn)
		{
			lang = "SimplifiedChinese";
		}
		else if(korean.isOn)
		{
			lang = "Korean";
		}
		else if(japanese.isOn)
		{
			lang = "Japanese";
		}
		else if(russian.isOn)
		{
			lang = "Russian";
		}
		
		// A switch starts only when the choice differs from the active language and no switch is
		// in progress. The choice is saved locally and queued with AddPacket, not sent immediately
		// as the cheat report is.
		if(lang != string.Empty && (LocalisationManager.Instance.ActiveLanguage != lang) && (!LocalisationManager.Instance.SwitchingLanguage))
		{
			StartCoroutine(LocalisationManager.Instance.SetLanguage(lang));
			PlayerPrefs.SetString("language", lang);
			PlayerPrefs.Save();

			CommandManager.Command command = new CommandManager.Command() { cmd = "set_language", args = { {"language", lang} } };
			CommandManager.Packet packet = new CommandManager.Packet();
			packet.commands.Add(command);
			CommandManager.Instance.AddPacket(packet);
		}
	}

	public void OpenKongregateWindow()
	{
		KongregateAPI.GetAPI().Mobile.OpenKongregateWindow();
	}
}
