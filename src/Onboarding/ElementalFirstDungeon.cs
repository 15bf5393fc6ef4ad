/*
 * Runs a scripted first-dungeon tutorial step by reacting to each state its state machine SM
 * enters. It shows conversations and messages, configures and starts the dungeon, grants a reward
 * card and returns to the front end. As card controller and deck override, it supplies a fixed
 * player deck and an empty enemy deck, and it limits which cards appear in the drag states. Update
 * and the state handler share the speed-text UIPulse components: entering states adds them, and
 * the wait states remove them. GetConfig and LoadConfig round-trip the dungeon, sequence and deck
 * as resource ids.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
		public class ElementalFirstDungeon : OnboardingStep, ICardController, IOverrideDeck, IModifyPlayerCapabilities
		{
		/// <summary>
		/// Read by GetConfig (as its Id) and copied into DungeonFlow on GoToBattle, so a null value
		/// makes either throw.
		/// </summary>
		public DungeonSequence dungeonSequence;
		public Dungeon dungeon;
		public GameObject amethystIntroBackground;
		/// <summary>
		/// Created on AmethystIntro and destroyed when that conversation's callback runs.
		/// </summary>
		private GameObject amethystIntroBackgroundInstance;
		/// <summary>
		/// Queued under the "dungeon" key when GiveDungeonRewards is entered.
		/// </summary>
		public Card RewardCard;

		/// <summary>
		/// Returned as-is by GetPlayerDeck; LoadConfig clears and refills this same list instance.
		/// </summary>
		public List<GameObject> deck;
		/// <summary>
		/// Serialised form of the step, holding resource ids instead of object references.
		/// </summary>
		private class ElementalFirstDungeonConfig : OnboardingStep.OnboardingStepConfig
		{			
			public string dungeonSequence;
			public string dungeon;
			public List<string> deck = new List<string>();
		}

		/// <summary>
		/// Creates the derived config first so the base class writes its shared fields into that
		/// same object before the ids are added. Every deck entry needs a Card component, or
		/// reading Id from the null result throws.
		/// </summary>
		public override void GetConfig(ref ConfigBase o) {
			o = new ElementalFirstDungeonConfig();
			base.GetConfig(ref o);
			ElementalFirstDungeonConfig c = o as ElementalFirstDungeonConfig;
			c.dungeonSequence = this.dungeonSequence.Id;
			c.dungeon = this.dungeon.Id;
			c.deck = new List<string>();
			foreach (GameObject g in this.deck) {
				c.deck.Add(g.GetComponent<Card>().Id);
			}
		}

		/// <summary>
		/// Expects an ElementalFirstDungeonConfig; any other type makes the "as" cast yield null
		/// and the first field read throw. An unresolved id is logged and leaves its field null.
		/// </summary>
		public override void LoadConfig(object o) {
			base.LoadConfig(o);
			ElementalFirstDungeonConfig c = o as ElementalFirstDungeonConfig;
			this.dungeonSequence = Singleton<ConfigResourceManager>.Instance.GetResource<DungeonSequence>(c.dungeonSequence);
			if (this.dungeonSequence == null) {
				APPDebug.LogError (APPDebug.Category.Config, "Failed to find DungeonSequence with ID " + c.dungeonSequence);	
			}
			this.dungeon = Singleton<ConfigResourceManager>.Instance.GetResource<Dungeon>(c.dungeon);
			if (this.dungeon == null) {
				APPDebug.LogError (APPDebug.Category.Config, "Failed to find Dungeon with ID " + c.dungeon);	
			}
			// Unknown card ids are logged and skipped, so a config with 3 ids and 1 missing yields
			// a 2-card deck.
			this.deck.Clear();
			foreach(string id in c.deck) {
				Card card = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(id);
				if (card != null) {
					this.deck.Add(card.gameObject);
				} else {
					APPDebug.LogError (APPDebug.Category.Config, "Failed to find Card with ID " + id);	
				}
			}									
		}

		/// <summary>
		/// Patches are applied only when a ConfigPatchManager instance exists.
		/// </summary>
		public override void ApplyConfigPatches() {
			if (Singleton<ConfigPatchManager>.Instance != null)  {
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<ElementalFirstDungeonConfig>(this, false);
			}
		}


		/// <summary>
		/// The archetype is ignored; every caller gets the same list object.
		/// </summary>
		public List<GameObject> GetPlayerDeck(Archetype a)
		{
			return deck;
		}
	
		public List<GameObject> GetEnemyDeck(int i)
		{
			return new List<GameObject>();
		}
		
		public bool CanPerk() {
				return false;
		}

		/// <summary>
		/// Cards stay hidden during GoToBattle and Intro and while a letterbox exists but is not
		/// fully off.
		/// </summary>
		public bool CanShowCards()
		{
			if (SM.CurrentState == "GoToBattle" ||SM.CurrentState == "Intro")
				return false;
			
			if (Singleton<LetterBox>.Instance && !Singleton<LetterBox>.Instance.IsFullyOff()) {
				return false;
			}
			
			return true;
		}

		
		/// <summary>
		/// In the four drag and wait states only card index 1 is shown, matching the slot unlocked
		/// on DragSecondCard.
		/// </summary>
		public bool CanShowCard(int i)
		{
			
			if (SM.CurrentState == "DragFirstCard" || SM.CurrentState == "WaitForFirstCard" || 
				SM.CurrentState == "DragSecondCard" || SM.CurrentState == "WaitForSecondCard") {
				if (i == 1)
					return true;
				else
					return false;		
			}			
			return true;
		}
		
		/// <summary>
		/// Forwards only events the current state can handle and reports whether it did.
		/// </summary>
		public override bool SendEvent(string e)
		{
			if (SM.HasTransition(e)) {
				SM.SendEvent(e);
				return true;
			} 
			return false;
			
		}
		
		/// <summary>
		/// Runs every frame but adds a pulse only when none exists, so pulses lost since the state
		/// was entered are restored without stacking.
		/// </summary>
		protected override void Update()
		{
			base.Update();
			if (SM.CurrentState == "DragSecondCard") {
				CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (ui) {
					// Counts every slot, empty ones included, so index 1 is the second slot
					// position, not the second card.
					int i = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {
						
						if (cardSlot.CardUI && cardSlot.CardUI.Card) {
							if (i == 1) {
								UIPulse p = cardSlot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
								if (p == null) {
									p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();								
									p.MaxScale = 1.5f;
								}
							}						
						}
						++i;
					}
				}
			}
			
			if (SM.CurrentState == "FinishHim") {
				CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (ui) {
					foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {
						if (cardSlot.CardUI && cardSlot.CardUI.Card) {
							
							
							UIPulse p = cardSlot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
							if (p == null) {
								p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();								
								p.MaxScale = 1.5f;
							}						
						}
					}
				}
			}
		}
		
		private void OnClickOk() {
			SM.SendEvent("OK");
		}

		/// <summary>
		/// Callback for the outro conversation: deactivates the DungeonCompletion state machine,
		/// then destroys this step.
		/// </summary>
		private void BackToFrontEnd() {
			DungeonCompletion dc = Singleton<DungeonCompletion>.Instance;
			StateMachine sm = dc.GetComponent<StateMachine>();
			sm.SendEvent("Deactivate");
			Destroy(gameObject);
		}
		
		/// <summary>
		/// Targets the first enemy of group 0. With true it adds a new pulse to the speed display;
		/// with false it removes the existing one if present.
		/// </summary>
		private void PulseNumbers(bool active) {
			
			if (active) {
				Combatant c = Game.Instance.GetEnemies(0)[0];
				if (c) {
					UIPulse p = c.UI.Speed.gameObject.AddComponent<UIPulse>();
					p.MaxScale = 1.5f;
				}
			} else {
				Combatant c = Game.Instance.GetEnemies(0)[0];
				if (c) {
					UIPulse p = c.UI.Speed.gameObject.GetComponent<UIPulse>();
					if (p) {
						p.Remove();
					}
					
				}
			}
		}
		
		protected override void LateUpdate()
		{
			base.LateUpdate();
		}
		
		private void DelayedShowNextMessage() {
			CreateNextMessageUI(null);
		}
		
		/// <summary>
		/// Called by name 2 seconds after DragFirstCard is entered, so renaming it breaks the
		/// Invoke without a compile error; the extra UI is hidden and re-shown 1 second later.
		/// </summary>
		private void DelayedIntro() {
			CreateNextMessageUI(null);
			HideExtraUIElements();
			Invoke("ShowExtraUIElements", 1.0f);
		}
		
		/// <summary>
		/// Each handled state returns after its branch; any other state only gets the base
		/// handling.
		/// </summary>
		public override void OnStateMachineStateChange(StateMachine.StateChange change)
		{
			base.OnStateMachineStateChange(change);
			
			// DungeonFlow needs the dungeon, sequence, scene, mode and a one-member team of the
			// player's current archetype before StartDungeon is called.
			if (change.To == "GoToBattle")  {
				Session s = Singleton<Session>.Instance;
				Player p = s.Player;
				p.OnLocationIntroduced(dungeonSequence.Id);
				DungeonFlow df = Singleton<DungeonFlow>.Instance;
				df.Dungeon = dungeon;
				df.DungeonSequence = dungeonSequence;
				df.SceneName = dungeonSequence.sceneName;
				df.GameMode = DungeonFlow.EGameMode.Campaign;
				
				df.PlayerTeam.Initialise(1);
				df.PlayerTeam.AddTeamMember(p.CurrentArchetype,false);
				df.StartDungeon();
				return;
			}
			
			// The background is created only when both the main canvas and the prefab exist, and
			// it is parented to the onboarding layer without keeping its world position.
			if (change.To == "AmethystIntro") {
				
				
				if (Game.Instance.MainCanvas != null && amethystIntroBackground != null) {
					amethystIntroBackgroundInstance = GameObject.Instantiate(amethystIntroBackground);
					amethystIntroBackgroundInstance.transform.SetParent(Game.Instance.OnboardingUILayer, false);
				}
				
				// When the conversation ends, the background is removed before the scene is
				// connected and the game begins.
				CreateNextConversation(
					delegate() {
					if (amethystIntroBackgroundInstance != null) {
						Destroy(amethystIntroBackgroundInstance);
					}
					Game.Instance.ConnectToScene();			
					Singleton<AsyncLevelLoader>.Instance.BeginGame();
				}, null);
				return;
			}
			if (change.To == "Intro") {
				CreateNextConversation(OnClickOk, null);
				Session session = Singleton<Session>.Instance;
				session.CheckForSocialAccountProgress();
				return;
			}
			
			if (change.To == "DragFirstCard") {
				Invoke("DelayedIntro", 2.0f);
				return;
			}						
			
			// Only the filled slot at index 1 is enabled and pulsed; every other filled slot is
			// disabled.
			if (change.To == "DragSecondCard") {
				CreateNextMessageUI(null);
				HideExtraUIElements();
				Invoke("ShowExtraUIElements", 1.0f);
				PulseNumbers(true);
				
				CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (ui) {
					int i = 0;
					foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {					
						if (cardSlot.CardUI && cardSlot.CardUI.Card) {
							if (i == 1) { // unlock the card
								cardSlot.CardUI.Card.Disabled = false;
								UIPulse p = cardSlot.CardUI.SpeedText.gameObject.AddComponent<UIPulse>();
								p.MaxScale = 1.5f;
							} else {
								cardSlot.CardUI.Card.Disabled = true;
							}
						}
						++i;
					}
				}
				return;
			}			
			
			// Leaving a prompt state clears the enemy and player speed pulses and the message UI.
			if (change.To == "WaitForFirstCard" || change.To == "WaitForSecondCard" || change.To == "WaitForBattleOver") {
				
				PulseNumbers(false);
				
				CombatantCardUI ui = Singleton<DungeonFlow>.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
				if (ui) {
					foreach (CombatantCardUI.CardSlot cardSlot in ui.CardSlots) {
					
						if (cardSlot.CardUI && cardSlot.CardUI.Card) {
							
							
							RemovePulse(cardSlot.CardUI.SpeedText.gameObject);
							
						}
					}
				}
				DestroyUIElement();
				return;
			}
			
			if (change.To == "FinishHim") {				
				PulseNumbers(true);
				CreateNextMessageUI(null);
				return;
			}
			// The step is marked complete before the reward card is queued.
			if (change.To == "GiveDungeonRewards") {
				Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
				Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", RewardCard);
				return;
			}
			
			// Hides the completion screen's tap-to-continue prompt while the outro conversation
			// runs.
			if (change.To == "Outro") {
				Game.Instance.completionUI.tapToContinue.SetActive(false);      
				CreateNextConversation(BackToFrontEnd, null);
				return;
			}
			if (change.To == "Finished") {
				return;
			}
		}
		
		/// <summary>
		/// Returns true for exactly these five event names and false for all others.
		/// </summary>
		public override bool NeedsToComplete(string e)
		{	
			switch(e) {
			case "ShowBattleProgress":
				return true;
			case "ShowStars":
				return true;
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
