/*
 * Drives the Catacombs (Gauntlet) screen from its StateMachine, whose states include Inactive,
 * ChooseLevel, SetupParty, NotEnoughKeys, Victory and Defeat. Start registers predicates with an
 * ActivationController, which shows and hides panels and buttons. Update re-runs those predicates
 * every frame and refreshes the timer, key and auto-battle widgets. OnStateMachineStateChange does
 * the work of each transition: it builds the floor list, opens the team order window, shows
 * victory or defeat results and zooms the map. Buttons reach the flow only through SM.SendEvent or
 * calls into the Catacombs singleton, which holds the level, attempt and dungeon data.
 */
using System;
using System.Collections.Generic;

using Onboarding;

using TMPro;

using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class CatacombsUI : Singleton<CatacombsUI>
{
  public GameObject ui;
  public GameObject notEnoughKeysUI;
  public TextMeshProUGUI notEnoughKeysText;
  public TextMeshProUGUI keyPrice;
  public TextMeshProUGUI keyCost;
  public Button okButton;
  public Button buyKeyButton;

  public CatacombsFloorUI floorPrefab;
  public Transform floorContainer;
  public GameObject teamSelectionPanel;
  public GameObject floorsContainerPanel;

  public CatacombsFloorUI currentFloor;
  public GameObject autoBattleGO;
  public Toggle autoBattleToggle;
  public Button battleButton;
  public Button continueButton;
  public Button backButton;

  public TextMeshProUGUI chances;
  public TextMeshProUGUI nextChance;

  public TextMeshProUGUI dungeonIndex;
  public Button dungeonLeft;
  public Button dungeonRight;
  public TextMeshProUGUI dungeonBattles;
  public Transform dungeonElements;
  public Image elementPrefab;

  /// <summary>
  /// Index of the dungeon shown in the dungeon preview; the arrow buttons wrap it around the
  /// Catacombs Dungeons list.
  /// </summary>
  private int currentDungeon = 0;

  public RectTransform TeamOrderLayout;

  ActivationController activation = new ActivationController();

  public GameObject dungeonCompletionUI;

  public StateMachine SM;

  protected override bool Persistent => false;

  protected override void Awake()
  {
    base.Awake();
    SM = GetComponent<StateMachine>();
  }

  void Start()
  {
    // Each entry pairs an object with a condition. The activation controller re-evaluates the
    // conditions on every Update and on every state change.
    activation.Add(ui, () => ShouldDisplay(), false);
    activation.Add(notEnoughKeysUI, () => SM.CurrentState == "NotEnoughKeys", false);
    activation.Add(floorsContainerPanel, () => SM.CurrentState == "ChooseLevel", false);
    // The team selection panel stays visible behind the not-enough-keys prompt, so the party setup
    // remains in view while the key offer is shown.
    activation.Add(teamSelectionPanel, () => SM.CurrentState == "SetupParty" || SM.CurrentState == "NotEnoughKeys", false);

    // The next-key timer shows only when no attempts are left.
    activation.Add(nextChance.gameObject, () => Singleton<Catacombs>.Instance.AttemptsLeft <= 0, false);

    // While an attempt is in progress the dungeon cannot be browsed, so both arrows are hidden.
    activation.Add(dungeonLeft.gameObject, () => Singleton<Catacombs>.Instance.CurrentAttempt == null, false);
    activation.Add(dungeonRight.gameObject, () => Singleton<Catacombs>.Instance.CurrentAttempt == null, false);

    activation.Add(autoBattleGO, () => SM.CurrentState == "SetupParty" || SM.CurrentState == "NotEnoughKeys", false);

    // Exactly one of Battle and Continue shows, depending on whether an attempt exists, and both
    // call Battle.
    activation.Add(battleButton.gameObject, () => Singleton<Catacombs>.Instance.CurrentAttempt == null, false);
    activation.Add(continueButton.gameObject, () => Singleton<Catacombs>.Instance.CurrentAttempt != null, false);

    backButton.onClick.AddListener(() => SM.SendEvent("Back"));
    battleButton.onClick.AddListener(() => Battle());
    continueButton.onClick.AddListener(() => Battle());
    dungeonLeft.onClick.AddListener(() => OnDungeonLeft());
    dungeonRight.onClick.AddListener(() => OnDungeonRight());

    okButton.onClick.AddListener(() => SM.SendEvent("Back"));
    buyKeyButton.onClick.AddListener(() => Singleton<Catacombs>.Instance.BuyExtraAttempt());

    // The auto-battle choice persists in PlayerPrefs as 1 or 0, with a default of off.
    autoBattleToggle.isOn = PlayerPrefs.GetInt("GAUNTLET_AUTO_BATTLE", 0) == 1;
    autoBattleToggle.onValueChanged.AddListener((bool b) => 
    {
      // Until the CanAutoBattle onboarding step is complete, off is stored whatever the toggle
      // shows.
      if (!Singleton<OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
        b = false;
  	  PlayerPrefs.SetInt("GAUNTLET_AUTO_BATTLE", b ? 1 : 0);
      PlayerPrefs.Save();
    });
  }

  bool ShouldDisplay()
  {
    // The screen is hidden while the state machine is Inactive and while the card opening UI is
    // up.
    return SM.CurrentState != "Inactive" && !CardOpeningUI.IsActive();
  }

  void Update()
  {
    activation.Update();

    if (ShouldDisplay())
    {
      // The countdown text is refreshed only while attempts are below the daily allowance;
      // otherwise it keeps its previous text.
      if (Singleton<Catacombs>.Instance.AttemptsLeft < Singleton<Catacombs>.Instance.dailyAttempts)
      {
        // SecondsToMoreAttempts becomes a TimeSpan for the "c" format, so 3725 seconds prints as
        // 01:02:05.
        TimeSpan timeSpan = new TimeSpan(0, 0, Singleton<Catacombs>.Instance.SecondsToMoreAttempts);
        nextChance.text = string.Format("More in {0:c}".Localise("GAUNTLET_MORE_IN"), timeSpan);
      }

      if (SM.CurrentState == "NotEnoughKeys")
      {
        TimeSpan timeSpan = new TimeSpan(0, 0, Singleton<Catacombs>.Instance.SecondsToMoreAttempts);
        notEnoughKeysText.text = string.Format("You need a key to enter the Gauntlet! You will get a free one in {0:c}. You can also enter for the modest price of {1} Gems.".Localise("GAUNTLET_NOT_ENOUGH_KEYS"), timeSpan, Singleton<Catacombs>.Instance.CurrentLevel.gemCost);
        keyPrice.text = string.Format("{0}", Singleton<Catacombs>.Instance.CurrentLevel.gemCost);
      }

      chances.text = string.Format("x{0}", Singleton<Catacombs>.Instance.AttemptsLeft);

      var uiDesaturate = autoBattleGO.GetComponent<UIDesaturate>();
      if (uiDesaturate != null)
      {
        // The toggle is greyed out and cannot be used unless a full team is selected and auto
        // battle has been unlocked. The check runs only when the object carries a UIDesaturate.
        uiDesaturate.SetDesaturation(CanAutoBattle() ? 0 : 1);
        autoBattleToggle.enabled = CanAutoBattle();
      }
    }
  }

  public void OnStateMachineStateChange(StateMachine.StateChange change)
  {
    // Re-evaluates visibility right away, so panels match the new state without waiting for the
    // next Update.
    activation.Update();

    if (change.To == "ChooseLevel")
    {
      if (change.From == "Inactive") // Bug Fix
      {
        Analytics.OnNavAction("gauntlet", "main_area", "enter");
      }

      // Coming back from party setup with an attempt in progress bounces straight back with Back.
      if (change.From == "SetupParty" && Singleton<Catacombs>.Instance.CurrentAttempt != null) // Bug fix for skipping your restart, you've won, is echoed in the UI so we're blocking it here...
      {
        SM.SendEvent("Back");
      }
      else if (Singleton<Catacombs>.Instance.CurrentAttempt != null)
      {
        currentFloor.Level = Singleton<Catacombs>.Instance.Level;
        SM.SendEvent("ChooseLevel");
      }
      else if (change.From == "Inactive" || 
               change.From == "SetupParty" && Singleton<Catacombs>.Instance.CurrentAttempt == null) // Bug fix for Gauntlet flow. Setting up party from front end (i.e. via BountyUI) does not trigger Gauntlet to return to inactive state.  
      {
        FrontEnd.Instance.teamOrderWindow.Close();
        // Old floor entries are destroyed before one new entry is created for each level in the
        // Catacombs levels list.
        foreach (Transform child in floorContainer)
          Destroy(child.gameObject);

        for (int i = 0; i < Singleton<Catacombs>.Instance.levels.Count; ++i)
        {
          var floor = Instantiate(floorPrefab.gameObject);
          floor.GetComponent<CatacombsFloorUI>().Level = i;
          floor.transform.SetParent(floorContainer, false);

          // A floor is greyed out when the player's fame is below its requirement, or when it is
          // not the first floor and the floor before it is not completed.
          if (Singleton<Catacombs>.Instance.levels[i].fameLevelRequired > Singleton<Session>.Instance.Player.FameLevel
            || (i != 0 && !Singleton<Catacombs>.Instance.CompletedLevels.Contains(i - 1)))
            floor.GetComponentInChildren<UIDesaturate>().SetDesaturation(1);

          // Copies the loop index, so each click handler keeps its own floor number rather than
          // the final value of i.
          int local_i = i;
          floor.GetComponent<Button>().onClick.AddListener(() =>
          {
            // Checks run on click in a fixed order: the previous floor must be done first, then
            // fame. Only when both pass is the level chosen and ChooseLevel sent.
            if (local_i != 0 && !Singleton<Catacombs>.Instance.CompletedLevels.Contains(local_i - 1))
              Singleton<MessageBoxManager>.Instance.Enqueue("You need to complete the previous floor first!".Localise("GAUNTLET_NEED_COMPLETE_PREVIOUS_LEVEL"), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            else if (Singleton<Session>.Instance.Player.FameLevel < Singleton<Catacombs>.Instance.levels[local_i].fameLevelRequired)
              Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("This Gauntlet floor unlocks at Fame level {0}".Localise("GAUNTLET_LEVEL_FAME_LOCKED"), Singleton<Catacombs>.Instance.levels[local_i].fameLevelRequired + 1), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
            else
            {
              Singleton<Catacombs>.Instance.ChooseLevel(local_i);
              currentFloor.Level = local_i;
              SM.SendEvent("ChooseLevel");
            }
          });
        }
      }
      else // Bug fix so that we don't toggle teams
      {
        // On any other arrival at ChooseLevel, an attempt in progress deactivates the screen, and
        // the team window is closed either way.
        if(Singleton<Catacombs>.Instance.CurrentAttempt != null)
        {
          SM.SendEvent("Deactivate");
        }
        FrontEnd.Instance.teamOrderWindow.Close();
      }
    }
    else if (change.To == "SetupParty" && change.From != "NotEnoughKeys")
    {
      FrontEnd.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Catacombs, Singleton<Catacombs>.Instance.CurrentLevel.partySize, Singleton<Session>.Instance.Player.Archetypes, battleButton, TeamOrderLayout);

      // A new attempt costs one key and continuing an attempt costs none.
      keyCost.text = string.Format("x{0}", Singleton<Catacombs>.Instance.CurrentAttempt == null ? 1 : 0);
      SetCurrentDungeon(Singleton<Catacombs>.Instance.DungeonIndex);
    }
    else if (change.To == "Inactive")
    {
      FrontEnd.Instance.teamOrderWindow.Close();

      // Results are displayed and the attempt reset only when leaving Victory with an attempt
      // still set.
      if (change.From == "Victory" && Singleton<Catacombs>.Instance.CurrentAttempt != null)
      {
        Singleton<Catacombs>.Instance.DisplayResults();
        Singleton<Catacombs>.Instance.ResetAttempt();
      }
    }
    else if (change.To == "Victory")
    {
      // The completion popup is shown only when a player team with members exists. Otherwise the
      // attempt is reset and the screen goes straight back.
      if (Singleton<DungeonFlow>.Instance.PlayerTeam != null && Singleton<DungeonFlow>.Instance.PlayerTeam.Members != null)
      {
        GameObject dungeonCompletionInstance = GameObject.Instantiate(dungeonCompletionUI);
        dungeonCompletionInstance.SetActive(true);
        dungeonCompletionInstance.transform.SetParent(ui.transform, false);
        dungeonCompletionInstance.GetComponent<DungeonCompletionUI>().onDismiss = () =>
        {
          UnityEngine.Object.Destroy(dungeonCompletionInstance);
          SM.SendEvent("Back");
        };

        // The attempt level is zero-based. Level 0 reads as floor 1, and if another floor exists
        // the text becomes "completed floor 1... floor 2".
        string text = string.Format("You've completed the floor {0} of the Gauntlet!".Localise("GAUNTLET_FLOOR_COMPLETE"), Singleton<Catacombs>.Instance.CurrentAttempt.level + 1);

        if (Singleton<Catacombs>.Instance.CurrentAttempt.level + 1 < Singleton<Catacombs>.Instance.levels.Count)
          text = string.Format("You've completed floor {0} of the Gauntlet! Time to have a go at floor {1}!".Localise("GAUNTLET_FLOOR_COMPLETE_NEXT"), Singleton<Catacombs>.Instance.CurrentAttempt.level + 1, Singleton<Catacombs>.Instance.CurrentAttempt.level + 2);

        dungeonCompletionInstance.GetComponent<DungeonCompletionUI>().Show(givers: new List<string>(), messages: new List<string>() { text });
      }
      else
      {
        Singleton<Catacombs>.Instance.ResetAttempt();
        SM.SendEvent("Back");
      }
      // The "catacombs" received rewards are cleared after the popup has been built from them.
      Singleton<ReceivedRewardsManager>.Instance.Clear("catacombs");
    }
    else if (change.To == "Defeat")
    {
      // On defeat the attempt is reset first, before any popup is built.
      Singleton<Catacombs>.Instance.ResetAttempt();
      if (Singleton<DungeonFlow>.Instance.PlayerTeam != null && Singleton<DungeonFlow>.Instance.PlayerTeam.Members != null)
      {
        GameObject dungeonCompletionInstance = GameObject.Instantiate(dungeonCompletionUI);
        dungeonCompletionInstance.SetActive(true);
        dungeonCompletionInstance.transform.SetParent(ui.transform, false);
        dungeonCompletionInstance.GetComponent<DungeonCompletionUI>().onDismiss = () =>
        {
          UnityEngine.Object.Destroy(dungeonCompletionInstance);
          SM.SendEvent("Back");
        };

        // Needs to be done before clearing the ReceivedRewards list.  Cannot track reward_amounts as they are already going to have been added to the player.
        Analytics.OnCatacombsRewards("catacombs");

        // This popup lists the rewards received under the "catacombs" giver rather than a message.
        dungeonCompletionInstance.GetComponent<DungeonCompletionUI>().Show(givers: new List<string>() { "catacombs" }, messages: null);
      }
      else
        SM.SendEvent("Back");

      Singleton<ReceivedRewardsManager>.Instance.Clear("catacombs");
    }

    // Leaving Inactive sends the onboarding event and zooms the world map to the DoomTower
    // location, if one exists.
    if (change.From == "Inactive")
    {
			Onboarding.OnboardingManager.Instance.SendEvent("OpenGauntlet");

			var doomTower = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower);
			if (doomTower)
        doomTower.ZoomIn();
    }
    // Zooms the map back out on entering Inactive, except when the change has an empty From.
    if (change.To == "Inactive" && change.From != string.Empty)
    {
      var doomTower = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.DoomTower);
      if (doomTower)
        doomTower.ZoomOut();
    }
  }

  void OnDungeonLeft()
  {
    // Wraps around to the last dungeon; with three dungeons, stepping left from 0 gives 2.
    currentDungeon--;
    if (currentDungeon < 0)
      currentDungeon = Singleton<Catacombs>.Instance.Dungeons.Count - 1;
    SetCurrentDungeon(currentDungeon);
  }

  void OnDungeonRight()
  {
    // Stepping right past the last dungeon wraps to 0.
    currentDungeon++;
    if (currentDungeon >= Singleton<Catacombs>.Instance.Dungeons.Count)
      currentDungeon = 0;
    SetCurrentDungeon(currentDungeon);
  }

  void SetCurrentDungeon(int i)
  {
    currentDungeon = i;
    // i must be a valid index into the Catacombs Dungeons list.
    var dungeon = Singleton<Catacombs>.Instance.Dungeons[i];

    List<Card.ECardElement> elementTypes = dungeon.EnemyElements;

    // Destroy all children
    foreach (Transform child in dungeonElements)
      GameObject.Destroy(child.gameObject);

    foreach (var element in elementTypes)
      if (element != Card.ECardElement.Neutral)
      {
        var sprite = CardManager.Instance.GetElementIcon(element);
        var go = GameObject.Instantiate(elementPrefab.gameObject);
        go.GetComponent<Image>().sprite = sprite;
        go.transform.SetParent(dungeonElements, false);
      }

    // The battles count is the dungeon's room count, and the index is shown one-based.
    dungeonBattles.text = Singleton<Catacombs>.Instance.Dungeons[i].GetRoomCount().ToString();
    dungeonIndex.text = (i + 1).ToString();
  }

  public void ShowRewards()
  {
    Singleton<Catacombs>.Instance.GetComponent<MilestoneRewardsController>().ActivateUI(Singleton<Catacombs>.Instance.CurrentAttempt != null);
  }

  public void Continue()
  {
    SM.SendEvent("Back");
  }

  public void Battle()
  {
    // A current attempt, or being in SetupParty, enters the Catacombs directly. Otherwise the
    // player needs at least partySize heroes before ChooseLevel is sent; a party size of 3 with
    // only two heroes shows the need-more-heroes message.
    if (Singleton<Catacombs>.Instance.CurrentAttempt != null)
      Singleton<Catacombs>.Instance.Enter();
    else if (SM.CurrentState == "SetupParty")
      Singleton<Catacombs>.Instance.Enter();
    else if (Singleton<Session>.Instance.Player.Archetypes.Count < Singleton<Catacombs>.Instance.CurrentLevel.partySize)
      Singleton<MessageBoxManager>.Instance.Enqueue(string.Format("This Gauntlet floor requires a party of {0} - you need more heroes!".Localise("GAUNTLET_NEED_MORE_HEROES"), Singleton<Catacombs>.Instance.CurrentLevel.partySize), true, new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) });
    else
      SM.SendEvent("ChooseLevel");
  }

  /// <summary>
  /// Auto battle needs both a complete team in the team order window and the CanAutoBattle
  /// onboarding step.
  /// </summary>
  bool CanAutoBattle()
  {
    if (!FrontEnd.Instance.teamOrderWindow.HasCompleteTeam())
      return false;
    if (!Singleton<OnboardingManager>.Instance.HasCompleted("CanAutoBattle"))
      return false;
    return true;
  }

  public bool IsAutoBattle()
  {
    // Reads the toggle only after checking the unlock conditions, so a toggle left on while locked
    // still counts as off.
    return CanAutoBattle() && autoBattleToggle.isOn;
  }
}
