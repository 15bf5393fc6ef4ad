/*
 * Runs an onboarding step tied to dungeonToHaveCompleted that walks the player through upgrading
 * one chosen card. Transitions of SM drive it: OnStateMachineStateChange locks or unlocks
 * front-end and card-management buttons and starts conversations on each transition. During the
 * card-management state, Update polls the screen through GetMessageState and swaps the on-screen
 * message whenever the result changes. SendEvent filters incoming events by the dungeon's star
 * value and by the dungeon being played before forwarding them. The three asset references
 * round-trip through UpgradeCardConfig as Id strings, with an empty string standing for no asset.
 */
using System;
using UnityEngine;
namespace Onboarding
{
	public class UpgradeCard : OnboardingStep, IDisableMapItems
	{
		/// <summary>
		/// Last message state shown during the card-management state. Update compares each new
		/// GetMessageState result against it, so the message UI is rebuilt only when the state
		/// changes.
		/// </summary>
		private EMessageState CurrentMessageState;

		public Card forceUpgradeCard;
		public FeederCard feederCardToUse; 
		public Dungeon dungeonToHaveCompleted;

		/// <summary>
		/// Serialized form of this step: each asset reference is held by its Id, and an empty
		/// string means the reference was null when saved.
		/// </summary>
		protected class UpgradeCardConfig : OnboardingStepConfig
		{

			public string forceUpgradeCard = string.Empty;
			public string feederCardToUse = string.Empty;
			public string dungeonToHaveCompleted = string.Empty;
		}

		/// <summary>
		/// Creates the subtype before the base call so the base writes its shared fields into an
		/// UpgradeCardConfig, then stores the Id of each assigned asset.
		/// </summary>
		public override void GetConfig(ref ConfigBase o)
		{
			o = new UpgradeCardConfig();
			base.GetConfig(ref o);

			UpgradeCardConfig config = o as UpgradeCardConfig;
			if(forceUpgradeCard != null)
				config.forceUpgradeCard = forceUpgradeCard.Id;

			if(feederCardToUse != null)
				config.feederCardToUse = feederCardToUse.Id;

			if(dungeonToHaveCompleted != null)
				config.dungeonToHaveCompleted = dungeonToHaveCompleted.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig (o);
			UpgradeCardConfig config = o as UpgradeCardConfig;
			// An empty Id maps back to null instead of being looked up, so a null saved by
			// GetConfig loads as null; any other Id is resolved through ConfigResourceManager.
			forceUpgradeCard = config.forceUpgradeCard == string.Empty ? null : Singleton<ConfigResourceManager>.Instance.GetResource<Card>(config.forceUpgradeCard);
			feederCardToUse = config.feederCardToUse == string.Empty ? null : Singleton<ConfigResourceManager>.Instance.GetResource<FeederCard>(config.feederCardToUse);
			dungeonToHaveCompleted = config.dungeonToHaveCompleted == string.Empty ? null : Singleton<ConfigResourceManager>.Instance.GetResource<Dungeon>(config.dungeonToHaveCompleted);
		}

		public override void ApplyConfigPatches ()
		{
			// Patching is skipped when no ConfigPatchManager instance exists.
			if(Singleton<ConfigPatchManager>.Instance != null)
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<UpgradeCardConfig>(this, false);
		}

		public override bool SendEvent(string e)
		{
			// A Map event always hides deck management, then is dropped (returns false) unless the
			// dungeon's star value has the 4 bit set. For example, stars 3 gives 3 & 4 = 0 and the
			// event is dropped, while stars 7 gives 4 and the event goes on.
			if(e == "Map") 
			{
				Singleton<FrontEnd>.Instance.HideDeckManagement = true;
				if((Singleton<DungeonManager>.Instance.GetDungeonStars(dungeonToHaveCompleted) & 4) == 0)
				{
					return false;
				}
			}

			// While SM is inactive, events that arrive during a dungeon other than
			// dungeonToHaveCompleted are ignored; once SM has left the inactive state this check
			// no longer applies.
			if(Singleton<DungeonFlow>.Instance && Singleton<DungeonFlow>.Instance.Dungeon && Singleton<DungeonFlow>.Instance.Dungeon.Id != dungeonToHaveCompleted.Id && SM.CurrentState == OnboardingSM.StateInactive) return false;

			// Returns true only when SM has a transition for the event and the event was
			// forwarded.
			if(SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		#region IDisableMapItems implementation
		/// <summary>
		/// Locks the Campaign on the map while this step is active so the player cannot leave for a
		/// mission mid-tutorial.
		/// </summary>
		public bool IsDisabled (FrontEnd.MapLocation location)
		{
			if(location == FrontEnd.MapLocation.Campaign)
			{
				if(SM.CurrentState == OnboardingSM.StateInactive)
				{
					return false;
				}
				return true;
			}
			return false;
		}
		#endregion

		protected override void Update ()
		{
			base.Update ();
			// GetMessageState both reports the screen state and sets pulses, so it runs every
			// frame even when the message stays the same.
			if(SM.CurrentState == UpgradeCardSM.StateCardManagement)
			{
				EMessageState newMessageState = GetMessageState();
				if(newMessageState != CurrentMessageState)
				{
					CurrentMessageState = newMessageState;
					
					DestroyUIElement();

					// Intro is set only by the StateCardManagement transition and GetMessageState
					// never returns it, so the first poll after that transition always counts as a
					// change. If that poll returns Invalid, the old UI is destroyed and no message
					// is created.
					if(CurrentMessageState != EMessageState.Invalid && CurrentMessageState != EMessageState.Intro)
					{
						// The enum value is the integer handed to CreateMessageUI, so TapCard
						// shows message 1 and ChooseFeeders shows message 3; renumbering the enum
						// changes which message appears.
						CreateMessageUI((int)CurrentMessageState);
					}
				}
			}
			else if(SM.CurrentState == OnboardingSM.StateOutro)
			{
				StateMachine cardManagementSM = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				// The outro pulses the back button. Once the player has returned to hero selection
				// and conversations remain, that pulse is dropped and the next conversation runs,
				// which sends EventFinished when it closes.
				if(cardManagementSM.CurrentState == CardManagement.StateChooseHero && CurrentConversation < Converstations.Count)
				{
					RemovePulse(Singleton<CardManagement>.Instance.backButton.gameObject);
					CreateNextConversation(()=>{
						SM.SendEvent(OnboardingSM.EventFinished);
					});
				}
			}
		}

		private enum EMessageState
		{
			Intro=0,
			TapCard = 1,
			TapUpgrade = 2,
			ChooseFeeders = 3,
			TapConfirm = 4,
			Invalid = 5,
		}

		/// <summary>
		/// Maps the card-management screen to a message and sets that state's pulses as a side
		/// effect. In hero selection the forced card pulses and loses drag-and-drop; in card
		/// details its pulse is removed. In the upgrade screen the first feeder pulses until any
		/// card is used, after which the confirm button pulses instead. Any other state, or a
		/// missing screen or state machine, yields Invalid.
		/// </summary>
		private EMessageState GetMessageState()
		{
			CardManagement cardManagement = Singleton<CardManagement>.Instance; 
			if(cardManagement)
			{
				StateMachine sm = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if(sm)
				{
					if(sm.CurrentState == CardManagement.StateChooseHero)
					{
						foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
						{
							if(cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
							{
								CardButtonDragAndDrop dnd = cardButton.GetComponent<CardButtonDragAndDrop>();
								// Removing the drag-and-drop component leaves tapping as the only
								// way to act on the forced card.
								if(dnd)
									Destroy(dnd);

								AddPulse(cardButton.gameObject);
							}
						}
						return EMessageState.TapCard;
					}
					else if(sm.CurrentState == CardManagement.StateCardDetails)
					{
						foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
						{
							if(cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
							{
								RemovePulse(cardButton.gameObject);
							}
						}
						return EMessageState.Invalid;
					}
					else if(sm.CurrentState == CardManagement.StateUpgrade)
					{
						if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.upgradeUI && Singleton<CardManagement>.Instance.upgradeUI.collection)
						{
							FeederCardButton button = null;
							if(button == null)
							{
								button = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentInChildren<FeederCardButton>();
							}
							if(button)
							{
								UIPulse pulse = button.GetComponent<UIPulse>();
								if(pulse == null)
								{
									if(!Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
										pulse = button.gameObject.AddComponent<UIPulse>();
								}
								else
								{
									if(Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
										pulse.Remove();
								}
							}

							if(Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
							{
								AddPulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
							}
							else
							{
								RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
							}
						}
						return EMessageState.ChooseFeeders;
					}
				}
			}
			return EMessageState.Invalid;
		}

		/// <summary>
		/// Passed as the callback of the conversation started on entering StateGetFeeders, so the
		/// dungeon-completion screen is deactivated when that conversation ends.
		/// </summary>
		private void BackToFrontEnd()
		{
			Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent(DungeonCompletion.EventDeactivate);
		}

		/// <summary>
		/// Called by name through Invoke from the StateIntro branch, so renaming it breaks that
		/// call without a compile error.
		/// </summary>
		private void ShowDeckManagement()
		{
			Singleton<FrontEnd>.Instance.HideDeckManagement = false;
			AddPulse(Singleton<FrontEnd>.Instance.cardManagementButton);
			CreateNextMessageUI();
		}

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange (change);
			// Each branch reacts to one target state, and the StateOutro branch reverses the locks
			// set by the StateCardManagementIntro and StateCardManagement branches.
			if(change.To == UpgradeCardSM.StateGetFeeders)
			{
				if(Game.Instance && Game.Instance.completionUI)
				{
					Game.Instance.completionUI.tapToContinue.SetActive(false);
				}

				CreateNextConversation(BackToFrontEnd);
			}
			else if(change.To == OnboardingSM.StateIntro)
			{
				Singleton<FrontEnd>.Instance.HideHeroManagement = true;
				Singleton<FrontEnd>.Instance.HideDeckManagement = true;
				// Deck management is hidden now and shown again 0.3 seconds later by
				// ShowDeckManagement, which also pulses its button.
				Invoke("ShowDeckManagement", 0.3f);

				DisableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.cardShopSideButton);
				EnableButton(Singleton<FrontEnd>.Instance.cardManagementButton);

				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					DisableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);

				}
			}
			else if(change.To == UpgradeCardSM.StateCardManagementIntro)
			{
				RemovePulse(Singleton<FrontEnd>.Instance.cardManagementButton);
				EnableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
				EnableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
				// The shop button is re-enabled only if the shop-unlocked onboarding step was
				// already completed.
				if(Singleton<OnboardingManager>.Instance.HasCompleted(Constants.kOnboarding_ShopUnlocked))
				{
					EnableButton(Singleton<FrontEnd>.Instance.cardShopSideButton);
				}

				// Sets the conversation index to 1 before starting the next conversation; when
				// that conversation closes, EventOK is sent to SM.
				CurrentConversation = 1;
				DestroyUIElement();
				CreateNextConversation(()=>{
					SM.SendEvent(OnboardingSM.EventOK);
				});

				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.DisableChangingArchetype();

				AddPulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);

				// Moves the forced card's parent to the top of its siblings so the card is listed
				// first.
				foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
				{
					if(cardButton.Card && cardButton.Card.Id == forceUpgradeCard.Id)
					{
						cardButton.transform.parent.SetAsFirstSibling();
					}
				}
			}
			else if(change.To == UpgradeCardSM.StateCardManagement)
			{
				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
					{
						// Every other card loses interactivity, leaving the forced card as the
						// only one that can be opened.
						if(cardButton.Card && cardButton.Card.Id != forceUpgradeCard.Id)
						{
							UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
							if(button)
							{
								button.interactable = false;
							}
						}
					}
				}
				// Resetting to Intro makes the next Update treat its first poll as a change.
				CurrentMessageState = EMessageState.Intro;
			}
			else if(change.To == OnboardingSM.StateOutro)
			{
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				// The step is marked complete as soon as the outro starts, before the player
				// returns and the closing conversation runs.
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
				RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				// Update's outro branch removes this back-button pulse once hero selection is
				// reached.
				AddPulse(Singleton<CardManagement>.Instance.backButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.EnableChangingArchetype();

				if(Singleton<CardManagement>.Instance)
				{
					EnableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);

					RemovePulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
				}

				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					// Reverses the StateCardManagement lock: the forced card loses its pulse and
					// every other card becomes interactive again.
					foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
					{
						if(cardButton.Card)
						{
							if(cardButton.Card.Id == forceUpgradeCard.Id)
							{
								UIPulse pulse = cardButton.gameObject.GetComponent<UIPulse>();
								if(pulse)
									pulse.Remove();
							}
							else
							{
								UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
								if(button)
								{
									button.interactable = true;
								}
							}
						}
					}
				}

				foreach(FeederCardButton feeder in Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true))
				{
					UIPulse pulse = feeder.GetComponent<UIPulse>();
					if(pulse != null)
						pulse.Remove();
				}
			}
			else if(change.To == OnboardingSM.StateFinished)
			{
				// Sends card management back one screen before this step's object is destroyed.
				Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent(CardManagement.EventBack);
				Destroy(gameObject);
			}
		}

		public override bool NeedsToComplete (string e)
		{
			// CardUpgrade always counts. ForceQuestCollection counts only when the dungeon's stars
			// have the 4 bit set, the same test SendEvent applies to Map events.
			if(e == Constants.kOnboarding_CardUpgrade)
			{
				return true;
			}

			if(e == Constants.kOnboarding_ForceQuestCollection)
			{
				if((Singleton<DungeonManager>.Instance.GetDungeonStars(dungeonToHaveCompleted) & 4) != 0)
				{
					return true;
				}
			}
			return false;
		}
	}
}
