/*
 * Runs the front-end world map. Start gives each map location, each tavern sub-location and each
 * dungeon-sequence location with a sequence a label UI and builds alerts, fog and the time of day.
 * Each frame, Update refreshes the activation rules and day/night, and queues introductions for
 * newly reached locations while no other screen is busy. The Campaign and Tavern flags record
 * which sub-view is open; the tap and go-to methods flip them and start open or close coroutines,
 * stopping any running transition of the same kind first.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using Onboarding;

public partial class WorldMap : Singleton<WorldMap> {
	public List<MapLocation> mapLocations;
	public List<DungeonSequenceLocation> dungeonSequenceLocations;
	public List<PathedMapLocation> tavernSubLocations;
	public GameObject pitAlertBadge;
	public PlayMakerFSM Sun;
	public PlayMakerFSM Camera;
	public TouchCamera TouchCamera;
	public Canvas Canvas;
	public GameObject MapLocationUI;
	public GameObject LocationAlertUI;
	public GameObject DungeonLocationUI;
	public bool DayTime;

	/// <summary>
	/// Holds the condition pairs registered in Start; Update refreshes it each frame, and
	/// UpdateCameraActivation refreshes it on demand.
	/// </summary>
	ActivationController activation = new ActivationController();

	protected override bool Persistent { get { return false; } }

	public bool Campaign {
		get;
		set;
	}

	public bool Tavern {
		get;
		set;
	}

	/// <summary>
	/// Tavern is reset here but Campaign is read as it stands, so a Campaign value set before Start
	/// labels the campaign location as the way back.
	/// </summary>
	void Start() {
		Tavern = false;

		// The badge rule is registered only if both the badge and the Pit singleton exist when
		// Start runs.
		if (pitAlertBadge && Singleton<Pit>.Instance) {
			activation.Add(pitAlertBadge, () => {
				return Singleton<Pit>.Instance.ShouldShowEventFinished();
			});
		}

		activation.Add(TouchCamera.gameObject, WorldCameraActive);

		foreach (MapLocation l in mapLocations) {
			GameObject ui = MonoBehaviour.Instantiate(MapLocationUI);
			ui.transform.SetParent(Canvas.transform, true);
			l.UI = ui;
			var text_comp = l.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			var tag_comp = l.UI.GetComponentInChildren<TextTag>();
			// Labels are written only when the spawned UI has both a text component and a TextTag;
			// other location kinds keep the prefab's text.
			if (text_comp && tag_comp) {
				switch (l.location) {
				case FrontEnd.MapLocation.Campaign:
					if (Campaign) {
						text_comp.text = "MS_BACK_TO_MAIN".Localise();
						tag_comp.Tag = "MS_BACK_TO_MAIN";
					}
					else {
						text_comp.text = "MS_CAMPAIGN".Localise();
						tag_comp.Tag = "MS_CAMPAIGN";
					}
					break;
				case FrontEnd.MapLocation.Tavern:
					if (Tavern) {
						text_comp.text = "MS_BACK_TO_MAIN".Localise();
						tag_comp.Tag = "MS_BACK_TO_MAIN";
					}
					else {
						text_comp.text = "MS_TAVERN".Localise();
						tag_comp.Tag = "MS_TAVERN";
					}
					break;
				}
			}
		}

		foreach (PathedMapLocation l in tavernSubLocations) {
			GameObject ui = MonoBehaviour.Instantiate(MapLocationUI);
			ui.transform.SetParent(Canvas.transform, true);
			l.UI = ui;
			var text_comp = l.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
			var tag_comp = l.UI.GetComponentInChildren<TextTag>();
			if (text_comp && tag_comp) {
				switch (l.location) {
				case FrontEnd.MapLocation.Bounty:
					text_comp.text = "MS_BOUNTY".Localise();
					tag_comp.Tag = "MS_BOUNTY";
					break;
				case FrontEnd.MapLocation.HeroHire:
					text_comp.text = "MS_HEROHIRE".Localise();
					tag_comp.Tag = "MS_HEROHIRE";
					break;
				}
			}
		}

		foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
			if (l.dungeonSequence) {
				GameObject ui = MonoBehaviour.Instantiate(DungeonLocationUI);
				ui.transform.SetParent(Canvas.transform, true);
				l.UI = ui;
                var campaign_ui = ui.GetComponent<CampaignMapLocationLabel>();
				if (campaign_ui && Singleton<DungeonManager>.Instance) {
					int max_stars = 0;
					// Returns the stars earned and writes the sequence's total into max_stars
					// through the ref argument.
					int num_stars = Singleton<DungeonManager>.Instance.GetDungeonSequenceStars(l.dungeonSequence, ref max_stars);
					campaign_ui.SetStars(num_stars, max_stars);
					if (l.dungeonSequence.stepClose) {
						campaign_ui.HideStars();
					}
				}
			}
		}

		foreach (MapLocation l in mapLocations) {
			l.CreateLocationAlert(Canvas, LocationAlertUI);
		}

		foreach (PathedMapLocation l in tavernSubLocations) {
			l.CreateLocationAlert(Canvas, LocationAlertUI);
		}

		Camera cam = TouchCamera.GetComponent<Camera>();
		if (cam) {
			FastFog fast_fog = cam.gameObject.GetComponent<FastFog>();
			GlobalFog global_fog = cam.gameObject.GetComponent<GlobalFog>();

			// A FastFog is added only when the camera lacks one, with a 10 to 25 distance range
			// and the GlobalFog colour if present.
			if (fast_fog == null) {
				fast_fog = cam.gameObject.AddComponent<FastFog>();
				fast_fog.startDist = 10.0f;
				fast_fog.endDist = 25.0f;
				if (global_fog) {
					fast_fog.fogColor = global_fog.globalFogColor;
				}
			}

			// Without screen-space effects FastFog stands in for GlobalFog and bloom is off; with
			// them FastFog is disabled and the others are left alone.
			if (!Settings.AllowScreenSpaceEffects()) {
				if (fast_fog) {
					fast_fog.enabled = true;
				}
				if (global_fog) {
					global_fog.enabled = false;
				}
				MobileBloom bloom = cam.gameObject.GetComponent<MobileBloom>();
				if (bloom) {
					bloom.enabled = false;
				}
			}
			else if (fast_fog) {
				fast_fog.enabled = false;
			}
		}

		// Forced so the Sun event and day/night objects are applied once even when the computed
		// DayTime equals the serialized value.
		UpdateTimeOfDay(true);
	}

	/// <summary>
	/// False while card opening or card management is in any state but "Inactive", or while the
	/// guild UI is active, fully opaque and the camera is not zooming.
	/// </summary>
	bool WorldCameraActive() {
		if (Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive") {
			return false;
		}
		
		if (Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.SM.CurrentState != "Inactive") {
			return false;
		}

		if (Singleton<GuildUI>.Instance &&
			Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive" && Singleton<GuildUI>.Instance.uiCanvas.alpha >= 1.0f
			&& !TouchCamera.Zooming) {
			return false;
		}
	
		return true;
	}

	/// <summary>
	/// Hours 7 through 20 count as day: 20:59 has Hour 20 and is day, while 21:00 and 06:59 are
	/// night. An active challenge with alwaysNightTime forces night. The Sun event and object
	/// toggling run only when DayTime changed or force is set.
	/// </summary>
	void UpdateTimeOfDay(bool force) {
		if (Sun) {
			bool dayTime = DayTime;

			DateTime time = DateTime.Now;

			if (time.Hour > 20 || time.Hour < 7) {
				DayTime = false;
			}
			else {
				DayTime = true;
			}

			if (Singleton<Challenges>.Instance && Singleton<Challenges>.Instance.ActiveChallenge) {
				if (Singleton<Challenges>.Instance.ActiveChallenge.alwaysNightTime) {
					DayTime = false;
				}
			}

			if (DayTime != dayTime || force) {
				if (!DayTime) {
					Sun.Fsm.Event("Sun_Set");
				}
				else {
					Sun.Fsm.Event("Sun_Rise");
				}

				foreach (var mapLocation in mapLocations) {
					// Inactive children are included so objects switched off for the other time of
					// day can come back; each is active only when its DayTime matches.
					DayNightActivation[] day_night_activations = mapLocation.gameObject.GetComponentsInChildren<DayNightActivation>(true);
					foreach (DayNightActivation d in day_night_activations) {
					    d.gameObject.SetActive(d.DayTime == DayTime);
					}
				}
			}
		}
	}

	public void UpdateCameraActivation() {
		activation.Update();
	}

	void Update() {
		activation.Update();
		UpdateTimeOfDay(false);

		// Introductions are considered only when the camera is still, the letterbox is fully off,
		// no progress event shows and the profile, quest, dungeons, guild and daily-quest screens
		// are idle.
		if (Singleton<FrontEnd>.Instance && Singleton<PlayerProfileUI>.Instance && Singleton<QuestUI>.Instance && TouchCamera && !TouchCamera.Zooming && Singleton<LetterBox>.Instance.IsFullyOff() && !Singleton<ProgressEvents>.Instance.IsShowing() && Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && Singleton<FrontEnd>.Instance.dungeons.CurrentState == "Inactive" && Singleton<GuildUI>.Instance.SM.CurrentState == "Inactive" && !Singleton<DailyQuestsUI>.Instance.IsActive()) {
			if (Campaign) {
				// At most one sequence is queued per frame: the first open one not yet introduced
				// and with no Challenge above it.
				foreach (DungeonSequence ds in Singleton<DungeonManager>.Instance.OpenDungeonSequences) {
					if (!Singleton<Session>.Instance.Player.IntroducedLocations.Contains(ds.Id)) {
						Challenge c = ds.gameObject.GetComponentInParent<Challenge>();
						if (c == null) {
							Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(ds));
							break;
						}
					}
				}
			}
			else {
				// Each of the four locations is queued once fame reaches its requirement and its
				// Id is not yet introduced; several may be added in one frame.
				if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Pit>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(Singleton<Pit>.Instance.Id)) {
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.KingsArena));
				}
				if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Catacombs>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(Singleton<Catacombs>.Instance.Id)) {
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.DoomTower));
				}
				if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<GuildController>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(Singleton<GuildController>.Instance.Id)) {
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.Guild));
				}
				if (Singleton<Session>.Instance.Player.FameLevel >= Singleton<Challenges>.Instance.fameLevelRequired && !Singleton<Session>.Instance.Player.IntroducedLocations.Contains(Singleton<Challenges>.Instance.Id)) {
					Singleton<ProgressEvents>.Instance.Add(new ProgressEvents.ProgressEventLocation(FrontEnd.MapLocation.Gauntlet));
				}
			}
			
			Singleton<ProgressEvents>.Instance.Show(ProgressEvents.EventType.Location);
		}
	}

	/// <summary>
	/// The camera override targets the location whose value is Campaign. Tavern is cleared only at
	/// the end, so a stop during the wait leaves the flag as the caller set it.
	/// </summary>
	public IEnumerator CloseTavern() {
		Singleton<OnboardingManager>.Instance.SendEvent("CloseTavern");

		MapLocation tavernLocation = mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
		if (TouchCamera && tavernLocation) {
			TouchCamera.ApplyOverride("MainMap", tavernLocation.gameObject, iTween.EaseType.easeOutCubic);
		}

		foreach (MapLocation l in mapLocations) {
			if (l.location == FrontEnd.MapLocation.Tavern) {
				l.SetTrigger("Unselect");
				var text_comp = l.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
				var tag_comp = l.UI.GetComponentInChildren<TextTag>();
				if (text_comp && tag_comp) {
					text_comp.text = "MS_TAVERN".Localise();
					tag_comp.Tag = "MS_TAVERN";
				}
			}
		}

		// Only sub-locations active in the hierarchy get Disappear.
		foreach (PathedMapLocation l in tavernSubLocations) {
			if (l.gameObject.activeInHierarchy) {
				l.SetTrigger("Disappear");
			}
		}

		yield return new WaitForSeconds(0.1f);

		// Only locations with an Animator on themselves or a parent get Appear; the
		// just-unselected tavern is skipped.
		foreach (MapLocation l in mapLocations) {
			Animator anim = l.GetComponentInParent<Animator>();
			if (anim && l.location != FrontEnd.MapLocation.Tavern) {
				l.SetTrigger("Appear");
			}
		}

		Tavern = false;
	}

	/// <summary>
	/// Mirrors CloseTavern for the dungeon sequence locations, but leaves Campaign unchanged;
	/// callers reset it.
	/// </summary>
	public IEnumerator CloseCampaign() {
		Singleton<OnboardingManager>.Instance.SendEvent("CloseCampaign");

		MapLocation campaignLocation = mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);
		if (TouchCamera && campaignLocation) {
			TouchCamera.ApplyOverride("MainMap", campaignLocation.gameObject, iTween.EaseType.easeOutCubic);
		}

		foreach (MapLocation l in mapLocations) {
			if (l.location == FrontEnd.MapLocation.Campaign) {
				l.SetTrigger("Unselect");
				var text_comp = l.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
				var tag_comp = l.UI.GetComponentInChildren<TextTag>();
				if (text_comp && tag_comp) {
					text_comp.text = "MS_CAMPAIGN".Localise();
					tag_comp.Tag = "MS_CAMPAIGN";
				}
			}
		}

		foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
			if (l.gameObject.activeInHierarchy) {
				l.SetTrigger("Disappear");
			}
		}

		yield return new WaitForSeconds(0.1f);

		foreach (MapLocation l in mapLocations) {
			Animator anim = l.GetComponentInParent<Animator>();
			if (anim && l.location != FrontEnd.MapLocation.Campaign) {
				l.SetTrigger("Appear");
			}
		}
	}

	/// <summary>
	/// The reverse of CloseTavern: the tavern is selected and labelled as the way back, the other
	/// locations leave and the tavern's sub-locations come in.
	/// </summary>
	public IEnumerator OpenTavern() {
		Singleton<OnboardingManager>.Instance.SendEvent("OpenTavern");
		yield return StartCoroutine(OpenView(FrontEnd.MapLocation.Tavern, tavernSubLocations.ConvertAll(x => (LocationBase)x)));
	}

	/// <summary>
	/// The reverse of CloseCampaign, with the dungeon sequence locations coming in.
	/// </summary>
	public IEnumerator OpenCampaign() {
		Singleton<OnboardingManager>.Instance.SendEvent("OpenCampaign");
		yield return StartCoroutine(OpenView(FrontEnd.MapLocation.Campaign, dungeonSequenceLocations.ConvertAll(x => (LocationBase)x)));
	}

	/// <summary>
	/// Shared body of OpenTavern and OpenCampaign; the lists are cast to LocationBase so one
	/// routine serves both. Sub-locations appear only after the 0.1 second wait and only if active
	/// in the hierarchy.
	/// </summary>
	IEnumerator OpenView(FrontEnd.MapLocation selected, List<LocationBase> sub_locations) {
		MapLocation selectedLocation = mapLocations.Find(x => x.location == selected);
		if (TouchCamera && selectedLocation) {
			TouchCamera.ApplyOverride("DungeonZoomOut", selectedLocation.gameObject, iTween.EaseType.easeOutCubic);
		}

		foreach (MapLocation l in mapLocations) {
			if (l.location == selected) {
				l.SetTrigger("Select");
				var text_comp = l.UI.GetComponentInChildren<TMPro.TextMeshProUGUI>();
				var tag_comp = l.UI.GetComponentInChildren<TextTag>();
				if (text_comp && tag_comp) {
					text_comp.text = "MS_BACK_TO_MAIN".Localise();
					tag_comp.Tag = "MS_BACK_TO_MAIN";
				}
			}
			else {
				l.SetTrigger("Disappear");
			}
		}

		yield return new WaitForSeconds(0.1f);

		foreach (LocationBase l in sub_locations) {
			if (l.gameObject.activeInHierarchy) {
				l.SetTrigger("Appear");
			}
		}
	}

	/// <summary>
	/// The dungeon screen is already open; the map behind it moves to the campaign view and back
	/// onto the sequence, so closing the screen returns there.
	/// </summary>
	IEnumerator OpenDungeonCoroutine(DungeonSequenceLocation location, DungeonBase dungeon) {
		// The tavern is closed and waited on first. If the campaign view is already open nothing
		// more happens; otherwise the location zooms in only after OpenCampaign finishes.
		if (Tavern) {
			yield return StartCoroutine(CloseTavern());
		}
		if (!Campaign) {
			Campaign = true;
			yield return StartCoroutine(OpenCampaign());
			location.ZoomIn();
		}
	}

	/// <summary>
	/// Running campaign and tavern transitions, kept so a new request can stop the one in flight.
	/// </summary>
	IEnumerator coroutine;
	IEnumerator tavernCoroutine;

	/// <summary>
	/// The flag flips right after the coroutine starts, so it reflects the requested view, not the
	/// finished one.
	/// </summary>
	public void OnTavernTapped() {
		if (Tavern) {
			if (tavernCoroutine != null) {
				StopCoroutine(tavernCoroutine);
			}
			tavernCoroutine = Singleton<WorldMap>.Instance.CloseTavern();
			StartCoroutine(tavernCoroutine);
		}
		else {
			if (tavernCoroutine != null) {
				StopCoroutine(tavernCoroutine);
			}
			tavernCoroutine = Singleton<WorldMap>.Instance.OpenTavern();
			StartCoroutine(tavernCoroutine);
		}
		Tavern = !Tavern;
	}

	public void OnCampaignTapped() {
		if (Campaign) {
			if (coroutine != null) {
				StopCoroutine(coroutine);
			}
			coroutine = Singleton<WorldMap>.Instance.CloseCampaign();
			StartCoroutine(coroutine);
		}
		else {
			if (coroutine != null) {
				StopCoroutine(coroutine);
			}
			coroutine = Singleton<WorldMap>.Instance.OpenCampaign();
			StartCoroutine(coroutine);
		}
		Campaign = !Campaign;
	}

	/// <summary>
	/// Both flags end false even when there was nothing to close.
	/// </summary>
	public void GoToMainMap() {
		if (Campaign) {
			if (coroutine != null) {
				StopCoroutine(coroutine);
			}
			coroutine = Singleton<WorldMap>.Instance.CloseCampaign();
			StartCoroutine(coroutine);
		}
		Campaign = false;

		if (Tavern) {
			if (tavernCoroutine != null) {
				StopCoroutine(tavernCoroutine);
			}
			tavernCoroutine = Singleton<WorldMap>.Instance.CloseTavern();
			StartCoroutine(tavernCoroutine);
		}
		Tavern = false;
	}

	/// <summary>
	/// Unlike GoToMainMap, this waits for the campaign close to finish before opening the tavern.
	/// </summary>
	public IEnumerator GoToTavern() {
		if (Campaign) {
			if (coroutine != null) {
				StopCoroutine(coroutine);
			}
			coroutine = Singleton<WorldMap>.Instance.CloseCampaign();
			yield return StartCoroutine(coroutine);
		}
		Campaign = false;

		if (!Tavern) {
			OnTavernTapped();
		}
	}

	/// <summary>
	/// Entries without a sequence are skipped in the Id lookup. When found, the battle starts at
	/// once only if a dungeon is given and "CanChooseDungeon" is completed; the map then moves to
	/// the campaign view behind it.
	/// </summary>
	public void OpenDungeon(DungeonSequence ds, DungeonBase dungeon) {
		DungeonSequenceLocation location = dungeonSequenceLocations.Find(x => (x.dungeonSequence != null && x.dungeonSequence.Id == ds.Id));
		if (location) {
			location.OnClick(true);

			if (dungeon) {
				if (Singleton<OnboardingManager>.Instance.HasCompleted("CanChooseDungeon")) {
					Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = dungeon;
					Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
				}
			}

			StartCoroutine(OpenDungeonCoroutine(location, dungeon));
		}
		else {
			Singleton<FrontEnd>.Instance.dungeons.SendEvent("Activate");
			Singleton<FrontEnd>.Instance.dungeonsUI.Dungeon = dungeon;
			Singleton<FrontEnd>.Instance.dungeonsUI.Battle();
		}
	}

	/// <summary>
	/// Sets animation states directly, without transitions; outside campaign mode the flags choose,
	/// Campaign before Tavern.
	/// </summary>
	public void OnEnterMap(DungeonFlow.EGameMode game_mode, DungeonSequence selected_dungeon_seq) {
		if (game_mode == DungeonFlow.EGameMode.Campaign) {
			Campaign = true;
			
			foreach (MapLocation l in mapLocations) {
				if (l.location == FrontEnd.MapLocation.Campaign) {
					l.SetAnimState("Selected");
				}
				else {
					l.SetAnimState("Hidden");
				}
			}

			foreach (PathedMapLocation l in tavernSubLocations) {
				l.SetAnimState("Hidden");
			}

			foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
				l.SetAnimState("Showing");

				if (l.dungeonSequence && selected_dungeon_seq && l.dungeonSequence.Id == selected_dungeon_seq.Id) {
					l.ZoomOut(true);
				}
			}
		}
		else if (Campaign) {
			// Unlike the campaign game-mode branch, the Campaign location itself is hidden too.
			foreach (MapLocation l in mapLocations) {
				l.SetAnimState("Hidden");
			}

			foreach (PathedMapLocation l in tavernSubLocations) {
				l.SetAnimState("Hidden");
			}

			foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
				l.SetAnimState("Showing");
			}
		}
		else if (Tavern) {
			foreach (MapLocation l in mapLocations) {
				l.SetAnimState("Hidden");
			}

			foreach (PathedMapLocation l in tavernSubLocations) {
				l.SetAnimState("Showing");
			}

			foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
				l.SetAnimState("Hidden");
			}
		}
		else {
			foreach (MapLocation l in mapLocations) {
				l.SetAnimState("Showing");
			}

			foreach (PathedMapLocation l in tavernSubLocations) {
				l.SetAnimState("Hidden");
			}

			foreach (DungeonSequenceLocation l in dungeonSequenceLocations) {
				l.SetAnimState("Hidden");
			}
		}
	}
}
