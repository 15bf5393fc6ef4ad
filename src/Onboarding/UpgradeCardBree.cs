/*
 * Runs an onboarding step on the card-management screen that leads the player to level up a card
 * for a set archetype. Entering the card-management state of SM locks every control except one
 * chosen card and the upgrade path. Update then polls GetMessageState each frame to swap hints and
 * pulses as the screen changes, and the outro and finished transitions undo the locks. The card to
 * pulse is picked through three fallbacks, so a card is still offered when the configured card
 * cannot level up.
 */
using UnityEngine;
using System.Linq;
using System.Collections;

namespace Onboarding
{
	public class UpgradeCardBree : OnboardingStep
	{

		public Card forceUpgradeCard;
		public FeederCard feederCardToUse;
		public Archetype archetype;
		/// <summary>
		/// Starts as Invalid, so an Invalid first poll changes nothing and only a real state such
		/// as TapCard creates a message.
		/// </summary>
		private EMessageState CurrentMessageState = EMessageState.Invalid;
		private void OnEnable()
		{
			// Covers the case where card management is already open when the component is enabled:
			// the open event is sent through a coroutine at the end of the current frame, not from
			// OnEnable itself.
			if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.IsOpen())
			{
				StartCoroutine(SendCardManagementEventNextFrame());
			}
		}

		private IEnumerator SendCardManagementEventNextFrame()
		{
			yield return new WaitForEndOfFrame();
			SM.SendEvent(UpgradeCardBreeSM.EventOpenCardManagement);
		}

		public override bool SendEvent(string e)
		{
			// No filtering here: any event that SM has a transition for is forwarded, and true is
			// returned only in that case.
			if(SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			}
			return false;
		}

		protected override void Update ()
		{
			base.Update ();
			if(SM.CurrentState == UpgradeCardBreeSM.StateCardManagement)
			{
				EMessageState newMessageState = GetMessageState();
				if(newMessageState != CurrentMessageState)
				{
					CurrentMessageState = newMessageState;

					DestroyUIElement();

					// Here TapCard is 0, so CreateMessageUI receives 0 for TapCard, 1 for
					// TapUpgrade and 2 for ChooseFeeders.
					if(CurrentMessageState != EMessageState.Invalid)
					{
						CreateMessageUI((int)CurrentMessageState);
					}
				}
			}
		}

		private enum EMessageState
		{
			TapCard = 0,
			TapUpgrade = 1,
			ChooseFeeders = 2,
			TapConfirm = 3,
			Invalid = 4,
		}

		/// <summary>
		/// Returns the hint for the current card-management screen and adjusts pulses as a side
		/// effect; because Update calls it every frame, these actions repeat for as long as the
		/// screen stays in a state.
		/// </summary>
		private EMessageState GetMessageState()
		{
			CardManagement cardManagement = Singleton<CardManagement>.Instance; 
			if(cardManagement)
			{
				StateMachine sm = Singleton<CardManagement>.Instance.GetComponent<StateMachine>();
				if(sm)
				{
					if(sm.CurrentState == CardManagement.StateDeck)
					{
						// Entering the deck screen is undone by sending EventBack from inside this
						// poll, so the player is sent back as soon as the deck screen is reached.
						sm.SendEvent(CardManagement.EventBack);
						return EMessageState.Invalid;
					}
					else if(sm.CurrentState == CardManagement.StateChooseHero)
					{
						return EMessageState.TapCard;
					}
					else if(sm.CurrentState == CardManagement.StateCardDetails)
					{
						// Pulses on deck cards are cleared only from the second frame in card
						// details onward.
						if(Singleton<CardManagement>.Instance.FramesInState > 0)
						{
							foreach(CardButton card in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
							{
								UIPulse pulse = card.GetComponent<UIPulse>();
								if(pulse != null)
									pulse.Remove();
							}
						}
						return EMessageState.TapUpgrade;
					}
					else if(sm.CurrentState == CardManagement.StateUpgrade)
					{
						// On the first frame in the upgrade screen the previous message is
						// returned unchanged, so the feeder logic below starts from the second
						// frame.
						if(Singleton<CardManagement>.Instance.FramesInState == 0) return CurrentMessageState;

						if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.upgradeUI && Singleton<CardManagement>.Instance.upgradeUI.collection)
						{
							FeederCardButton button = null;
							if(feederCardToUse != null)
							{
								// Prefers the feeder whose card Id matches feederCardToUse.
								// List.Find returns null when none matches, which falls through to
								// the first feeder in the collection.
								button = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>().ToList().Find(delegate(FeederCardButton x) {
										return x.Card.Id == feederCardToUse.Id;
									});
							}
							if(button == null)
							{
								button = Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentInChildren<FeederCardButton>();
							}
							if(button)
							{
								UIPulse pulse = button.GetComponent<UIPulse>();
								{
									if(pulse == null)
									{
										if(!Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
										{
											pulse = button.gameObject.AddComponent<UIPulse>();
											// While no card has been used, the chosen feeder
											// pulses and is moved first among its siblings; once
											// any card is used, its pulse is removed and the
											// confirm button pulses instead.
											button.transform.parent.SetAsFirstSibling();
										}
									}
									else
									{
										if(Singleton<CardManagement>.Instance.upgradeUI.HasUsedAnyCards())
											pulse.Remove();
									}
								}
							}

							// Strips pulses from every other feeder so only the chosen one is
							// highlighted.
							foreach(FeederCardButton otherButton in Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true))
							{
								if(otherButton != button)
								{
									UIPulse pulse = otherButton.GetComponent<UIPulse>();
									if(pulse != null)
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

		public override void OnStateMachineStateChange (StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange (change);
			if(change.To == UpgradeCardBreeSM.StateCardManagement)
			{
				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				DisableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				Singleton<CardManagement>.Instance.SetArchetype(archetype, false);
				Singleton<CardManagement>.Instance.DisableChangingArchetype();
				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					AddPulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);

					// Picks the card to pulse in three passes over the active deck cards, each
					// limited to cards that can level up: first a card with the forced Id, then
					// one with the forced card's CardElement, then the first such card. The first
					// two passes have no break, so their last match wins. If no card can level up,
					// cardToPulse stays null and every card is made non-interactive.
					CardButton cardToPulse = null;
					CardButton[] cardButtons  = Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>();
					foreach(CardButton cardButton in cardButtons)
					{
						if(cardButton.Card && cardButton != null && cardButton.Card.CanLevelUp && cardButton.Card.Id == forceUpgradeCard.Id)
						{
							cardToPulse = cardButton;
						}
					}

					if(cardToPulse == null)
					{
						foreach(CardButton cardButton in cardButtons)
						{
							if(cardButton != null && cardButton.Card && cardButton.Card.CanLevelUp)
							{
								if(cardButton.Card.CardElement == forceUpgradeCard.CardElement)
									cardToPulse = cardButton;
							}
						}
					}

					if(cardToPulse == null)
					{
						foreach(CardButton cardButton in cardButtons)
						{
							if(cardButton != null && cardButton.Card && cardButton.Card.CanLevelUp)
							{
								cardToPulse = cardButton;
								break;
							}
						}
					}

					// Clears leftover pulses on card buttons in the upgrade collection before the
					// chosen deck card is pulsed.
					foreach(CardButton cardButton in Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButton>(true))
					{
						UIPulse pulse = cardButton.GetComponent<UIPulse>();
						if(pulse != null)
							pulse.Remove();
					}

					foreach(CardButton cardButton in cardButtons)
					{
						if(cardButton == cardToPulse)
						{
							cardButton.gameObject.AddComponent<UIPulse>();
							cardButton.transform.parent.SetAsFirstSibling();
						}
						else
						{
							UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
							if(button)
							{
								button.interactable = false;
							}
						}
					}
				}
			}

			if(change.To == OnboardingSM.StateOutro)
			{
				DestroyUIElement();
				// After the step is marked complete, message 4 is shown, and EventFinished is sent
				// to SM when it is closed.
				Singleton<OnboardingManager>.Instance.CompleteStep(this);

				CreateMessageUI(4, ()=>{
					SM.SendEvent(OnboardingSM.EventFinished);
				});

				RemovePulse(Singleton<CardManagement>.Instance.upgradeUI.confirmButton.gameObject);

				// Destroys the pulse components on every feeder, then re-enables the collection's
				// card buttons.
				foreach(FeederCardButton feeder in Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<FeederCardButton>(true))
				{
					UIPulse pulse = feeder.GetComponent<UIPulse>();
					if(pulse != null)
						Destroy(pulse);
				}

				foreach(CardButton cardButton in Singleton<CardManagement>.Instance.upgradeUI.collection.GetComponentsInChildren<CardButton>(true))
				{
					UIPulse pulse = cardButton.GetComponent<UIPulse>();
					if(pulse != null)
						Destroy(pulse);
					
					UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
					if(button)
					{
						button.interactable = true;
					}
				}

				// Without the true argument this re-enables only active deck cards; the
				// StateFinished branch repeats it with inactive ones included.
				foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
				{
					UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
					if(button)
					{
						button.interactable = true;
					}

				}
			}
			else if(change.To == OnboardingSM.StateFinished)
			{
				UIVisibilityProxy<Card>.ClearPool();
				DestroyUIElement();
				// Unity destroys the object at the end of the frame, so the restoring calls below
				// still run.
				Destroy(gameObject);
				EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
				Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
				Singleton<CardManagement>.Instance.EnableChangingArchetype();
				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.backButton)
				{
					RemovePulse(Singleton<CardManagement>.Instance.cardDetails.GetComponent<CardDetails>().upgradeButton.gameObject);
					Singleton<CardManagement>.Instance.backButton.interactable = true;
					UIDesaturate desa = Singleton<CardManagement>.Instance.backButton.GetComponent<UIDesaturate>();
					if(desa)
					{
						desa.SetDesaturation(0);
					}
				}

				if(Singleton<CardManagement>.Instance)
				{
					EnableButton(Singleton<CardManagement>.Instance.editDeckButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
					EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				}

				if(Singleton<CardManagement>.Instance && Singleton<CardManagement>.Instance.deckList)
				{
					foreach(CardButton cardButton in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
					{
						if(cardButton.Card)
						{
							UIPulse pulse = cardButton.gameObject.GetComponent<UIPulse>();
							if(pulse)
							{
								pulse.Remove();
							}
							UnityEngine.UI.Button button = cardButton.GetComponent<UnityEngine.UI.Button>();
							if(button)
							{
								button.interactable = true;
							}
						}
					}
				}
			}
		}

		public override bool NeedsToComplete (string e)
		{
			// ShopUnlocked counts only once SM has left the inactive state, while CardUpgradeBree
			// always counts.
			if(SM.CurrentState != OnboardingSM.StateInactive && e == Constants.kOnboarding_ShopUnlocked) {
				return true;
			}

			if(e == Constants.kOnboarding_CardUpgradeBree)
			{
				return true;
			}
			return false;
		}

	}

}
