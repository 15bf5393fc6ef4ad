/*
 * Runs a tutorial step that introduces elements during a fight, driven by the states its state
 * machine SM enters. On Intro it shows an intro UI and a conversation. On DragCard it unlocks only
 * the second card slot and shows the first enemy's strengths and weaknesses, and on Outro it
 * re-enables every card. The deck is kept as Card components, saved as string ids through
 * ConfigBase.Save and Load, and handed out as GameObjects by GetPlayerDeck. Finished completes the
 * step and destroys it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
		public class ElementsIntro : OnboardingStep, ICardController, IOverrideDeck
		{
			public List<Card> deck;
			public GameObject ElementsIntroUIPrefab;
			/// <summary>
			/// Created on Intro and destroyed when DragCard is entered.
			/// </summary>
			private GameObject ElementsIntroUI;
			
			private class ElementsIntroConfig : OnboardingStep.OnboardingStepConfig
			{					
				public List<string> deck = new List<string>();			
			}
		
			/// <summary>
			/// The derived config is created first so the base class fills its shared fields into
			/// the same object.
			/// </summary>
			public override void GetConfig(ref ConfigBase o) {
				o = new ElementsIntroConfig();
				base.GetConfig(ref o);
				ElementsIntroConfig c = o as ElementsIntroConfig;
				c.deck = ConfigBase.Save<Card>(this.deck);
			}
		
			public override void LoadConfig(object o) {
				base.LoadConfig(o);
				ElementsIntroConfig c = o as ElementsIntroConfig;
				this.deck = ConfigBase.Load<Card>(c.deck);									
			}
			
		
			public override void ApplyConfigPatches() {
				if (Singleton<ConfigPatchManager>.Instance != null)  {
					Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ElementsIntroConfig>(this, false);
				}
			}

			/// <summary>
			/// Builds a new GameObject list on each call from the stored cards; the archetype is
			/// ignored.
			/// </summary>
			public List<GameObject> GetPlayerDeck(Archetype a)
			{
				List<GameObject> gobs = new List<GameObject>();
				foreach(Card c in deck) {
					gobs.Add(c.gameObject);
				}
				return gobs;
			}
			
			public List<GameObject> GetEnemyDeck(int i)
			{
				return new List<GameObject>();
			}
			
			
			/// <summary>
			/// While DragCard is active only card index 1 is shown, matching the slot unlocked
			/// there.
			/// </summary>
			public bool CanShowCard(int i)
			{
				
				if (SM.CurrentState == "DragCard") {
					if (i == 1) {
						return true;
					} else {
						return false;
					}
				}
				return true;
			}
		
			/// <summary>
			/// Cards stay hidden during the two intro conversations.
			/// </summary>
			public bool CanShowCards()
			{
				if (SM.CurrentState == "Intro" || SM.CurrentState == "BreeIntro")
					return false;
					
				return true;
			}

			public override bool SendEvent(string e)
			{
				if (SM.HasTransition(e)) {
					SM.SendEvent(e);
					return true;
				} 
				return false;
				
			}
			
			protected override void Update()
			{
				base.Update();
			}			
			private void OnClickOk() {
				SM.SendEvent("OK");
			}

			public override void OnStateMachineStateChange(StateMachine.StateChange change)
			{
				base.OnStateMachineStateChange(change);
				if (change.To == "Intro") {
					ElementsIntroUI = GameObject.Instantiate(ElementsIntroUIPrefab);	
					ElementsIntroUI.transform.SetParent(Game.Instance.OnboardingUILayer,false);		
					CreateNextConversation(OnClickOk, null);
					return;
				}
				
				// Clears the intro UI and any earlier message before showing the new one.
				if (change.To == "DragCard") {
					Destroy(ElementsIntroUI);
					DestroyUIElement();
					CreateNextMessageUI(null);					
					CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
					if (ui) {
						// The index counts empty slots too, so index 1 is the second slot
						// position.
						int i = 0;
						foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {
						
							if (cardSlot.CardUI && cardSlot.CardUI.Card) {
								if (i == 1) { // unlock the card
									cardSlot.CardUI.Card.Disabled = false;
									cardSlot.CardUI.DisableDrag = false;
								}
							}
							++i;
						}
					}
					Combatant c = Game.Instance.GetEnemies(0)[0];
					if (c) {
						c.UI.StrengthsAndWeaknessesFader.Show(0.25f, 100.0f,0.25f);
					}
					return;
				}
				
				if (change.To == "WaitForCard") {									
					DestroyUIElement();
					return;
				}
				// Every filled slot is re-enabled, undoing the single-slot unlock of DragCard.
				if (change.To == "Outro") {
					CreateNextMessageUI(null);
					CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
					if (ui) {
						foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {
						
							if (cardSlot.CardUI && cardSlot.CardUI.Card) {
								cardSlot.CardUI.Card.Disabled = false;																															
							}
						}
					}
					return;
				}				
				if (change.To == "WaitForFirstRound") {
					DestroyUIElement();
					return;
				}
				

				
				// Runs the first enemy's intro only when group 0 has an enemy; the conversation
				// starts either way.
				if (change.To == "BreeIntro") {
					List<Combatant> enemies = Game.Instance.GetEnemies(0);
					if (enemies.Count > 0) {
						enemies[0].Performer.DoIntro();
					}
					CreateNextConversation(OnClickOk, null);
				}

				// Completes the step before destroying its own GameObject.
				if (change.To == "Finished") {	
					DestroyUIElement();				
					Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
					Destroy (gameObject);
				}
			}
			
			public override bool NeedsToComplete(string e)
			{	
				switch(e) {
				case "ShowBattleProgress":
					// ShowBattleProgress must wait only while a message UI instance exists.
					if (UIElementInstance) {
						return true;
					}
					return false;
				case "ShuffleCards":
					return true;
				case "ShowWeaknesses":
					return true;
				case "AllowQuitDungeon":
					return true;
				}			
				return false;
			}


				
		}
}
