/*
 * Runs the post-battle results screen. Show clears the last showing, fills either message text or
 * the rewards for the given givers, and picks a starting screen from the game mode and the
 * outcome. Each OK press goes through OnClickedOk, which moves the screen from STARS to BRAG or
 * HERO_LEVEL, then to GUILD_WARS or FINISHED, and finally dismisses. Every assignment to
 * CurrentScreen re-runs the ActivationController, whose visibility rules are registered in Awake,
 * and then builds that screen's content. Update re-checks visibility every frame and refreshes the
 * stamina, replay cost, dynamic message and video timer texts, while SetPitInfo separately fills
 * the pit leaderboard panel.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System.Linq;
using Onboarding;

public class DungeonCompletionUI : MonoBehaviour
{	
	public GameObject victoryLogo;
	public GameObject lossLogo;
	public Button ok;
	public GameObject tapToContinue;
	public RewardCollection rewardCollection;
	public GameObject rewardLayout;
	public GameObject messagesObject;
	public GameObject starsObject;
	public GameObject upgradePrompt;
	public HorizontalLayoutGroup heroLayout;
	public GameObject HeroPrefab;
	public RectTransform content;
	public Transform textList;
	public GameObject textPrefab;
	/// <summary>
	/// TopStars, ObjectiveStars and ObjectiveText are read by index 0 to 2 on the star screen, so
	/// each needs at least three entries, and the same index in each array describes the same
	/// objective.
	/// </summary>
	public Image[] TopStars;
	public Image[] ObjectiveStars;
	public TextMeshProUGUI[] ObjectiveText;
	public GameObject starEarnedPrefab;
	public Sprite unfilledStarSprite;
	public Sprite filledStarSprite;
	public GameObject pitResults;
	public GameObject rankInfo;
	public TextMeshProUGUI basePointsEarned;
	public TextMeshProUGUI winStreakPointsEarned;
	public GameObject winStreakPointsEntry;
	public Transform leaderboardContainer;
	public GameObject leaderboardEntryPrefab;
	public Sprite rankChangeIconUp;
	public Sprite rankChangeIconDown;
	/// <summary>
	/// Both values go to RewardCollection.Reveal: RewardAppearTime as its first argument and
	/// PerRewardDelay as its second, together with RewardAudio.
	/// </summary>
	public float PerRewardDelay;
	public float RewardAppearTime;
	public AudioSource RewardAudio;
	public GameObject OKButtonHolder;
	public Button BackToMapButton;
	public Button PlayAgainButton;
	public TextMeshProUGUI PlayAgainKeys;
	public GameObject Stamina;
	public TextMeshProUGUI StaminaValue;
	public TextMeshProUGUI moreLootUntil;
	
	// duel
	public GameObject duelElements;
	public Transform duelHeroContainer1;
	public Transform duelHeroContainer2;
	public Image duelPlayerRank1;
	public Image duelPlayerRank2;
	public Text duelPlayerName1;
	public Text duelPlayerName2;
	public TextMeshProUGUI duelPlayerWinLoss1;
	public TextMeshProUGUI duelPlayerWinLoss2;
	public Color winColor;
	public Color loseColor;
	
	// brag
	public GameObject bragLayout;
	public Text bragDetails;
	public GameObject battleKeysContainer;
	public TextMeshProUGUI battleKeysEarned;
	public TextMeshProUGUI remainingKeys;

	// guild wars
	public GameObject guildWarsLayout;
	public GameObject scoreBreakdown;
	public GameObject upgradeButtons;
	public Button upgradeHeroButton;
	public Button upgradeCardsButton;
	public TextMeshProUGUI battleScore;
	public GameObject bragBonus;
	public TextMeshProUGUI bragBonusScore;
	public GameObject cardBonus;
	public TextMeshProUGUI cardBonusScore;
	public TextMeshProUGUI totalBattleScore;
	public TextMeshProUGUI totalGuildScore;
	public Transform bragCardPosition;
	public Button wellOfWarButton;
	public TextMeshProUGUI bragCardMultiplier;
	
	/// <summary>
	/// Holds the visibility rules added in Awake; every call to its Update re-evaluates each rule
	/// and sets its object's active state. The rules read CurrentScreen, so they are re-run
	/// whenever the screen changes and again every frame.
	/// </summary>
	private ActivationController activation = new ActivationController();
	
	/// <summary>
	/// Becomes true on the first OK from the final screen when a prompt is needed. It is set back
	/// to false only in Awake, and while true it hides the reward layout and shows the upgrade
	/// prompt.
	/// </summary>
	private bool ShowingUpgradePrompt;

	/// <summary>
	/// True after a lost Campaign or Challenge dungeon, or whenever a CatacombsUI instance exists
	/// and its state machine is in "Defeat". It only decides whether the next final OK shows the
	/// prompt instead of dismissing.
	/// </summary>
	bool ShouldShowUpgradePrompt
	{
		get
		{
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Challenge)
			{
				if (!DungeonFlow.Instance.Success)
				{
					return true;
				}
			}
			if (CatacombsUI.Instance && CatacombsUI.Instance.SM.CurrentState == "Defeat")
			{
				return true;
			}
			return false;
		}
	}

	/// <summary>
	/// Registers every visibility rule once, wires the OK button, and runs one activation pass so
	/// the panels match the initial screen before the first frame.
	/// </summary>
	void Awake()
	{
		ShowingUpgradePrompt = false;

		if(DungeonFlow.Instance)
		{
			// The two logo rules are added only when a DungeonFlow exists; without one, the logos
			// keep whatever active state they already have.
			activation.Add(victoryLogo, () => DungeonFlow.Instance.Success);
			activation.Add(lossLogo, () => !DungeonFlow.Instance.Success);
		}
		
		activation.Add(starsObject, () => {return CurrentScreen == EScreen.STARS;});
		
		// The hero row is shown only when it actually has hero items, and never in a guild duel,
		// where the heroes go into the two duel containers instead.
		activation.Add(heroLayout.gameObject, () => {return (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED || CurrentScreen == EScreen.GUILD_WARS) && heroLayout.transform.childCount > 0 && DungeonFlow.Instance.GameMode != DungeonFlow.EGameMode.GuildDuel;});
		activation.Add(rewardLayout, () => {return (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && !ShowingUpgradePrompt;});
		activation.Add(upgradePrompt, () => {return CurrentScreen == EScreen.FINISHED && ShowingUpgradePrompt;});

		activation.Add(duelElements, () => { return (CurrentScreen == EScreen.HERO_LEVEL || CurrentScreen == EScreen.FINISHED) && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel; });
		// The visibility rule reads the current brag id each time it is checked.
		activation.Add(bragLayout, () => { return CurrentScreen == EScreen.BRAG && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle && BragManager.Instance.IsBragCompleted(GuildWarController.Instance.EventBragId); });
		activation.Add(guildWarsLayout, () => { return CurrentScreen == EScreen.GUILD_WARS && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle; });
		
		// The play-again button, the back-to-map button and the stamina display all follow
		// CanPlayAgain, and the OK holder follows its opposite, so exactly one of the two button
		// sets is visible.
		activation.Add(PlayAgainButton.gameObject, () => {return CanPlayAgain();});
		activation.Add(BackToMapButton.gameObject, () => {return CanPlayAgain();});
		
		activation.Add(OKButtonHolder, () => {return !CanPlayAgain();});
		
		activation.Add(Stamina, () => {return CanPlayAgain();});
		
		// The more-loot timer row needs replay to be possible, the "UnlockMoreLootButton"
		// onboarding step to be done, and a video countdown still running (more than zero
		// seconds).
		activation.Add(moreLootUntil.transform.parent.gameObject, () => {return CanPlayAgain() && OnboardingManager.Instance.HasCompleted("UnlockMoreLootButton") && Session.Instance.Player.SecondsToIncentivisedVideo > 0;});
		
		// Clearing first leaves OnClickedOk as the only handler on the button, including any
		// listener set up in the inspector.
		ok.onClick.RemoveAllListeners();
		ok.onClick.AddListener(() => OnClickedOk());
		
		activation.Update();
		
		// Default dismissal; since onDismiss is public, a caller may replace it after Awake to
		// change what the last OK does.
		onDismiss = () => ReturnToFrontEnd();
	}
	
	void Start ()
	{
	
	}

	/// <summary>
	/// Builds a card button from the global card prefab and places it under parent at
	/// localPosition. It then puts a maxed-out copy of the reference card inside it with its
	/// targeting children turned off. The reference object itself is never changed. Returns the
	/// button object.
	/// </summary>
	GameObject InstantiateCard(GameObject reference, Transform parent, Vector3 localPosition)
	{
		GameObject cardButton = GameObject.Instantiate(Globals.Instance.cardPrefab);
		CardButton cb = cardButton.GetComponent<CardButton>();
		cb.transform.SetParent(parent.transform, false);
		cb.transform.localPosition = localPosition;
		if (cb)
		{
			GameObject card_ref = GameObject.Instantiate(reference);
			card_ref.GetComponent<Card>().SetAllMaxedOut();
			// Iterating a Transform visits only direct children, so only targeting components one
			// level below the card copy are hidden.
			foreach(Transform t in card_ref.transform)
			{
				if (t.GetComponent<Targeting>() != null)
				{
					t.gameObject.SetActive(false);
				}
			}
			card_ref.transform.SetParent(cb.transform, false);
			Card card = card_ref.GetComponent<Card>();
			cb.SetCard(card);
		}
		return cardButton;
	}

	/// <summary>
	/// Opens a card details window in pack-opening mode over this screen. It can be closed by
	/// tapping the window, by its tap-to-continue button or by its onClose action, and each of
	/// these destroys the window. It is also registered with ButtonInputManager for input-driven
	/// closing.
	/// </summary>
	void ShowCardDetails(Card card)
	{
		GameObject card_details_window = GameObject.Instantiate(Globals.GetGlobals().cardDetailsWindow);
		card_details_window.transform.SetParent(transform, false);
		card_details_window.GetComponent<CardDetails>().detailsElements.mode = CardDetailsSharedElements.Mode.CardPackOpening;
		card_details_window.GetComponent<CardDetails>().Card = card;
		card_details_window.GetComponent<Button>().onClick.AddListener(() => { GameObject.Destroy(card_details_window); });
		card_details_window.GetComponent<CardDetails>().tapToContinue.onClick.AddListener(() => { GameObject.Destroy(card_details_window); });
		ButtonInputManager.Instance.AddUIToClose(card_details_window.GetComponent<CardDetails>());
		card_details_window.GetComponent<CardDetails>().onClose = new System.Action(() => { GameObject.Destroy(card_details_window); });
	}
	
	/// <summary>
	/// Called by the final OK once no upgrade prompt is pending; Awake sets it to ReturnToFrontEnd.
	/// </summary>
	public System.Action onDismiss;
	/// <summary>
	/// Advances one screen per press. Guild war battles go STARS to BRAG to GUILD_WARS, while other
	/// modes go STARS or BRAG to HERO_LEVEL. HERO_LEVEL goes to FINISHED, and GUILD_WARS or
	/// FINISHED lead to dismissal. The upgrade handlers below also call it, so it is how those
	/// buttons leave the screen.
	/// </summary>
	public void OnClickedOk()
	{
		if (CurrentScreen == EScreen.STARS)
		{
			if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
            {
				CurrentScreen = EScreen.BRAG;
			} 
			else
			{
				CurrentScreen = EScreen.HERO_LEVEL;
            }
		}
        else if (CurrentScreen == EScreen.BRAG)
        {
            if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildWarBattle)
			{
				CurrentScreen = EScreen.GUILD_WARS;
			}
			else
			{
				CurrentScreen = EScreen.HERO_LEVEL;
			}
		}
		else if (CurrentScreen == EScreen.HERO_LEVEL)
		{
			CurrentScreen = EScreen.FINISHED;

			// Set all rewards to end position and reveal them
			for(int i=0, count=rewardCollection.transform.childCount; i<count; ++i)
			{
				RectTransform t = rewardCollection.transform.GetChild(i).transform as RectTransform;
				// Skipping ahead ends any reward reveal still running. Stopping a tween alone
				// would leave a reward at a partial scale, so every reward's scale is forced to
				// one.
				iTween.Stop(t.gameObject);
				t.localScale = Vector3.one;
			}
		}
		else
		{
			// Reported only while no prompt is showing. On a loss with a prompt this runs on the
			// first press, before ShowingUpgradePrompt becomes true.
			if (!ShowingUpgradePrompt)
			{
				BragManager.Instance.OnBattleEnd(DungeonFlow.Instance.GameMode, DungeonFlow.Instance.Success);
			}
			// The first OK on a loss that needs an upgrade prompt only shows the prompt. The next
			// OK dismisses. The battle end is reported only on the first press in this branch.
			if(ShouldShowUpgradePrompt && !ShowingUpgradePrompt)
			{
				ShowingUpgradePrompt = true;
			}
			else if (onDismiss != null)
			{
				onDismiss();
			}
		}
	}

	/// <summary>
	/// Replay is offered only on the FINISHED screen, once any needed upgrade prompt has been
	/// shown. The dungeon must come from a DungeonSequence in Campaign or Challenge mode, the
	/// "CanReplayDungeons" onboarding step must be done, and the player needs enough stamina. Any
	/// failed check returns false.
	/// </summary>
	public bool CanPlayAgain()
	{
		if (CurrentScreen == EScreen.FINISHED)
		{
			if( !ShouldShowUpgradePrompt || ShowingUpgradePrompt )
			{
				if (DungeonFlow.Instance.DungeonSequence)
				{
					if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Campaign || DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Challenge)
					{
						if (OnboardingManager.Instance.HasCompleted("CanReplayDungeons"))
						{
							// The cost is the sequence cost for the current difficulty unless the
							// dungeon overrides it. For example, a sequence cost of 6 with no
							// override and 5 stamina gives false; an override cost of 4 with the
							// same stamina gives true.
							int stamina_cost = DungeonFlow.Instance.DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
							if (DungeonFlow.Instance.Dungeon.overrideStaminaCost)
							{
								stamina_cost = DungeonFlow.Instance.Dungeon.staminaCost;
							}
							if (Session.Instance.Player.Stamina >= stamina_cost)
							{
								return true;
							}
						}
					}
				}
			}
		}
		return false;
	}
	
	/// <summary>
	/// This and the two upgrade handlers below share a pattern. When a Game instance exists, they
	/// only set a flag on DungeonFlow; otherwise they open the target screen at once. Then they
	/// press OK, which dismisses when this is the final screen.
	/// </summary>
	public void OnClickOpenGuildWarsGacha()
	{
		if (Game.Instance)
		{
			DungeonFlow.Instance.OpenGuildWarsGacha = true;	
		}
		else
		{
			Shop.Instance.OpenShop(ShopUI.ShopContentFilter.WarBox, "guild_war");
		}
		OnClickedOk();
	}
	
	public void OnClickUpgradeTeam()
	{
		if (Game.Instance)
		{
			DungeonFlow.Instance.OpenTeamUpgrade = true;
		}
		else
		{
			TavernUI.Instance.OpenUpgradeScreen();
		}
		OnClickedOk();
	}
	
	public void OnClickUpgradeCards()
	{
		if (Game.Instance)
		{
			DungeonFlow.Instance.OpenCardUpgrade = true;
		}
		else
		{
			CardManagement.Instance.Open();
		}
		OnClickedOk();
	}
	
	/// <summary>
	/// The declared order is not the order shown; Show picks the first screen and OnClickedOk picks
	/// each next one.
	/// </summary>
	enum EScreen
	{
		STARS,
		HERO_LEVEL,
		GUILD_WARS,
		BRAG,
		FINISHED
	};
	EScreen currentScreen;
	/// <summary>
	/// The setter does all the per-screen building. Assigning the same screen twice builds its
	/// content twice, such as a second set of hero items.
	/// </summary>
	EScreen CurrentScreen
	{
		get { return currentScreen; }
		set
		{
			currentScreen = value;
			// Visibility is updated before the content is built, so the panel for the new screen
			// is already active while its items are created.
			activation.Update();
			
			if (currentScreen == EScreen.HERO_LEVEL)
			{
				float wait_time = 0.3f;
				float anim_time = 0.3f;
				
				if (DungeonFlow.Instance)
				{
					if (DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.GuildDuel)
					{
						foreach (CombatTeamMember ctm in DungeonFlow.Instance.PlayerTeam.Members)
						{
							GameObject item_object = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem item = item_object.GetComponent<HeroCollectionItem>();
							item.Archetype = ctm.Archetype;
							item_object.transform.SetParent(duelHeroContainer1.transform, false);
						}
						
						foreach (CombatTeamMember ctm in DungeonFlow.Instance.OpponentTeam.Members)
						{
							GameObject item_object = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem item = item_object.GetComponent<HeroCollectionItem>();
							item.Archetype = ctm.Archetype;
							item_object.transform.SetParent(duelHeroContainer2.transform, false);
						}
						
						duelPlayerWinLoss1.text = DungeonFlow.Instance.Success ? "GUILD_DUEL_WINNER".Localise() : "GUILD_DUEL_LOSER".Localise();
						duelPlayerWinLoss1.color = DungeonFlow.Instance.Success ? winColor : loseColor;
						duelPlayerWinLoss2.text = DungeonFlow.Instance.Success ? "GUILD_DUEL_LOSER".Localise() : "GUILD_DUEL_WINNER".Localise();
						duelPlayerWinLoss2.color = DungeonFlow.Instance.Success ? loseColor : winColor;
						
						if (GuildController.Instance.PlayerGuild != null)
						{
							GuildMember gm = GuildController.Instance.PlayerGuild.GetMember(GuildController.Instance.opponentPlayer.playerId);
							
							if (gm != null)
							{
								duelPlayerRank2.sprite = GuildController.Instance.memberStars[(int) gm.position];
							}
							
							GuildMember gm2 = GuildController.Instance.PlayerGuild.GetMember(Session.Instance.PlayerId);
							
							if (gm2 != null)
							{
								duelPlayerRank1.sprite = GuildController.Instance.memberStars[(int) gm2.position];
							}
						}
						
						duelPlayerName1.text = Session.Instance.Player.PlayerName;
						
						if (GuildController.Instance.opponentPlayer != null)
						{
							duelPlayerName2.text = GuildController.Instance.opponentPlayer.player.PlayerName;
						}
					}
					else
					{
						foreach (CombatTeamMember ctm in DungeonFlow.Instance.PlayerTeam.Members)
						{
							GameObject item_object = GameObject.Instantiate(HeroPrefab);
							HeroCollectionItem item = item_object.GetComponent<HeroCollectionItem>();
							item.Archetype = ctm.Archetype;
							item_object.transform.SetParent(heroLayout.transform, false);

							if (DungeonCompletion.Instance.StartingLevels.ContainsKey(ctm.Archetype))
							{
								// Example: level 4 with 30 experience and 120 needed for the next
								// level gives 4 + 1 + 30/120 = 5.25. Heroes with no recorded
								// starting level get an item but no level-up animation.
								float final_level = ctm.Archetype.Level + 1 + (float)ctm.Archetype.Experience / (float)ctm.Archetype.GetExperienceToNextLevel(ctm.Archetype.Level);
								item.AnimateLevelUp(DungeonCompletion.Instance.StartingLevels[ctm.Archetype], final_level, wait_time, anim_time);
							}
						}
					}
				}
				
				// When the reveal finishes, its callback assigns FINISHED, which re-enters this
				// setter.
				rewardCollection.Reveal(
										RewardAppearTime, 
										PerRewardDelay, 
										RewardAudio, 
										rewardLayout.transform, 
										() => { CurrentScreen = EScreen.FINISHED; },
										0.0f);
				
				// With no reward children the screen moves straight to FINISHED inside this same
				// assignment, without waiting for the reveal callback.
				if (rewardCollection.transform.childCount == 0)
				{
					CurrentScreen = EScreen.FINISHED;
				}
				
			}
			else if (currentScreen == EScreen.STARS)
			{
				// Stars form a bitmask. After a loss, the stars held before the battle are shown
				// instead of the new rating.
				int starting_result = 0;
				int result = 0;
				
				if (DungeonCompletion.Instance)
				{
					starting_result = DungeonCompletion.Instance.startingStars;
				}
				
				if (DungeonFlow.Instance)
				{
					result = DungeonFlow.Instance.GetStarRating();
					
					if (!DungeonFlow.Instance.Success)
	   				{
	   					result = starting_result;
	   				}
				}
				else
				{
					// With no DungeonFlow the mask is 3 (binary 011), which shows the first two
					// stars as earned and the third as missed.
					result = 3;
				}
				
				float top_star_anim_time = 0.5f;
				float top_star_punch_time = 0.3f;
				float wait_between_row_time = 0.2f;
				
				// With a 0.5 second animation, each earned star starts 0.375 seconds after the
				// previous one, and the first starts at 0.375 seconds.
				float wait_between_stars = top_star_anim_time * 0.75f;
				float wait_at_beginning = wait_between_stars;
				
				for(int i=0; i<3; ++i)
				{
					// Each difficulty uses its own three bits: normal uses bits 0 to 2, ELITE bits
					// 3 to 5 and EPIC bits 6 to 8. For example, the second ELITE star is 1 << 1 <<
					// 3 = 16.
					int star_mask = 1 << i;
					
					if (DungeonFlow.Instance)
					{
						if (DungeonFlow.Instance.Difficulty == DungeonBase.EDungeonDifficulty.ELITE)
						{
							star_mask = star_mask << 3;
						}
						else if (DungeonFlow.Instance.Difficulty == DungeonBase.EDungeonDifficulty.EPIC)
						{
							star_mask = star_mask << 6;
						}
					}
					
					TopStars[i].sprite = unfilledStarSprite;
					if ((star_mask & result) != 0)
					{
						TopStars[i].gameObject.SetActive(true);
						ObjectiveStars[i].gameObject.SetActive(true);
						
						UIDesaturate desaturate = ObjectiveText[i].GetComponent<UIDesaturate>();
						if (desaturate)
							desaturate.SetDesaturation(0.0f);
						
						{
							iTweenHelper auto_fade = TopStars[i].GetComponent<iTweenHelper>();
							if (auto_fade == null)
							{
								auto_fade = TopStars[i].gameObject.AddComponent<iTweenHelper>();
							}
							iTween.PunchScale(TopStars[i].gameObject, iTween.Hash(
									"scale", Vector3.one * 2.0f,
									"time", top_star_punch_time,
									"delay", wait_at_beginning,
									"easetype", iTween.EaseType.easeOutQuad
							));
							// This tween keeps alpha at 1, so it only acts as a timer. Its
							// oncomplete message targets the star object, where the helper set up
							// above holds the onComplete action that swaps in the filled sprite.
							iTween.ValueTo( TopStars[i].gameObject, iTween.Hash(
									"from", 1.0f,
									"to", 1.0f,
									"time", top_star_anim_time,
									"delay", wait_at_beginning,
									"onupdate","SetAlpha",
									"oncomplete","OnComplete",
									"oncompletetarget", TopStars[i].gameObject,
									"onupdatetarget", TopStars[i].gameObject,
									"easetype", iTween.EaseType.easeOutQuad
									)
							);
							// The lambda runs later, after the loop has finished. A for-loop
							// variable is shared across iterations, so capturing i would read 3 by
							// then; copying the Image keeps the right star.
							Image star = TopStars[i];
							auto_fade.onComplete = () => {
								if (starEarnedPrefab)
								{
									GameObject star_new = GameObject.Instantiate(starEarnedPrefab);
									star_new.transform.SetParent(star.gameObject.transform, false);
									star.sprite = filledStarSprite;
									
									iTween.PunchScale(star.gameObject, Vector3.one * 1.2f, top_star_punch_time);
								}
							};
						}
						
						iTweenHelper auto_fade2 = ObjectiveStars[i].GetComponent<iTweenHelper>();
					
						if( auto_fade2 == null )
						{
							auto_fade2 = ObjectiveStars[i].gameObject.AddComponent<iTweenHelper>();
						}
						
						
						auto_fade2.SetAlpha(0.0f);
						
						// Each objective star starts hidden (alpha 0 and scale 0). It scales and
						// fades in over 0.2 seconds, starting when its top star's 0.5 second timer
						// ends, while its text fades from grey to full colour.
						iTween.ScaleFrom( ObjectiveStars[i].gameObject, iTween.Hash("scale", Vector3.zero, "time", wait_between_row_time, "delay", wait_at_beginning + top_star_anim_time, "easetype", iTween.EaseType.easeInBack));
						iTween.ValueTo( ObjectiveStars[i].gameObject, iTween.Hash(
								"from", 0.0f,
								"to", 1.0f,
								"time", wait_between_row_time,
								"delay", wait_at_beginning + top_star_anim_time,
								"onupdate","SetAlpha",
								"onupdatetarget", ObjectiveStars[i].gameObject,
								"easetype", iTween.EaseType.easeOutQuad
								)
						);
						if (desaturate)
						{
							desaturate.SetDesaturation(1.0f);
							iTween.ValueTo( desaturate.gameObject, iTween.Hash(
									"from", 1.0f,
									"to", 0.0f,
									"time", wait_between_row_time,
									"delay", wait_at_beginning + top_star_anim_time,
									"onupdate","SetDesaturation",
									"onupdatetarget", desaturate.gameObject,
									"easetype", iTween.EaseType.easeInQuad)
							);
						}
						
						// The delay grows only for earned stars, so earned stars animate back to
						// back even when a missed star lies between them.
						wait_at_beginning += wait_between_stars;
					}
					else
					{
						ObjectiveStars[i].gameObject.SetActive(false);
						
						UIDesaturate desaturate = ObjectiveText[i].GetComponent<UIDesaturate>();
						if (desaturate)
						{
							desaturate.SetDesaturation(1.0f);
						}
						
						// A missed objective whose previous objective was also missed has its
						// whole row hidden. For mask 001, row 1 is shown greyed and row 2 is
						// hidden. Shifting the mask right by one reaches the previous star within
						// the same difficulty band.
						bool previous_star_missed = i != 0 && ((star_mask>>1) & result) == 0;
						if (previous_star_missed)
						{
							ObjectiveText[i].transform.parent.gameObject.SetActive(false);
						}
					}
				}
				
				// Lower texts
				if (DungeonFlow.Instance)
				{
					// The total counts every combatant in every room of the dungeon, not only the
					// rooms that were cleared.
					int roomscompleted = 0;
					for(int i=0; i<DungeonFlow.Instance.Dungeon.GetRoomCount(); ++i)
					{
						DungeonBase.Room room = DungeonFlow.Instance.Dungeon.GetRoom(i);
						roomscompleted += room.combatants.Count;
					}
					int teamHealth = DungeonFlow.Instance.PlayerTeam.GetTeamHealthPercent();
					
					int roomCount = roomscompleted;
					// The total is raised to at least the kill count, so the kills shown never
					// exceed the total.
					if (roomCount < DungeonCompletion.Instance.kills)
					{
						roomCount = DungeonCompletion.Instance.kills;
					}
					
					ObjectiveText[0].text = string.Format("RS_COMPLETE_STAR".Localise(), DungeonCompletion.Instance.kills, roomCount);
					ObjectiveText[1].text = string.Format("RS_TURN_STAR".Localise(), DungeonFlow.Instance.Dungeon.GetMaxTurns(DungeonFlow.Instance.Difficulty), DungeonFlow.Instance.CurrentTurn);
					ObjectiveText[2].text = string.Format("RS_HEALTH_STAR".Localise(), DungeonFlow.Instance.Dungeon.GetRequiredHealthPercent(DungeonFlow.Instance.Difficulty), teamHealth);
				}
			}
			else if (CurrentScreen == EScreen.GUILD_WARS)
			{
				float wait_time = 0.3f;
				float anim_time = 0.3f;
				
				foreach (CombatTeamMember ctm in DungeonFlow.Instance.PlayerTeam.Members)
				{
					GameObject item_object = GameObject.Instantiate(HeroPrefab);
					HeroCollectionItem item = item_object.GetComponent<HeroCollectionItem>();
					item.Archetype = ctm.Archetype;
					item_object.transform.SetParent(heroLayout.transform, false);

					if (DungeonCompletion.Instance.StartingLevels.ContainsKey(ctm.Archetype))
					{
						float final_level = ctm.Archetype.Level + 1 + (float)ctm.Archetype.Experience / (float)ctm.Archetype.GetExperienceToNextLevel(ctm.Archetype.Level);
						item.AnimateLevelUp(DungeonCompletion.Instance.StartingLevels[ctm.Archetype], final_level, wait_time, anim_time);
					}
				}
				
				// The returned object is not kept; the brag card copy simply stays under
				// bragCardPosition.
				if (GuildWarController.Instance.ActiveGuildWarEvent != null)
				{
					GameObject card_details_window = InstantiateCard(GuildWarController.Instance.ActiveGuildWarEvent.bragCard.gameObject, bragCardPosition, Vector3.zero);
				} 

				// Both outcomes show the score breakdown; a loss also shows the two upgrade
				// buttons, with their listeners reset each time this screen is built.
				int braggingScore = 0;				
								
				if (DungeonFlow.Instance.Success)
				{
					upgradeButtons.SetActive(false);
					scoreBreakdown.SetActive(true);
				}
				else
				{
					upgradeButtons.SetActive(true);
					upgradeHeroButton.onClick.RemoveAllListeners();
					upgradeHeroButton.onClick.AddListener(OnClickUpgradeTeam);
					upgradeCardsButton.onClick.RemoveAllListeners();
					upgradeCardsButton.onClick.AddListener(OnClickUpgradeCards);
					scoreBreakdown.SetActive(true);
				}

				bragBonus.SetActive(true);
				braggingScore += GuildWarController.Instance.currentBattleBragScore;
				bragBonusScore.text = string.Format("+{0}", GuildWarController.Instance.currentBattleBragScore);
				
				cardBonus.SetActive(true);
				braggingScore += GuildWarController.Instance.currentBattleBragCardScore;
				cardBonusScore.text = string.Format("+{0}", GuildWarController.Instance.currentBattleBragCardScore);
				
				totalBattleScore.text = GuildWarController.Instance.currentBattlePlayerScore.ToString();
				// The base battle score is the total minus both bonuses. For example, a total of
				// 500 with a brag bonus of 50 and a card bonus of 30 shows 420.
				battleScore.text = (GuildWarController.Instance.currentBattlePlayerScore - braggingScore).ToString();

				// First throws InvalidOperationException if no participant has the player's guild
				// id.
				int currentGuildBattleScore = GuildWarController.Instance.CachedGuildWar.participants.First(x => x.guildId == GuildController.Instance.PlayerGuild.id).score; 
				totalGuildScore.text = currentGuildBattleScore.ToString();

				wellOfWarButton.onClick.RemoveAllListeners();
				UIDesaturate desaturater = wellOfWarButton.GetComponent<UIDesaturate>();
				// Listeners are cleared first so that building this screen again leaves a single
				// handler. Below the required fame level the button is greyed and only shows a
				// message.
				if (Session.Instance.Player.FameLevel >= Shop.Instance.requiredFameLevelForCardsDownload)
				{
					desaturater.SetDesaturation(0.0f);
					wellOfWarButton.onClick.AddListener(OnClickOpenGuildWarsGacha);
				} 
				else 	
				{
					desaturater.SetDesaturation(1.0f);
					wellOfWarButton.onClick.AddListener(() =>
					{
						// The message shows one more than the required level; for example, a
						// required level of 9 is shown as 10.
						string message = string.Format("BOUNTY_UNLOCK_FAME_LEVEL".Localise(), Shop.Instance.requiredFameLevelForCardsDownload + 1);
						MessageBoxManager.Instance.Enqueue(message, true, new List<MessageBox.ButtonData>() { new MessageBox.ButtonData("FE_OK".Localise(), MessageBox.ButtonData.ButtonType.Generic) }, null);
					});
				}				
	
                if (GuildWarController.Instance.ActiveGuildWarEvent != null)
				{
					string perUnit = string.Format("GW_BRAG_CARD_QUICK_SELL".Localise(), GuildWarController.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage);
					bragCardMultiplier.text = string.Format("({0})", perUnit);
				}
				
			}
			else if (CurrentScreen == EScreen.BRAG)
			{
				// Nothing here is set when there is no active guild war event, so the brag texts
				// keep their previous values.
				GuildWarEvent guildWarEvent = GuildWarController.Instance.ActiveGuildWarEvent;
				if (guildWarEvent != null)
				{
					// A copy of the event brag is created only to read its BattleLogText, which is
					// formatted with the player's name and then the opponent's name.
					BragBase eventBrag = GameObject.Instantiate(guildWarEvent.eventBrag);
					if (eventBrag != null)
                    {
						int maximumBragBattleKeys = guildWarEvent.maximumBragBattleKeysAwardable;

                        bragDetails.text = string.Format(eventBrag.BattleLogText,
							Session.Instance.Player.PlayerName, 
							DungeonFlow.Instance.OpponentTeam.player.PlayerName);

						if (BragManager.Instance.WasAwardedBattleKey)
                        {
							battleKeysContainer.SetActive(true);
                            battleKeysEarned.text = "GW_BRAG_BONUS_WAR_KEY".Localise();
                        } else
                        {
							battleKeysContainer.SetActive(false);
						}

                        remainingKeys.text = string.Format("GW_BRAG_BONUS_WAR_KEY_TALLY".Localise(), 
							BragManager.Instance.TotalBattleKeysAwarded, 
							maximumBragBattleKeys);
					}
				}
			}
		}
	}
	
	/// <summary>
	/// When the "ResultsScreenClose" onboarding event is handled (SendEvent returns true), nothing
	/// else happens here. Otherwise the front end is signalled, the completion state machine is
	/// deactivated, and a lost Catacombs run moves on to the next dungeon.
	/// </summary>
	public void ReturnToFrontEnd()
	{
		// Clean up, return to front end.
		if (!OnboardingManager.Instance.SendEvent("ResultsScreenClose"))
		{
			OnboardingManager.Instance.SendEvent("FrontEnd");
			
			// Dismiss
			DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
			
			// Catacombs
			if (!DungeonFlow.Instance.Success && DungeonFlow.Instance.GameMode == DungeonFlow.EGameMode.Catacombs)
			{
				Catacombs.Instance.NextDungeon();
			}
		}
	}
	
	/// <summary>
	/// PullStamina runs the callback afterwards, and the callback checks the cost again using the
	/// same rule as CanPlayAgain. With too little stamina nothing happens. Otherwise the completion
	/// state machine restarts, analytics are recorded, and the dungeon starts again.
	/// </summary>
	public void PlayAgain()
	{
		Session.Instance.Player.PullStamina(() => {
			int stamina_cost = DungeonFlow.Instance.DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
			if (DungeonFlow.Instance.Dungeon.overrideStaminaCost)
			{
				stamina_cost = DungeonFlow.Instance.Dungeon.staminaCost;
			}
			if (Session.Instance.Player.Stamina >= stamina_cost)
			{
				// Dismiss
				DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Restart");
				
				// The autoplay flag is read before ResetQueue, so analytics record the team's
				// state from the run that just ended.
				bool AutoPlay = DungeonFlow.Instance.PlayerTeam.GetAutoPlayHeroes().Count > 0;
				DungeonFlow.Instance.PlayerTeam.ResetQueue();
	
				// Analytics
				Analytics.OnCampaignStart(DungeonFlow.Instance.DungeonSequence, DungeonFlow.Instance.Dungeon as Dungeon, AutoPlay, false);
				
				DungeonFlow.Instance.StartDungeon();
				OnboardingManager.Instance.SendEvent("StartDungeonCrawl");
			}
		});
	}
	
	/// <summary>
	/// Maps each dynamic message text to the function that produces it. Update rewrites these texts
	/// every frame. Show fills the map, and clears it at the start of each call.
	/// </summary>
	Dictionary<TextMeshProUGUI, System.Func<string>> dyanmicText = new Dictionary<TextMeshProUGUI, System.Func<string>>();
	
	/// <summary>
	/// Visibility is re-checked every frame because its rules depend on values that change over
	/// time, such as stamina and the video countdown.
	/// </summary>
	void Update()
	{
		activation.Update();
		// The maximum is drawn in green only when MaxStamina is above BaseMaxStamina.
		if (Session.Instance.Player.BaseMaxStamina >= Session.Instance.Player.MaxStamina)
		{
			StaminaValue.text = string.Format("{0}/{1}", Session.Instance.Player.Stamina, Session.Instance.Player.MaxStamina);
		}
		else
		{
			StaminaValue.text = string.Format("{0}/<color=#00ff00>{1}</color>", Session.Instance.Player.Stamina, Session.Instance.Player.MaxStamina);
		}
		
		
		if (CanPlayAgain())
		{
			int stamina_cost = DungeonFlow.Instance.DungeonSequence.GetStaminaCost(DungeonFlow.Instance.Difficulty);
			if (DungeonFlow.Instance.Dungeon.overrideStaminaCost)
			{
				stamina_cost = DungeonFlow.Instance.Dungeon.staminaCost;
			}
			PlayAgainKeys.text = stamina_cost.ToString();
		}
		
		foreach(TextMeshProUGUI tmpr in dyanmicText.Keys)
		{
			tmpr.text = dyanmicText[tmpr]();
		}

		// The seconds are turned into a TimeSpan; for example, 125 seconds becomes 00:02:05
		// through a plain {0} placeholder.
		System.TimeSpan timeLeft = new System.TimeSpan(0,0, Session.Instance.Player.SecondsToIncentivisedVideo);
		moreLootUntil.text = string.Format("DC_MORE_LOOT_UNTIL".Localise(), timeLeft);
	}
	
	/// <summary>
	/// Inspector test toggle. When rewards are shown it clears them. Otherwise it adds 100 gold
	/// from "dungeon", four of each child crafting material and two of each child feeder and card
	/// from "monster", then shows them starting from the stars screen.
	/// </summary>
	[AdvancedInspector.Inspect]
	public void Test()
	{
		if (rewardCollection.transform.childCount > 0)
		{
			rewardCollection.Clear();
		}
		else
		{
			Singleton<ReceivedRewardsManager>.Instance.AddReward("dungeon", Reward.RewardType.Gold, 100);
			var materials = GetComponentsInChildren<CraftingMaterial>();
			for(int i=0; i<materials.Length; ++i)
			{
				ReceivedRewardsManager.Instance.AddCraftingMaterialReward("monster", materials[i], 1);
				ReceivedRewardsManager.Instance.AddCraftingMaterialReward("monster", materials[i], 1);
				ReceivedRewardsManager.Instance.AddCraftingMaterialReward("monster", materials[i], 1);
				ReceivedRewardsManager.Instance.AddCraftingMaterialReward("monster", materials[i], 1);
			}
			var feeders = GetComponentsInChildren<FeederCard>();
			foreach(FeederCard feeder in feeders)
			{
				ReceivedRewardsManager.Instance.AddFeederCardReward("monster", feeder, 1);
				ReceivedRewardsManager.Instance.AddFeederCardReward("monster", feeder, 1);
			}
			var cards = GetComponentsInChildren<Card>();
			foreach(Card card in cards)
			{
				ReceivedRewardsManager.Instance.AddCardReward("monster", card);
				ReceivedRewardsManager.Instance.AddCardReward("monster", card);
			}
			
			Show(new List<string>() { "monster", "dungeon" });
			CurrentScreen = EScreen.STARS;
			activation.Update();
		}
	}
	
	/// <summary>
	/// Resets the screen for a new showing. Messages, if any, replace the reward layout; otherwise
	/// the rewards recorded for the givers are laid out. A starting screen is chosen only when a
	/// DungeonFlow exists; without one, CurrentScreen keeps its previous value.
	/// </summary>
	public void Show(List<string> givers, List<string> messages = null, List<System.Func<string>> dynamic_messages = null)
	{
		messagesObject.SetActive(false);
		
		// Destroy takes effect at the end of the frame, so the old hero items still count in
		// heroLayout's childCount until then.
		foreach(Transform child in heroLayout.transform)
		{
			GameObject.Destroy(child.gameObject);
		}
		foreach(Transform child in textList)
		{
			GameObject.Destroy(child.gameObject);
		}
		dyanmicText.Clear();
		
		rewardCollection.Clear();
		
		pitResults.SetActive(false);
		
		// Only one content type is shown: if any message or dynamic message is given, rewards are
		// not fetched at all.
		if ((messages != null && messages.Count > 0) || (dynamic_messages != null && dynamic_messages.Count > 0))
		{
			messagesObject.SetActive(true);
			rewardLayout.SetActive(false);
			if (messages != null)
			{
				foreach(var msg in messages)
				{
					GameObject go = GameObject.Instantiate(textPrefab);
					go.GetComponent<TextMeshProUGUI>().text = msg;
					go.transform.SetParent(textList, false);
				}
			}
			if (dynamic_messages != null)
			{
				foreach(var func in dynamic_messages)
				{
					GameObject go = GameObject.Instantiate(textPrefab);
					
					go.GetComponent<TextMeshProUGUI>().text = func();
					go.transform.SetParent(textList, false);
					dyanmicText[go.GetComponent<TextMeshProUGUI>()] = func;
				}
			}
		}
		else
		{
			// Rewards are read for all givers together and passed to the collection with the
			// unused reward kinds set to null.
			var rewards = ReceivedRewardsManager.Instance.GetRewards(givers);
			var materials = ReceivedRewardsManager.Instance.GetCraftingMaterialRewards(givers);
			var feeders = ReceivedRewardsManager.Instance.GetFeederCardRewards(givers);
			var cards = ReceivedRewardsManager.Instance.GetCardRewards(givers);
			
			rewardCollection.Initialise(rewards, null, feeders, null, null, materials, cards, null, null, null, true, true, true);
			rewardCollection.Layout();
		}
		
		// A won Campaign or Challenge starts with stars, and a lost one with hero levels. A guild
		// war battle starts with BRAG only when it was won and the event brag is completed, and
		// with GUILD_WARS otherwise. Every other mode starts with hero levels.
		if (DungeonFlow.Instance)
		{
			switch(DungeonFlow.Instance.GameMode)
			{
			case DungeonFlow.EGameMode.Challenge:
			case DungeonFlow.EGameMode.Campaign:
				if (DungeonFlow.Instance.Success)
				{
					CurrentScreen = EScreen.STARS;
				}
				else
				{
					CurrentScreen = EScreen.HERO_LEVEL;
				}
				break;
			case DungeonFlow.EGameMode.GuildWarBattle:
				if (DungeonFlow.Instance.Success && BragManager.Instance.IsBragCompleted(GuildWarController.Instance.EventBragId))
				{
					CurrentScreen = EScreen.BRAG;
				}
				else
				{
					CurrentScreen = EScreen.GUILD_WARS;
				}
				break;
			default:
				CurrentScreen = EScreen.HERO_LEVEL;
				break;
			}
		}
		activation.Update();
	}
	
	/// <summary>
	/// Fills the pit results panel and shows it. The leaderboard entries list is changed in place,
	/// so the caller's list ends up with the player's row moved or inserted.
	/// </summary>
	public void SetPitInfo(int base_score, int win_streak_bonus, PitUI.LeaderboardEntries leaderboard_entries, int prev_rank)
	{
		basePointsEarned.text = string.Format("+{0}", base_score);
		winStreakPointsEarned.text = string.Format("+{0}", win_streak_bonus);
		
		int position_to_replace = -1;
		int position_found = -1;
		
		// The slot is the first row whose rank equals the player's rank. The player's own row is
		// the last row with a matching id.
		for(int i = 0; i < leaderboard_entries.players.Count; i++)
		{
			if (position_to_replace == -1 && leaderboard_entries.players[i].rank == leaderboard_entries.rootPlayerRank)
			{
				position_to_replace = i;
			}
			
			if (Session.Instance.PlayerId == leaderboard_entries.players[i].id)
			{
				position_found = i;
			}
		}
		
		// Example: with the player at index 3 and the slot at index 1, the row is removed from 3
		// and inserted at 1. With no row of their own, a new row built from the player's score,
		// rank, fame, name and id is inserted at the slot.
		if (position_to_replace != -1)
		{
			if (position_found != -1)
			{
				// this is player uid
				PitUI.LeaderBoardEntry entry = leaderboard_entries.players[position_found];
                leaderboard_entries.players.RemoveAt(position_found);
                leaderboard_entries.players.Insert(position_to_replace, entry);
			}
			else
			{
				PitUI.LeaderBoardEntry entry = new PitUI.LeaderBoardEntry();
				
				entry.score = leaderboard_entries.rootPlayerScore;
				entry.rank = leaderboard_entries.rootPlayerRank;
				entry.fameLevel = Session.Instance.Player.FameLevel;
				entry.name = Session.Instance.Player.PlayerName;
				entry.id = Session.Instance.PlayerId;
				
				leaderboard_entries.players.Insert(position_to_replace, entry);
			}
		}
		
		// count how many players are above and below the root player
		bool above = true; 
		int players_above = 0;
		int players_below = 0;
		
		foreach(PitUI.LeaderBoardEntry entry in leaderboard_entries.players)
		{
			GameObject goEntry = GameObject.Instantiate(leaderboardEntryPrefab);
			goEntry.transform.SetParent(leaderboardContainer, false);
			
			ArenaLeaderboardEntryUI leaderboardEntryUI = goEntry.GetComponent<ArenaLeaderboardEntryUI>();
			// Ranks are displayed one higher than stored, so a stored rank of 0 shows as 1.
			leaderboardEntryUI.playerRank.text = string.Format("{0}", entry.rank + 1);
			leaderboardEntryUI.playerName.text = entry.name;
			leaderboardEntryUI.score.text = entry.score.ToString();
			leaderboardEntryUI.SetCurrentPlayer(entry.id == Session.Instance.PlayerId, false);
			// The change icon appears only on the player's own row, and only when the rank has
			// changed. It points up when there was no previous rank (-1) or the previous rank
			// number was larger.
			leaderboardEntryUI.rankChangeIcon.gameObject.SetActive((prev_rank != leaderboard_entries.rootPlayerRank) && (entry.id == Session.Instance.PlayerId));
			leaderboardEntryUI.rankChangeIcon.sprite = (prev_rank == -1 || prev_rank > leaderboard_entries.rootPlayerRank) ? rankChangeIconUp : rankChangeIconDown;
			
			// Rows before the first row with the player's id count as above, and rows after it
			// count as below. Rows with the player's id are not counted.
			if (entry.id == Session.Instance.PlayerId)
			{				
				above = false;
			}
			else if (above)
			{
				players_above++;
			}
			else
			{
				players_below++;
			}
		}
		
		RectTransform trEntry = leaderboardEntryPrefab.transform as RectTransform;
		LayoutGroup layoutGroup = leaderboardContainer.GetComponent<LayoutGroup>();
		
		if (layoutGroup)
		{
			// Padding fills in for up to two missing neighbours on each side, one prefab row
			// height each. For example, no rows above with an 80-unit row gives 160 top padding.
			// With two or more neighbours on a side, that side's padding is left as it was.
			if (players_above < 2)
			{
				layoutGroup.padding.top = (int)((2 - players_above) * trEntry.rect.height);
			}

			if (players_below < 2)
			{
				layoutGroup.padding.bottom = (int)((2 - players_below) * trEntry.rect.height);
			}
		}
		
		// Rank info is hidden only when a pit event exists and has no ranked rewards.
		if (Pit.Instance.PlayerEvent && Pit.Instance.PlayerEvent.RankedRewards == null)
		{
			rankInfo.SetActive(false);		
		}
		else
		{
			rankInfo.SetActive(true);
		}
			
		pitResults.SetActive(true);
		// Level displays are hidden on every hero item under this object, including items in the
		// duel containers.
		HeroCollectionItem[] items = GetComponentsInChildren<HeroCollectionItem>();
		foreach(HeroCollectionItem i in items)
		{
			i.levelGroup.SetActive(false);
		}
	}
}
