/*
 * Scripts a tutorial battle. It supplies fixed player and enemy decks, disallows perks, limits
 * which hand cards show and forwards game events to its state machine. On state changes it shows
 * the next message, pulses the enemy's speed, then grants reward cards and completes the step.
 * Messages are used in the order the states DragFirstCard, AfterFirstCard and Outro are entered,
 * so Messages must match that order.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace Onboarding
{
	public class SecondDungeonA : OnboardingStep, 
	ICardController,
	IOverrideDeck,
	IModifyPlayerCapabilities
	{
		public List<GameObject> 			playerDeck;
		public List<GameObject> 			enemyDeck;
		public List<Card>					RewardCards;
		
		#region General

        public Dungeon dungeon;
        	
		public List<GameObject> GetPlayerDeck(Archetype a) { return playerDeck; } 
		public List<GameObject> GetEnemyDeck(int i) { return enemyDeck; }
		public bool CanPerk() { return false; }
		
		/// <summary>
		/// A Map event disables the mailbox and card management buttons even when the event is then
		/// ignored. Events are dropped while a different dungeon is running; otherwise they are
		/// passed on only if the state machine has a matching transition.
		/// </summary>
		public override bool SendEvent(string e)
		{
			// Workaround for the disabling the buttons.
			if(e == "Map")
			{
				DisableButton(FrontEnd.Instance.mailBoxSideButton);
				DisableButton(FrontEnd.Instance.cardManagementButton);
			}
            if (DungeonFlow.Instance && DungeonFlow.Instance.Dungeon && dungeon && DungeonFlow.Instance.Dungeon.Id != dungeon.Id)
            {
                return false;
            }
			if(SM.HasTransition(e))
			{
				SM.SendEvent(e);
				return true;
			}
			return false;
		}
	
		
		protected override void Update()
		{			
			base.Update();
		}
		
		#endregion
		
		#region Conversations And Messages
		
		
		
		void OnClickOk()
		{
			SM.SendEvent("OK");
		}
		
		/// <summary>
		/// Deactivates the dungeon completion screen's state machine before moving this step to
		/// FrontEnd.
		/// </summary>
		void BackToFrontEnd()
		{
			DungeonCompletion c = Singleton<DungeonCompletion>.Instance;
			c.GetComponent<StateMachine>().SendEvent("Deactivate");						
			
			SM.SendEvent("FrontEnd");
		}
		
	
				
		#endregion
		
		#region Battle Stuff

		/// <summary>
		/// Acts on the first enemy of group 0: adds a UIPulse with max scale 1.5 to its speed
		/// display, or removes it.
		/// </summary>
		void PulseNumbers(bool active)
		{
			if(active)
			{
				Combatant enemyRef = Game.Instance.GetEnemies(0)[0];
				if(enemyRef)
				{
					UIPulse uip = enemyRef.UI.Speed.gameObject.AddComponent<UIPulse>();
					uip.MaxScale = 1.5f;
				}
			}
			else
			{
				Combatant enemyRef = Game.Instance.GetEnemies(0)[0];
				if(enemyRef)
				{
					UIPulse uip = enemyRef.UI.Speed.gameObject.GetComponent<UIPulse>();
					if(uip)
						uip.Remove();
				}
			}
		}

		#endregion

		#region Card Controller

		public bool CanShowCards() 
		{ 
			return true;
		}
		/// <summary>
		/// During DragFirstCard only the card at index 1 is shown; in other states every card
		/// shows.
		/// </summary>
		public bool CanShowCard( int i) 
		{ 
			if(SM.CurrentState == "DragFirstCard")
				return (i == 1);
			return true;
		}
		#endregion
		
		
		protected override void LateUpdate ()
		{
			base.LateUpdate ();
		}
		
		
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			
			#region Hand State Changes
			// The first message's extra elements are hidden and then shown again one second later,
			// through Invoke by name.
			if(change.To == "DragFirstCard")
			{				
				CreateNextMessageUI(null);			
				HideExtraUIElements();
				Invoke("ShowExtraUIElements",1.0f);
				PulseNumbers(true);
			} else if(change.To == "WaitForFirstCard")
			{				
				PulseNumbers(false);
				DestroyUIElement();
			} else if(change.To == "AfterFirstCard")
			{
				CreateNextMessageUI(null);			
			} else if(change.To == "WaitForBattleOver")
			{
				DestroyUIElement();
                	
				// Rewards and completion happen only when the state was entered through
				// GiveDungeonRewards.
				if(change.EventTrigger == "GiveDungeonRewards")
				{
					foreach(Card c in RewardCards) {
						ReceivedRewardsManager.Instance.AddCardReward("dungeon", c);
					}
					Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
				}				
			} else if(change.To == "Outro")
			{
				// BackToFrontEnd runs when the outro message's OK button is pressed.
				CreateNextMessageUI(BackToFrontEnd);	
				Game.Instance.completionUI.tapToContinue.SetActive(false);
			} else if(change.To == "Finished")
			{
				Object.Destroy(this.gameObject);
			}
			#endregion
			
		}

		/// <summary>
		/// ShowBattleProgress is blocked only while a message panel is up; the four other listed
		/// events are always blocked.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{
			if(e == "ShowBattleProgress")
			{
				if(UIElementInstance != null)
				{
					return true;
				}
			}
			else if(e == "ShuffleCards")
			{
				return true;
			}
			else if(e == "FixEnemyCardOrder")
			{
				return true;
			}
			else if(e == "ShowWeaknesses")
			{
				return true;
			}
			else if(e == "AllowQuitDungeon")
			{
				return true;
			}

		    return false;
		}
	}
}
