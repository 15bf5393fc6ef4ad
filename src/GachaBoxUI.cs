/*
 * Drives the gacha box screen from a StateMachine whose states (GachaBoxIntro, GachaBoxContent,
 * GachaBoxOpen, GachaBoxReveal, Inactive) decide which panels an ActivationController shows.
 * OnStateMachineStateChange does the one-off work on entering a state: filling prices, starting
 * the content preview, or asking the shop to open the box with OnPrizePulled as the success
 * callback. OnPrizePulled builds the prize offscreen and records which display to wait for. Update
 * then moves the well into place and, once the well has settled and the prize graphics are ready,
 * spawns effects and calls ShowPrize. ShowPrize's tweens call back into OnUpdatePrizeSpin and
 * OnPrizeShown, which fades in the reveal buttons and leaves them disabled until OnButtonsFaded.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class GachaBoxUI : MonoBehaviour 
{
	public GameObject gachaBoxIntro;
	public GameObject gachaBoxIntroNoShop;
	public GameObject gachaBoxContent;
	public CanvasGroup gachaBoxContentFader;
	public GameObject gachaBoxOpen;
	public GameObject gachaBoxReveal;
	public GameObject gachaBoxRevealedItemHolder;
	public GameObject bestItemContainer;
	public GameObject contentSpinner;
	public GameObject unhiredHeroElements;
	public UnityEngine.UI.Image unhiredHeroIcon;
	public TMPro.TextMeshProUGUI unhiredHeroText;

	public List<UnityEngine.UI.Button> dipButtons;
	
	public UnityEngine.UI.LayoutGroup gachaBoxPreviewLayout;

	public int prizeOffscreenY = 600;
	public int prizeNumSpins = 6;
	public float prizeAppearTime = 1.0f;
	public float prizeInitialScale = 0.5f;

	public CanvasGroup prizeRevealButtonFader;

	public GameObject wellSprite;
	public int wellOffscreenY = -650;
	public GameObject pulledItemEffectPrefab;
	public GameObject pulledItemSplashEffectPrefab;

	public List<TMPro.TextMeshProUGUI> gachaBoxPrice;
	public List<TMPro.TextMeshProUGUI> gachaBoxEndTime;

	public TMPro.TextMeshProUGUI introTitle;
	public TMPro.TextMeshProUGUI bubbleText;
	public TMPro.TextMeshProUGUI previewTitle;

	public Image introPanel;
	public Image previewPanel;

	public Sprite warBoxPanelSprite;
	public Sprite wishingWellPanelSprite;

	public Image mentor;
	public Image guildMaster;

	GameObject prize;
	GameObject effect;
	IOnDemandDisplayStatus prizeDisplay;

	/// <summary>
	/// Each Add pairs an object with a condition; activation.Update is called at both ends of every
	/// frame and right after state changes that alter those conditions.
	/// </summary>
	ActivationController activation = new ActivationController();

	/// <summary>
	/// Displays from the content preview whose graphics are still loading; while any remain, the
	/// content panel is faded out and the spinner shows.
	/// </summary>
	List<IOnDemandDisplayStatus> waitingForGraphics;

	/// <summary>
	/// Set when the pulled card is legendary so OnPrizeShown sends the onboarding event; reset at
	/// the start of each opening.
	/// </summary>
	bool ssrAwarded = false;

	public GachaBox previewGachaBox {
		get;
		set;
	}

	public StateMachine SM { get; set; }


	/// <summary>
	/// While false, leaving the screen also closes the shop and the no-shop intro panel is shown;
	/// it becomes true when opening fails for lack of gems.
	/// </summary>
	public bool CanReturnToShop { get; set; }


	void Awake()
	{
		SM = GetComponent<StateMachine>();

		waitingForGraphics = new List<IOnDemandDisplayStatus>();

		activation.Add(gachaBoxIntro, () => { return SM.CurrentState == "GachaBoxIntro"; });
		activation.Add(gachaBoxIntroNoShop, () => { return SM.CurrentState == "GachaBoxIntro" && CanReturnToShop == false; });
		activation.Add(gachaBoxContent, () => { return SM.CurrentState == "GachaBoxContent"; });
		// The open panel stays up through the reveal so the prize remains on screen.
		activation.Add(gachaBoxOpen, () => { return SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal"; });
		activation.Add(gachaBoxReveal, () => { return SM.CurrentState == "GachaBoxReveal"; });

		foreach (Button i in dipButtons)
		{
			activation.Add(i.gameObject, () => { return previewGachaBox && previewGachaBox.totalItemsRemaining > 0; });
		}

		activation.Add(mentor.gameObject, () => { return previewGachaBox != null && !previewGachaBox.warBox; });
		activation.Add(guildMaster.gameObject, () => { return previewGachaBox != null && previewGachaBox.warBox; });

		// Applies the conditions at once so the panels match the starting state before the first
		// frame.
		activation.Update();

		ssrAwarded = false;
	}


	void Start()
	{

	}


	void Update()
	{
		activation.Update();

		// While in the intro, titles and panel sprites switch every frame between the war box and
		// wishing well variants.
		if (SM.CurrentState == "GachaBoxIntro" && previewGachaBox)
		{
			introTitle.text = previewGachaBox.warBox ? "GW_WARBOX_TITLE".Localise() : "FEATURE_NAME_GACHA_BOX01".Localise();
			previewTitle.text = previewGachaBox.warBox ? "GW_WARBOX_TITLE".Localise() : "FEATURE_NAME_GACHA_BOX01".Localise();

			// The bubble only names the bonus percentage and event name for a war box during an
			// active guild war.
			if (GuildWarController.Instance.ActiveGuildWarEvent != null && previewGachaBox.warBox)
			{
				bubbleText.text = string.Format("GW_ARTHUR_WELL_SELL".Localise(), GuildWarController.Instance.ActiveGuildWarEvent.bragCardBonusPointsPercentage, GuildWarController.Instance.ActiveGuildWarEvent.eventName.Localise());
			}
			else
			{
				bubbleText.text = "GACHA_BOX_TOMLYN_INTRO".Localise();
			}

			introPanel.sprite = previewGachaBox.warBox ? warBoxPanelSprite : wishingWellPanelSprite;
			previewPanel.sprite = previewGachaBox.warBox ? warBoxPanelSprite : wishingWellPanelSprite;
		}

		if (SM.CurrentState == "GachaBoxIntro" || SM.CurrentState == "GachaBoxContent")
		{
			UpdateGachaEndTime();

			// A missing preview box closes this screen, and an open shop is refreshed to match.
			if ( previewGachaBox == null )
			{
				SM.SendEvent("Close");
				if ( ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen" )
				{
					ShopUI.Instance.Refresh();
				}
			}
		}

		// Stays false outside the open and reveal states, so a prize is only shown once the well
		// reaches its open position.
		bool isWellPosSettled = false;
		if (SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal")
		{
			// The well moves toward y -768 while opening and back toward wellOffscreenY once the
			// reveal state is entered.
			Vector3 target = SM.CurrentState == "GachaBoxOpen" ? new Vector3(0, -768, 0) : new Vector3(0, wellOffscreenY, 0);
			float deltaTime = Time.deltaTime;
			// Capping the step at 1/15 s keeps a long frame from snapping the well: with factor 5,
			// one frame covers at most a third of the remaining distance.
			if (deltaTime > (1.0f / 15.0f))
			{
				deltaTime = (1.0f / 15.0f);
			}
			wellSprite.transform.localPosition = Vector3.Lerp(wellSprite.transform.localPosition, target, deltaTime * 5.0f);
			// Settled means within one unit of -768; in the reveal state the well heads away, so
			// this turns false again.
			if (Mathf.Abs(wellSprite.transform.localPosition.y - -768.0f) < 1.0f)
			{
				isWellPosSettled = true;
			}
		}

		if (SM.CurrentState == "GachaBoxOpen")
		{
			// Effects spawn and ShowPrize runs only when the prize display is ready and the well
			// has settled.
			if (prizeDisplay != null && prizeDisplay.isReadyToDisplay && isWellPosSettled)
			{
				GameObject effect = Instantiate(pulledItemEffectPrefab);
					effect.transform.SetParent(gachaBoxRevealedItemHolder.transform, false);

				GameObject splash = Instantiate(pulledItemSplashEffectPrefab);
					splash.transform.SetParent(wellSprite.transform, false);
					// Parenting to the well places the splash at the well, then detaching with
					// worldPositionStays keeps it there without following the well as it moves.
					splash.transform.SetParent(null, true);
				ShowPrize();
			}
		}

		// Walking backwards keeps RemoveAt from skipping the next entry.
		for (int i = waitingForGraphics.Count - 1; i >= 0; i--)
		{
			if (waitingForGraphics[i].isReadyToDisplay)
			{
				waitingForGraphics.RemoveAt(i);
			}
		}
		// The target alpha is all or nothing; the Lerp eases toward it, while the spinner follows
		// the target rather than the eased value.
		float alpha = (waitingForGraphics.Count == 0 ? 1.0f : 0.0f);
		gachaBoxContentFader.alpha = Mathf.Lerp(gachaBoxContentFader.alpha, alpha, Time.deltaTime * 10.0f);
		contentSpinner.SetActive(alpha == 0.0f);

		activation.Update();
	}


	void ShowPrize()
	{
		// Moves the prize from the offscreen start set in OnPrizePulled to the holder's origin
		// over prizeAppearTime.
		iTween.MoveTo( 
			prize, 
			iTween.Hash( 
				"position", new Vector3(0, 0, 0), 
				"islocal", true,
				"time", prizeAppearTime,
				"easetype", iTween.EaseType.linear
				)
			);

		// Scaling starts after a quarter of the time and ends with the move: with 1.0 s, a 0.25 s
		// delay plus 0.75 s.
		iTween.ScaleTo(
			prize,
			iTween.Hash(
				"scale", Vector3.one,
				"time", prizeAppearTime * 0.75f,
				"delay", prizeAppearTime * 0.25f,
				"easetype", iTween.EaseType.linear
				)
			);
		
		// Feeds OnUpdatePrizeSpin an angle falling from prizeNumSpins full turns to zero, e.g. 6
		// spins start at 2160 degrees, so the spin ends at zero rotation; completion calls
		// OnPrizeShown.
		iTween.ValueTo(
			gameObject,
			iTween.Hash(
				"from", prizeNumSpins * 360.0f,
				"to", 0.0f,
				"time", prizeAppearTime,
				"onupdatetarget", this.gameObject,
				"onupdate", "OnUpdatePrizeSpin",
				"oncompletetarget", this.gameObject,
				"oncomplete", "OnPrizeShown",
				"easetype", iTween.EaseType.linear
				)
			);
		// Reveal is sent as the tweens start rather than when they finish.
		SM.SendEvent("Reveal");
	}
	

	void OnPrizeShown()
	{
		// effect is the non-prize child kept hidden by OnPrizePulled; without it neither that
		// effect nor the reveal buttons appear.
		if (effect)
		{
			effect.SetActive(true);
			prizeRevealButtonFader.gameObject.SetActive(true);
			prizeRevealButtonFader.alpha = 0.0f;

			if (prizeRevealButtonFader)
			{
				var buttons = prizeRevealButtonFader.GetComponentsInChildren<Button>();
				foreach (var button in buttons)
				{
					// The buttons stay disabled while fading in; OnButtonsFaded enables them
					// again.
					button.enabled = false;
				}
			}

			// Named fadeButtons so entering GachaBoxOpen again can stop it; it starts halfway
			// through prizeAppearTime and lasts a quarter of it.
			iTween.ValueTo(
				gameObject,
				iTween.Hash(
					"name", "fadeButtons",
					"from", 0.0f,
					"to", 1.0f,
					"time", prizeAppearTime * 0.25f,
					"delay", prizeAppearTime * 0.5f,
					"onupdatetarget", this.gameObject,
					"onupdate", "OnUpdateButtonFade",
					"oncompletetarget", this.gameObject,
					"oncomplete", "OnButtonsFaded"
					)
				);
		}

		if (ssrAwarded)
		{
			Onboarding.OnboardingManager.Instance.SendEvent("FirstLegendaryReceived");
		}
	}
	


	void UpdateGachaEndTime()
	{
		if (previewGachaBox)
		{
			string remainingTime = previewGachaBox.GetTimeRemainingString();
			for (int i = 0; i < gachaBoxEndTime.Count; i++) 
			{
				gachaBoxEndTime[i].text = remainingTime;
			}
		}
	}
	

	public bool IsShowingReward()
	{
		return SM.CurrentState == "GachaBoxOpen" || SM.CurrentState == "GachaBoxReveal";
	}


	public bool ShouldHideHeader()
	{
		return SM.CurrentState == "GachaBoxOpen";
	}


	public void OnStateMachineStateChange(StateMachine.StateChange change)
	{
		// An empty From marks the initial entry into Inactive, which must not close the shop.
		if (change.To == "Inactive" && change.From != string.Empty)
		{
			if (CanReturnToShop == false)
			{
				Shop.Instance.GetComponent<StateMachine>().SendEvent("Close");
			}
		}

		if (change.To == "GachaBoxIntro")
		{
			if (previewGachaBox)
			{
				// An emptied box backs out of the intro straight away and refreshes an open shop.
				if (previewGachaBox.totalItemsRemaining == 0)
				{
					SM.SendEvent("Back");
					if ( ShopUI.Instance != null && Shop.Instance.GetComponent<StateMachine>().CurrentState == "ShopOpen" )
					{
						ShopUI.Instance.Refresh();
					}
				}
				else
				{
					// Otherwise the best-item preview, every price label and the end time are
					// filled on entry.
					previewGachaBox.GetBestItem(bestItemContainer, false);
					foreach (TMPro.TextMeshProUGUI i in gachaBoxPrice)
					{
						i.text = previewGachaBox.dipPrice.ToString();
					}
					UpdateGachaEndTime();
				}
			}
		}
		if (change.To == "GachaBoxContent")
		{
			if (previewGachaBox)
			{
				if (previewGachaBox.totalItemsRemaining == 0)
				{
					SM.SendEvent("Back");
				}
				else if (gachaBoxContent != null && gachaBoxPreviewLayout != null)
				{
					// Starts transparent; Update fades it in once every display PreviewContent
					// left in waitingForGraphics reports ready.
					gachaBoxContentFader.alpha = 0.0f;
					previewGachaBox.PreviewContent(gachaBoxPreviewLayout, ref waitingForGraphics);
				}
			}
		}

		if (change.To == "GachaBoxReveal")
		{
			// Sound effect when opening the lid of the well.
			AudioSource audioSource = gachaBoxOpen.GetComponent<AudioSource>();
			if (audioSource)
			{
				audioSource.Play();
			}
		}

		if (change.To == "GachaBoxOpen")
		{
			// Clears the previous pull's prize and effects before asking for a new one.
			foreach (Transform child in gachaBoxRevealedItemHolder.transform)
			{
				Destroy(child.gameObject);
			}

			activation.Update();

			// Stops a fade left over from a previous reveal so it cannot show the buttons again.
			iTween.StopByName(gameObject, "fadeButtons");

			prizeRevealButtonFader.alpha = 0.0f;
			prizeRevealButtonFader.gameObject.SetActive(false);
			
			// Putting the well back offscreen makes Update move it toward the open position again.
			wellSprite.transform.localPosition = new Vector3(0, wellOffscreenY, 0);
			unhiredHeroElements.SetActive(false);
			// Clearing prizeDisplay makes Update wait until OnPrizePulled supplies the new one.
			prizeDisplay = null;
			ssrAwarded = false;

			// Get the item
			Shop.Instance.OpenGachaBox(previewGachaBox, OnPrizePulled, () => 
				{
					// On failure the player may go back to the shop instead of it closing, and
					// NotEnoughGems is sent.
					CanReturnToShop = true;
					SM.SendEvent("NotEnoughGems");
					activation.Update();
				}
			);
		}
	}
	

	public void OnUpdatePrizeSpin(float angle)
	{
		if (prize)
		{
			prize.transform.localRotation = Quaternion.AngleAxis(angle, Vector3.up);
		}
	}


	public void OnUpdateButtonFade(float alpha)
	{
		if (prizeRevealButtonFader)
		{
			prizeRevealButtonFader.alpha = alpha;
		}
	}


	public void OnButtonsFaded()
	{
		if (prizeRevealButtonFader)
		{
			var buttons = prizeRevealButtonFader.GetComponentsInChildren<Button>();
			foreach (var button in buttons)
			{
				button.enabled = true;
			}
		}
	}
	

	void OnPrizePulled(List<string> prize_ids, List<Card.CardPersistence> added_cards)
	{
		// Only the first pulled id is shown.
		string prize_id = prize_ids[0];
		prize = previewGachaBox.CreateItem(gachaBoxRevealedItemHolder.transform, prize_id, added_cards);
		if (prize) 
		{
			// The first other child in the holder is kept as the effect, hidden and silenced by
			// removing its AudioSource, until OnPrizeShown shows it.
			foreach (Transform child in gachaBoxRevealedItemHolder.transform)
			{
				if (child.gameObject != prize)
				{
					effect = child.gameObject;
					effect.SetActive(false);

					AudioSource audioSource = effect.GetComponentInChildren<AudioSource>();
					if (audioSource)
					{
						Destroy(audioSource);
					}

					break;
				}
			}
	
			CardButton cardButton = prize.GetComponentInChildren<CardButton>();
			if (cardButton)
			{
				cardButton.SetFaceDownUntilLoaded(false);
				// Whichever display is found here becomes prizeDisplay, whose isReadyToDisplay
				// gates ShowPrize in Update.
				prizeDisplay = cardButton;

				if (cardButton.Card)
				{
					// For a card the player cannot equip, shows the icon and name of an archetype
					// that can; with several matches, the last in the list wins.
					if (Session.Instance.Player.CanEquip(cardButton.Card) == false)
					{
						foreach (Archetype arch in ArchetypeManager.Instance.archetypes)
						{
							if (arch.CanEquip(cardButton.Card))
							{
								unhiredHeroIcon.sprite = arch.archetypeIcon;
								unhiredHeroText.text = string.Format("GACHA_BOX_CARD_FOR_HERO_NOT_OWNED".Localise(), arch.archetypeName.Localise());
								unhiredHeroElements.SetActive(true);
							}
						}
					}

					if (cardButton.Card.IsLegendary())
					{
						ssrAwarded = true;
					}
				}
			}
			else 
			{
				FeederCardButton feederCardButton = prize.GetComponentInChildren<FeederCardButton>();
				if (feederCardButton)
				{
					prizeDisplay = feederCardButton;
				}
				else
				{
					prizeDisplay = prize.GetComponentInChildren<RewardUI>();
				}
			}

			// Starts offscreen and small; ShowPrize tweens position and scale back to origin and
			// one.
			prize.transform.localPosition = new Vector3(0, prizeOffscreenY, 0);
			prize.transform.localScale = Vector3.one * prizeInitialScale;
		}
		else
		{
			// Without a prize object the animation is skipped and Reveal is sent directly.
			SM.SendEvent("Reveal");
		}	
	}

}
