using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using GameServer;
using Prime31;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The boot area's jobs, each from the entry the game calls, against the server stand-in.
public class BootJobTests : IDisposable
{
	readonly string prefs = NewPrefs("BootJobTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	// The 5-minute keep-alive regenerates the session; a pause and resume reconnects and sends a heartbeat.
	[Fact]
	public void KeepAliveRegeneratesTheSessionAndAResumeReconnects()
	{
		Boot();
		Engine.Step(300f);
		Until(() => Requested("v1/player/regeneratesession") != null);
		Assert.Equal(Session.Instance.SessionKey, Requested("v1/player/regeneratesession").Get("sessionKey"));

		Engine.SendToAll("OnApplicationPause", true);
		Engine.Step(0.1f);
		int before = Server.Requests.Count;
		Engine.SendToAll("OnApplicationPause", false);
		Until(() => States("Session").Last() == "LoggedIn" && Server.Requests.Skip(before).Any(r => r.Path == "v1/player/heartbeat"));
		Assert.Equal(new[] { "Paused", "Reconnect", "LoggedIn" }, States("Session").Skip(States("Session").Length - 3));
	}

	// The profile's reset button deletes the device on the server, says so, and reboots into a brand new player.
	[Fact]
	public void ResetProgressRebootsIntoANewPlayer()
	{
		Boot();
		string first = Session.Instance.PlayerId;
		PlayerProfileUI.Instance.DebugButtons.GetComponentsInChildren<Button>(true).Single(b => b.name == "ResetProgress").onClick.Invoke();
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Run(0.2);
		MessageBoxManager.Instance.DismissActiveMessageBox();
		Until(() => States("Session").Count(s => s == "LoggedIn") == 2);

		Assert.NotNull(Requested("v1/auth/devicedelete"));
		Assert.Contains("Resetting", States("Session"));
		Assert.Contains("New", States("Session").SkipWhile(s => s != "Resetting"));
		Assert.NotEqual(first, Session.Instance.PlayerId);
		Assert.Equal(2, Server.World.Players.Count);
	}

	// The Kongregate stand-in's user is a guest, and a guest is never linked: after a pause and resume, the account check run
	// when the settings' Kongregate window closes asks the server nothing (the linking path needs a signed-in user, which the
	// stand-in has not).
	[Fact]
	public void AGuestIsNeverLinkedToAKongregateAccount()
	{
		Boot();
		Engine.SendToAll("OnApplicationPause", true);
		Engine.Step(0.1f);
		Engine.SendToAll("OnApplicationPause", false);
		Until(() => States("Session").Last() == "LoggedIn");
		Assert.True(Session.ShouldCheckSocialAccountProgress);
		OpenSettings().kongButton.onClick.Invoke();
		Run(0.5);

		Assert.False(Session.ShouldCheckSocialAccountProgress);
		Assert.DoesNotContain(Server.Requests, r => r.Path.StartsWith("v1/auth/socialaccount") || r.Path == "v1/player/kongplayerid");
	}

	// The boot initialises the downloader from the content host, which gives the size of the start's remote bundle (the
	// performers); the settings show Download All, whose yes fetches it, and Clear Cache (yes) has the cache cleaned at the next start.
	[Fact]
	public void ContentIsDownloadedAndTheCacheCleanedAtTheNextStart()
	{
		Boot();
		Assert.True(ContentDownloader.Instance.Initialised);
		Assert.NotNull(Requested("bundle_sizes.json"));
		Assert.Equal((long)Server.World.Bundles["performers"], ContentDownloader.Instance.GetBundleSize("performers"));
		Settings settings = OpenSettings();
		Assert.True(settings.downloadAllButton.transform.parent.gameObject.activeSelf);
		settings.downloadAllButton.onClick.Invoke();
		PressYes();
		Assert.True(ContentDownloader.Instance.AllDownloaded);

		settings.clearCacheButton.onClick.Invoke();
		PressYes();
		Assert.Equal(1, PlayerPrefs.GetInt("clean_cache", 0));
		Start(); // the next start's ContentDownloader.Awake cleans the cache and clears the flag
		Assert.Equal(0, PlayerPrefs.GetInt("clean_cache", 1));
	}

	// A request refused with 403 (the server dropped the session key) while logged in reboots and logs in again.
	[Fact]
	public void AStaleSessionKeyRebootsAndLogsInAgain()
	{
		Boot();
		lock (Server.World) Server.World.Players[Session.Instance.PlayerId].SessionKey = "expired";
		Engine.Step(300f); // the keep-alive request meets the 403
		Until(() => States("Session").Count(s => s == "LoggedIn") == 2);

		Assert.Contains("Resetting", States("Session"));
		Assert.Equal(Server.World.Players[Session.Instance.PlayerId].SessionKey, Session.Instance.SessionKey);
	}

	// Loading the battle scene first loads the on-demand assets of the teams (the hero's and the monster's performers,
	// from the Resources folder), then the scene; the loaded references are kept by GUID and the fighters stand in them.
	[Fact]
	public void TheBattleSceneLoadsWithItsOnDemandAssets()
	{
		Boot();
		EnterBattle();

		foreach (string id in new[] { "HeroCombatant", "Monster" })
		{
			var performer = (OnDemandGameObject)AsyncLevelLoader.Instance.OnDemandReferences[id + "-performer"];
			Assert.Same(Resources.Load("performers/" + id + "Placement"), performer.GetReference());
		}
		Assert.All(Game.Instance.Combatants, c => Assert.NotNull(c.Performer));
	}

	// The front end pulls the modes' state when it is ready (the shop's pull sets its clock to the server's), and a tap on a map
	// location opens it.
	[Fact]
	public void TheFrontEndPullsTheModesAndATapOpensTheTavern()
	{
		Boot();
		foreach (string pull in new[] { "v1/player/stamina", "v1/player/missions", "v1/player/shop", "v1/player/pit", "v1/player/catacombs", "v1/inbox/get", "v1/player/bounties" })
			Assert.NotNull(Requested(pull));
		Assert.InRange(Shop.Instance.ServerTimeSeconds, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60); // the shop's clock, the server's, advanced since by the frames' game time

		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Tavern).SendMessage("OnMouseUp");
		Assert.True(WorldMap.Instance.Tavern);
	}

	// A reply that fails its packet's validation kicks the session out: the device starts with a raid key and the first
	// dungeon three-starred on the server; the key is spent since (on another device), so the team window's quick raid is refused
	// by the server (no key to take), and the session is kicked out.
	[Fact]
	public void ARaidTheServerRefusesKicksTheSessionOut()
	{
		Boot();
		lock (Server.World) { Record().Data["raidKeys"] = 1; Record().Data["dungeonStars"]["first_dungeon"] = 7; }
		Setup(prefs); // the device's next start loads them
		ToFrontEnd();
		Assert.Equal(1, Session.Instance.Player.RaidKeys);
		lock (Server.World) Record().Data["raidKeys"] = 0;
		OpenDungeon().raidDesaturate.GetComponent<Button>().onClick.Invoke(); // from the first dungeon's team window
		Sent("raid_dungeon");
		Until(() => States("Session").Last() == "KickedOut");
	}

	// French picked among the settings' languages switches the localisation, is kept in PlayerPrefs and told the server.
	[Fact]
	public void ALanguagePickedInSettingsIsSetKeptAndSentToTheServer()
	{
		Boot();
		Settings settings = OpenSettings();
		settings.languagesButton.onClick.Invoke();
		Run(0.1);
		Assert.True(settings.english.isOn);
		settings.french.isOn = true;
		Until(() => (string)Server.World.Players[Session.Instance.PlayerId].Data["language"] == "French");

		Until(() => LocalisationManager.Instance.ActiveLanguage == "French");
		Assert.Equal("French", PlayerPrefs.GetString("language"));
		Assert.False(settings.english.isOn);
	}

	// English, the language on, tapped again among the settings' languages (one group, no switch-off) stays on and chosen.
	[Fact]
	public void EnglishTappedAgainWhileOnStaysOnAndChosen()
	{
		Boot();
		Tap(Settings.Instance.pauseButton);
		Run(0.1);
		Tap(Settings.Instance.languagesButton);
		Run(0.1);
		Assert.True(Settings.Instance.english.isOn);
		Tap(Settings.Instance.english);
		Run(0.1);
		Assert.True(Settings.Instance.english.isOn);
		Assert.Equal("English", LocalisationManager.Instance.ActiveLanguage);
		lock (Server.World) Assert.Equal("English", (string)Record().Data["language"]);
	}

	// Volumes set in the settings panel are saved when it closes and the master volume reaches the listener.
	[Fact]
	public void SettingsVolumesAreSavedOnClosingAndReachTheListener()
	{
		Boot();
		Settings settings = OpenSettings();
		settings.masterVolume.value = 0.25f;
		settings.musicVolume.value = 0.5f;
		Assert.Equal(1f, PlayerPrefs.GetFloat("MasterVolume", 1f));
		settings.ui.GetComponentsInChildren<Button>(true).Single(b => b.name == "Close").onClick.Invoke();
		Run(0.1);

		Assert.Equal("Inactive", settings.SM.CurrentState);
		Assert.Equal(0.25f, PlayerPrefs.GetFloat("MasterVolume", 1f));
		Assert.Equal(0.5f, PlayerPrefs.GetFloat("MusicVolume", 1f));
		Assert.Equal(0.25f, AudioListener.volume);
	}

	// In the profile, a blank name typed after the change-name button is refused; a good one is shown and sent to the
	// server (name_update).
	[Fact]
	public void ANameChangeIsShownAndSentToTheServer()
	{
		Boot();
		PlayerProfileUI profile = PlayerProfileUI.Instance;
		profile.activationButton.onClick.Invoke();
		Run(0.1);
		string before = profile.nickname.text;
		Button changeName = profile.changeNameButton.GetComponent<Button>();
		changeName.onClick.Invoke();
		Type("   ");
		Run(0.5);
		Assert.Equal(before, profile.nickname.text);
		lock (Server.World) Assert.DoesNotContain(Server.World.Commands, c => (string)c["cmd"] == "name_update");

		changeName.onClick.Invoke();
		Type("Aldric");
		Until(() => (string)Server.World.Players[Session.Instance.PlayerId].Data["name"] == "Aldric");

		Assert.Equal("Aldric", profile.nickname.text);
		Tap(profile.ui.GetComponentsInChildren<Button>().Single(b => b.name == "Close"));
		Run(0.1);
		Assert.False(profile.ui.activeSelf);
	}

	// The front end's side buttons: with no guild war the war's button is hidden; the inventory's opens the inventory; an open
	// screen (the dungeon screen) hides them. At the next start, with a war running on the server, the war's button shows and its
	// tap opens the war's event popup.
	[Fact]
	public void SideButtonsHideWithoutTheirContentAndOpenTheirScreens()
	{
		Boot();
		FrontEnd frontEnd = FrontEnd.Instance;
		DismissPopups(); // the map's introductions, while which they hide
		Until(() => frontEnd.inventorySideButton.activeInHierarchy);
		Assert.False(frontEnd.guildWarsSideButton.activeInHierarchy);
		Tap(frontEnd.inventorySideButton.GetComponent<Button>());
		Assert.Equal("Active", InventoryUI.Instance.GetComponent<StateMachine>().CurrentState);
		Tap(InventoryUI.Instance.GetComponentsInChildren<Button>().Single(b => b.name == "Close"));
		WorldMap.Instance.dungeonSequenceLocations[0].SendMessage("OnMouseUp");
		Until(() => !frontEnd.inventorySideButton.activeInHierarchy && !frontEnd.heroesSideButton.activeInHierarchy);

		lock (Server.World) Server.World.War = new JObject { ["activeGuildWarEvent"] = "war_event", ["secondsToEventEnd"] = 86400 };
		Setup(prefs);
		ToFrontEnd();
		Func<GuildWarEventPopUp> popup = () => UnityEngine.Object.FindObjectOfType<GuildWarEventPopUp>();
		Until(() => FrontEnd.Instance.guildWarsSideButton.activeInHierarchy);
		Assert.True(popup() == null || popup().SM.CurrentState == "Inactive");
		Tap(FrontEnd.Instance.guildWarsSideButton.GetComponent<Button>());
		Until(() => popup() != null && popup().SM.CurrentState == "MainScreen");
	}

	// The inventory opens from its side button and closes from its close button; opened again, the back key closes it; the mail box
	// opened from its side button closes by the back key too, and the next back key, with nothing left open, goes on to quit the game.
	[Fact]
	public void TheInventoryAndTheMailBoxCloseByTheBackKey()
	{
		Boot();
		DismissPopups(); // the map's introductions, while which the side buttons hide
		Until(() => Onboarding.OnboardingManager.Instance.ActiveMessage != null);
		Tap(Onboarding.OnboardingManager.Instance.ActiveMessage.OkButton); // the welcome's OK
		StateMachine inventory = InventoryUI.Instance.GetComponent<StateMachine>();
		Until(() => FrontEnd.Instance.inventorySideButton.activeInHierarchy);
		Tap(FrontEnd.Instance.inventorySideButton.GetComponent<Button>());
		Assert.Equal("Active", inventory.CurrentState);
		Tap(InventoryUI.Instance.GetComponentsInChildren<Button>().Single(b => b.name == "Close"));
		Assert.Equal("Inactive", inventory.CurrentState);

		Tap(FrontEnd.Instance.inventorySideButton.GetComponent<Button>());
		Assert.Equal("Active", inventory.CurrentState);
		Engine.TapKey(KeyCode.Escape);
		Until(() => inventory.CurrentState == "Inactive");

		StateMachine mail = MailBoxUI.Instance.GetComponent<StateMachine>();
		Tap(FrontEnd.Instance.mailBoxSideButton.GetComponent<Button>());
		Until(() => mail.CurrentState == "Active" && MailBoxUI.Instance.ui.activeInHierarchy);
		Engine.TapKey(KeyCode.Escape);
		Until(() => mail.CurrentState == "Inactive" && !MailBoxUI.Instance.ui.activeInHierarchy);
		Assert.False(Engine.QuitRequested);
		Engine.TapKey(KeyCode.Escape);
		Until(() => Engine.QuitRequested);
	}

	// An analytics hook sends its event with the common properties of the player: the first quest's fame (a name set and
	// the quest collected) is a fame level up, sent with the new level (shown from 1: the second).
	[Fact]
	public void AnAnalyticsEventCarriesTheCommonProperties()
	{
		Boot();
		QuestFromStartTests.CollectNameQuest();

		var e = KongregateAPI.GetAPI().Analytics.Events.Last(x => x.Name == "player_level_ups");
		Assert.Equal(2, Convert.ToInt32(e.Properties["new_level"]));
		Assert.Equal(Session.Instance.PlayerId, e.Properties["server_player_id"]);
	}

	// The back key closes the open message box first (with no arena event on the server, the arena's building says it is closed); with nothing left open it quits
	// the game.
	[Fact]
	public void TheBackKeyClosesTheMessageBoxThenQuits()
	{
		Boot();
		DismissPopups(); // the new player's map intro
		Until(() => Onboarding.OnboardingManager.Instance.ActiveMessage != null);
		Onboarding.OnboardingManager.Instance.ActiveMessage.OkButton.onClick.Invoke(); // the welcome's OK
		lock (Server.World) Server.World.PitEvent = null; // no arena event running
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.KingsArena).SendMessage("OnMouseUp");
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		GameObject box = UnityEngine.Object.FindObjectOfType<MessageBox>().gameObject;
		Engine.TapKey(KeyCode.Escape);
		Until(() => !box);
		Assert.False(Engine.QuitRequested);

		Engine.TapKey(KeyCode.Escape);
		Until(() => Engine.QuitRequested);
	}

	// The front end plays the map's music; entering a battle crossfades to the battle's (the old track fades out and
	// goes), played at the player's music volume.
	[Fact]
	public void MusicCrossfadesFromTheMapToTheBattleAtThePlayersVolume()
	{
		Boot();
		MusicManager music = MusicManager.Instance;
		Assert.Equal("Map", music.GetComponents<AudioSource>().Single().clip.name);
		OpenSettings().musicVolume.value = 0.5f;
		EnterBattle();
		Until(() => music.GetComponents<AudioSource>().Select(a => a.clip.name).SequenceEqual(new[] { "Battle" }));

		Assert.Equal(0.4f, music.GetComponents<AudioSource>().Single().volume, 3);
	}

	// With arena keys to come (3 on the server), the arena's pull (a tap on its building) leaves a reminder of the next key,
	// which is scheduled with the OS when the app goes to the background and cancelled on return.
	[Fact]
	public void LocalNotificationsAreScheduledOnPauseAndCancelledOnResume()
	{
		Boot();
		lock (Server.World) Record().Pit["stamina"] = 3;
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.KingsArena).SendMessage("OnMouseUp");
		Until(() => Pit.Instance.Stamina == 3);
		string reminder = "ARENA_NOTIFICATION_NEW_KEY".Localise();
		Engine.SendToAll("OnApplicationPause", true);
		Assert.Contains(EtceteraAndroid.ScheduledNotifications, n => n.subtitle == reminder);

		Engine.SendToAll("OnApplicationPause", false);
		Assert.DoesNotContain(EtceteraAndroid.ScheduledNotifications, n => n.subtitle == reminder);
	}

	// A tap on the Apothecary plays the button sound and opens the evolution screen's card list; its back button closes it.
	[Fact]
	public void TheApothecaryOpensOnItsCardList()
	{
		Boot();
		DismissPopups();
		EvolutionUI evolution = EvolutionUI.Instance;
		WorldMap.Instance.mapLocations.Single(l => l.location == FrontEnd.MapLocation.Apothecary).SendMessage("OnMouseUp");
		Assert.True(SoundManager.Instance.GetComponentsInChildren<AudioSource>().Single(a => a.clip.name == "BUTTON_GENERIC").isPlaying);
		Until(() => evolution.SM.CurrentState == "CardList");
		Run(0.1);
		Assert.True(evolution.cardList.activeSelf);

		evolution.backButton.onClick.Invoke();
		Assert.Equal("Inactive", evolution.SM.CurrentState);
	}

	// ---- helpers ----

	void Boot()
	{
		StartHelpers.Boot(prefs);
	}

	// The server and the first scene, not yet run.
	void Start()
	{
		StartServer();
		Setup(prefs);
	}

	// The start's settings panel, opened with its button.
	static Settings OpenSettings()
	{
		Settings.Instance.pauseButton.onClick.Invoke();
		Run(0.1);
		Assert.Equal("Active", Settings.Instance.SM.CurrentState);
		return Settings.Instance;
	}

	// From the front end into the first dungeon's battle: a tap on its map pin, then the dungeon screen's battle button (team, then go).
	static void EnterBattle()
	{
		Tap(OpenDungeon().battleButton);
		Until(() => Game.Instance != null && Game.Instance.Combatants.Count == 3); // the hero and the room's two monsters
	}

	// Presses Yes (the last button: cancel buttons come first) on the message box being shown.
	static void PressYes()
	{
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Run(0.2);
		UnityEngine.Object.FindObjectOfType<MessageBox>().GetComponentsInChildren<Button>().Last().onClick.Invoke();
		Run(0.2);
	}
}
