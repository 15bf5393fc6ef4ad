/*
 * Drives the bounty screen. Open builds the bounty cards from the bounty manager's data,
 * OpenBountyPanel and the team window pick heroes, and Dispatch sends a begin_bounty command to
 * the server. While a team is being picked, the HandleArchetype methods keep a running bonus-loot
 * percentage that Update redraws when it is marked dirty. Each frame an ActivationController shows
 * or hides panels from predicates on the state machine, the team window and premium time. After a
 * server response or a dismissed reward panel, ClearUI followed by ShowUI pulls fresh data and
 * rebuilds the list.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Collections;

using Onboarding;
using FuseMisc;
using TMPro;
using HutongGames;

public class BountiesUI : Singleton<BountiesUI>
{
    /// <summary>
    /// Reward categories shared with ReceivedRewardsManager. Each reward panel builds its UI from
    /// one of them and clears that category when it is dismissed.
    /// </summary>
    public const string GuaranteedRewardCategory = "bounties";
    public const string BonusRewardCategory = "bounties_bonus";

    public GameObject UI;
    public GameObject BountyList;
    public GameObject BountyScrollRect;
    public GameObject ChooseTeamPanel;
    public RectTransform ChooseTeamLayout;
    public GameObject ChosenBounty;
    public GameObject BountyButtonPrefab;
    public GameObject BountyPrefab;
    public GameObject ClearedBountiesButtonPrefab;

    public StateMachine StateMachine;

    public Button BackButton;
    public Button DispatchButton;
    public Button DimmerButton;

    public bool IsOpen { get; private set; }

    public GameObject BonusLootLevel;
    public TextMeshProUGUI BonusLootLevelText;
    public TextMeshProUGUI NewBountiesTimerText;
    public TextMeshProUGUI NewBountiesText;
    public GameObject GuaranteedRewardsReceivedUIPrefab;
    public GameObject BonusRewardsReceivedUIPrefab;
    public GameObject EmptyBonusRewardsReceivedUIPrefab;
    public Button MoreLootButton;
    public GameObject bonusLootOn;

    /// <summary>
    /// Id of the chosen bounty at the moment a bonus-loot ad was requested in MoreLoot.
    /// </summary>
    public string BonusLootVideoBountyId { get; private set; }
    /// <summary>
    /// The level part adds up one boost per hero. The elemental part is recomputed from the whole
    /// team. BonusLootPercentage is their sum plus any video bonus, and it is what the fill bar
    /// shows.
    /// </summary>
    private int BonusLootLevelPercentage;
    private int BonusLootElementalPercentage;
    private int BonusLootPercentage;
    private List<Archetype> Archetypes;

    private ActivationController ActivationController = new ActivationController();
    /// <summary>
    /// Set on every change to the bonus values; Update redraws only while the team window is open,
    /// then clears it.
    /// </summary>
    private bool BonusLootIsDirty = true;
    /// <summary>
    /// Cards made by Open, in sibling order. The cleared-bounties placeholder is never added.
    /// </summary>
    private List<GameObject> CurrentBountyCards = new List<GameObject>();

    protected override bool Persistent { get { return false; } }

    /// <summary>
    /// The state machine on this GameObject replaces any StateMachine reference assigned in the
    /// inspector.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();

        StateMachine = GetComponent<StateMachine>();
        Archetypes = new List<Archetype>();
        IsOpen = false;
    }

    /// <summary>
    /// Stores the chosen bounty's id so a later reward can be tied to it, mutes master volume, then
    /// requests a rewarded ad with the pre-roll and post-roll screens turned off.
    /// </summary>
    public void MoreLoot()
    {
        BountyButton button = ChosenBounty.GetComponent<BountyButton>();
        if (button)
        {
            BonusLootVideoBountyId = button.Info.Id;
        }

        // Mute before showing Fuse ad
        Singleton<Session>.Instance.Player.MasterVolume = 0f;

        Dictionary<string, string> Options = new Dictionary<string, string>();
        Options.Add(FuseMisc.Constants.RewardedAdOptionKey_ShowPreRoll, false.ToString());
        Options.Add(FuseMisc.Constants.RewardedAdOptionKey_ShowPostRoll, false.ToString());
        FuseSDK.ShowAdForZoneID("YOUR_FUSE_ZONE_ID", Options);
        Analytics.OnBountiesAdStarts();
        Singleton<QuestManager>.Instance.OnBonusLootActivated();
    }

    /// <summary>
    /// During premium time the button stays hidden, because OpenBountyPanel already counts the
    /// video bonus as earned. Otherwise it needs the ad integration initialised, the team window
    /// open, a chosen bounty, and that bounty missing from the watched set, so each bounty can earn
    /// the bonus only once.
    /// </summary>
    public bool CanShowBonusLootButton()
    {
        if (Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled())
        {
            return false;
        }

        bool ShouldShow = (Singleton<FuseIntegration>.Instance && Singleton<FuseIntegration>.Instance.Initialised);

        string Id = null;
        BountyButton button = ChosenBounty.GetComponent<BountyButton>();
        if (button)
        {
            Id = button.BountyId;
        }

        if (ShouldShow && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Id != null && !Singleton<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Contains(Id))
        {
            return true;
        }
        return false;
    }

    void Start()
    {
        // Each entry links a GameObject to a predicate that ActivationController.Update runs to
        // decide whether the object is shown. The team panel and the bounty list are never shown
        // together.
        ActivationController.Add(ChooseTeamPanel.gameObject, () =>
        {
            return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen();
        }, false);

        ActivationController.Add(BountyScrollRect, () =>
        {
            return StateMachine.CurrentState == "Active" && !Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen();
        }, false);

        ActivationController.Add(UI, () =>
        {
            return StateMachine.CurrentState != "Inactive" && !CardOpeningUI.IsActive();
        }, true);

        ActivationController.Add(MoreLootButton.gameObject, () =>
        {
            return CanShowBonusLootButton();
        }, false);

        // The countdown and its label show only while new bounties are pending and the onboarding
        // manager returns no BountyIntro step.
        ActivationController.Add(NewBountiesTimerText.gameObject, () =>
        {
            return Singleton<BountyManager>.Instance != null && Singleton<BountyManager>.Instance.TimeUntilNewBounties > 0 && Singleton<OnboardingManager>.Instance.GetStep<BountyIntro>() == null;
        }, false);

        ActivationController.Add(NewBountiesText.gameObject, () =>
        {
            return Singleton<BountyManager>.Instance != null && Singleton<BountyManager>.Instance.TimeUntilNewBounties > 0 && Singleton<OnboardingManager>.Instance.GetStep<BountyIntro>() == null;
        }, false);

        ActivationController.Add(bonusLootOn, () =>
        {
            return Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen() && Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled();
        }, false);

        // Clamp stuff to safezone
        LayoutGroup layoutGroup = BountyList.GetComponent<LayoutGroup>();
        if (layoutGroup != null)
        {
            RectTransform safeZone = (Singleton<FrontEnd>.Instance.FrontEndCanvas.transform as RectTransform);
            int SafeZoneOffset = (int)((safeZone.rect.width - 2048f) / 2);

            layoutGroup.padding.left += SafeZoneOffset;
            layoutGroup.padding.right += SafeZoneOffset;
        }

        // Removing listeners first ensures Dispatch is registered exactly once.
        DispatchButton.onClick.RemoveAllListeners();
        DispatchButton.onClick.AddListener(Dispatch);

        BonusLootPercentage = 0;
        BonusLootElementalPercentage = 0;
        BonusLootLevelPercentage = 0;
        IsOpen = false;
    }

    void Update()
    {
        // The active state is read before the controller runs so the frame where the list becomes
        // visible can be detected.
        bool WasActive = BountyScrollRect.activeInHierarchy;

        ActivationController.Update();

        if (!WasActive && BountyScrollRect.activeInHierarchy)
        {
            // Turning the list off and on again runs OnDisable and OnEnable on it and its
            // children, so the layout is rebuilt at the moment it becomes visible.
            BountyList.gameObject.SetActive(false);
            BountyList.gameObject.SetActive(true);
        }

        if (BonusLootIsDirty && Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            UpdateBonusLoot();
            BonusLootIsDirty = false;
        }
    }

    /// <summary>
    /// If the team window is open, Back only closes it and the bounty screen stays. Otherwise Close
    /// runs after 0.25 seconds. Invoke calls it by its name, so renaming Close would stop this.
    /// </summary>
    public void Back()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
            return;
        }

        Invoke("Close", 0.25f);
    }

    public void ShowUI()
    {
        // Open is passed as the callback, so the cards are built only when the manager's pull
        // reports back.
        Singleton<BountyManager>.Instance.Pull(Open);

        // Centre the bounty list, in case it was off screen from last closing it
        Vector3 pos = BountyList.transform.position;
        pos.x = 0;
        BountyList.transform.position = pos;
    }

    /// <summary>
    /// Returns the first card in list order, which is a finished bounty if there is one. Returns
    /// null when only the cleared-bounties placeholder exists.
    /// </summary>
    public GameObject GetFirstBountyCard()
    {
        if (CurrentBountyCards != null)
        {
            return CurrentBountyCards.FirstOrDefault();
        }

        return null;
    }

    /// <summary>
    /// Cards are made in three groups: finished bounties first, then available bounties, then
    /// bounties still running in order of time left. Sibling order follows creation order.
    /// </summary>
    public void Open()
    {
        IsOpen = true;
        CurrentBountyCards.Clear();
        ResetBonusLoot();
        GetComponent<StateMachine>().SendEvent("Activate");

        if (Singleton<BountyManager>.Instance.HasAnyBountiesToShow)
        {
            // The RemoveAll keeps only bounties with no time left. The list is a copy, so the
            // manager's own list is unchanged here.
            List<Bounty.ActiveBountyData> OldActiveBounties = new List<Bounty.ActiveBountyData>(Singleton<BountyManager>.Instance.ActiveBounties);
            OldActiveBounties.RemoveAll((x) =>
            {
                long RemainingTime = 0;
                Singleton<BountyManager>.Instance.TryCalculateRemainingTime(x.bountyId, x.startTime, out RemainingTime);
                return RemainingTime > 0;
            });
            foreach (Bounty.ActiveBountyData data in OldActiveBounties)
            {
                GameObject button = Instantiate(BountyButtonPrefab);
                button.transform.SetParent(BountyList.transform, false);
                CurrentBountyCards.Add(button);

                Bounty bounty = Singleton<ConfigResourceManager>.Instance.GetResource<Bounty>(data.bountyId);

                BountyButton bountyButton = button.GetComponent<BountyButton>();
                if (bountyButton)
                {
                    long Duration = bounty.Duration.TimeInSeconds;
                    long EndTime = data.startTime + Duration;
                    long RemainingTime = EndTime - Singleton<BountyManager>.Instance.ServerTimeSeconds;
                    bool Complete = RemainingTime <= 0;
                    bountyButton.Initialise(bounty, false);
                    bountyButton.SetActive(data.archetypeIds, RemainingTime, data.bonusLootPercentage);

                    UIDesaturate desaturate = button.GetComponentInChildren<UIDesaturate>();
                    if (desaturate)
                    {
                        // Finished bounties show full colour (0), and running ones are fully
                        // desaturated (1).
                        desaturate.SetDesaturation(Complete ? 0 : 1);
                    }
                }
            }

            foreach (Bounty bounty in Singleton<BountyManager>.Instance.AvailableBounties)
            {
                GameObject button = Instantiate(BountyButtonPrefab);
                button.transform.SetParent(BountyList.transform, false);
                CurrentBountyCards.Add(button);

                BountyButton bountyButton = button.GetComponent<BountyButton>();
                if (bountyButton)
                {
                    bountyButton.Initialise(bounty, true);
                }
            }

            //Sort by time
            Singleton<BountyManager>.Instance.ActiveBounties.Sort(delegate (Bounty.ActiveBountyData first, Bounty.ActiveBountyData second)
            {
                long firstRemainingTime = 0;
                long secondRemainingTime = 0;
                Singleton<BountyManager>.Instance.TryCalculateRemainingTime(first.bountyId, first.startTime, out firstRemainingTime);
                Singleton<BountyManager>.Instance.TryCalculateRemainingTime(second.bountyId, second.startTime, out secondRemainingTime);
                return firstRemainingTime.CompareTo(secondRemainingTime);
            });

            // Removing the finished entries gathered above leaves only the running bounties, which
            // keep the sorted order.
            IEnumerable<Bounty.ActiveBountyData> StillInProgress = Singleton<BountyManager>.Instance.ActiveBounties.Except(OldActiveBounties);
            foreach (Bounty.ActiveBountyData data in StillInProgress)
            {
                GameObject button = Instantiate(BountyButtonPrefab);
                button.transform.SetParent(BountyList.transform, false);
                CurrentBountyCards.Add(button);

                Bounty bounty = Singleton<ConfigResourceManager>.Instance.GetResource<Bounty>(data.bountyId);

                BountyButton bountyButton = button.GetComponent<BountyButton>();
                if (bountyButton)
                {
                    long Duration = bounty.Duration.TimeInSeconds;
                    long EndTime = data.startTime + Duration;
                    long RemainingTime = EndTime - Singleton<BountyManager>.Instance.ServerTimeSeconds;
                    bool Complete = RemainingTime <= 0;
                    bountyButton.Initialise(bounty, false);
                    bountyButton.SetActive(data.archetypeIds, RemainingTime, data.bonusLootPercentage);

                    UIDesaturate desaturate = button.GetComponentInChildren<UIDesaturate>();
                    if (desaturate)
                    {
                        desaturate.SetDesaturation(Complete ? 0 : 1);
                    }
                }
            }
        }
        else
        {
            // With nothing to show, a single placeholder card displays the countdown until new
            // bounties arrive.
            GameObject button = Instantiate(ClearedBountiesButtonPrefab);
            button.transform.SetParent(BountyList.transform, false);

            ClearedBountiesButton clearedBountiesButton = button.GetComponent<ClearedBountiesButton>();
            if (clearedBountiesButton)
            {
                clearedBountiesButton.Initialise(Singleton<BountyManager>.Instance.TimeUntilNewBounties);
            }
        }
    }

    /// <summary>
    /// Closes the team window, returns the state machine, notifies the world map, and then destroys
    /// every card and resets the bonus values.
    /// </summary>
    public void Close()
    {
        Singleton<FrontEnd>.Instance.teamOrderWindow.Close();
        GetComponent<StateMachine>().SendEvent("Back");

        Singleton<WorldMap>.Instance.OnTavernTapped();

        ClearBountiesFromUI();
        ResetBonusLoot();
        IsOpen = false;
    }

    private void ClearBountiesFromUI()
    {
        // Destroy takes effect only at the end of the frame. DetachChildren removes the cards from
        // the list at once, so code running in the same frame, such as a following ShowUI, finds
        // an empty list.
        for (int i = 0; i < BountyList.transform.childCount; ++i)
        {
            Destroy(BountyList.transform.GetChild(i).gameObject);
        }

        BountyList.transform.DetachChildren();
    }

    private void ResetBonusLoot()
    {
        BonusLootPercentage = 0;
        BonusLootElementalPercentage = 0;
        BonusLootLevelPercentage = 0;
        BonusLootIsDirty = true;
    }

    /// <summary>
    /// Starting a new team resets the bonus values and the selected heroes. The chosen-bounty card
    /// is then set to this bounty, and the team window opens with the number of heroes the bounty
    /// needs.
    /// </summary>
    public void OpenBountyPanel(Bounty Info)
    {
        ResetBonusLoot();
        Archetypes.Clear();

        BountyButton button = ChosenBounty.GetComponent<BountyButton>();

        if (button)
        {
            button.Initialise(Info, false);

            // Premium time counts as having watched the bonus video, so the video percentage is
            // added without an ad.
            if (Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled())
            {
                Singleton<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Add(button.Info.Id);
            }
        }
        AddBonusVideoPercentage();

        Singleton<FrontEnd>.Instance.teamOrderWindow.Show(DungeonFlow.EGameMode.Bounties, Info.NumberOfHeroesRequired, Singleton<Session>.Instance.Player.Archetypes, DispatchButton, ChooseTeamLayout);
    }

    public void UpdateBonusLoot()
    {
        // For example, a 35 percent bonus shows "35%" and fills the bar to 0.35.
        BonusLootLevelText.text = string.Format("{0}%", BonusLootPercentage.ToString());

        Image fillImage = BonusLootLevel.GetComponent<Image>();
        if (fillImage)
        {
            fillImage.fillAmount = BonusLootPercentage * 0.01f;
        }
    }

    // So the UI can close itself on transitioning to the main menu
    public void OnStateMachineStateChange(StateMachine.StateChange change)
    {
        // Re-running the controller here updates visibility at the moment the state changes,
        // instead of on the next Update.
        ActivationController.Update();

        // Leaving the Inactive state clears any cards left in the list before new ones are built.
        if (change.From == "Inactive")
        {
            foreach (Transform t in BountyList.transform)
            {
                Destroy(t.gameObject);
            }
        }
    }

    public bool IsArchetypeInTeam(Archetype archetype)
    {
        return Archetypes != null && Archetypes.Contains(archetype);
    }

    /// <summary>
    /// Adds the video bonus on top of the current total if this bounty's video has been watched,
    /// and drops any fraction. Callers set the total again beforehand, so the bonus is not counted
    /// twice.
    /// </summary>
    public void AddBonusVideoPercentage()
    {
        BountyButton button = ChosenBounty.GetComponent<BountyButton>();
        if (button != null && button.Info != null)
        {
            Bounty bounty = button.Info;

            if (Singleton<BountyManager>.Instance.BountyIdsWithBonusVideoWatched.Contains(bounty.Id))
            {
                BonusLootPercentage += (int)Singleton<BountyLoot>.Instance.BonusLootVideoPercentage;
            }
            BonusLootIsDirty = true;
        }

    }

    /// <summary>
    /// Clearing the team leaves only the video bonus, if this bounty has earned it.
    /// </summary>
    public void ClearArchetypes()
    {
        ResetBonusLoot();
        AddBonusVideoPercentage();
        Archetypes.Clear();
    }

    /// <summary>
    /// The hero is always recorded, but percentages change only when a bounty is chosen. For
    /// example, level boosts of 10 and 5 give 15. With an elemental boost of 20 for the whole team,
    /// the total is 35, and a watched video worth 25 makes it 60.
    /// </summary>
    public void HandleArchetypeAdded(Archetype archetype)
    {
        Archetypes.Add(archetype);

        BountyButton button = ChosenBounty.GetComponent<BountyButton>();
        if (button != null && button.Info != null)
        {
            Bounty bounty = button.Info;
            BonusLootLevelPercentage += Singleton<BountyManager>.Instance.GetPercentageBoostForHeroLevel(archetype.Level);
            BonusLootElementalPercentage = Singleton<BountyManager>.Instance.GetPercentageBoostForHeroElements(bounty.Elements, Archetypes, bounty.NumberOfHeroesRequired);
            BonusLootPercentage = BonusLootLevelPercentage + BonusLootElementalPercentage;
            AddBonusVideoPercentage();
            BonusLootIsDirty = true;
        }
    }

    public void HandleArchetypeRemoved(Archetype archetype)
    {
        Archetypes.Remove(archetype);

        BountyButton button = ChosenBounty.GetComponent<BountyButton>();
        if (button != null && button.Info != null)
        {
            Bounty bounty = button.Info;
            // The level part is reduced by the same boost that was added for this hero. The
            // elemental part is recomputed from the heroes that remain.
            BonusLootLevelPercentage -= Singleton<BountyManager>.Instance.GetPercentageBoostForHeroLevel(archetype.Level);
            BonusLootElementalPercentage = Singleton<BountyManager>.Instance.GetPercentageBoostForHeroElements(bounty.Elements, Archetypes, bounty.NumberOfHeroesRequired);
            BonusLootPercentage = BonusLootLevelPercentage + BonusLootElementalPercentage;
            AddBonusVideoPercentage();
            // Only the total is clamped at zero, after the video bonus is added. The level part
            // can still go below zero.
            if (BonusLootPercentage < 0)
            {
                BonusLootPercentage = 0;
            }
            BonusLootIsDirty = true;
        }

    }

    /// <summary>
    /// Does nothing unless the team window is open with a full team. If ChosenBounty has no
    /// BountyButton, an empty bounty id is sent.
    /// </summary>
    public void Dispatch()
    {
        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            return;
        }

        if (!Singleton<FrontEnd>.Instance.teamOrderWindow.HasCompleteTeam())
        {
            return;
        }

        List<string> archetypeIds = Singleton<FrontEnd>.Instance.teamOrderWindow.SelectedTeam.Select(x => x.Archetype.Id).ToList();

        string bountyId = string.Empty;

        BountyButton chosenBounty = ChosenBounty.GetComponent<BountyButton>();
        if (chosenBounty)
        {
            bountyId = chosenBounty.BountyId;
        }

        Bounty.BeginBountyData data = new Bounty.BeginBountyData
        {
            bountyId = bountyId,
            archetypeIds = archetypeIds
        };

        // Shows a connecting overlay until the validate callback below removes it.
        Singleton<ConnectingUI>.Instance.Push();

        CommandManager.Packet packet = new CommandManager.Packet();

        CommandManager.Command command = new CommandManager.Command
        {
            cmd = "begin_bounty",
            args = {
                { "begin_bounty_data", data }
            }
        };

        packet.commands.Add(command);

        // Runs when the server responds. It closes the team window, rebuilds the list from fresh
        // data, and schedules a local notification for when the bounty ends, which is the bounty's
        // duration from the local time now.
        packet.validate = (object commandResponse) =>
        {
            Singleton<ConnectingUI>.Instance.Pop();

            APPDebug.Log(APPDebug.Category.General, "Server response: " + commandResponse);

            Singleton<FrontEnd>.Instance.teamOrderWindow.Close();

            Singleton<BountiesUI>.Instance.ClearUI();
            Singleton<BountiesUI>.Instance.ShowUI();

            // Send local notifications
            Singleton<NotificationManager>.Instance.AddLocalNotification(chosenBounty.BountyId, "DAILY_LOGIN_BOUNTIES_NOTIFICATION_01".Localise(), DateTime.Now.AddSeconds(chosenBounty.Info.Duration.TimeInSeconds));

            // Re-enable button
            DispatchButton.enabled = true;
            Singleton<OnboardingManager>.Instance.SendEvent("Dispatch");

            Singleton<QuestManager>.Instance.OnBountyStarted(bountyId, Singleton<FrontEnd>.Instance.teamOrderWindow.Archetypes);

            return true;
        };

        // The button is disabled once the packet is queued, so the same team cannot be sent again
        // before the response turns it back on.
        Singleton<CommandManager>.Instance.AddPacket(packet);

        // Disable button
        DispatchButton.enabled = false;
    }

    /// <summary>
    /// Back closes only the team window here. It does not schedule Close, so the bounty screen
    /// stays open while its cards are cleared.
    /// </summary>
    public void ClearUI()
    {
        if (Singleton<FrontEnd>.Instance.teamOrderWindow.IsOpen())
        {
            Back();
        }

        Singleton<BountiesUI>.Instance.ClearBountiesFromUI();
        Singleton<BountiesUI>.Instance.ResetBonusLoot();
    }

    public void UpdateRemainingDuration()
    {
        // The seconds left are cast to int, and the "c" format gives hh:mm:ss. For example, 3725
        // seconds shows "01:02:05". A span of one day or more gets a day prefix, such as
        // "1.00:00:00".
        TimeSpan time = new TimeSpan(0, 0, (int)Singleton<BountyManager>.Instance.TimeUntilNewBounties);

        NewBountiesTimerText.text = string.Format("{0:c}", time);
    }

    /// <summary>
    /// The panels are chained: dismissing the guaranteed panel opens the bonus panel. If there are
    /// no bonus rewards, the empty bonus prefab is shown instead.
    /// </summary>
    public void ShowRewards(List<RewardContainer> guaranteedRewards, List<RewardContainer> bonusRewards)
    {
        GameObject obj = Instantiate(GuaranteedRewardsReceivedUIPrefab);
        RewardsReceivedUI rewardsComponent = obj.GetComponent<RewardsReceivedUI>();
        if (rewardsComponent)
        {
            obj.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            rewardsComponent.GenerateUI(GuaranteedRewardCategory);

            rewardsComponent.SetupDismissButtons(() =>
            {
                Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
                Destroy(rewardsComponent.gameObject);

                GameObject bonusObj = bonusRewards.Count > 0 ? Instantiate(BonusRewardsReceivedUIPrefab) : Instantiate(EmptyBonusRewardsReceivedUIPrefab);
                RewardsReceivedUI bonusRewardsComponent = bonusObj.GetComponent<RewardsReceivedUI>();
                if (bonusRewardsComponent)
                {
                    bonusObj.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
                    bonusRewardsComponent.GenerateUI(BonusRewardCategory);

                    bonusRewardsComponent.SetupDismissButtons(() =>
                    {
                        // The bounty list is rebuilt only after the onboarding step has been
                        // completed.
                        if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<BountyLoot>.Instance.BountyOnboardingStep))
                        {
                            Singleton<BountiesUI>.Instance.ClearUI();
                            Singleton<BountiesUI>.Instance.ShowUI();
                        }

                        Singleton<ReceivedRewardsManager>.Instance.Clear(BonusRewardCategory);
                        Destroy(bonusRewardsComponent.gameObject);
                    });
                }
            });
        }
    }

    /// <summary>
    /// Shows a single guaranteed-rewards panel. When it is dismissed, the same onboarding check
    /// decides whether to rebuild the list, and the category is cleared.
    /// </summary>
    public void ShowRewards(List<RewardContainer> rewards)
    {
        GameObject obj = Instantiate(GuaranteedRewardsReceivedUIPrefab);
        RewardsReceivedUI rewardsComponent = obj.GetComponent<RewardsReceivedUI>();
        if (rewardsComponent)
        {
            obj.transform.SetParent(Singleton<FrontEnd>.Instance.FrontEndCanvas.transform, false);
            rewardsComponent.GenerateUI(GuaranteedRewardCategory);
            rewardsComponent.SetupDismissButtons(() =>
            {
                if (Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<BountyLoot>.Instance.BountyOnboardingStep))
                {
                    Singleton<BountiesUI>.Instance.ClearUI();
                    Singleton<BountiesUI>.Instance.ShowUI();
                }

                Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
                Destroy(rewardsComponent.gameObject);

            });

            // The category is cleared as soon as the panel has built its UI from it, and again
            // when the panel is dismissed.
            Singleton<ReceivedRewardsManager>.Instance.Clear(GuaranteedRewardCategory);
        }
    }

    /// <summary>
    /// Shows a different explanation during premium time, when the bonus comes without an ad. The
    /// message box has a single OK button.
    /// </summary>
    public void ShowInfoMessage()
    {
        string message = string.Empty;
        if (Singleton<PremiumTime>.Instance.IsPremiumTimeEnabled())
        {
            message = "BONUS_LOOT_ON_INFO_BUTTON";
        }
        else
        {
            message = "BONUS_LOOT_INFO_BUTTON";
        }

        Singleton<MessageBoxManager>.Instance.Enqueue(
            message.Localise(),
            true,
            new List<MessageBox.ButtonData> { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) },
            null,
            null,
            null);
    }
}
