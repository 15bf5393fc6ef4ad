/*
 * Runs a loading screen that replaces every open scene with a requested set of levels. LoadLevels
 * stores the level names and shows the loading UI, either directly or through an animator trigger.
 * Update starts the DoLoadLevels coroutine once the UI is ready. The coroutine clears the old
 * scenes and assets, loads or unloads on-demand combatant references, downloads remote level
 * bundles, and loads each level additively while it fills a progress image. It reports its outcome
 * only through LoadingState, which Update reads on later frames to hide the screen, start the
 * game, or fall back to the "eventsystem" scene on failure.
 */
using AssetBundles;
using Onboarding;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Each load pass moves LoadingState from Inactive to Loading, then to FinishedLoading or Failed,
/// and Update returns it to Inactive.
/// </summary>
public class AsyncLevelLoader : Singleton<AsyncLevelLoader>
{
	/// <summary>
	/// Set to true in Start, just before the first "startup" load is requested.
	/// </summary>
	public bool Ready { get; set; }
	/// <summary>
	/// True until the first Hide finishes, so that first pass is reported to analytics as an app
	/// start.
	/// </summary>
	private bool initialLoad = true;
	/// <summary>
	/// Scene name passed to analytics by Hide for loads that are neither the first load nor a
	/// reboot.
	/// </summary>
	private string levelLoaded = string.Empty;
	/// <summary>
	/// Zero means no load is being timed; LoadLevels sets it only when it is zero, and Hide resets
	/// it, so chained requests keep the earliest start time.
	/// </summary>
	public float StartTime { get; set; }
	/// <summary>
	/// Pending level names; while non-empty, Update tries to start DoLoadLevels, and the list is
	/// cleared on success or failure.
	/// </summary>
	private List<string> LevelsToLoad;
	public GameObject LoadingUI;
	public Image background;
	public Image progressImage;
	public GameObject loadingGroup;
	public Text loadingText;
	/// <summary>
	/// GUID-keyed references filled by loader callbacks in SetupLoader and cleared at the start of
	/// every load pass.
	/// </summary>
	public Dictionary<string, object> OnDemandReferences { get; private set; }
	enum ELoadingState
	{
		Inactive,
		Loading,
		FinishedLoading,
		Failed,
		Retry
	}

	/// <summary>
	/// Animator layer index and full-path state hashes; IsInState compares these against the hash
	/// LateUpdate records each frame.
	/// </summary>
	protected int DefaultLayer;
	protected int CurrentAnimationStateID;
	protected int DefaultStateID;
	protected int HiddenStateID;
	protected int LoadStateID;
	public Animator Animator;
	/// <summary>
	/// Chooses between driving the loading UI with animator triggers and toggling LoadingUI active
	/// directly.
	/// </summary>
	public bool useAnimation;

	ELoadingState LoadingState = ELoadingState.Inactive;
	/// <summary>
	/// Set when a request includes "eventsystem", so Hide reports a reboot instead of a level load.
	/// </summary>
	bool rebooting = false;
	/// <summary>
	/// Lowercased names of remote bundles used by the current levels; the next DoLoadLevels unloads
	/// them after switching to the empty scene.
	/// </summary>
	private List<string> bundlesToUnload = new List<string>();

	protected override void Awake()
	{
		base.Awake();

		// Created in Awake rather than Start, so other components can read it as soon as this one
		// has woken.
		OnDemandReferences = new Dictionary<string, object>();
		Ready = false;
		StartTime = 0.0f;
	}

	public void Start()
	{
		LevelsToLoad = new List<string> ();
		// Keeps the loading UI alive, because DoLoadLevels loads "empty" in single mode, which
		// drops every open scene.
		DontDestroyOnLoad (LoadingUI);
		DefaultLayer = 0;
		if (Animator)
		{
			// Records the starting state as both the default and the current state, so IsInState
			// has a baseline before the first LateUpdate.
			DefaultStateID = CurrentAnimationStateID = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
			HiddenStateID = Animator.StringToHash("Base Layer.Hidden");
			LoadStateID = Animator.StringToHash("Base Layer.Load");
		}
		Ready = true;
		// The first request; initialLoad is still true, so the Hide that follows it reports an app
		// start.
		LoadLevel ("startup");
	}

	public void LoadLevel(string level)
	{
		LoadLevels (new List<string> () { level });
	}

	public void LoadLevels(List<string> levels)
	{
		foreach (var level in levels)
		{
			APPDebug.Log ("LoadLevels: " + level);
		}

		// Only the first request since the last Hide records a time, so the analytics duration
		// covers the whole chain of loads.
		if (StartTime == 0f)
		{
			StartTime = Time.realtimeSinceStartup;
		}

		// With "eventsystem" present, levelLoaded is left unchanged. For a list holding
		// "gff_hybrid_double_trouble" plus one other scene, the other scene's name is used; if
		// that name is the only entry, Find returns null.
		if (levels.Contains ("eventsystem"))
		{
			rebooting = true;
		}
		else if (levels.Contains ("gff_hybrid_double_trouble"))
		{
			levelLoaded = levels.Find (x => x != "gff_hybrid_double_trouble");
		}
		else
		{
			levelLoaded = "load_map";
		}

		// Assignment keeps the caller's list rather than a copy, so the later Clear in
		// DoLoadLevels or Update empties the caller's list too.
		LevelsToLoad = levels;

		if (useAnimation)
		{
			// In this mode Update waits for the animator to reach the Load state before it starts
			// loading.
			SetTrigger("Load");
		}
		else
		{
			LoadingUI.SetActive(true);
		}

		// The background stays black until DoLoadLevels has a sprite and turns it white.
		background.color = Color.black;
	}

	/// <summary>
	/// Adds every non-null on-demand prop, perk prop, sound and perk sound from the action's props;
	/// the HashSet drops references shared between cards.
	/// </summary>
	private void GetItemsToLoad(ActionBase a, ref HashSet<IOnDemandReference> items_to_load)
	{
		if (a.Props != null)
		{
			foreach (var key in a.Props.Keys)
			{
				Prop prop = a.Props[key];
				if(!prop.onDemandPropPrefab.IsNull)
				{
					items_to_load.Add(prop.onDemandPropPrefab);
				}
				if(!prop.onDemandPerkPropPrefab.IsNull)
				{
					items_to_load.Add(prop.onDemandPerkPropPrefab);
				}
				if(!prop.onDemandSoundEffect.IsNull)
				{
					items_to_load.Add(prop.onDemandSoundEffect);
				}
				if(!prop.onDemandPerkSoundEffect.IsNull)
				{
					items_to_load.Add(prop.onDemandPerkSoundEffect);
				}
			}                    
		}
	}

	private void GetItemsToLoad(Card c, ref HashSet<IOnDemandReference> items_to_load)
	{
		// The true argument includes components on inactive children.
		var actions = c.GetComponentsInChildren<ActionBase>(true);
		foreach (var a in actions)
		{
			GetItemsToLoad(a, ref items_to_load);
		}

		var effects = c.GetComponentsInChildren<CardEffectBase>(true);
		foreach (var e in effects)
		{
			if (!e.onDemandStatusEffectPrefab.IsNull)
			{
				items_to_load.Add(e.onDemandStatusEffectPrefab);
			}
		}
	}

	/// <summary>
	/// Collects the combatant's performer when it asks for preloading, then the effects, weapon and
	/// icon of each card prefab and of the limit-break card.
	/// </summary>
	private void GetItemsToLoad(Combatant c, ref HashSet<IOnDemandReference> items_to_load)
	{
		if (c.ShouldPreloadPerformer())
		{
			items_to_load.Add(c.performerParent);
		}

		foreach (var i in c.CardPrefabs)
		{
			var card = i.GetComponent<Card>();
			if (card)
			{
				GetItemsToLoad(card, ref items_to_load);

				if (!card.onDemandWeaponPrefab.IsNull)
				{
					items_to_load.Add(card.onDemandWeaponPrefab);
				}
				if (!card.OnDemandIconImage.IsNull)
				{
					items_to_load.Add(card.OnDemandIconImage);
				}
			}
		}

		if (c.LimitBreakCardPrefab)
		{
			var card = c.LimitBreakCardPrefab.GetComponent<Card>();
			if (card)
			{
				GetItemsToLoad(card, ref items_to_load);

				if (!card.onDemandWeaponPrefab.IsNull)
				{
					items_to_load.Add(card.onDemandWeaponPrefab);
				}
				if (!card.OnDemandIconImage.IsNull)
				{
					items_to_load.Add(card.OnDemandIconImage);
				}
			}
		}
	}

	/// <summary>
	/// Gathers a player archetype's performer, deck cards, weapon replacements, the cards behind
	/// limit-break and play-card abilities (card effects and weapon only, no icon), and any
	/// onboarding deck override.
	/// </summary>
	private void GetItemsToLoad(Archetype a, ref HashSet<IOnDemandReference> items_to_load)
	{
		if (a.combatantPrefab.ShouldPreloadPerformer())
		{
			items_to_load.Add(a.combatantPrefab.performerParent);
		}

		if (a.Deck != null)
		{
			foreach (var card in a.Deck)
			{
				GetItemsToLoad(card, ref items_to_load);

				if (!card.onDemandWeaponPrefab.IsNull)
				{
					items_to_load.Add(card.onDemandWeaponPrefab);
				}
				if (!card.OnDemandIconImage.IsNull)
				{
					items_to_load.Add(card.OnDemandIconImage);
				}
			}
		}

		foreach(var weaponReplacement in a.WeaponReplacements)
		{
			if(!weaponReplacement.onDemandBaseWeapon.IsNull)
			{
				items_to_load.Add (weaponReplacement.onDemandBaseWeapon);
			}

			if(!weaponReplacement.onDemandReplacementWeapon.IsNull)
			{
				items_to_load.Add (weaponReplacement.onDemandReplacementWeapon);
			}
		}

		foreach (var e in a.Abilities)
		{
			if (e.performerPrefab)
			{
				var perf = e.performerPrefab as ArchetypeAbilityLimitBreak;
				if (perf && perf.Card)
				{
					GetItemsToLoad(perf.Card, ref items_to_load);

					if (!perf.Card.onDemandWeaponPrefab.IsNull)
					{
						items_to_load.Add(perf.Card.onDemandWeaponPrefab);
					}
				}

				var perf_card = e.performerPrefab as ArchetypeAbilityPlayCard;
				if (perf_card && perf_card.Card)
				{
					GetItemsToLoad(perf_card.Card, ref items_to_load);

					if (!perf_card.Card.onDemandWeaponPrefab.IsNull)
					{
						items_to_load.Add(perf_card.Card.onDemandWeaponPrefab);
					}
				}
			}
		}

		// Onboarding
		Onboarding.IOverrideDeck overrideDeckStep =
			Singleton<OnboardingManager>.Instance.GetStep (typeof(Onboarding.IOverrideDeck)) as Onboarding.IOverrideDeck;

		if (overrideDeckStep != null)
		{
			// An active onboarding step can give the player a different deck, so its cards are
			// loaded as well.
			var deck = overrideDeckStep.GetPlayerDeck (a);

			foreach (var v in deck)
			{
				var card = v.GetComponent<Card> ();

				if (card)
				{
					GetItemsToLoad(card, ref items_to_load);

					if (!card.onDemandWeaponPrefab.IsNull)
					{
						items_to_load.Add (card.onDemandWeaponPrefab);
					}

					if (!card.OnDemandIconImage.IsNull)
					{
						items_to_load.Add (card.OnDemandIconImage);
					}
				}
			}
		}
	}

	/// <summary>
	/// Covers dungeon enemies and the player team, and adds the opposing team only in PVP.
	/// </summary>
	private void GetItemsToLoad(ref HashSet<IOnDemandReference> items_to_load)
	{
		foreach (var enemy in Singleton<DungeonFlow>.Instance.Dungeon.GetCombatantPrefabs())
		{
			GetItemsToLoad(enemy, ref items_to_load);
		}
		foreach (var member in Singleton<DungeonFlow>.Instance.PlayerTeam.Members)
		{
			if (member.Archetype)
			{
				GetItemsToLoad(member.Archetype, ref items_to_load);
			}
		}
		if (Singleton<DungeonFlow>.Instance.IsPVP())
		{
			foreach (var member in Singleton<DungeonFlow>.Instance.OpponentTeam.Members)
			{
				if (member.Archetype)
				{
					GetItemsToLoad (member.Archetype, ref items_to_load);
				}
			}
		}
	}

	private void SetupLoader(OnDemandReferenceLoader loader, IOnDemandReference item)
	{
		// The callback records the item under its GUID once loaded; items without a GUID are
		// loaded but never stored in the dictionary.
		loader.AddReference(item, () =>
			{
				if (item.GUID != null)
				{
					OnDemandReferences[item.GUID] = item;
				}
			});
	}

	/// <summary>
	/// Started only by Update; sets LoadingState to Loading before its first yield and ends in
	/// FinishedLoading or Failed.
	/// </summary>
	public IEnumerator DoLoadLevels()
	{
		System.GC.Collect();

		APPDebug.Log ("DoLoadLevels");

		LoadingState = ELoadingState.Loading;

		loadingGroup.SetActive(true);
		progressImage.fillAmount = 0.0f;

		// Change to empty scene to make sure we destroy previous levels
		SceneManager.LoadScene ("empty");
		APPDebug.Log ("Finished loading empty level");

		// Clear out the previous level's asset bundles
		foreach (var bundle in bundlesToUnload)
		{
			AssetBundleManager.UnloadAssetBundle (bundle, true);
			AssetBundleManager.UnloadAssetBundle (bundle, true);
		}

		bundlesToUnload.Clear ();

		// Set unity level background
		if (background.sprite == null)
		{
			// Hide clears the sprite in the non-animated path, so the sprite is loaded again on
			// the next pass.
			var background_sprite = Resources.Load<Sprite>("LS_LoadingScreen_New_01");
			APPDebug.Log ("Finished loading background sprite");
			background.sprite = background_sprite;
		}

		background.color = Color.white;

		// Each yield gives up the frame until Unity finishes freeing assets from the scenes just
		// dropped.
		var unload_op = Resources.UnloadUnusedAssets ();
		while (!unload_op.isDone)
		{
			APPDebug.Log ("In the process of unloading unused assets");
			yield return null;
		}

		APPDebug.Log ("Finished unloading unused assets");

		// Load new level
		int num_items_to_load = LevelsToLoad.Count;

		// Load combatants needed -- this is called first so that the loading screen progress
		// counts the combatants as part of the loading process
		bool should_load_combatants = LevelsToLoad.Contains("gff_hybrid_double_trouble");
		OnDemandReferenceLoader loader = null;
		OnDemandReferences.Clear();

		// Combatant references are loaded only for the dungeon level and only when DungeonFlow has
		// a dungeon; loader.Load starts the loading, and the wait loop below polls it.
		if (should_load_combatants)
		{
			if (Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.Dungeon != null)
			{
				HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
				GetItemsToLoad(ref items_to_load);

				loader = new OnDemandReferenceLoader();
				foreach (var item in items_to_load)
				{
					SetupLoader(loader, item);
				}

				loader.Load();
			}
		}
		else
		{
			// Unload enemies we don't need anymore
			if (Singleton<DungeonFlow>.Instance != null && Singleton<DungeonFlow>.Instance.Dungeon != null)
			{
				HashSet<IOnDemandReference> items_to_load = new HashSet<IOnDemandReference>();
				GetItemsToLoad(ref items_to_load);

				foreach (var item in items_to_load)
				{
					// Otherwise the same reference set, built from the current dungeon state, is
					// released so its assets can be freed below.
					item.Unload(true);
				}

				// Waits for the frame to end before asking Unity to free assets that are no longer
				// referenced.
				yield return new WaitForEndOfFrame();

				unload_op = Resources.UnloadUnusedAssets();
				while (!unload_op.isDone)
				{
					yield return null;
				}
			}

			OnDemandReferences.Clear();

			APPDebug.Log ("Finished unloading combatants");
		}

		// All the processing we do to load item references is finished this frame
		// so that we can preload levels that we have been told to in the background
		List<AssetBundleLoadOperation> level_downloads = new List<AssetBundleLoadOperation>();
		// Remote downloads start together here and run alongside the reference loader; their names
		// are kept so the next pass can unload them.
		foreach (var level in LevelsToLoad)
		{
			if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsRemoteBundle(level))
			{
				bundlesToUnload.Add(level.ToLower());
				level_downloads.Add (AssetBundleManager.DownloadAsync (level.ToLower ()));
			}
		}

		// Wait until here
		// have to wait for all level to download before actually loading levels
		bool downloading = false;
		// The connecting UI is shown only when there is data to download, and it is popped when
		// the wait loop ends or fails.
		if (AssetBundleManager.TotalDownloadSize > 0)
		{
			downloading = true;
			Singleton<ConnectingUI>.Instance.Push ();
		}

		bool failed = false;
		bool finished = true;
		do
		{
			// Each pass starts as finished; any pending loader or download clears the flag, and
			// any failure ends the coroutine.
			finished = true;
			// The loader is null when no combatants were requested or no dungeon existed.
			if (loader != null && !loader.HasLoaded)
			{
				finished = false;

				// Will return false immediately if there is a reference to load with a missing prefab or GUID
				if (!loader.Update ())
				{
					failed = true;
				}
			}
			
			foreach (var async_op in level_downloads)
			{
				if (!async_op.IsDone())
				{
					finished = false;
				}
				else if(!async_op.CompletedSuccessfully())
				{
					// A download that completed unsuccessfully fails the whole pass, even while
					// others are still running.
					failed = true;
				}
			}
			
			if(failed)
			{
                APPDebug.Log("Failed to load");
				if (downloading)
				{
					Singleton<ConnectingUI>.Instance.Pop();
				}
				LoadingState = ELoadingState.Failed;
				yield break;
			}
			
			if (!finished)
			{
				// No yield when everything is done, so the loop exits in the same frame.
				yield return null;
			}

		} while (!finished && !failed);

		if (downloading)
		{
			Singleton<ConnectingUI>.Instance.Pop();
		}
		
		// Load levels now that downloads are done.
		float progress = 0.0f;

		// Levels load one at a time in list order; remote levels come from their downloaded bundle
		// and the others from the build, additively.
		foreach (var level in LevelsToLoad)
		{
			if (ContentDownloader.Instance != null && ContentDownloader.Instance.IsRemoteBundle(level))
			{
				var async_op = AssetBundleManager.LoadLevelAsync (level.ToLower (), level, true);

				while (!async_op.IsDone())
				{
					// Progress counts whole levels. With 3 levels and the second one half loaded,
					// the fill is (1 + 0.5) / 3 = 0.5.
					progressImage.fillAmount = (progress + async_op.Progress) / num_items_to_load;

					yield return null;
				}
				
				if (async_op.CompletedSuccessfully ())
				{
					progress++;
				}
				else
				{
					APPDebug.Log("Failed to load: " + level);
					// LevelsToLoad is left as is here; Update clears it when it handles Failed.
					LoadingState = ELoadingState.Failed;
					yield break;
				}
			}
			else
			{
				var async_op = SceneManager.LoadSceneAsync (level, LoadSceneMode.Additive);
				
				while (!async_op.isDone)
				{
					progressImage.fillAmount = (progress + async_op.progress) / num_items_to_load;
					
					yield return null;
				}
				
				progress++;
			}

			progressImage.fillAmount = progress / num_items_to_load;
		}
		
		progressImage.fillAmount = 1.0f;
		
		// Emptying the list stops Update from starting another pass.
		LevelsToLoad.Clear();
		
		LoadingState = ELoadingState.FinishedLoading;
	}

	void LateUpdate()
	{
		if (useAnimation)
		{
			// Only the animated path needs the state hash, which IsInState reads on the next
			// Update.
			int stateHash = Animator.GetCurrentAnimatorStateInfo(DefaultLayer).fullPathHash;
			if (CurrentAnimationStateID != stateHash)
			{
				CurrentAnimationStateID = stateHash;
			}
		}
	}

	void Update()
	{
		if (LevelsToLoad.Count != 0)
		{
			// In animated mode, loading waits until the animator has settled in the Load state.
			if (!useAnimation || IsInState(LoadStateID))
			{
				// Retry starts only when there is no session or the session state machine reports
				// "LoggedIn". Loading and finished states are skipped, and StartCoroutine runs
				// DoLoadLevels up to its first yield, so only one pass runs at a time.
				if (LoadingState == ELoadingState.Inactive ||
					(LoadingState == ELoadingState.Retry && (Session.Instance == null || Session.Instance.GetComponent<StateMachine>().CurrentState == "LoggedIn")))
				{
					StartCoroutine(DoLoadLevels());
				}
			}
		}

		if (LoadingState == ELoadingState.FinishedLoading)
		{
			loadingGroup.SetActive(false);

			if (FrontEnd.Instance)
			{
				StartCoroutine(Hide());
			}
			else if (Game.Instance != null)
			{
				// If the "AmethystIntro" event is handled, the screen is shown and hidden without
				// connecting the scene or starting the game.
				var info = Singleton<OnboardingManager>.Instance.SendEvent("AmethystIntro");

				if (!info)
				{
					// Order matters: the scene is connected and the canvas shown before onboarding
					// hears "OnDungeonLoaded" and BeginGame starts play.
					Game.Instance.ConnectToScene();

					SetTrigger("Loaded");

					Game.Instance.MainCanvas.gameObject.SetActive(true);

					StartCoroutine(Hide());

					Singleton<OnboardingManager>.Instance.SendEvent("OnDungeonLoaded");

					BeginGame();
				}
				else
				{
					SetTrigger("Loaded");

					Game.Instance.MainCanvas.gameObject.SetActive(true);
					
					StartCoroutine(Hide());
				}
			}
			else
			{
				// load_map part of logged in state waits for events, so sleep_2 doesn't destroy anything on it's way past goto_login
				// so need a catch for that here
				if(Session.Instance.GetComponent<StateMachine>().CurrentState == "Resetting")
				{
					Session.Instance.DestroySessionObjects();
					StartCoroutine(Session.Instance.GetComponent<StateMachine>().SendEventNextFrame("Reset"));
				}
			}

			// Returning to Inactive lets the next LoadLevels request start a new pass.
			LoadingState = ELoadingState.Inactive;
		}
		else if (LoadingState == ELoadingState.Failed)
		{
			LoadingState = ELoadingState.Inactive;
			LevelsToLoad.Clear();
			// Failure drops the pending levels, returns to the "eventsystem" scene and tells the
			// session state machine "DownloadFailed".
			SceneManager.LoadScene("eventsystem");
			Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
		}
		else
		{
			if (LocalisationManager.Instance == null)
			{
				// Falls back to fixed text when no localisation manager exists yet.
				loadingText.text = "Loading...";
			}
			else
			{
				loadingText.text = "FE_LOADING".Localise();
			}
		}
	}

	public void BeginGame()
	{
		// DungeonFlow's state machine is sent "Initialised" before Game.StartGame is called.
		DungeonFlow.Instance.GetComponent<StateMachine>().SendEvent("Initialised");
		Game.Instance.StartGame();
	}

	IEnumerator Hide()
	{
		// Yield briefly to allow other event chains to start if they
		// need to before we disable the loading screen
		yield return new WaitForSeconds(0.1f);

		if (useAnimation)
		{
			SetTrigger("Hide");
		}
		else
		{
			background.sprite = null;
			LoadingUI.SetActive(false);

			AsyncOperation cleanup_op = Resources.UnloadUnusedAssets();
			while (!cleanup_op.isDone)
			{
				yield return null;
			}
		}

		// Analytics must run before StartTime is reset below. The first hide reports an app start,
		// a reboot reports the elapsed time, and other passes also send levelLoaded.
		if (initialLoad)
		{
			initialLoad = false;
			Analytics.OnAppStart ();
		}
		else if (rebooting)
		{
			Analytics.OnAppReboot (StartTime);
			rebooting = false;
		}
		else
		{
			Analytics.OnAppLoadLevel (StartTime, levelLoaded);
		}

		if (FrontEnd.Instance)
		{
			if (Session.Instance.Player.HasCompletedOnboardingStep (FrontEnd.Instance.authenticationPrerequisiteStep))
			{
				FrontEnd.Instance.ReadyToAuthenticate = true;
			}

			SubscriptionsManager.Instance.ShowSubscriptionIfNeeded ();

			// The session flag makes "SessionStart" go to onboarding only once per session.
			if (!Session.Instance.HasSentSessionStartEvent) 
			{
				Session.Instance.HasSentSessionStartEvent = true;
				Singleton<OnboardingManager>.Instance.SendEvent ("SessionStart");
			}

			DailyLogin.Instance.ShowDailyLoginCalendarIfNeeded ();
		}

		StartTime = 0.0f;

		System.GC.Collect();
	}

	private void SetTrigger(string trigger)
	{
		// Without an Animator, triggers are silently ignored.
		if (Animator)
		{
			Animator.SetTrigger(trigger);
		}
	}

	#region Animation Helpers
	/// <summary>
	/// Return true if we're in the given state (could be either trantioning to or from it)
	/// </summary>
	public virtual bool IsInState(int state)
	{
		// Returns true only when the recorded state hash matches and the default layer is not
		// mid-transition; it returns false when there is no Animator.
		if (Animator && CurrentAnimationStateID == state && !Animator.IsInTransition(DefaultLayer))
		{
			return true;
		}
		return false;
	}
    
	public virtual bool IsHidden()
	{
		// True once the animator has settled in the "Base Layer.Hidden" state.
		return IsInState(HiddenStateID);
	}
	#endregion
}
