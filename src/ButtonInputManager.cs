/*
 * Turns the Escape key (also raised by the Android back button in Unity) into a single "go back"
 * action each time it is released. UIs registered through AddUIToClose form a stack and always
 * take priority, newest first. When that stack is empty, OnGoBack walks a fixed priority chain and
 * acts only on the first open screen it finds. The chain has one branch for when a Game instance
 * exists and another for the front end. If nothing in the front-end chain matches, the application
 * quits.
 */
using UnityEngine;
using System.Collections.Generic;

public class ButtonInputManager : Singleton<ButtonInputManager> {

	#region Private Vars

	/// <summary>
	/// Used as a stack: the last entry is closed and removed first. Null entries are purged before
	/// adding and before closing.
	/// </summary>
	private List<IBackButtonClosable> uisToClose = new List<IBackButtonClosable>();

	#endregion

	#region Public Methods

	/// <summary>
	/// Duplicates are not checked, so a UI added twice receives Close on two separate presses.
	/// </summary>
	public void AddUIToClose(IBackButtonClosable ui) {
		uisToClose.RemoveAll(x => x == null);
		uisToClose.Add(ui);
	}

	#endregion

	#region Unity Events

	/// <summary>
	/// GetKeyUp is true only on the frame the key is released, so holding Escape triggers one back
	/// action, not one per frame.
	/// </summary>
	void Update () {
		if(Input.GetKeyUp(KeyCode.Escape)) {
			OnGoBack();
		}
	}

	/// <summary>
	/// Order matters: registered closables first, then the scene-specific chain. Within each
	/// branch, the first matching condition wins and the rest are skipped.
	/// </summary>
	private void OnGoBack() {
		if(uisToClose.Count > 0){
			// Purging may empty the list. For example, if it held one null entry, Count drops to 0
			// and control falls through to the screen chain instead of calling Close on null.
			uisToClose.RemoveAll(x => x == null);
			if(uisToClose.Count > 0){
				uisToClose[uisToClose.Count - 1].Close();
				// The entry is popped after Close, so each press closes exactly one registered UI.
				uisToClose.RemoveAt(uisToClose.Count - 1);
				return;
			}
		}
		// A live Game instance selects the in-game chain, and the front-end chain below is then
		// never consulted.
		if(Game.Instance) {
			if(Singleton<Onboarding.OnboardingManager>.Instance && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation) {
				// If the conversation's Next button is visible and its UIShowHide state is
				// Showing, back closes the conversation. Otherwise it advances to the next item,
				// as tapping would.
				if(Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.activeSelf && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing)
					Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.Close();
				else
					Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.ShowNextItem();
			}
			else if(InfoBoxUI.Instance) {
				// The info box only closes when no onboarding conversation is active.
				InfoBoxUI.Instance.Close();
			}
			else if(Game.Instance.completionUI && Game.Instance.completionUI.gameObject.activeSelf) {
				// Acts like pressing OK on the completion screen, but only while it is active.
				Game.Instance.completionUI.OnClickedOk();
			}
			else if(Singleton<Settings>.Instance) { 
				// With nothing else open in game, back toggles Settings: a first press activates
				// it and a second press deactivates it.
				if(Singleton<Settings>.Instance.SM.CurrentState == "Active")
					Singleton<Settings>.Instance.SM.SendEvent("Deactivate");
				else
					Singleton<Settings>.Instance.SM.SendEvent("Activate");
			}
		}
		else if(Singleton<FrontEnd>.Instance) {
			// While the connecting screen shows, back is swallowed and none of the checks below
			// run.
			if(Singleton<ConnectingUI>.Instance && Singleton<ConnectingUI>.Instance.IsShowing())
				return;
			else if(Singleton<Onboarding.OnboardingManager>.Instance && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation) {
				if(Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.activeSelf && Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.NextButton.GetComponent<UIShowHide>().GetState() == UIShowHide.EState.Showing)
					Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.Close();
				else
					Singleton<Onboarding.OnboardingManager>.Instance.ActiveConversation.ShowNextItem();
			}
			else if(Singleton<Onboarding.OnboardingManager>.Instance && Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage 
			   && Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage.TapAnywhere && Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage.TapAnywhere.activeSelf
			   && Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton && Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton.interactable)
							Singleton<Onboarding.OnboardingManager>.Instance.ActiveMessage.OkButton.onClick.Invoke();
			else if(Singleton<MessageBoxManager>.Instance && Singleton<MessageBoxManager>.Instance.IsShowingMessage())
				Singleton<MessageBoxManager>.Instance.DismissActiveMessageBox();
			else if(Singleton<ProgressEvents>.Instance && Singleton<ProgressEvents>.Instance.IsShowing()){
				// The progress event UI is closed by sending Deactivate to its StateMachine. If it
				// has no GameObject or no StateMachine, the press does nothing.
				GameObject progEventUI = Singleton<ProgressEvents>.Instance.CurrentEventUI;
				if(progEventUI){
					StateMachine sm = progEventUI.GetComponent<StateMachine>();
					if(sm){
						sm.SendEvent("Deactivate");
					}
				}
			}
			else if(Singleton<FrontEnd>.Instance.activeRewardsReceivedUI){
				// Invokes the tap-to-continue button's click handlers, so the popup closes by the
				// same path a tap would take.
				RewardsReceivedUI ui = Singleton<FrontEnd>.Instance.activeRewardsReceivedUI.GetComponent<RewardsReceivedUI>();
				if(ui && ui.tapToContinue){
					ui.tapToContinue.onClick.Invoke();
				}
			}
			else if(Singleton<CardOpeningUI>.Instance && Singleton<CardOpeningUI>.Instance.SM.CurrentState != "Inactive") {
				// Only two states react. CardDetails closes the details view, and ShowCards
				// deactivates only once tapToContinue is visible. Any other non-Inactive state
				// ignores the press.
				if(Singleton<CardOpeningUI>.Instance.SM.CurrentState == "CardDetails")
					Singleton<CardOpeningUI>.Instance.SM.SendEvent("CloseDetails");
				else if(Singleton<CardOpeningUI>.Instance.SM.CurrentState == "ShowCards" && Singleton<CardOpeningUI>.Instance.tapToContinue.activeSelf)
					Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
			}
			else if(Singleton<ShopUI>.Instance) {
				// Back only runs while the on-screen back button is visible and interactable.
				// While the button is hidden, the press is consumed with no effect. Quest, Tavern,
				// dungeons and card management use the same guard.
				if(Singleton<ShopUI>.Instance.backButton.gameObject.activeSelf && Singleton<ShopUI>.Instance.backButton.interactable)
					Singleton<ShopUI>.Instance.Back();
			}
			else if(Singleton<GoldConversion>.Instance && Singleton<GoldConversion>.Instance.IsOpen()) {
				Singleton<GoldConversion>.Instance.Close();
			}
			else if(Singleton<Settings>.Instance && Singleton<Settings>.Instance.SM.CurrentState == "Active") {
				Singleton<Settings>.Instance.SM.SendEvent("Deactivate");
			}
			else if(Singleton<PlayerProfileUI>.Instance && Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().CurrentState == "Active") {
				Singleton<PlayerProfileUI>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
			}
			else if(GoToRelevantDungeonUI.Instance) {
				GoToRelevantDungeonUI.Instance.Close();
			}
			else if(Singleton<QuestUI>.Instance.SM.CurrentState != "Inactive" && Singleton<QuestUI>.Instance.CanShow()) {
				// Sends Back only under the same visible-and-interactable back-button rule used
				// for the shop.
				if(Singleton<QuestUI>.Instance.backButton.gameObject.activeSelf && Singleton<QuestUI>.Instance.backButton.interactable)
					Singleton<QuestUI>.Instance.SM.SendEvent("Back");
			}
			else if(Singleton<CatacombsUI>.Instance && Singleton<CatacombsUI>.Instance.SM && Singleton<CatacombsUI>.Instance.SM.CurrentState != "Inactive") {
				// The Catacombs screen unwinds in layers: a pending rewards popup first, then the
				// milestone UI, then a child completion screen, and only then Back on the screen
				// itself.
				MilestoneRewardsController milestones = Singleton<Catacombs>.Instance.GetComponent<MilestoneRewardsController>();
				if(milestones && milestones.RewardsReceivedUI) {
					RewardsReceivedUI ui = milestones.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if(ui && ui.tapToContinue){
						ui.tapToContinue.onClick.Invoke();
					}
				}
				else if(milestones && milestones.UI) {
					milestones.Deactivate();
				}
				else {
					DungeonCompletionUI completion = Singleton<CatacombsUI>.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if(completion) {
						completion.OnClickedOk();
					}
					else {
						Singleton<CatacombsUI>.Instance.SM.SendEvent("Back");
					}
				}
			}
			else if(Singleton<PitUI>.Instance && Singleton<PitUI>.Instance.SM && Singleton<PitUI>.Instance.SM.CurrentState != "Inactive") {
				// Pit uses the same layered unwinding as Catacombs, reading milestones from the
				// Pit object.
				MilestoneRewardsController milestones = Singleton<Pit>.Instance.GetComponent<MilestoneRewardsController>();
				if(milestones && milestones.RewardsReceivedUI) {
					RewardsReceivedUI ui = milestones.RewardsReceivedUI.GetComponent<RewardsReceivedUI>();
					if(ui && ui.tapToContinue){
						ui.tapToContinue.onClick.Invoke();
					}
				}
				else if(milestones && milestones.UI) {
					milestones.Deactivate();
				}
				else {
					DungeonCompletionUI completion = Singleton<PitUI>.Instance.GetComponentInChildren<DungeonCompletionUI>();
					if(completion) {
						completion.OnClickedOk();
					}
					else {
						Singleton<PitUI>.Instance.SM.SendEvent("Back");
					}
				}
			}
			else if(Singleton<EvolutionUI>.Instance && Singleton<EvolutionUI>.Instance.SM && Singleton<EvolutionUI>.Instance.SM.CurrentState != "Inactive"){
				Singleton<EvolutionUI>.Instance.SM.SendEvent("Back");
			}
			else if(Singleton<InventoryUI>.Instance && Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") {
				Singleton<InventoryUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			}
			else if(Singleton<MailBoxUI>.Instance && Singleton<MailBoxUI>.Instance.GetComponent<StateMachine>().CurrentState != "Inactive") {
				Singleton<MailBoxUI>.Instance.GetComponent<StateMachine>().SendEvent("Back");
			}
			else if(Singleton<TavernUI>.Instance && Singleton<TavernUI>.Instance.SM.CurrentState != "Inactive") {
				if(Singleton<TavernUI>.Instance.backButton.gameObject.activeSelf && Singleton<TavernUI>.Instance.backButton.interactable)
					Singleton<TavernUI>.Instance.SM.SendEvent("Back");
			}
			else if(Singleton<FrontEnd>.Instance.dungeons.CurrentState != "Inactive") {
				if(Singleton<FrontEnd>.Instance.dungeonsUI.backButton.gameObject.activeSelf && Singleton<FrontEnd>.Instance.dungeonsUI.backButton.interactable)
					Singleton<FrontEnd>.Instance.dungeonsUI.Back();
			}
			else if(Singleton<CardManagement>.Instance.SM.CurrentState != "Inactive") {
				if(Singleton<CardManagement>.Instance.backButton.gameObject.activeSelf && Singleton<CardManagement>.Instance.backButton.interactable) {
					// Inside card management, an open card detail closes before Back leaves the
					// screen.
					if(Singleton<CardManagement>.Instance.SM.CurrentState == "CardDetails")
						Singleton<CardManagement>.Instance.SM.SendEvent("CloseDetails");
					else
						Singleton<CardManagement>.Instance.SM.SendEvent("Back");
				}
			}
			else if(Singleton<GuildUI>.Instance && Singleton<GuildUI>.Instance.SM.CurrentState != "Inactive") {
				Singleton<GuildUI>.Instance.Back();
			}
			else if(Singleton<SpecialOfferController>.Instance && Singleton<SpecialOfferController>.Instance.IsActive()) {
				Singleton<SpecialOfferController>.Instance.Deactivate();
			}
			else if(Singleton<WorldMap>.Instance != null && Singleton<WorldMap>.Instance.Campaign) {
				// On the world map with a campaign set, back triggers the same handler as tapping
				// the campaign.
				Singleton<WorldMap>.Instance.OnCampaignTapped();
			}
			else {
				// Reached only when no earlier front-end condition matched, meaning no known
				// screen is open to go back from.
				Application.Quit();
			}
		}
	}
	#endregion
}
