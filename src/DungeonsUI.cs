/*
 * Runs the front-end dungeon screen. It lists the dungeons of one sequence at one difficulty,
 * switches to a team-choice view, and starts a battle, an auto battle or an instant raid.
 * Assigning DungeonSequence is the main entry point: it clamps the shared difficulty on
 * DungeonFlow, rebuilds the list and assigns Dungeon, whose setter updates the stamina cost, the
 * battle button state and the scene name. Start registers a predicate for most widgets with an
 * ActivationController, and those predicates are re-evaluated every frame. Update fades the list
 * or team canvas in once every queued graphic reports ready. Battles and raids go through
 * DoChecksAndEnterBattle, which checks the team and stamina before running the supplied action.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Newtonsoft.Json.Linq;

public class DungeonsUI : MonoBehaviour
{
	/// <summary>
	/// Root panel toggled by ShouldDisplay through the activation controller; ShouldDisplay also
	/// zeroes its CanvasGroup alpha and sets its UIShowHide to Hidden while progress events or the
	/// letterbox are showing.
	/// </summary>
	public GameObject ui;

	public Button backButton;
	public Button dimmerButton;
	
	/// <summary>
	/// OpenDifficultyTab resets the scale of every Button under this container before enlarging the
	/// chosen tab.
	/// </summary>
	public GameObject dungeonDifficultyButtonContainer;
	/// <summary>
	/// The three tab objects are scaled by OpenDifficultyTab and desaturated by
	/// OnStateMachineStateChange; epicButton may also carry a DungeonDifficultyButton whose Lock
	/// object is shown for locked sequences.
	/// </summary>
	public GameObject normalButton;
	public GameObject eliteButton;
	public GameObject epicButton;

	/// <summary>
	/// Re-initialised for the chosen dungeon each time Battle opens the team window.
	/// </summary>
	public CampaignNodeUI selectedDungeonInfo;
	/// <summary>
	/// Must carry a CanvasGroup, because Awake reads it into chooseTeamCanvas.
	/// </summary>
	public GameObject chooseTeamItems;
	public Button battleButton;
	
	/// <summary>
	/// Greyed out every frame while auto battle or raiding is unavailable, using the same checks
	/// the tap handlers use.
	/// </summary>
	public UIDesaturate autoPlayDesaturate;
	public UIDesaturate raidDesaturate;

	public TextMeshProUGUI dungeonSequenceTitle;
	public GameObject dungeonScrollRect;
	public TextMeshProUGUI stamina;
	/// <summary>
	/// Its children are destroyed and recreated from dungeonInfoPrefab by RefreshDungeonList, and
	/// Start widens its LayoutGroup padding to suit the canvas width.
	/// </summary>
	public GameObject dungeonList;
	public GameObject dungeonInfoPrefab;
	public GameObject lore;
	public TextMeshProUGUI loreText;
	public Color staminaTextColor;
	public TextMeshProUGUI raidKeysText;
	public GameObject rewardsReceivedPrefab;
	public GameObject rewardsHeroPrefab;
	public GameObject objectivesScreenPrefab;
	/// <summary>
	/// Handed to the team order window's Show call when the team view opens.
	/// </summary>
	public RectTransform TeamOrderLayout;

	public Button moreLootButton;
	public TextMeshProUGUI moreLootUntil;
	public GameObject bonusLootOn;

	public Image mentorIcon;
	public Image amethystIcon;
	public Image headerIcon;

	public Sprite normalDungeonHeader;
	public Sprite eliteDungeonHeader;
	public Sprite epicDungeonHeader;
	public Sprite amethystDungeonHeader;

	/// <summary>
	/// Both canvases are faded by Update; only the one for the current view (list or team choice)
	/// moves toward the target alpha.
	/// </summary>
	public CanvasGroup dungeonsListCanvas;
	public CanvasGroup chooseTeamCanvas;
	
	/// <summary>
	/// Items whose graphics are still loading; CampaignNodeUI.Initialise fills it through a ref
	/// argument and Update drains it, holding the visible canvas at alpha 0 until it is empty.
	/// </summary>
	List<IOnDemandDisplayStatus> waitingForGraphics;

	/// <summary>
	/// Multiplies Time.deltaTime in the fade Lerp; for example, 5 at 60 fps closes about 8% of the
	/// remaining alpha gap per frame (5/60 ≈ 0.083).
	/// </summary>
	public float fadeTransitionSpeed;

	/// <summary>
	/// Pairs objects with visibility predicates; entries are added in Start and evaluated in Update
	/// and on every state change.
	/// </summary>
	private ActivationController activation = new ActivationController();
	private List<GameObject> weaknesses = new List<GameObject>();
	/// <summary>
	/// Backing fields for the Dungeon and DungeonSequence properties, whose setters do the refresh
	/// work; assigning the fields directly would skip it.
	/// </summary>
	private DungeonBase dungeon = null;
	private DungeonSequence dungeonSequence = null;

	/// <summary>
	/// Set by OnTapAutoBattle; StartBattle uses it only while CanAutoBattle still holds.
	/// </summary>
	public bool WantsToAutoBattle = false;

	public TextMeshProUGUI eventEndsText;

	//We can use this if we want to setup an initial tab state before we open the dungeon tab
	public DungeonBase.EDungeonDifficulty? ForceDifficultyNextOpen = null;

	/// <summary>
	/// Shown only while the team window is open and the UnlockMoreLootButton onboarding step is
	/// done.
	/// </summary>
	public Button infoButton;

	/// <summary>
	/// With the team window open, quest and inventory inactive, and the onboarding step done, only
	/// the team window closes and the list stays. Otherwise the map location zooms out and the
	/// whole screen closes.
	/// </summary>
	public void Back()
	{
		// Until CanChooseDungeon is completed, Back always takes the full-close branch, even with
		// the team window open.
		bool onboarding_back_allowed = Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanChooseDungeon");

		//It should not revert to the quest or inventory UI
		if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && 
		   Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && 
		   Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" &&
		   onboarding_back_allowed)
		{
			Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
		}
		else
		{
			// Sequences under a Challenges component zoom out the Gauntlet map location; other
			// sequences find their map pin by matching dungeonSequenceName.
			if (DungeonSequence != null)
			{
				if(DungeonSequence.GetComponentInParent<Challenges>() != null)
				{
					MapLocation map_location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
					if(map_location != null)
					{
						map_location.ZoomOut(false);
					}
				}
				else
				{
					//Deactivate the map pin
					foreach(DungeonSequenceLocation dsl in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
					{
						if(dsl && dsl.dungeonSequence && dsl.dungeonSequence.dungeonSequenceName == this.DungeonSequence.dungeonSequenceName)
						{
							dsl.ZoomOut(false);
						}
					}
				}
			}

			// Invoke looks the method up by name, so this string must stay in step with Close;
			// Close runs a quarter second after the zoom-out calls.
			Invoke("Close", 0.25f);
		}
	}

	// Use this for initialization
	void Awake()
  {
		// Created in Awake so the list exists before Start and the first Update; chooseTeamCanvas
		// is also overwritten here from chooseTeamItems.
		waitingForGraphics = new List<IOnDemandDisplayStatus>();
		chooseTeamCanvas = chooseTeamItems.GetComponent<CanvasGroup>();
	}

	void Start()
	{
		// The back and dimmer buttons share one handler.
		backButton.onClick.AddListener (() => { Back();});
		dimmerButton.onClick.AddListener (() => { Back();});

    // Most predicates depend on whether the team order window is open, so list widgets and team
    // widgets swap as soon as it opens or closes.
    activation.Add(ui, () => ShouldDisplay(), true);
    activation.Add(eventEndsText.gameObject, () => DungeonSequence && DungeonSequence.IsChallengeDungeonSequence, false);
    activation.Add(battleButton.gameObject, () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(), false); 
    activation.Add(chooseTeamItems.gameObject, () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(), false);
    activation.Add(dungeonScrollRect, () => !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanChooseDungeon"), false);
    activation.Add(lore, () => !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(), false);
    activation.Add(dungeonDifficultyButtonContainer.gameObject, () => !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen(), false);
    activation.Add(moreLootButton.gameObject, () => CanShowBonusLootButton(), false);
    // This countdown shows while the video cooldown is still running and premium time is off; it
    // complements moreLootButton, which needs the cooldown at or below zero.
    activation.Add(moreLootUntil.transform.parent.gameObject, () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && 
				Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("UnlockMoreLootButton") &&
				Singleton<Session>.Instance.Player.SecondsToIncentivisedVideo > 0 &&
				!Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled(), false);
    activation.Add(bonusLootOn, () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled(), false);
    activation.Add(amethystIcon.gameObject, () => IsAmethysDungeon(), false);
    activation.Add(mentorIcon.gameObject, () => !IsAmethysDungeon(), false);
    activation.Add(infoButton.gameObject, () => Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() &&
				Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("UnlockMoreLootButton"), false);


		// Shifts both sides of the list padding by half the canvas width beyond 2048. For example,
		// a 2436-wide canvas adds (2436-2048)/2 = 194 to each side, and an 1800-wide canvas adds
		// -124; the int cast truncates toward zero.
		LayoutGroup layout = dungeonList.GetComponent<LayoutGroup>();
		if(layout)
		{
			RectTransform canvasRectTransform = Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform;
			int dif = (int)((canvasRectTransform.rect.width - 2048f) / 2f);
			layout.padding.left += dif;
			layout.padding.right += dif;
		}			
	}

  /// <summary>
  /// False when no sequence is set; the first operand uses Unity's object-to-bool test.
  /// </summary>
  bool IsAmethysDungeon()
  {
		return DungeonSequence && DungeonSequence.amethystSequence;
  }

  /// <summary>
  /// Premium time hides the button outright. Otherwise it needs the ad integration singleton
  /// present and initialised, the team window open, the onboarding step done and the video cooldown
  /// finished.
  /// </summary>
  bool CanShowBonusLootButton()
  {
		if (Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled())
			return false;

		bool isFuseSDKInitialized = Singleton<FuseIntegration>.Instance && Singleton<FuseIntegration>.Instance.Initialised; 
		if (isFuseSDKInitialized && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen () &&
			Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted ("UnlockMoreLootButton") &&
			Singleton<Session>.Instance.Player.SecondsToIncentivisedVideo <= 0) {
			return true;
		}

		return false;
  }

	public void OpenNormalDungeons()
	{
		OpenDifficultyTab(DungeonBase.EDungeonDifficulty.NORMAL);
	}

	public void OpenEliteDungeons()
	{
		OpenDifficultyTab(DungeonBase.EDungeonDifficulty.ELITE);
	}

	public void OpenEpicDungeons()
	{
		OpenDifficultyTab(DungeonBase.EDungeonDifficulty.EPIC);
	}

	/// <summary>
	/// Enum.GetValues returns values in ascending order, so the last open edition wins; a locked
	/// top difficulty is skipped, and only the sequence's first dungeon is tested. For example,
	/// with NORMAL and ELITE open and EPIC locked, the result is ELITE; if nothing is open, it
	/// stays NORMAL.
	/// </summary>
	DungeonBase.EDungeonDifficulty HighestDifficultyAvailable()
	{
		var highestAvailable = DungeonBase.EDungeonDifficulty.NORMAL;
		var allEditions = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
		var highestDifficulty = allEditions.Max();

		foreach(var edition in allEditions)
		{
			if(dungeonSequence.lockHighestDifficulty && edition == highestDifficulty)
			{
				continue;
			}

			if(Singleton<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons.First(), edition))
			{
				highestAvailable = edition;
			}
		}

		return highestAvailable;
	}

	/// <summary>
	/// Rejects the locked top difficulty and closed tabs with a message box, leaving the current
	/// difficulty untouched; otherwise it switches difficulty, rebuilds the list, scrolls and
	/// highlights the tab.
	/// </summary>
	public void OpenDifficultyTab(DungeonBase.EDungeonDifficulty difficulty)
	{
		var allEditions = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
		var highestDifficulty = allEditions.Max();

		//The locked highest difficulty is not available yet
		if(dungeonSequence.lockHighestDifficulty && difficulty == highestDifficulty)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("LOCATION_NAME_COMING_SOON"), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		//Ignore attempts to open a tab that is locked
		if( !Singleton<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons.First(), difficulty) )
		{
			// Builds the key from the enum name; for example, ELITE gives DC_ELITE_LOCKED.
			var locKey = string.Format("DC_{0}_LOCKED", difficulty.ToString().ToUpperInvariant());
			Singleton<MessageBoxManager>.Instance.Enqueue(locKey.Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK") , MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		// Must be set before RefreshDungeonList, which reads it for the title, the header sprite
		// and node setup.
		Singleton<DungeonFlow>.Instance.Difficulty = difficulty;

		//Cache the scroll position
		float scrollPosition = dungeonScrollRect.GetComponent<ScrollRect>().horizontalNormalizedPosition;

		RefreshDungeonList();

		// The loop keeps the highest index with at least one star, then steps one past it. For
		// example, with 10 dungeons starred through index 4, the value becomes 5 and the scroll
		// becomes 5/9 ≈ 0.56; if no dungeon or only index 0 is starred, the scroll is 0.
		int firstStarredDungeon = 0;
		for (int i = 0; i < dungeonSequence.dungeons.Count; i++)
		{
		  if (Singleton<Session>.Instance.Player.HasOneStarredDungeon(dungeonSequence.dungeons[i], Singleton<DungeonFlow>.Instance.Difficulty))
		  {
			firstStarredDungeon = i;
		  }
		}
		if (firstStarredDungeon > 0)
		  firstStarredDungeon++;
		// Taking the minimum with the cached position keeps the list from jumping further right
		// than where the player had scrolled.
		float scrollValue = Mathf.Clamp01((float)firstStarredDungeon / (float)(dungeonSequence.dungeons.Count - 1));

		//Set the scroll position to the lowest between cached value and new
		dungeonScrollRect.GetComponent<ScrollRect>().horizontalNormalizedPosition = Mathf.Min(scrollPosition, scrollValue);

		// Every tab goes back to scale 1 before the chosen one is set to 1.3, so only one tab is
		// ever enlarged.
		var buttons = dungeonDifficultyButtonContainer.GetComponentsInChildren<Button>();
		foreach(var button in buttons)
		{
			button.transform.localScale = Vector3.one;
		}

		//Enlarge the clicked button
		var scale = new Vector3(1.3f, 1.3f);
		switch (difficulty)
		{
		case DungeonBase.EDungeonDifficulty.NORMAL:
			normalButton.transform.localScale = scale;
			break;

		case DungeonBase.EDungeonDifficulty.ELITE:
			eliteButton.transform.localScale = scale;
			break;

		case DungeonBase.EDungeonDifficulty.EPIC:
			epicButton.transform.localScale = scale;
			break;

		default:
			break;
		}
	}

	/// <summary>
	/// Needs a complete team, the CanAutoBattle onboarding step, an open dungeon, and the one-star
	/// mark for the current difficulty: ONE for normal, ELITE_ONE for elite, EPIC_ONE for epic.
	/// </summary>
	public bool CanAutoBattle()
	{
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			return false;

		if (!Singleton<Onboarding.OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
			return false;

		if (Dungeon != null)
		{
			DungeonManager.EDungeonStars stars = DungeonManager.EDungeonStars.ONE;
			switch (Singleton<DungeonFlow>.Instance.Difficulty)
			{
				case DungeonBase.EDungeonDifficulty.NORMAL:
					stars = DungeonManager.EDungeonStars.ONE;
					break;
				case DungeonBase.EDungeonDifficulty.ELITE:
					stars = DungeonManager.EDungeonStars.ELITE_ONE;
					break;
				case DungeonBase.EDungeonDifficulty.EPIC:
					stars = DungeonManager.EDungeonStars.EPIC_ONE;
					break;
			}
			return Singleton<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && Singleton<Session>.Instance.Player.HasDungeonStar(Dungeon, stars);
		}
		else
			return false;
	}

	/// <summary>
	/// Returns string.Empty when raiding is allowed, otherwise a localisation key; callers compare
	/// against string.Empty and localise the key for the message box. Checks run in order: team,
	/// then three stars at the current difficulty, then raid keys.
	/// </summary>
	private string CanRaid()
	{
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
			return "DC_TEAM_INCOMPLETE";

		if (Dungeon != null)
		{
			if (Singleton<DungeonManager>.Instance.IsDungeonOpen(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty) && Singleton<Session>.Instance.Player.HasThreeStarredDungeon(Dungeon, Singleton<DungeonFlow>.Instance.Difficulty))
			{
				if (Singleton<Session>.Instance.Player.RaidKeys > 0)
					return string.Empty;
				else
					return "DC_RAIDING_NO_TICKET";
			}
			else
				return "DC_RAIDING_LOCKED";
		}
		else
			return "DC_RAIDING_LOCKED";
	}

	/// <summary>
	/// Apart from returning the verdict, this has a side effect: while progress events show or the
	/// letterbox is not fully off, the panel is forced to alpha 0 and Hidden, so it starts from
	/// hidden when those clear.
	/// </summary>
	public bool ShouldDisplay()
	{
		if (GetComponent<StateMachine>().CurrentState == "Active")
		{
			if ((CardOpeningUI.IsActive() == false) && (Singleton<ProgressEvents>.Instance.IsShowing() == false) && Singleton<LetterBox>.Instance.IsFullyOff() && Singleton<TavernUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
				return true;
		}
		if (Singleton<ProgressEvents>.Instance.IsShowing() || (Singleton<LetterBox>.Instance.IsFullyOff() == false))
		{
			ui.GetComponent<CanvasGroup> ().alpha = 0;
			ui.GetComponent<UIShowHide> ().SetState (UIShowHide.EState.Hidden);
		}
		return false;
	}

	void Update()
	{
		// Iterating backwards lets RemoveAt drop ready items without skipping the element that
		// shifts into the removed slot.
		for(int i = waitingForGraphics.Count - 1; i >= 0; i--)
		{
			if(waitingForGraphics[i].isReadyToDisplay)
			{
				waitingForGraphics.RemoveAt(i);
			}
		}

		// The target is 1 only when every queued graphic is ready; the Lerp below then eases
		// toward it frame by frame.
		float targetAlpha = waitingForGraphics.Count == 0 ? 1 : 0;

		if(Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			chooseTeamCanvas.alpha = Mathf.Lerp(chooseTeamCanvas.alpha, targetAlpha, Time.deltaTime * fadeTransitionSpeed);
		}
		else
		{
			dungeonsListCanvas.alpha = Mathf.Lerp(dungeonsListCanvas.alpha, targetAlpha, Time.deltaTime * fadeTransitionSpeed);
		}

		bool oldScrollRectState = dungeonScrollRect.activeSelf;
		// Applies every registered predicate; the desaturation and text updates below run each
		// frame whether or not the panel is visible.
		activation.Update();

		if(autoPlayDesaturate)
		{
			autoPlayDesaturate.SetDesaturation( CanAutoBattle() ? 0.0f : 1.0f );
		}

		if(raidDesaturate)
		{
			raidDesaturate.SetDesaturation( CanRaid() == string.Empty ? 0.0f : 1.0f );
		}

		if(ui.activeInHierarchy)
		{
			// Shows the key count with an x prefix, for example x3.
			raidKeysText.text = string.Format("x{0}", Singleton<Session>.Instance.Player.RaidKeys);


			// The {0:c} placeholder uses TimeSpan's constant format; for example, 3725 seconds
			// renders as 01:02:05.
			var seconds = new TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToIncentivisedVideo);
			moreLootUntil.text = string.Format("More Loot: {0:c}".Localise("DC_MORE_LOOT_UNTIL"), seconds);
		}

		// A value of -1 is treated as no challenge countdown, and the event text is then left as
		// it was.
		if (Singleton<Challenges>.Instance != null && Singleton<Challenges>.Instance.SecondsToChallengeEnd != -1)
		{	
			var time_span = new TimeSpan (0, 0, Singleton<Challenges>.Instance.SecondsToChallengeEnd);
			eventEndsText.text = string.Format(StringExtension.Localise("GW_EVENT_ENDS_IN"), RealtimeManager.TimeSpanToString (time_span));
		}
	}

	/// <summary>
	/// Sends Deactivate to the state machine, closes the team window and resets the shared
	/// difficulty to NORMAL, so the next open starts from normal unless ForceDifficultyNextOpen or
	/// the tab logic picks another.
	/// </summary>
	public void Close()
	{
		GetComponent<StateMachine>().SendEvent("Deactivate");

		Singleton<FrontEnd>.Instance.teamOrderWindow.Close();

		//Reset fo default
		Singleton<DungeonFlow>.Instance.Difficulty = DungeonBase.EDungeonDifficulty.NORMAL;
	}

	/// <summary>
	/// Steps through DungeonManager's list by index and assigns through the property so the full
	/// refresh runs.
	/// </summary>
	public void PreviousDungeonSequence()
	{
		int index = Singleton<DungeonManager>.Instance.dungeonSequences.IndexOf(dungeonSequence);
		DungeonSequence = Singleton<DungeonManager>.Instance.dungeonSequences[index - 1];
	}

	public void NextDungeonSequence()
	{
		int index = Singleton<DungeonManager>.Instance.dungeonSequences.IndexOf(dungeonSequence);
		DungeonSequence = Singleton<DungeonManager>.Instance.dungeonSequences[index + 1];
	}

	/// <summary>
	/// The setter clamps difficulty, records the visit, rebuilds the list, stores the sequence on
	/// FrontEnd, selects its current dungeon and resets the scroll; dungeonSequence must be
	/// assigned first because every later step reads it.
	/// </summary>
	public DungeonSequence DungeonSequence
	{
		get
		{
			return dungeonSequence;
		}
		set
		{
			dungeonSequence = value;

			//Step the difficulty down while it is not open for this sequence
			foreach(DungeonBase.EDungeonDifficulty dd in Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>().Reverse())
			{
				// Walks difficulties from highest to lowest; each time the current difficulty
				// matches and is closed for the first dungeon, it is decremented, and the next,
				// lower pass re-checks it. For example, EPIC with only NORMAL open steps EPIC to
				// ELITE to NORMAL. Decrementing subtracts one from the enum's underlying value.
				if(Singleton<DungeonFlow>.Instance.Difficulty == dd &&
					Singleton<DungeonManager>.Instance.IsDungeonOpen(dungeonSequence.dungeons[0], Singleton<DungeonFlow>.Instance.Difficulty) == false)
				{
					Singleton<DungeonFlow>.Instance.Difficulty--;
				}
			}

			Singleton<Session>.Instance.Player.OnLocationVisited(value);

			int dungeonIndex = 0;
			loreText.text = dungeonSequence.loreTag.Localise ();

			// The list is rebuilt before the star scan and before Dungeon is assigned, using the
			// difficulty the loop above settled on.
			RefreshDungeonList();

			int firstStarredDungeon = 0;
			for(int i = 0; i < dungeonSequence.dungeons.Count; i++)
			{
				if(Singleton<Session>.Instance.Player.HasOneStarredDungeon(dungeonSequence.dungeons[i], Singleton<DungeonFlow>.Instance.Difficulty))
				{
					firstStarredDungeon = i;
				}
			}
			if(firstStarredDungeon > 0)
				firstStarredDungeon++;

			// FrontEnd keeps this sequence, and OnStateMachineStateChange reopens it on the next
			// activation.
			Singleton<FrontEnd>.Instance.DungeonSequence = value;
			// The Dungeon setter reads dungeonSequence for the stamina cost and scene name, so
			// this line has to follow the field assignment above.
			Dungeon = dungeonSequence.CurrentDungeon;

      // Same star-based scroll as OpenDifficultyTab, but applied directly, without the minimum
      // against the previous position.
      float scrollValue = Mathf.Clamp01((float)firstStarredDungeon / (float)(dungeonSequence.dungeons.Count - 1));
			dungeonScrollRect.GetComponent<ScrollRect>().horizontalNormalizedPosition = scrollValue;
		}
	}
	
	/// <summary>
	/// Destroy is deferred until the end of the frame, so old nodes still sit under dungeonList
	/// while the new ones are added. Setting alpha to 0 at the end lets Update fade the list back
	/// in once the new nodes' graphics are ready.
	/// </summary>
	void RefreshDungeonList()
	{
		foreach(Transform child in dungeonList.transform)
		{
			Destroy(child.gameObject);
		}

		// The title gets a localised suffix for elite and epic; normal shows the bare sequence
		// name.
		dungeonSequenceTitle.text = dungeonSequence.dungeonSequenceName.Localise();
		if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
		{
			dungeonSequenceTitle.text += " - " + "DC_ELITE".Localise();
		}
		else if (Singleton<DungeonFlow>.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
		{
			dungeonSequenceTitle.text += " - " + "DC_EPIC".Localise();
		}
		
		
		Card.ECardElement dominantElement = dungeonSequence.GetDominantElement();
    // Cleared before the nodes are initialised, because each Initialise call may add pending
    // graphics to this list.
    waitingForGraphics.Clear();

		for(int i = 0; i < dungeonSequence.dungeons.Count; i++)
		{
			GameObject ui = Instantiate(dungeonInfoPrefab);
			CampaignNodeUI script = ui.GetComponent<CampaignNodeUI>();

      script.Initialise(dungeonSequence, dungeonSequence.dungeons[i], dominantElement, false, ref waitingForGraphics);

			// Passing false keeps the prefab's local layout values, so the LayoutGroup positions
			// each node.
			ui.transform.SetParent(dungeonList.transform, false);
		}
		
		// Amethyst sequences always use their own header, whatever the difficulty.
		if (IsAmethysDungeon()) {
			headerIcon.sprite = amethystDungeonHeader;
		} else {
			headerIcon.sprite = GetDungeonHeaderSprite (Singleton<DungeonFlow>.Instance.Difficulty);
		}

		dungeonsListCanvas.alpha = 0;
  }

  /// <summary>
  /// Returns null for any difficulty other than the three handled.
  /// </summary>
  public Sprite GetDungeonHeaderSprite(DungeonBase.EDungeonDifficulty difficulty){
		switch(difficulty)
		{
		case DungeonBase.EDungeonDifficulty.NORMAL:
			return normalDungeonHeader;
		case DungeonBase.EDungeonDifficulty.ELITE:
			return eliteDungeonHeader;
		case DungeonBase.EDungeonDifficulty.EPIC:
			return epicDungeonHeader;
		default:
			return null;
		}
	}

	/// <summary>
	/// The setter dereferences both the value and dungeonSequence, so neither may be null. A
	/// dungeon's overrideStaminaCost replaces the sequence's per-difficulty cost; for example, a
	/// sequence cost of 6 with an override of 3 displays 3.
	/// </summary>
	public DungeonBase Dungeon
	{
		get
		{
			return dungeon;
		}

		set
		{
			dungeon = value;

			int cost = dungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
			if (dungeon.overrideStaminaCost) {
				cost = dungeon.staminaCost;
			}
			stamina.text = cost.ToString();

			// A closed dungeon gets the shared desaturation material, a non-interactable battle
			// button and a disabled pulse; an open one has all three restored.
			if (Singleton<DungeonManager>.Instance.IsDungeonOpen(dungeon, Singleton<DungeonFlow>.Instance.Difficulty) == false)
			{
				battleButton.GetComponent<Image>().material = Globals.UIDesaturationMaterial;
				battleButton.interactable = false;
				if(battleButton.GetComponent<UIPulse>() != null)
					battleButton.GetComponent<UIPulse>().enabled = false;
			}
			else
			{
				battleButton.GetComponent<Image>().material = null;
				battleButton.interactable = true;
				if(battleButton.GetComponent<UIPulse>() != null)
					battleButton.GetComponent<UIPulse>().enabled = true;
			}


			// The dungeon's own scene is used only when overrideScene is set; otherwise the
			// sequence scene is used.
			Singleton<DungeonFlow>.Instance.SceneName = Dungeon.overrideScene ? Dungeon.sceneName : dungeonSequence.sceneName;
		}
	}

	/// <summary>
	/// Refreshes activation first, then handles entry to Active and the Active to Inactive exit;
	/// other transitions only get the activation refresh.
	/// </summary>
	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		activation.Update();
		if (change.To == "Active")
		{
			if(change.From == "Inactive")
			{
				// The enter event is logged only when coming from Inactive, not on other
				// transitions into Active.
				Analytics.OnNavAction("campaign", "main_area", "enter");
			}

			// The pulse component is added once and reused; the Dungeon setter toggles it later.
			if (battleButton.GetComponent<UIPulse>() == null)
				battleButton.gameObject.AddComponent<UIPulse>();

			// Falls back to the first sequence in DungeonManager when FrontEnd has none stored.
			if (Singleton<FrontEnd>.Instance.DungeonSequence == null)
				DungeonSequence = Singleton<DungeonManager>.Instance.dungeonSequences[0];
			else
				DungeonSequence = Singleton<FrontEnd>.Instance.DungeonSequence;

			//Diff tabs
			var allEditions = Enum.GetValues(typeof(DungeonBase.EDungeonDifficulty)).Cast<DungeonBase.EDungeonDifficulty>();
			var highestDifficulty = allEditions.Max();
			var pickAxeButton = epicButton.GetComponent<DungeonDifficultyButton>();

			// Editions are visited in ascending order and each open one rewrites all three tabs,
			// so the final state matches the highest open edition. For example, with NORMAL and
			// ELITE open, normal and elite end clear and epic grey. If none is open, the tabs keep
			// their earlier desaturation.
			foreach(var edition in allEditions)
			{
				if(Singleton<DungeonManager>.Instance.IsDungeonOpen(DungeonSequence.dungeons.First(), edition))
				{
					switch(edition)
					{
						case DungeonBase.EDungeonDifficulty.NORMAL:
						normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
						epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1f);
						break;

						case DungeonBase.EDungeonDifficulty.ELITE:
						normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1);
						break;

						case DungeonBase.EDungeonDifficulty.EPIC:
						normalButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						eliteButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(0.0f);
						break;
					}
				}
			}

			// A tab is opened only while QuestUI exists and is inactive; ForceDifficultyNextOpen
			// is cleared below in every case, so it applies to at most one activation.
			if(Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.SM.CurrentState == "Inactive" )
			{
				if(ForceDifficultyNextOpen != null)
				{
					OpenDifficultyTab(ForceDifficultyNextOpen.Value);
				}
				else
				{
					OpenDifficultyTab(HighestDifficultyAvailable());
				}
			}

			ForceDifficultyNextOpen = null;

			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("OpenDungeonScreen");

			if (pickAxeButton)
			{
				//Only show the lock if the dungeon sequence should be locked
        pickAxeButton.Lock.SetActive(DungeonSequence.lockHighestDifficulty);
			}

			// A locked top difficulty stays greyed out even when the loop above cleared it.
			if(DungeonSequence.lockHighestDifficulty)
			{
				epicButton.GetComponentInChildren<UIDesaturate>().SetDesaturation(1.0f);
			}
		}
		else if (change.To == "Inactive" && change.From == "Active")
		{
			Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("CloseDungeonScreen");
			// RemoveAllListeners clears only runtime-added onClick listeners; listeners set in the
			// inspector remain.
			battleButton.onClick.RemoveAllListeners();
		}
	}
	
	/// <summary>
	/// Both methods relay the event to FrontEnd's dungeons object.
	/// </summary>
	void Appeared()
	{
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Appeared");
	}

	void Disappeared()
	{
		Singleton<FrontEnd>.Instance.dungeons.SendEvent("Disappeared");
	}
	
	/// <summary>
	/// Builds the text for the more-stamina dialog, which receives this method as a delegate. For
	/// example, Max 20, Stamina 15, 120 s to the next point and a 300 s refill time give 4 points
	/// after the subtraction, a first view of 00:02:00 and a full refill of 120 + 1200 = 1320 s
	/// (00:22:00).
	/// </summary>
	string NeedMoreStaminaString()
	{
		//Sub one so the function returns the cost to refull rather than the next point
		TimeSpan firstView = new TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToMoreStamina);
		int pointsToRefill = Singleton<Session>.Instance.Player.MaxStamina - Singleton<Session>.Instance.Player.Stamina;
		pointsToRefill -= 1;
		if(pointsToRefill < 0)
		{
			pointsToRefill = 0;
		}
		TimeSpan fullRefillTime = new TimeSpan(0, 0, Singleton<Session>.Instance.Player.SecondsToMoreStamina + Singleton<Session>.Instance.Player.staminaPointRefillTime * pointsToRefill);
		return string.Format("DC_BUY_MORE_KEYS".Localise(), Singleton<Session>.Instance.Player.staminaRefillCost, firstView, fullRefillTime);

	}



	/// <summary>
	/// Because &amp;&amp; binds tighter than ||, Default mode defers to the sequence's singlePlayer
	/// flag and SinglePlayer mode forces it; any other mode counts as multiplayer. Dungeon must be
	/// non-null.
	/// </summary>
	bool SinglePlayer
	{
		get
		{
			return (Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.Default && dungeonSequence.singlePlayer || Dungeon.multiplayerMode == DungeonBase.MultiplayerMode.SinglePlayer);
		}
	}

	/// <summary>
	/// The team order is saved before the stamina checks, so it persists even if entry is refused.
	/// A cost above MaxStamina can never be met and is refused at once. Otherwise the action runs
	/// only from the PullStamina callback, after stamina is deducted.
	/// </summary>
	void DoChecksAndEnterBattle(Action action)
	{
		if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("DC_TEAM_INCOMPLETE"), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		Singleton<FrontEnd>.Instance.teamOrderWindow.SaveTeamOrder();


		//Figure out the stamina cost
		int stamina_cost = dungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
		if(Dungeon.overrideStaminaCost)
		{
			stamina_cost = Dungeon.staminaCost;
		}

		if (Singleton<Session>.Instance.Player.MaxStamina < stamina_cost)
		{
			Singleton<MessageBoxManager>.Instance.Enqueue(StringExtension.Localise("DC_NOT_ENOUGH_KEYS"), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
			return;
		}

		Singleton<Session>.Instance.Player.PullStamina(() =>
		{
			if (Singleton<Session>.Instance.Player.Stamina < stamina_cost)
			{
				// When onboarding handles NotEnoughStamina (SendEvent returns true), the
				// more-stamina dialog is skipped and the action does not run.
				if(!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("NotEnoughStamina"))
				{
					Singleton<MapHeaderUI>.Instance.DisplayMoreStaminaUI(NeedMoreStaminaString);
					return;
				}
			}
			else
			{
				Singleton<Session>.Instance.Player.Stamina -= stamina_cost;
				action();
			}
		});
	}

	/// <summary>
	/// Copies the selection into DungeonFlow before starting. A two-player team is used only in
	/// multiplayer mode with more than one selected member.
	/// </summary>
	void StartBattle()
	{
		Singleton<DungeonFlow>.Instance.Dungeon = Dungeon;
		Singleton<DungeonFlow>.Instance.DungeonSequence = dungeonSequence;
		Singleton<DungeonFlow>.Instance.GameMode = Dungeon.IsChallengeDungeon ? DungeonFlow.EGameMode.Challenge : DungeonFlow.EGameMode.Campaign;
		
		if (!SinglePlayer && Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Count > 1)
		{
			Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(2);
		}
		else
		{
			Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise (1);
		}

		// A standing auto-battle request still needs CanAutoBattle to pass at start time.
		bool prefertAutoBattle = CanAutoBattle() && WantsToAutoBattle;

		foreach(TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
		{
			Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(teamMember, prefertAutoBattle);
			Singleton<BragManager>.Instance.OnArchetypeChosen (teamMember.Archetype);
		}

		Singleton<FrontEnd>.Instance.StartDungeonCrawl();
		Singleton<DungeonFlow>.Instance.StartDungeon ();

		Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("StartDungeonCrawl");

		Analytics.OnCampaignStart(DungeonSequence, Dungeon, prefertAutoBattle, false);
	}

	/// <summary>
	/// Works in two steps: the first tap opens the team window for the selected dungeon, and a tap
	/// with the window open runs the checks and starts the battle through StartBattle.
	/// </summary>
	public void Battle()
	{
		if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
		{
			DoChecksAndEnterBattle(StartBattle);
		}
		else
		{
			// An onboarding step implementing IPreventDungeonEntry can veto entry and show its own
			// message instead.
			var dungeon_entry = Singleton<Onboarding.OnboardingManager>.Instance.GetStep(typeof(Onboarding.IPreventDungeonEntry)) as Onboarding.IPreventDungeonEntry;
			if(dungeon_entry != null && dungeon_entry.CanEnterDungeon(Dungeon) == false)
			{
				dungeon_entry.ShowMessage();
				return;
			}


			// The team canvas starts hidden and the pending list is emptied before Initialise
			// refills it; Update then fades the canvas in once those graphics are ready.
			chooseTeamCanvas.alpha = 0;
			waitingForGraphics.Clear();

			selectedDungeonInfo.Initialise(dungeonSequence, Dungeon, dungeonSequence.GetDominantElement (), false, ref waitingForGraphics);

			// VideoRewards is sent only when onboarding does not handle EnterTeamBuilding.
			if (!Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("EnterTeamBuilding"))
			{
				Singleton<Onboarding.OnboardingManager>.Instance.SendEvent("VideoRewards");
			}

			int playerCount = SinglePlayer ? 1 : 2; 
			Singleton<FrontEnd>.Instance.teamOrderWindow.Show(Dungeon.IsChallengeDungeon ? DungeonFlow.EGameMode.Challenge : DungeonFlow.EGameMode.Campaign, playerCount, Singleton<Session>.Instance.Player.Archetypes, battleButton, TeamOrderLayout);
		}
	}

	/// <summary>
	/// Raids skip the battle. The team is built with auto flags and stamina is checked, then the
	/// action records starting levels and queues enter_dungeon_sequence, raid_dungeon and one
	/// kill_enemy per combatant, granting combatant rewards locally as it goes. Dungeon rewards and
	/// the rewards popup wait for the enter command's validated response.
	/// </summary>
	public void OnTapQuickRaid()
	{
		if (CanRaid() == string.Empty)
		{
			if (Dungeon != null)
			{
				if (!SinglePlayer && Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Count > 1)
				{
					Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise(2);
				}
				else
				{
					Singleton<DungeonFlow>.Instance.PlayerTeam.Initialise (1);
				}

				foreach (TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
					Singleton<DungeonFlow>.Instance.PlayerTeam.AddTeamMember(teamMember, true);

				DoChecksAndEnterBattle(() =>
				{
					// Pushed here and popped only inside the enter_dungeon_sequence validator
					// below.
					Singleton<ConnectingUI>.Instance.Push();

					Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");
					Singleton<ReceivedRewardsManager>.Instance.Clear("monster");

					//The UI needs to animate from the current level to the (X.X) level. We can pre-calculate this
					//Start by capturing the levels of all the heroes before this takes place
					var archetypes = new List<string>();
					var starting_levels = new Dictionary<Archetype, float>();
					foreach (TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
					{
						archetypes.Add(teamMember.Archetype.Id);

						//The value should always be Level.0 at least
						float level = teamMember.Archetype.Level + 1 + (float)teamMember.Archetype.Experience / teamMember.Archetype.GetExperienceToNextLevel(teamMember.Archetype.Level);
						starting_levels.Add(teamMember.Archetype, level);
					}


					// Duration and delay, in seconds, passed to each hero's AnimateLevelUp.
					var xp_accumulate_time = 0.3f;
					var xp_accumulate_delay = 0.3f;

					//Client side
					var cmd6 = new CommandManager.Command();
					cmd6.cmd = "enter_dungeon_sequence";
					cmd6.args.Add("dungeon_sequence", DungeonSequence.Id);
					cmd6.args.Add("dungeon", Dungeon.Id);
					cmd6.args.Add("difficulty", Singleton<DungeonFlow>.Instance.Difficulty);
					cmd6.args.Add("raid", true);
					var packet6 = new CommandManager.Packet();
					packet6.commands.Add(cmd6);
					// Expects a JArray whose first element has a resp object with an integer cost.
					// Rewards, the stamina pull and the popup happen only when that cost matches
					// the local one, the ConnectingUI is popped either way, and the return value
					// reports whether the costs matched.
					packet6.validate = response =>
					{
						APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + response);
						JArray arrayResponse = response as JArray;
						JObject response6 = arrayResponse[0]["resp"] as JObject;
						int cost6 = (int)response6["cost"];

						// The local cost uses the same override rule as the Dungeon setter and
						// DoChecksAndEnterBattle.
						int local_cost = DungeonSequence.GetStaminaCost(Singleton<DungeonFlow>.Instance.Difficulty);
						if (Dungeon.overrideStaminaCost)
						{
							local_cost = Dungeon.staminaCost;
						}
						if (cost6 != local_cost)
						{
							APPDebug.Log("Expected: " + local_cost + ", Server: " + cost6);
						}
						else
						{
							Singleton<Session>.Instance.Player.PullStamina(null);
							Singleton<Session>.Instance.Player.GiveDungeonRewards(Dungeon, archetypes, true);

							GameObject rewards_ui_go = Instantiate(rewardsReceivedPrefab);

							RaidRewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RaidRewardsReceivedUI>();
							if (rewards_ui)
							{
								rewards_ui.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);

								// The popup lists only the dungeon and monster reward categories
								// cleared before the raid started.
								var filter = new List<string>();
								filter.Add("dungeon");
								filter.Add("monster");

								rewards_ui.GenerateUI(filter);

								foreach (TeamOrderWindow.TeamMember teamMember in Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam)
								{
									GameObject heroRewardGO = GameObject.Instantiate(rewardsHeroPrefab);
									HeroCollectionItem heroReward = heroRewardGO.GetComponent<HeroCollectionItem>();

									heroReward.Archetype = teamMember.Archetype;
									heroRewardGO.transform.SetParent(rewards_ui.heroLayout.transform, false);

									// Only heroes captured before the raid get the level-up
									// animation from their recorded start level.
									if (starting_levels.ContainsKey(teamMember.Archetype))
									{
										var end_level = teamMember.Archetype.Level + 1 + (float)teamMember.Archetype.Experience / teamMember.Archetype.GetExperienceToNextLevel(teamMember.Archetype.Level);
										heroReward.AnimateLevelUp(starting_levels[teamMember.Archetype], end_level, xp_accumulate_time, xp_accumulate_delay);
									}
								}

								rewards_ui.SetupDismissButtons(() =>
								{
									Destroy(rewards_ui_go);
								});
							}

							Singleton<FrontEnd>.Instance.teamOrderWindow.Refresh();
							Singleton<QuestManager>.Instance.OnDungeonComplete(Dungeon, true);
							Analytics.OnCampaignRaid(DungeonSequence, Dungeon);
							Analytics.OnRaidRewards();
					
							// Cleared again once the popup has been generated, so these rewards
							// are not shown a second time.
							Singleton<ReceivedRewardsManager>.Instance.Clear("dungeon");
							Singleton<ReceivedRewardsManager>.Instance.Clear("monster");
						}
				
						Singleton<ConnectingUI>.Instance.Pop();

						return cost6 == local_cost;
					};
					Singleton<CommandManager>.Instance.AddPacket(packet6);







					// These counters change locally as soon as the raid is queued, before any
					// server response arrives.
					Singleton<Session>.Instance.Player.RaidKeys--;
					Singleton<Session>.Instance.Player.TotalRaidKeysSpent++;
					Singleton<Session>.Instance.Player.TotalCampaignDungeonsEntered++;
					Singleton<Session>.Instance.Player.TotalCampaignDungeonsWon++;

					// Server communication
					var cmd = new CommandManager.Command();
					cmd.cmd = "raid_dungeon";
					cmd.args.Add("dungeon", Dungeon.Id);
					var packet = new CommandManager.Packet();
					packet.commands.Add(cmd);

					// The validator accepts the response only when the server reports raidkeys
					// equal to 1; any other value is logged.
					packet.validate = response =>
					{
						APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + response);
						JArray arrayResponse = response as JArray;
						JObject response2 = arrayResponse[0]["resp"] as JObject;
						int raidkeys = (int)response2["raidkeys"];
						if (raidkeys != 1)
						{
							APPDebug.Log("Expected: " + 1 + ", Server: " + raidkeys);
						}
						return raidkeys == 1;
					};
					Singleton<CommandManager>.Instance.AddPacket(packet);

					for (int j = 0; j < Dungeon.GetRoomCount(); ++j)
					{
						DungeonBase.Room room = Dungeon.GetRoom(j);

						foreach (DungeonBase.CombatantData cd in room.combatants)
						{
							// The combatant's offset is added to the dungeon's reward level for
							// the difficulty; for example, an offset of -1 on a level-10
							// difficulty gives 9.
							int reward_level = cd.levelOffset + Dungeon.GetRewardLevel(Singleton<DungeonFlow>.Instance.Difficulty);

							List<string> rewards = new List<string>();
							foreach (Reward reward in Reward.GetSortedRewards(cd.combatant))
							{
								// Archetype experience rewards are neither given here nor listed
								// in the kill_enemy command.
								if (reward.rewardType != Reward.RewardType.ArchetypeExperience)
								{
									reward.GiveReward("monster", reward_level, false, true);
									rewards.Add(reward.Id);
								}
							}

							FeederCardReward[] feederCardRewards = cd.combatant.GetComponents<FeederCardReward>();
							foreach (FeederCardReward feederCardReward in feederCardRewards)
								feederCardReward.GiveReward("monster");

							float reward_factor = 1.0f;

							// Server communication
							var cmd2 = new CommandManager.Command();
							cmd2.cmd = "kill_enemy";
							cmd2.args.Add("rewards", rewards);
							cmd2.args.Add("factor", reward_factor);
							cmd2.args.Add("level", reward_level);
							cmd2.args.Add("archetypes", archetypes);
							var packet2 = new CommandManager.Packet();
							packet2.commands.Add(cmd2);
							// This validator accepts any response and only logs it.
							packet2.validate = response =>
							{
								APPDebug.Log(APPDebug.Category.SERVER, "Server  response: " + response);
								return true;
							};
							Singleton<CommandManager>.Instance.AddPacket(packet2);
						}
					}
				});
			}
			else
			{
				Singleton<MessageBoxManager>.Instance.Enqueue(CanRaid().Localise(), true, new List<MessageBox.ButtonData>
				{
					new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
				});
			}
		}
		else
		{
			// Shows the localised reason key that CanRaid returned.
			Singleton<MessageBoxManager>.Instance.Enqueue(CanRaid().Localise(), true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});
		}
	}

	/// <summary>
	/// The flag is set before Battle, which on a first tap only opens the team window, so the
	/// request carries over to the later StartBattle. An incomplete team takes priority over the
	/// generic locked message.
	/// </summary>
	public void OnTapAutoBattle()
	{
		if (CanAutoBattle())
		{
			WantsToAutoBattle = true;
			Battle();
		}
		else
		{
			string error = "DC_AUTO_BATTLE_LOCKED".Localise();
			if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
				error = "DC_TEAM_INCOMPLETE".Localise();
			Singleton<MessageBoxManager>.Instance.Enqueue(error, true, new List<MessageBox.ButtonData>
			{
				new MessageBox.ButtonData(StringExtension.Localise("FE_OK"), MessageBox.ButtonData.ButtonType.Generic)
			});

		}
	}

	/// <summary>
	/// The popup is parented to the front-end canvas and moved to last sibling, so it draws over
	/// the other front-end UI.
	/// </summary>
	public void OnTapInfo()
	{
		GameObject ui = Instantiate(objectivesScreenPrefab);
		CampaignObjectivesPopUp script = ui.GetComponent<CampaignObjectivesPopUp>();
		if(script)
		{
			script.Dungeon = Dungeon;
		}
		ui.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
		ui.transform.SetAsLastSibling();
	}

	/// <summary>
	/// The player's master volume is set to 0 before the ad, and the ad options turn off the
	/// pre-roll and post-roll screens; analytics and the quest manager are told the double-loot
	/// feature started.
	/// </summary>
	public void MoreLoot()
	{
		//We need to pull out volume, otherwise we will get the sound when we play the Adshow
		Singleton<Session>.Instance.Player.MasterVolume = 0;

		//Pre-roll should show only if sounding is on, which it shouldnt be
		var ad_options = new Dictionary<string, string>()
		{
			{ FuseMisc.Constants.RewardedAdOptionKey_ShowPreRoll, false.ToString() },
            { FuseMisc.Constants.RewardedAdOptionKey_ShowPostRoll, false.ToString() },
		};
		FuseSDK.ShowAdForZoneID("YOUR_AD_ZONE_ID", ad_options);
		Analytics.OnCampaignAdStarts();
		Singleton<QuestManager>.Instance.OnDoubleLootActivated();
	}

	/// <summary>
	/// Explains the double-loot feature in a message box with a single OK button.
	/// </summary>
	public void ShowInfoMessage()
	{
		Singleton<MessageBoxManager>.Instance.Enqueue("DOUBLE_LOOT_INFO_BUTTON".Localise(), true, new List<MessageBox.ButtonData>
		{
			new MessageBox.ButtonData("FE_OK".Localise() , MessageBox.ButtonData.ButtonType.Generic)
		});
	}
}
