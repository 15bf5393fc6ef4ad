/*
 * Runs the world map front end, keeping its side buttons and windows in step with the game's other
 * screens and routing map taps to each feature. On Start, FrontEndReady gives the
 * ActivationController a show rule for each side button, badge and window, wires side-button
 * clicks, and reacts to how the player came back from a dungeon by reading and then resetting the
 * DungeonFlow mode and flags. Each frame, Update has the controller apply the rules, runs a
 * requested social sign-in, and refreshes the timer and count labels. Two static flags make the ad
 * preload and the player id call happen only once per process.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SocialPlatforms;
using UnityEngine.Events;
using TMPro;
using Onboarding;

public class FrontEnd : Singleton<FrontEnd>
{
    /// <summary>
    /// The declaration order sets the integer that OnLocationTapped receives: Campaign is 0, and so
    /// on up to HeroHire at 8, so Guild is 6.
    /// </summary>
    public enum MapLocation
    {
        Campaign,
        Apothecary,
        DoomTower,
        Gauntlet,
        Tavern,
        KingsArena,
        Guild,
        Bounty,
        HeroHire
    }

    /// <summary>
    /// State machine for the dungeon screen. StartDungeonCrawl sends it "Deactivate", and
    /// CanShowSideButtons hides the side buttons while its state is anything other than "Inactive".
    /// </summary>
    public StateMachine dungeons;
    
    public DungeonsUI dungeonsUI;

    public GameObject missionsSideButton;
    public GameObject missionsBadge;
    public GameObject mailBoxSideButton;
    public GameObject inventorySideButton;
    public GameObject cardManagementButton;
    public GameObject cardManagementAlert;
    public TextMeshProUGUI cardManagementAlertAmount;
    public GameObject heroesSideButton;
    public GameObject heroManagementAlert;
    
    public StateMachine missions;
    
    public Canvas FrontEndCanvas;
    public Canvas BGCanvas;
    public Canvas OverlayCanvas;
    
    /// <summary>
    /// Read by the card management button's show rule, so setting this hides that button on the
    /// next activation update.
    /// </summary>
    public bool HideDeckManagement
    {
        get;
        set;
    }
    
    /// <summary>
    /// Read by the heroes button's show rule in the same way as HideDeckManagement.
    /// </summary>
    public bool HideHeroManagement
    {
        get;
        set;
    }
    
    /// <summary>
    /// Static, so it outlives this non-persistent component across scene reloads and the ad preload
    /// in FrontEndReady happens once per process.
    /// </summary>
    private static bool preloadAds = true;
    
    public GameObject cardShopSideButton;
    public GameObject header;
    public GameObject shopBadge;
    
    public GameObject specialOfferSideButton;
    public TextMeshProUGUI specialOfferTimeLeft;
    public Image specialOfferSideButtonImage;
    
    public GameObject calendarLoginSideButton;
    
    public GameObject guildWarsSideButton;
    public TextMeshProUGUI guildWarsButtonTitle;

    public GameObject dailyQuestsSideButton;
    public TextMeshProUGUI dailyQuestsTimer;
    public TextMeshProUGUI dailyQuestsCompleted;
    public GameObject dailyQuestsAlert;

    public GameObject gameModeWindows;
    public TeamOrderWindow teamOrderWindow;
    
    public Animator Flasher;
    
    public GameObject activeRewardsReceivedUI { get; set; }
    public Sprite lockedDungeonIcon;

    /// <summary>
    /// Holds each object registered in FrontEndReady with the rule deciding whether it is shown; it
    /// is driven from Update through activation.Update().
    /// </summary>
    private ActivationController activation = new ActivationController();
    
    // WorldMap on scene
    GameObject WorldMapObjects;
    
    public Transform ShopUILayer;
    
    // used for highlighting the buttons on the side menu
    public GameObject SideButtonHighlightPrefab;
    
    public Transform OnboardingUILayer;
    
    public Onboarding.OnboardingStep authenticationPrerequisiteStep = null;
    
    /// <summary>
    /// Stays false from Awake until something outside this class sets it. Update only starts a
    /// requested social sign-in once it is true.
    /// </summary>
    public bool ReadyToAuthenticate
    {
        get;set;
    }
    private Archetype.Class archetypeClass;

    private DungeonSequence dungeonSequence = null;
    /// <summary>
    /// Only stores and returns the backing field; this class itself never reads it.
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
        }
    }

    public void StartDungeonCrawl()
    {
        dungeons.SendEvent("Deactivate");
    }

    protected override bool Persistent
    {
        get
        {
            return false;
        }
    }
    
    protected override void Awake()
    {
        base.Awake();
        ReadyToAuthenticate = false;
    }

    /// <summary>
    /// Static like preloadAds, so SetKongregatePlayerId runs only on the first FrontEndReady of the
    /// process.
    /// </summary>
    static bool KongIdAdded = false;

    private void Start()
    {
        FrontEndReady();
    }

    private void FrontEndReady()
    { 
        // The onboarding steps hear "Map" before any rule is registered, and they hear
        // "MapFromLoad" later, after the data pulls have started.
        Singleton<OnboardingManager>.Instance.SendEventToAll("Map");

        // Most button rules start from CanShowSideButtons, so every side button hides together
        // while any full-screen UI is up. The alert and badge rules check only their own data.
        activation.Add(mailBoxSideButton, () =>
        {
            return CanShowSideButtons() && Singleton<MailBoxUI>.Instance && Singleton<MailBoxUI>.Instance.IsValidToShow();
        }, true);
        activation.Add(inventorySideButton, () =>
        {
            return CanShowSideButtons();
        }, true);
        activation.Add(heroesSideButton, () =>
        {
            return CanShowSideButtons() && !HideHeroManagement;
        }, true);
        activation.Add(heroManagementAlert, () =>
        {
            return ShouldShowHeroUpgradeAlert();
        }, false);
        activation.Add(cardManagementButton, () =>
        {
            return CanShowSideButtons() && !HideDeckManagement;
        }, true);
        activation.Add(cardManagementAlert, () =>
        {
            return ShouldShowCardUpgradeAlert();
        }, false);
        activation.Add(missionsSideButton, () =>
        {
            return CanShowSideButtons();
        }, true);
        activation.Add(missionsBadge, () =>
        {
            return Singleton<QuestManager>.Instance.HasRegularRewardToCollect();
        }, false);
        activation.Add(cardShopSideButton, () =>
        {
            return CanShowSideButtons();
        }, true);
        activation.Add(specialOfferSideButton, () =>
        {
            return CanShowSideButtons() && Singleton<Shop>.Instance.ShouldShowSideButton();
        }, true);
        activation.Add(guildWarsSideButton, () => 
        {
            return CanShowSideButtons() && Singleton<GuildWarController>.Instance.ShouldShowGuildWarsSideButton();
        }, true);
        activation.Add(dailyQuestsSideButton, () =>
        {
            return CanShowSideButtons() && Singleton<DailyQuests>.Instance != null && Singleton<DailyQuests>.Instance.IsActive();
        }, false);
        activation.Add(dailyQuestsAlert, () =>
        {
            return Singleton<DailyQuests>.Instance != null && Singleton<DailyQuests>.Instance.IsActive() && 
                (Singleton<DailyQuests>.Instance.ThereAreNewQuests() || Singleton<DailyQuests>.Instance.ThereAreRewardsToCollect());
        }, false);
        // The header hides during card opening, when the gacha box asks for it to be hidden, or
        // while the guild or guild war UI is active. Each UI is null-checked, so a missing one
        // does not hide the header.
        activation.Add(header, () =>
        {
            return !CardOpeningUI.IsActive()
                && (!ShopUI.Instance || !ShopUI.Instance.gachaBoxUI.ShouldHideHeader()) 
                && (!GuildUI.Instance || !GuildUI.Instance.IsActive()) 
                && !(GuildWarUI.Instance && GuildWarUI.Instance.IsActive());
        }, false);
        activation.Add(shopBadge, () =>
        {
            return Singleton<Shop>.Instance.FreeCardPackAvailableToClaim();
        }, false);
        activation.Add(teamOrderWindow.gameObject, () =>
        {
            return ShouldShowTeamOrderWindow();
        }, false);
        activation.Add(gameModeWindows, () =>
        {
            return !Singleton<CardManagement>.Instance.IsOpen();
        }, false);

        // Only the first Button found under each side-button root gets a listener. Inactive
        // children count too, so the listener is wired even while the button is hidden.
        Button[] b = cardShopSideButton.GetComponentsInChildren<Button>(true);
        if (b.Length > 0)
        {
            b[0].onClick.AddListener(delegate
            {
                Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "main_area");
            });
        }

        b = specialOfferSideButton.GetComponentsInChildren<Button>(true);
        if (b.Length > 0)
        {
            b[0].onClick.AddListener(delegate
            {
                Singleton<Shop>.Instance.ShowSpecialOffersTab();
            });
        }

        b = calendarLoginSideButton.GetComponentsInChildren<Button>(true);
        if (b.Length > 0)
        {
            b[0].onClick.AddListener(delegate
            {
                Singleton<DailyLogin>.Instance.ForceShowLoginCalendar();
            });
        }

        b = guildWarsSideButton.GetComponentsInChildren<Button>(true);
        if (b.Length > 0)
        {
            b[0].onClick.AddListener(delegate
            {
                Singleton<GuildWarController>.Instance.ShowBattlelog();
            });
        }
        
        b = dailyQuestsSideButton.GetComponentsInChildren<Button>(true);
        if (b.Length > 0)
        {
            b[0].onClick.AddListener(delegate
            {
                Singleton<DailyQuests>.Instance.ShowUI();
            });
        }

        // While the ElementalFirstDungeon onboarding step is present, setup ends here. The click
        // listeners and show rules stay in place, but the map is never entered and none of the
        // pulls below run.
        if( Singleton<OnboardingManager>.Instance.GetStep<ElementalFirstDungeon>() != null )
        {
            return;
        }

        if (QuestUI.Instance && QuestUI.Instance.ShouldForceCollection())
        {
            QuestUI.Instance.GetComponent<StateMachine>().SendEvent("Activate");
        }
        
        if (Challenges.Instance != null && Challenges.Instance.IsUnlocked())
        {
            if (Challenges.Instance.ActiveChallenge != null)
            {
                Challenges.Instance.ActiveChallenge.InstantiateBuilding();
            }
            Challenges.Instance.Pull();
        }

        // When an onboarding step implements IDisableMapItems, the map is entered in Invalid mode
        // with no sequence.
        IDisableMapItems i = Singleton<OnboardingManager>.Instance.GetStep(typeof(IDisableMapItems)) 
            as IDisableMapItems;
        if (i == null)
        {
            // After a campaign run, or with no mode set, the map gets the finished sequence, and
            // then mode and sequence are cleared so a later reload does not replay them. Any other
            // mode is passed without a sequence and is left set, because the Pit, Catacombs, guild
            // duel and guild war checks below still read it.
            if (DungeonFlow.Instance &&
                ( DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign ||
                  DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Invalid ))
            {
                WorldMap.Instance.OnEnterMap( DungeonFlow.Instance.GameMode, DungeonFlow.Instance.DungeonSequence );
                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
                DungeonFlow.Instance.DungeonSequence = null;
            }
            else
            {
                WorldMap.Instance.OnEnterMap( DungeonFlow.Instance.GameMode, null );
            }
        }
        else
        {
            WorldMap.Instance.OnEnterMap(DungeonFlow.EGameMode.Invalid, null);
        }
        bool gachaCards = false;

        // At most one of the three requests is acted on, in order: card upgrade, then team
        // upgrade, then the guild war box. All three flags are then cleared. The box request is
        // only remembered in gachaCards until the Shop branch below.
        if (DungeonFlow.Instance.OpenCardUpgrade)
        {
            CardManagement.Instance.Open();
        }
        else if (DungeonFlow.Instance.OpenTeamUpgrade)
        {
            TavernUI.Instance.OpenUpgradeScreen();
        }
        else if(DungeonFlow.Instance.OpenGuildWarsGacha)
		{
			gachaCards = true;
		}
		
		DungeonFlow.Instance.OpenCardUpgrade = false;
        DungeonFlow.Instance.OpenTeamUpgrade = false;
        DungeonFlow.Instance.OpenGuildWarsGacha = false;

        Session.Instance.Player.PullStamina();

        Session.Instance.Player.PullMissions();

        Session.Instance.Player.PullRateGame();
        
        // Send stats to Kongregate
        KongregateAPI.GetAPI().Stats.Submit("FameLevel", Session.Instance.Player.FameLevel+1);
        KongregateAPI.GetAPI().Stats.Submit("Chapter", QuestManager.Instance.CurrentChapterNumber);

        MailBoxUI.Instance.Pull();

        GuildController.Instance.ClearDuelPlayers();
        GuildController.Instance.Pull(null);

        Singleton<OnboardingManager>.Instance.SendEvent("MapFromLoad");
        
        if (MusicManager.Instance)
        {
            MusicManager.Instance.PlayMusic(MusicManager.MusicType.Map);
        }
        
        // When returning from a Pit match the player did not quit, the pull's callback sends
        // Victory or Defeat to the PitUI state machine, based on DungeonFlow.Success. The mode is
        // reset to Invalid even when the player quit.
        if (Pit.Instance)
        {
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Pit)
            {
                if ( !Pit.Instance.Quit )
                {
                    if (DungeonFlow.Instance.Success)
                    {
                        Pit.Instance.Pull(delegate ()
                        {
                            PitUI.Instance.GetComponent<StateMachine>().SendEvent("Victory");
                        });
                    }
                    else
                    {
                        Pit.Instance.Pull(delegate ()
                        {
                            PitUI.Instance.GetComponent<StateMachine>().SendEvent("Defeat");
                        });
                    }
                }
                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
            }
            else
            {
                Pit.Instance.Pull();
            }
        }

        if (Catacombs.Instance)
        {
            // After a Catacombs run, the UI is opened with rewards shown first and the mode is
            // cleared. Otherwise the Catacombs data is only pulled.
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
            {
                Catacombs.Instance.ShouldDisplayRewardsFirst = true;
                Catacombs.Instance.ActivateUI(-1);
                DungeonFlow.Instance.GameMode = DungeonFlow.EGameMode.Invalid;
            }
            else
            {
                Catacombs.Instance.Pull(null);
            }
        }

        if (Shop.Instance != null)
        {
            // Opening the war box shop replaces the periodic offer pull for this load. When the
            // war box is not opened, PresentPeriodicOffer is handed to Pull as a callback.
            if(gachaCards)
            {
                Shop.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
            }
            else
            {
                Shop.Instance.Pull(Shop.Instance.PresentPeriodicOffer, false);
            }
        }

        if (GoldConversion.Instance != null)
        {
            GoldConversion.Instance.Pull();
        }

        // Index 6 is MapLocation.Guild, so a return from a guild duel reopens the guild UI. The
        // duplicate-card check in OnLocationTapped does not apply to Guild.
        if (GuildController.Instance && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
        {
            OnLocationTapped(6); //enter guild
        }
        
        if(GuildWarController.Instance)
        {
            // A return from a guild war battle shows the battle log at once. Otherwise the war
            // data is pulled with the periodic announcement as its callback, but only once the
            // guild is unlocked.
            if (Singleton<DungeonFlow>.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
                GuildWarController.Instance.ShowBattlelog();
            }
            else if (GuildController.Instance.IsUnlocked())
            {
                GuildWarController.Instance.Pull(GuildWarController.Instance.PresentPeriodicAnnouncement);
            }
        }

        if (BountyManager.Instance != null)
        {
            BountyManager.Instance.Pull();
        }

        if(DailyQuests.Instance != null && DailyQuests.Instance.ShouldShowDailyQuests())
        {
            DailyQuests.Instance.ShowUI();
        }

        ProgressEvents.Instance.Show();
        Session.Instance.CheckForSocialAccountProgress();
        
        if( preloadAds )
        {
            preloadAds = false;
            FuseSDK.PreloadAdForZoneID("FUSE_ZONE_ID_1");
            FuseSDK.PreloadAdForZoneID("FUSE_ZONE_ID_2");
        }
        if (!KongIdAdded)
        {
            Singleton<Session>.Instance.SetKongregatePlayerId();
            KongIdAdded = true;
        }
    }

    void Update()
    {
        // GameObject.Find runs on every frame until an object named "WorldMap_All" exists, and
        // never again after that.
        if (WorldMapObjects == null)
        {
            WorldMapObjects = GameObject.Find("WorldMap_All");
        }
        
        activation.Update();

        // The request flag is cleared before the attempt, so each request makes at most one
        // sign-in attempt. It is cleared even when an earlier failure blocks the attempt.
        if (Session.Instance.ShouldAuthenticateSocialUser && ReadyToAuthenticate)
        {
            Session.Instance.ShouldAuthenticateSocialUser = false;
            if (ShouldTryToAuthenticate())
            {
                UnityEngine.Social.localUser.Authenticate(ProcessAuthentication);
            }
        }
        
        // The two special offer fields are only refreshed while shown, so the shop is not queried
        // while the side button is hidden.
        if(specialOfferTimeLeft.gameObject.activeInHierarchy)
        {
            specialOfferTimeLeft.text = Singleton<Shop>.Instance.GetTimedSpecialOfferRemainingTime();
        }
        
        if(specialOfferSideButtonImage.gameObject.activeInHierarchy)
        {
            specialOfferSideButtonImage.sprite = Singleton<Shop>.Instance.GetSpecialOfferSideButton();
        }

        cardManagementAlertAmount.text = Singleton<Session>.Instance.Player.FeederCards.Count.ToString();

        if( guildWarsSideButton.gameObject.activeInHierarchy && GuildWarController.Instance.GuildWarEventToAnnounce != null && GuildWarController.Instance.SecondsToEventStart >= 0 )
        {
           // The TimeSpan is built from whole seconds. For example, 3725 seconds prints as
           // "01:02:05", and 90061 prints as "1.01:01:01" once a day is included. No text is
           // written when the event is not announced or the seconds are negative.
           System.TimeSpan timeSpan = new System.TimeSpan(0, 0, GuildWarController.Instance.SecondsToEventStart);
           guildWarsButtonTitle.text = string.Format("GW_WARS_START".Localise(), timeSpan.ToString());
        }

        if( DailyQuests.Instance != null && DailyQuests.Instance.IsActive() )
        {
           // The cast to int drops any fraction, so 59.9 seconds shows as "00:00:59".
           System.TimeSpan timeSpan = new System.TimeSpan(0, 0, (int)DailyQuests.Instance.secondsToNextDailyQuests);
           dailyQuestsTimer.text = string.Format("{0}", timeSpan.ToString());
        }
    }

    /// <summary>
    /// Scans every ability of every owned archetype and stops at the first one that can act now.
    /// That is either an ability at Level -1 whose archetype has reached its unlockLevel and whose
    /// material stock covers the unlock cost, or an ability under its LevelCap whose stock covers
    /// the upgrade cost.
    /// </summary>
    private bool ShouldShowHeroUpgradeAlert()
    {
        bool show = false;
        List<Archetype> cards = Session.Instance.Player.Archetypes;
        for (int j = 0; j < cards.Count; ++j)
        {
            List<ArchetypeAbility> abilities = cards[j].Abilities;
            for (int i = 0; i < abilities.Count; ++i)
            {
                ArchetypeAbility a = abilities[i];
                if (a.Level == -1 && a.unlockLevel <= a.Archetype.Level &&
                    Session.Instance.Player.GetCraftingMaterial(a.craftingMaterial) >= a.unlockMaterialCost)
                {
                    show = true;
                }
                else if (a.Level < a.LevelCap &&
                    Session.Instance.Player.GetCraftingMaterial(a.craftingMaterial) >= a.GetUpgradeMaterialCost())
                {
                    show = true;
                }

                if(show)
                {
                    break;
                }
            }
            if(show)
            {
                break;
            }
        }

        return show;
    }
    
    private bool ShouldShowCardUpgradeAlert()
    {
        return Session.Instance.Player.FeederCards.Count > 0;
    }

    /// <summary>
    /// Each check names a screen or state that takes over the map. If any holds, the side buttons
    /// hide. A panel blocks when its state machine is in any state other than "Inactive".
    /// </summary>
    private bool CanShowSideButtons()
    {
        if (CardOpeningUI.IsActive() || (ShopUI.Instance && ShopUI.Instance.gachaBoxUI.IsShowingReward()))
        {
            return false;
        }

        if (dungeons && dungeons.CurrentState != "Inactive")
        {
            return false;
        }

        if (TavernUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (PitUI.IsActive())
        {
            return false;
        }

        if (CatacombsUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (EvolutionUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        if (ProgressEvents.Instance.IsShowing())
        {
            return false;
        }

        if (LetterBox.Instance && !LetterBox.Instance.IsFullyOff())
        {
            return false;
        }

        if (BountiesUI.Instance.GetComponent<StateMachine>().CurrentState != "Inactive")
        {
            return false;
        }

        // The bounty intro step blocks the side buttons only while its state machine is in
        // "PulseBountyBoard".
        if (Singleton<OnboardingManager>.Instance.GetStep<BountyIntro>() != null &&
            Singleton<OnboardingManager>.Instance.GetStep<BountyIntro>().GetComponent<StateMachine>().CurrentState == "PulseBountyBoard")
        {
            return false;
        }

        if(Singleton<Challenges>.Instance != null && Singleton<Challenges>.Instance.WaitingForOnboardingToFinish)
        {
            return false;
        }

        return true;
    }

    private bool ShouldShowTeamOrderWindow()
    {
        // The window shows only while it is open and neither card opening nor the evolution UI is
        // active. With no window assigned, the result is false.
        if (FrontEnd.Instance.teamOrderWindow)
        {
            return FrontEnd.Instance.teamOrderWindow.IsOpen() && !CardOpeningUI.IsActive() && !EvolutionUI.Instance.IsActive();
        }
        return false;
    }

    public void FlashWhite()
    {
        // The trigger is set right after Play, so the animator can go from the flash back to idle
        // on its own.
        Flasher.Play("FlashWhite");
        Flasher.SetTrigger("ToIdle");
    }

    public void BackToMainMap()
    {
        WorldMap.Instance.OnCampaignTapped();
    }

    /// <summary>
    /// Uses the same rules as the lock checks in OnLocationTapped. Campaign, Tavern and HeroHire
    /// are always available, and a value outside the enum returns false. The Apothecary test
    /// compares the fame requirement of evolution artisan level 0 with the player's FameLevel.
    /// </summary>
    static public bool IsLocationAvailable(MapLocation location)
    {
        switch (location)
        {
            case MapLocation.Campaign:
                return true;
            case MapLocation.KingsArena:
                return Pit.Instance.IsUnlocked();
            case MapLocation.DoomTower:
                return Catacombs.Instance.IsUnlocked();
            case MapLocation.Tavern:
                return true;
            case MapLocation.Gauntlet:
                return Challenges.Instance.IsUnlocked();
            case MapLocation.Apothecary:
                return Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement <= Session.Instance.Player.FameLevel;
            case MapLocation.Guild:
                return GuildController.Instance.IsUnlocked();
            case MapLocation.Bounty:
                return BountyManager.Instance.IsUnlocked();
            case MapLocation.HeroHire:
                return true;
            default:
                return false;
        }
    }

    // WorldMapUI event handler
    public void OnLocationTapped(int l)
    {
        // The integer is cast without a range check. A value outside 0 to 8 passes the duplicate
        // check and falls through to the default case, which does nothing.
        MapLocation map = (MapLocation) l;

        // Campaign, King's Arena and Doom Tower are blocked while any archetype has too many
        // duplicates. "Yes" opens card management on that archetype, "No" only closes the box, and
        // the location does not open either way.
        if(map == MapLocation.Campaign || map == MapLocation.KingsArena || map == MapLocation.DoomTower)
        {
            Archetype archetype = Session.Instance.Player.GetArchetypeWithTooManyDuplicates();
            if(archetype != null)
            {
                MessageBoxManager.Instance.Enqueue(
                    "CARD_DUPLICATE_LIMIT_WARNING".Localise(), 
                    true,
                    new List<MessageBox.ButtonData>
                    {
                        new MessageBox.ButtonDataAction("FE_YES".Localise(), (o) =>
                        {
                            CardManagement.Instance.Open(archetype);
                        }, MessageBox.ButtonData.ButtonType.Generic),
                        new MessageBox.ButtonData("FE_NO".Localise(), MessageBox.ButtonData.ButtonType.Cancel)
                    }
                );
                return;
            }
        }
        
        switch (map)
        {
            case MapLocation.Campaign:
                WorldMap.Instance.OnCampaignTapped();
                break;
            case MapLocation.KingsArena:
				Pit.Instance.ShowUI();
                break;
            case MapLocation.DoomTower:
                    Catacombs.Instance.ActivateUI(-1);
                break;
            case MapLocation.Gauntlet:
                Challenges.Instance.ActivateUI();
                break;
            case MapLocation.Tavern:
                WorldMap.Instance.OnTavernTapped();
                break;
            case MapLocation.Apothecary:
                // Locked while the level 0 artisan requirement is above the player's FameLevel.
                // The message shows the requirement plus one: a requirement of 9 is shown as fame
                // level 10.
                if(Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement > Session.Instance.Player.FameLevel)
                {
                  MessageBoxManager.Instance.Enqueue(
                        string.Format("The Apothecary unlocks at fame level {0}".Localise("APOTHECARY_UNLOCK"), Session.Instance.Player.evolutionArtisanLevels[0].fameLevelRequirement+1),
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        }
                    );
                }
                else
                {
                EvolutionUI.Instance.Open(null);
                }
                break;
            case MapLocation.Guild:
                GuildController.Instance.ShowUI();
                break;
            case MapLocation.Bounty:
                // The locked message starts with the unlock line and a line break. Each unmet
                // condition adds another break and its own line. With low fame and the required
                // archetype missing, that is: unlock line, blank line, fame line, archetype line.
                if (!BountyManager.Instance.IsUnlocked())
                {
                    string s_messageText = string.Format("BOUNTY_UNLOCK".Localise(), BountyManager.Instance.FameLevelRequired + 1); 
                    s_messageText += "\r\n";
                    if (Session.Instance.Player.FameLevel < BountyManager.Instance.FameLevelRequired)
                    {
                        s_messageText += "\r\n";
                        s_messageText += string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), BountyManager.Instance.FameLevelRequired + 1); 
                    }
                    if (!Session.Instance.Player.HasArchetype(BountyManager.Instance.BountyOnboardingArchetype))
                    {
                        s_messageText += "\r\n";
                        s_messageText += "BOUNTY_UNLOCK_REQUIRE_BROM".Localise(); 
                    }
                    MessageBoxManager.Instance.Enqueue(s_messageText, true, new List<MessageBox.ButtonData>
                    {
                        new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                    });
                }
                else if (!Singleton<OnboardingManager>.Instance.SendEvent("BountyOnboarding"))
                {
                    BountiesUI.Instance.ShowUI();
                }
                break;
            case MapLocation.HeroHire:
                // Everyone counts as hired once the player owns at least as many archetypes as the
                // manager lists as available. A count of 5 available and 5 owned shows the message
                // instead of the hire screen.
                if (Singleton<ArchetypeManager>.Instance.GetAvailableArchetypes().Count <= Session.Instance.Player.Archetypes.Count)
                {
                    MessageBoxManager.Instance.Enqueue(
                        "TAVERN_ALL_HIRED".Localise(),
                        true,
                        new List<MessageBox.ButtonData>
                        {
                            new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic)
                        }
                    );
                }
                else
                {
                    TavernUI.Instance.OpenHireScreen();
                }
                break;
            default:
                break;
        }
    }
    
    /// <summary>
    /// A stored 1 blocks every automatic attempt, from Update and on resume, for as long as the key
    /// stays 1. A missing key or any other value allows the attempt.
    /// </summary>
    private bool ShouldTryToAuthenticate()
    {
        if (PlayerPrefs.HasKey("failed_google_play_authentication"))
        {
            return PlayerPrefs.GetInt("failed_google_play_authentication") != 1;
        }
        return true;
    }
    
    /// <summary>
    /// The result is saved at once: 0 after a success, 1 after a failure. A failure therefore
    /// blocks later automatic attempts through ShouldTryToAuthenticate.
    /// </summary>
    private void ProcessAuthentication(bool success)
    {
        if(success)
        {
            APPDebug.Log("Authenticated, checking achievements");
            Social.LoadAchievements(ProcessLoadedAchievements);
            PlayerPrefs.SetInt("failed_google_play_authentication", 0);
            PlayerPrefs.Save();
        }
        else
        {
            APPDebug.Log("Social Failed to authenticate");
            PlayerPrefs.SetInt("failed_google_play_authentication", 1);
            PlayerPrefs.Save();
        }
    }
    
    void ProcessLoadedAchievements (IAchievement[] achievements)
    {
        // Only logs the achievement count; the achievements are not stored.
        if (achievements.Length == 0)
        {
            APPDebug.Log ("Error: no achievements found");
        }
        else
        {
            APPDebug.Log ("Got " + achievements.Length + " achievements");
        }
    }

    void OnApplicationPause(bool pause)
    {
        // Runs when the app resumes, not when it pauses. ReadyToAuthenticate and the request flag
        // checked by Update are not used here.
        if ((!pause) && ShouldTryToAuthenticate())
        {
           UnityEngine.Social.localUser.Authenticate(ProcessAuthentication);
        }
    }
    
    // used for highlighting the buttons on the side menu
    public void CreateSideButtonHightlight( GameObject button )
    {
        Transform parent = button.transform;
        // A button with exactly two children gets the highlight under its second child. Any other
        // button gets it directly under itself.
        if( button.transform.childCount == 2 )
        {
            parent = button.transform.GetChild(1);
        }

        GameObject newobj = UnityEngine.Object.Instantiate( SideButtonHighlightPrefab );
        // Passing false keeps the prefab's local position, rotation and scale under the new parent
        // rather than its world placement.
        newobj.transform.SetParent(parent, false);
    }
    
    public void DestroySideButtonHightlight( GameObject button )
    {
        // Only the first ParticleSystemAutoDestroy under the button, or on the button itself, is
        // shut down. A second highlight from a repeated CreateSideButtonHightlight call stays.
        ParticleSystemAutoDestroy psd = button.GetComponentInChildren<ParticleSystemAutoDestroy>();
        if (psd)
        {
            psd.ShutDown();
        }
    }

    public void UpdateCompletedDailyQuests(int completed, int total)
    {
        // Writes the counts as "completed/total", so 3 and 5 show as "3/5".
        dailyQuestsCompleted.text = string.Format("{0}/{1}", completed, total);
    }
}
