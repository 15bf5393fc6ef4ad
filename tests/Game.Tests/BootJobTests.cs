using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using GameServer;
using Prime31;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static StartHelpers;

// The boot area's jobs (survey boot.md section 1), each from the entry the game calls, against the server stand-in.
public class BootJobTests : IDisposable
{
	readonly string prefs = NewPrefs("BootJobTests");

	public void Dispose()
	{
		Stop(prefs);
	}

	// J2: the 5-minute keep-alive regenerates the session; a pause and resume reconnects and sends a heartbeat.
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

	// J3: resetting progress deletes the device on the server and reboots into a brand new player.
	[Fact]
	public void ResetProgressRebootsIntoANewPlayer()
	{
		Boot();
		string first = Session.Instance.PlayerId;
		Session.Instance.ResetProgress();
		Until(() => MessageBoxManager.Instance.IsShowingMessage());
		Run(0.2);
		MessageBoxManager.Instance.DismissActiveMessageBox();
		Until(() => States("Session").Count(s => s == "LoggedIn") == 2);

		Assert.Contains("Resetting", States("Session"));
		Assert.Contains("New", States("Session").SkipWhile(s => s != "Resetting"));
		Assert.NotEqual(first, Session.Instance.PlayerId);
		Assert.Equal(2, Server.World.Players.Count);
	}

	// J4: the Kongregate stand-in's user is a guest, and a guest is never linked: the account check run when the Kongregate
	// window closes, and the bind, ask the server nothing (the linking path needs a signed-in user, which the stand-in has not).
	[Fact]
	public void AGuestIsNeverLinkedToAKongregateAccount()
	{
		Boot();
		Session.ShouldCheckSocialAccountProgress = true; // as a resume sets it
		SettingsPanel().OpenKongregateWindow();
		Run(0.2);
		Session.Instance.BindSocialAccountIfNeeded();
		Run(0.5);

		Assert.False(Session.ShouldCheckSocialAccountProgress);
		Assert.DoesNotContain(Server.Requests, r => r.Path.StartsWith("v1/auth/socialaccount") || r.Path == "v1/player/kongplayerid");
	}

	// J5: the boot initialises the downloader from the content host; Download All (yes) fetches the remote bundles and
	// Clear Cache (yes) has the cache cleaned at the next start.
	[Fact]
	public void ContentIsDownloadedAndTheCacheCleanedAtTheNextStart()
	{
		Boot();
		Assert.True(ContentDownloader.Instance.Initialised);
		Assert.NotNull(Requested("bundle_sizes.json"));
		ContentDownloader.Instance.remoteBundles.Add("j5_heroes");
		Assert.False(ContentDownloader.Instance.AllDownloaded);
		ContentDownloader.Instance.DownloadAll();
		PressYes();
		Assert.True(ContentDownloader.Instance.AllDownloaded);

		ContentDownloader.Instance.CleanCache();
		PressYes();
		Assert.Equal(1, PlayerPrefs.GetInt("clean_cache", 0));
		Start(); // the next start's ContentDownloader.Awake cleans the cache and clears the flag
		Assert.Equal(0, PlayerPrefs.GetInt("clean_cache", 1));
	}

	// J9: a request refused with 403 (the server dropped the session key) while logged in reboots and logs in again.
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

	// J6: a patch the server serves for a config resource is applied to the live component once the session is logged in.
	[Fact]
	public void AServerConfigPatchIsAppliedToTheLiveComponent()
	{
		Start();
		Globals.Instance.ResetId(); // the id the editor gives it
		Server.World.ConfigPatches[Globals.Instance.Id] = JArray.Parse("[{\"op\":\"replace\",\"path\":\"/gemToGoldConversionRate\",\"value\":7}]");
		Until(() => Example.Log.Contains("GameFlow: FrontEnd"));
		Until(() => Globals.Instance.gemToGoldConversionRate == 7, 5);
	}

	// J7: loading the battle scene first loads the on-demand assets of the teams (a hero's performer, from the Resources
	// folder), then the scene; the loaded references are kept by GUID.
	[Fact]
	public void TheBattleSceneLoadsWithItsOnDemandAssets()
	{
		Boot();
		var performer = new GameObject("KnightPerformer");
		Engine.AddResource("heroes/knight", performer);
		Engine.RegisterScene("gff_hybrid_double_trouble", () => new GameObject("Arena"));
		var combatant = new GameObject("KnightCombatant");
		combatant.SetActive(false);
		var hero = new GameObject("Knight").AddComponent<Archetype>();
		hero.combatantPrefab = combatant.AddComponent<Combatant>();
		foreach (var (field, value) in new[] { ("guid", "knight-guid"), ("name", "knight"), ("assetBundleName", "heroes") }) // as the inspector sets them
			typeof(OnDemandReference<GameObject, GameObject>).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(hero.combatantPrefab.performerParent, value);
		DungeonFlow.Instance.Dungeon = new GameObject("Dungeon").AddComponent<Dungeon>();
		DungeonFlow.Instance.PlayerTeam.AddTeamMember(hero);
		AsyncLevelLoader.Instance.LoadLevels(new List<string> { "gff_hybrid_double_trouble" });
		Until(() => GameObject.Find("Arena") != null);

		Assert.Same(performer, ((OnDemandGameObject)AsyncLevelLoader.Instance.OnDemandReferences["knight-guid"]).GetReference());
	}

	// J8: the front end pulls the modes' state when it is ready, and a tap on a map location opens it.
	[Fact]
	public void TheFrontEndPullsTheModesAndATapOpensTheTavern()
	{
		Boot();
		foreach (string pull in new[] { "v1/player/stamina", "v1/player/missions", "v1/player/shop", "v1/player/pit", "v1/player/catacombs", "v1/inbox/get", "v1/player/bounties" })
			Assert.NotNull(Requested(pull));

		FrontEnd.Instance.OnLocationTapped((int)FrontEnd.MapLocation.Tavern);
		Assert.True(WorldMap.Instance.Tavern);
	}

	// J10: queued packets are flushed to the server, which runs their commands; a reply that fails validation fails the session.
	[Fact]
	public void AQueuedPacketRunsOnTheServerAndAFailedValidationKicksTheSessionOut()
	{
		Boot();
		object reply = null;
		var packet = new CommandManager.Packet { validate = r => { reply = r; return false; } };
		packet.commands.Add(new CommandManager.Command { cmd = "set_block_invites", args = { { "block", true } } });
		CommandManager.Instance.AddPacket(packet);
		Until(() => States("Session").Last() == "KickedOut");

		Assert.NotNull(reply);
		Assert.True((bool)Server.World.Players[Session.Instance.PlayerId].Data["blockInvites"]);
	}

	// J11: picking a language in the settings switches the localisation, keeps it in PlayerPrefs and tells the server.
	[Fact]
	public void ALanguagePickedInSettingsIsSetKeptAndSentToTheServer()
	{
		Boot();
		Settings settings = SettingsPanel();
		settings.french.isOn = true;
		settings.OnLanguageChanged();
		Until(() => (string)Server.World.Players[Session.Instance.PlayerId].Data["language"] == "French");

		Assert.Equal("French", LocalisationManager.Instance.ActiveLanguage);
		Assert.Equal("French", PlayerPrefs.GetString("language"));
	}

	// J12: volumes set in the settings panel are saved when it closes and the master volume reaches the listener.
	[Fact]
	public void SettingsVolumesAreSavedOnClosingAndReachTheListener()
	{
		Boot();
		Settings settings = SettingsPanel();
		var sm = settings.GetComponent<StateMachine>();
		sm.SendEvent("Activate");
		Run(0.1);
		settings.masterVolume.value = 0.25f;
		settings.OnMasterVolumeChanged();
		sm.SendEvent("Deactivate");
		Run(0.1);

		Assert.Equal(0.25f, PlayerPrefs.GetFloat("MasterVolume", 1f));
		Assert.Equal(0.25f, AudioListener.volume);
	}

	// J13: a name typed after ChangeName is shown and sent to the server (name_update).
	[Fact]
	public void ANameChangeIsShownAndSentToTheServer()
	{
		Boot();
		var wrapper = TouchScreenKeyboardWrapper.Instance; // the start's
		PlayerProfileUI.Instance.ChangeName();
		var keyboard = (TouchScreenKeyboard)typeof(TouchScreenKeyboardWrapper).GetField("keyboard", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(wrapper);
		keyboard.text = "Aldric";
		keyboard.active = false;
		keyboard.done = true;
		Until(() => (string)Server.World.Players[Session.Instance.PlayerId].Data["name"] == "Aldric");

		Assert.Equal("Aldric", PlayerProfileUI.Instance.nickname.text);
	}

	// J15: the arena asks the server for matches and keeps the opponents that field at least two heroes.
	[Fact]
	public void MatchmakingFindsAnOpponentWithTwoHeroes()
	{
		Boot();
		lock (Server.World)
		{
			PlayerRecord me = Server.World.Players[Session.Instance.PlayerId];
			var rival = new PlayerRecord { Id = "rival", Data = (JObject)me.Data.DeepClone(), Pit = (JObject)me.Pit.DeepClone(), Catacombs = me.Catacombs };
			rival.Data["id"] = "rival";
			((JArray)rival.Data["archetypes"]).Add(rival.Data["archetypes"][0].DeepClone());
			Server.World.Players["rival"] = rival;
		}
		Matchmaking matchmaking = Matchmaking.Instance; // the start's (GuildScreens.cs)
		bool found = false;
		matchmaking.FindMatches(() => found = true);
		Until(() => found);

		Assert.Equal("rival", matchmaking.Opponents.Single().playerId);
		Assert.Equal(2, matchmaking.Opponents.Single().player.Archetypes.Count);
	}

	// J16: an analytics hook sends its event with the common properties of the player.
	[Fact]
	public void AnAnalyticsEventCarriesTheCommonProperties()
	{
		Boot();
		Analytics.OnFameLevelUp();

		var e = KongregateAPI.GetAPI().Analytics.Events.Last();
		Assert.Equal("player_level_ups", e.Name);
		Assert.Equal(1, Convert.ToInt32(e.Properties["new_level"]));
		Assert.Equal(Session.Instance.PlayerId, e.Properties["server_player_id"]);
	}

	// J17: message boxes are shown one at a time, the next one when the shown one's button closes it.
	[Fact]
	public void MessageBoxesAreShownOneAtATime()
	{
		Boot();
		bool pressed = false;
		GameObject first = MessageBoxManager.Instance.Enqueue("first", true, new List<MessageBox.ButtonData> { new MessageBox.ButtonDataAction("OK", b => pressed = true) });
		GameObject second = MessageBoxManager.Instance.Enqueue("second", true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("OK") });
		Run(0.2);
		Assert.True(first.activeSelf);
		Assert.False(second.activeSelf);

		first.GetComponentsInChildren<Button>().Last().onClick.Invoke();
		Run(0.2);
		Assert.True(pressed);
		Assert.True(second.activeSelf);
	}

	// J18: the back key closes the open message box first; with nothing left open it quits the game.
	[Fact]
	public void TheBackKeyClosesTheMessageBoxThenQuits()
	{
		Boot();
		DismissPopups(); // the new player's map intro
		Example.Build("ButtonInputManager", null, null, typeof(ButtonInputManager));
		GameObject box = MessageBoxManager.Instance.Enqueue("box", true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("OK") });
		Until(() => box.activeInHierarchy);
		Engine.TapKey(KeyCode.Escape);
		Until(() => !box);
		Assert.False(Engine.QuitRequested);

		Engine.TapKey(KeyCode.Escape);
		Until(() => Engine.QuitRequested);
	}

	// J19: new music crossfades: the old track fades out and goes, the new one plays at the player's music volume.
	[Fact]
	public void MusicCrossfadesToTheNewTrackAtThePlayersVolume()
	{
		Boot();
		Session.Instance.Player.MusicVolume = 0.5f;
		var music = Example.Build("MusicManager", null, go => go.GetComponent<MusicManager>().Music = Enum.GetNames(typeof(MusicManager.MusicType))
			.Select(n => new MusicManager.MusicList { clips = new List<AudioClip> { new AudioClip { name = n, length = 60 } }, fadeOutSpeed = 2 }).ToList(), typeof(MusicManager)).GetComponent<MusicManager>();
		music.PlayMusic(MusicManager.MusicType.Map);
		Run(0.2);
		music.PlayMusic(MusicManager.MusicType.Battle);
		Run(1);

		AudioSource playing = music.GetComponents<AudioSource>().Single();
		Assert.Equal("Battle", playing.clip.name);
		Assert.Equal(0.4f, playing.volume, 3);
	}

	// J20: local notifications are scheduled with the OS when the app goes to the background and cancelled on return.
	[Fact]
	public void LocalNotificationsAreScheduledOnPauseAndCancelledOnResume()
	{
		Boot();
		NotificationManager.Instance.AddLocalNotification("stamina", "Your stamina is full", DateTime.Now.AddHours(1));
		Engine.SendToAll("OnApplicationPause", true);
		Assert.Contains(EtceteraAndroid.ScheduledNotifications, n => n.subtitle == "Your stamina is full");

		Engine.SendToAll("OnApplicationPause", false);
		Assert.DoesNotContain(EtceteraAndroid.ScheduledNotifications, n => n.subtitle == "Your stamina is full");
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

	// The settings panel as its scene holds it (Inactive/Active machine, blank widgets, each in its own row: Start hides rows).
	static Settings SettingsPanel()
	{
		var go = Example.Build("Settings", Example.Panel("Settings"), panel =>
		{
			foreach (Component c in typeof(Settings).GetFields().Select(f => f.GetValue(panel.GetComponent<Settings>())).OfType<Component>())
				if (c.transform.parent == panel.transform) c.transform.SetParent(new GameObject("Row") { transform = { parent = panel.transform } }.transform, false);
		}, typeof(Settings));
		Run(0.1);
		return go.GetComponent<Settings>();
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
