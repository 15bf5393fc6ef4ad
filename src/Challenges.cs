/*
 * Tracks the server's current timed challenge and builds its scene objects. Pull asks the server
 * for the active challenge id and the seconds left, and the OnPulled coroutine loads the matching
 * Challenge prefab on demand, parents a copy under the Challenges singleton, and has that copy
 * place its event building at the Gauntlet map location and spawn its dungeon sequence. A
 * RealtimeManager callback counts SecondsToChallengeEnd down, where -1 means no countdown, and
 * pulls again when it runs out. ActivateUI checks fame, pulls, and then either shows the challenge
 * UI or starts an onboarding event that Update waits on. Both classes copy their fields to and
 * from a config object so ConfigPatchManager can patch them in Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BestHTTP;
using Newtonsoft.Json;
using System.Linq;

public class Challenge : MonoBehaviour, IConfigResource
{
  public class ChallengeConfig : ConfigBase
  {
    public string dateAvailability = string.Empty;
    public bool alwaysNightTime = false;
    public string onboardingEvent = string.Empty;
  }

  // serializable member data
  public DungeonSequence dungeonSequence;
  public string onboardingEvent;
  public GameObject uiPrefab;
  public GameObject buildingPrefab;
  public bool alwaysNightTime;

  // Source config
  [SerializeField]
  ConfigId configId;

  #region Accessors
  /// <summary>
  /// Finds the component on this object or its children, so after InstantiateDungeonSequence it
  /// returns the spawned copy rather than the prefab reference held in dungeonSequence.
  /// </summary>
  public DungeonSequence DungeonSequence
  {
    get
    {
      return GetComponentInChildren<DungeonSequence>();
    }
  }
  #endregion //Accessors

  #region IConfigResource implementation

  public string Id
  {
    get { return (configId == null ? null : configId.Value); }
  }

  public void ResetId()
  {
    configId = new ConfigId();
    configId.ResetValue();
  }

  /// <summary>
  /// When configBase is null a new ChallengeConfig is created and handed back through ref. Only
  /// onboardingEvent and alwaysNightTime are copied, and LoadConfig copies the same two fields
  /// back.
  /// </summary>
  public void GetConfig(ref ConfigBase configBase)
  {
    if (configBase == null)
    {
      configBase = new ChallengeConfig();
    }
    ChallengeConfig config = configBase as ChallengeConfig;

    config.onboardingEvent = onboardingEvent;
    config.alwaysNightTime = alwaysNightTime;
  }

  public void LoadConfig(System.Object configBase)
  {
    ChallengeConfig config = configBase as ChallengeConfig;
    onboardingEvent = config.onboardingEvent;
    alwaysNightTime = config.alwaysNightTime;
  }

  #endregion //IConfigResource implementation

  // Editor-only reset function
  void Reset()
  {
    this.ResetId();
  }

  // Calling this will apply the stored config files to this instance. Only required to call this if the settings in the config file need to be applied.
  public void ApplyConfigPatches()
  {
    if (ConfigPatchManager.Instance != null)
    {
      ConfigPatchManager.Instance.ApplyConfigPatches<ChallengeConfig>(this);
    }
  }

  #region Unity_Functions

  /// <summary>
  /// Awake runs during Instantiate for an active prefab, so patched values are in place before
  /// OnPulled calls InstantiateBuilding on the new copy.
  /// </summary>
  void Awake()
  {
    ApplyConfigPatches();
  }
  #endregion //Unity_Functions

  // Function that gets called right after the prefab instantiates the challenge. Each inheriting
  // challenge can then initialise or create something.
  public void InstantiateDungeonSequence()
  {
    GameObject ds = Instantiate(dungeonSequence.gameObject);
    // Parenting under the challenge lets the DungeonSequence accessor find the copy, and the copy
    // is destroyed together with the challenge object.
    ds.transform.SetParent(transform);
  }

  // Instantiate the event building if any
  public void InstantiateBuilding()
  {
    // Hides the Gauntlet location's mesh and its first child, then adds the building as a child
    // that keeps its prefab-local transform because worldPositionStays is false.
    if (buildingPrefab != null && WorldMap.Instance)
    {
      MapLocation gauntlet = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);

      if (gauntlet != null)
      {
        MeshRenderer ga_mr = gauntlet.GetComponent<MeshRenderer>();
        if (ga_mr != null)
        {
          ga_mr.enabled = false;
        }
        if (gauntlet.transform.childCount > 0)
        {
          Transform map_transform = gauntlet.transform.GetChild(0);
          if (map_transform != null)
          {
            map_transform.gameObject.SetActive(false);
          }
        }

        GameObject go = Instantiate(buildingPrefab);
        // Instantiate appends "(Clone)" to the name, so the prefab name is restored here because
        // DestroyBuilding finds the building by that exact name.
        go.name = buildingPrefab.name;
        go.transform.SetParent(gauntlet.transform, false);
      }
    }
  }

  // Destroy the event building if any
  public void DestroyBuilding()
  {
    // Reverses InstantiateBuilding by re-showing the mesh and the first child, then destroying the
    // first child whose name matches the prefab; any later duplicates are left in place.
    if (buildingPrefab != null && WorldMap.Instance)
    {
      MapLocation gauntlet = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);

      if (gauntlet != null)
      {
        MeshRenderer ga_mr = gauntlet.GetComponent<MeshRenderer>();
        if (ga_mr != null)
        {
          ga_mr.enabled = true;
        }
        if (gauntlet.transform.childCount > 0)
        {
          Transform map_transform = gauntlet.transform.GetChild(0);
          if (map_transform != null)
          {
            map_transform.gameObject.SetActive(true);
          }
        }

        GameObject go = null;
        foreach (Transform child in gauntlet.transform)
        {
          if (child.name == buildingPrefab.name)
          {
            go = child.gameObject;
            break;
          }
        }
        if (go != null)
        {
          Destroy(go);
        }
      }
    }
  }
}

public class Challenges : Singleton<Challenges>, IConfigResource
{
  public class ChallengesConfig : ConfigBase
  {
    public int fameLevelRequired = 0;
  }

  // Serializable
  public int fameLevelRequired = 0;  // Level of (pvp) fame required before player can start the Gauntlet

  // Source config
  [SerializeField]
  ConfigId configId;

  #region Accessors
  public Challenge ActiveChallenge
  {
    get;
    set;
  }

  /// <summary>
  /// Holds -1 when no countdown is running. OnPulled sets it from the server's "seconds_left"
  /// value, and DecrementSecondsToChallengeEnd lowers it.
  /// </summary>
  public int SecondsToChallengeEnd
  {
    get;
    set;
  }

  /// <summary>
  /// ActivateUI sets this flag when it starts an onboarding event, and Update clears it once the UI
  /// is shown or no longer applies.
  /// </summary>
  public bool WaitingForOnboardingToFinish
  {
    get;
    set;
  }

  #endregion //Accessors

  #region IConfigResource implementation

  public string Id
  {
    get { return (configId == null ? null : configId.Value); }
  }

  public void ResetId()
  {
    configId = new ConfigId();
    configId.ResetValue();
  }

  public void GetConfig(ref ConfigBase configBase)
  {
    if (configBase == null)
    {
      configBase = new ChallengesConfig();
    }
    ChallengesConfig config = configBase as ChallengesConfig;

    config.fameLevelRequired = fameLevelRequired;
  }

  public void LoadConfig(System.Object configBase)
  {
    ChallengesConfig config = configBase as ChallengesConfig;

    fameLevelRequired = config.fameLevelRequired;
  }

  #endregion //IConfigResource implementation

  // Editor-only reset function
  void Reset()
  {
    this.ResetId();
  }

  // Calling this will apply the stored config files to this instance. Only required to call this if the settings in the config file need to be applied.
  public void ApplyConfigPatches()
  {
    if (ConfigPatchManager.Instance != null)
    {
      ConfigPatchManager.Instance.ApplyConfigPatches<ChallengesConfig>(this);
    }
  }

  #region Unity_Functions
  protected override void Awake()
  {
    base.Awake();

    WaitingForOnboardingToFinish = false;
    ActiveChallenge = null;
    SecondsToChallengeEnd = -1;

    ApplyConfigPatches();
  }

  void Start()
  {
    // The component is added at runtime, and its callback receives an int that
    // DecrementSecondsToChallengeEnd subtracts as elapsed seconds.
    RealtimeManager rtm = gameObject.AddComponent<RealtimeManager>();
    rtm.Add(new Action<int>(DecrementSecondsToChallengeEnd));
  }
  #endregion //Unity_Functions

  /// <summary>
  /// For example, with 3 seconds left and i = 5 the value becomes -2, is reset to -1, any open
  /// dungeon screen is backed out of, and Pull runs with no action, so no connecting UI appears.
  /// </summary>
  private void DecrementSecondsToChallengeEnd(int i)
  {
    if (SecondsToChallengeEnd == -1)
    {
      return;
    }

    if (SecondsToChallengeEnd >= 0)
    {
      SecondsToChallengeEnd -= i;

      if (SecondsToChallengeEnd <= 0)
      {
        // The value is reset before Pull, so later ticks return early while the request is pending
        // instead of sending more pulls.
        SecondsToChallengeEnd = -1;

        // Force the UI to go out of whatever dungeon interface its in
        if (FrontEnd.Instance != null && FrontEnd.Instance.dungeons.CurrentState != "Inactive")
        {
          FrontEnd.Instance.dungeonsUI.Back();
        }

        Pull();
      }
    }
  }

  private IEnumerator OnPulled(Dictionary<string, object> data, Action action)
  {
    if (data.ContainsKey("active_challenge"))
    {
      string challenge_id = data["active_challenge"].ToString();

      // When the server id matches the current challenge, the existing object is kept and only the
      // seconds value below is refreshed.
      if (ActiveChallenge == null || ActiveChallenge.Id != challenge_id)
      {
        // Kill the old game object
        if (ActiveChallenge != null)
        {
          ActiveChallenge.DestroyBuilding();

          Destroy(ActiveChallenge.gameObject);
          ActiveChallenge = null;
        }

        // Get or create a challenge object
        OnDemandReferenceLoader loader = new OnDemandReferenceLoader();
        // A null result means no resource exists for this id, so ActiveChallenge stays null and
        // ActivateUI shows the coming-soon message.
        OnDemandConfigResource ocr = Singleton<ConfigResourceManager>.Instance.GetOnDemandResource<Challenge>(challenge_id);

        if (ocr != null)
        {
          loader.AddReference(ocr);

          loader.Load();

          bool loading_error = false;
          // Polls the loader once per frame. If loader.Update returns false, a DownloadFailed
          // event goes to the session state machine and the coroutine ends before seconds_left or
          // the action is handled.
          while (!loader.HasLoaded)
          {
            bool loadingOk = loader.Update();
            if (loadingOk)
            {
              if (loader.HasLoaded)
              {
                break;
              }
              else
              {
                yield return new WaitForEndOfFrame();
              }
            }
            else
            {
              Session.Instance.GetComponent<StateMachine>().SendEvent("DownloadFailed");
              { loading_error = true; break; }
            }
          }
          if (loading_error) { yield break; }

          if (ocr.GetReference() != null)
          {
            Challenge prefab = ocr.GetReference().GetComponent<Challenge>();
            GameObject event_go = Instantiate(prefab.gameObject);
            event_go.transform.SetParent(transform);   // Needed for pausing (we're MonoBehaviours)

            ActiveChallenge = event_go.GetComponent<Challenge>();
            // The building is placed first, then the dungeon sequence is spawned under the
            // challenge so its DungeonSequence accessor can return it in ShowUI.
            ActiveChallenge.InstantiateBuilding();
            ActiveChallenge.InstantiateDungeonSequence();
          }
        }
      }
    }
    else
    {
      // A response without "active_challenge" means no challenge is running, so any current one is
      // torn down.
      if (ActiveChallenge != null)
      {
        ActiveChallenge.DestroyBuilding();

        Destroy(ActiveChallenge.gameObject);
        ActiveChallenge = null;
      }
    }

    if (data.ContainsKey("seconds_left"))
    {
      // Json.NET stores JSON integers as long inside an object dictionary, so the value is
      // converted rather than cast.
      SecondsToChallengeEnd = Convert.ToInt32(data["seconds_left"]);
    }
    else
    {
      SecondsToChallengeEnd = -1;
    }

    // An action is passed only when Pull pushed the connecting UI, so this Pop pairs with that
    // Push.
    if (action != null)
    {
      // Close the "fetching challenge" UI
      ConnectingUI.Instance.Pop();

      // Invoke the method
      action();
    }
  }

  #region Static_Functions
  /// <summary>
  /// Sends the player id and session key as query parameters. The response body is parsed into a
  /// dictionary and handled by the OnPulled coroutine running on this object.
  /// </summary>
  public void Pull(Action action = null)
  {
    if (action != null)
    {
      // Show the "fetching challenge" UI
      ConnectingUI.Instance.Push();
    }

    HTTPRequest request = new HTTPRequest(new Uri(Session.Instance.GetUri(string.Format("v1/player/challenges?player={0}&sessionKey={1}",
      Session.Instance.PlayerId, Session.Instance.SessionKey))), HTTPMethods.Get, (HTTPRequest req, HTTPResponse response) =>
    {
      APPDebug.Log(APPDebug.Category.Server, "Challenges.Pull results:");
      APPDebug.Log(APPDebug.Category.Server, response.DataAsText);

      Dictionary<string, System.Object> data = JsonConvert.DeserializeObject<Dictionary<string, System.Object>>(response.DataAsText);

      StartCoroutine(OnPulled(data, action));
    });

    HTTPRequestManager.Instance.AddRequest(request);
  }
  #endregion //Static_Functions

  /// <summary>
  /// Each frame while waiting, the UI is shown once the challenge's onboarding event is completed.
  /// The wait is dropped if there is no challenge or no event to wait for.
  /// </summary>
  void Update()
  {
    if (WaitingForOnboardingToFinish)
    {
      if (ActiveChallenge != null
           && ActiveChallenge.onboardingEvent != string.Empty)
      {
        //and the tutorial is complete
        if (Onboarding.OnboardingManager.Instance.HasCompleted(ActiveChallenge.onboardingEvent))
        {
          ShowUI();
          WaitingForOnboardingToFinish = false;
        }
      }
      else
      {
        WaitingForOnboardingToFinish = false;
      }
    }
  }

  /// <summary>
  /// The check is inclusive: with fameLevelRequired = 4, a fame level of 4 unlocks. The lock
  /// message in ActivateUI then shows 4 + 1 = 5.
  /// </summary>
  public bool IsUnlocked()
  {
    return (Session.Instance.Player.FameLevel >= fameLevelRequired);
  }

  /// <summary>
  /// Needs a non-null ActiveChallenge, which both callers check first. It hands the challenge to
  /// ChallengesUI, points FrontEnd at the spawned dungeon sequence, and activates the dungeons
  /// state machine.
  /// </summary>
  private void ShowUI()
  {
    ChallengesUI.Instance.ActiveChallenge = ActiveChallenge;
    FrontEnd.Instance.DungeonSequence = ActiveChallenge.DungeonSequence;
    FrontEnd.Instance.dungeons.SendEvent("Activate");
  }

  public void ActivateUI()
  {
    //Initial check to see this player is high enough FameLevel for the event
    if (!IsUnlocked())
    {
      List<MessageBox.ButtonData> buttonDatas = new List<MessageBox.ButtonData>();
      buttonDatas.Add(new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic));

      MessageBoxManager.Instance.Enqueue(
        string.Format(("BOUNTY_UNLOCK_FAME_LEVEL").Localise(), (fameLevelRequired + 1)),
        true,
        buttonDatas);
      return;
    }

    // The delegate runs at the end of OnPulled, after ActiveChallenge has been replaced or cleared
    // from the server response.
    Pull(delegate ()
    {
      // if the active event (pulled from server) is null, show the coming soon message
      if (ActiveChallenge == null)
      {
        List<MessageBox.ButtonData> buttonDatas = new List<MessageBox.ButtonData>();
        buttonDatas.Add(new MessageBox.ButtonData(("FE_OK").Localise(), MessageBox.ButtonData.ButtonType.Generic));

        MessageBoxManager.Instance.Enqueue(
          ("LOCATION_NAME_COMING_SOON").Localise(),
          true,
          buttonDatas);
        return;
      }

      // Reset DungeonManager's cache
      Singleton<DungeonManager>.Instance.CachedOpenDungeonSequences = null;

      MapLocation gauntlet = WorldMap.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Gauntlet);
      if (gauntlet != null)
      {
        gauntlet.ZoomIn();
      }

      // If onboarding is still incomplete, the UI is deferred and Update shows it once the event
      // is completed.
      if (ActiveChallenge.onboardingEvent != string.Empty &&
          !Onboarding.OnboardingManager.Instance.HasCompleted(ActiveChallenge.onboardingEvent))
      {
        Onboarding.OnboardingManager.Instance.SendEvent(ActiveChallenge.onboardingEvent);
        WaitingForOnboardingToFinish = true;
      }
      else
      {
        ShowUI();
      }
    });
  }
}
