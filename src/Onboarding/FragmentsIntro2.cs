/*
 * Guides the player to the shop's fragments price tab. Entering ShopOpen closes the Pit milestone
 * UI and opens the shop if no ShopUI exists. Update then waits until this step and the shop are
 * both in ShopOpen, and once only it locks the shop's navigation and pack buttons, makes the
 * fragments tab pulse, and wires it to send SwitchPrice. In PriceSwitch the pulse stops and a
 * message appears whose click sends Finish. In Finished the step completes with ShowRewards as its
 * callback. The rewards popup that ShowRewards opens requests FragmentsIntro3 when it is
 * dismissed.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Onboarding
{
    public class FragmentsIntro2 : OnboardingStep
    {
        /// <summary>
        /// ShowRewards instantiates this prefab, and the prefab needs a RewardsReceivedUI component
        /// for the popup to be set up.
        /// </summary>
        public GameObject rewardsPopUpPrefab;

        /// <summary>
        /// Makes the shop setup in Update run once. This class never resets it.
        /// </summary>
        private bool ShopAlreadySet = false;

        public FragmentsIntro2()
            : base()
        {
        }

        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e)) {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public override bool AllowUIDuringShop { get { return true; } }

        /// <summary>
        /// Polls every frame instead of setting up on state entry, so the setup waits until the
        /// shop's own state machine reports ShopOpen.
        /// </summary>
        protected override void Update()
        {
            if (SM.CurrentState == "ShopOpen" && Singleton<Shop>.Instance &&
                Singleton<Shop>.Instance.SM.CurrentState == "ShopOpen" &&
                !ShopAlreadySet)
            {
                DisableButton(Singleton<ShopUI>.Instance.backButton.gameObject);
                DisableButton(Singleton<ShopUI>.Instance.cardPacksButton.gameObject);
                DisableButton(Singleton<ShopUI>.Instance.gemOffersButton.gameObject);
                DisableButton(Singleton<ShopUI>.Instance.materialsButton.gameObject);
                DisableButton(Singleton<ShopUI>.Instance.premiumTimeButton.gameObject);

                // NOTE: If the player clicks on the blank space on the shop background, we SHOULD NOT be
                //  sending the 'Close' event to the Shop SM, but instead forcing the player to read the
                //  message which tells him where to look next.
                Singleton<ShopUI>.Instance.dimmerButton.interactable = false;

                Singleton<ShopUI>.Instance.DisableSpecialOffersButton = true;

                // gems/prices button gets disabled. Fragments/prices is made to pulse

                Singleton<ShopUI>.Instance.gemsPricesButton.enabled = false;
                AddPulse(Singleton<ShopUI>.Instance.fragmentsPricesButton.gameObject);

                foreach (Transform childEntry in Singleton<ShopUI>.Instance.itemsList.transform)
                {
                    ShopPackButton button = childEntry.GetComponent<ShopPackButton>();
                    if (button)
                    {
                        // The true argument includes inactive children, and the search starts at
                        // the pack's own object. So the first Button found in hierarchy order is
                        // the one disabled, and packs without a Button are left as they are.
                        Button[] children = button.gameObject.GetComponentsInChildren<Button>(true);
                        if (children.Length > 0)
                        {
                            children[0].interactable = false;
                        }
                    }
                }

                // Clicking the pulsing fragments tab sends SwitchPrice to this step's state
                // machine. Because of the flag, the listener is added only once.
                Singleton<ShopUI>.Instance.fragmentsPricesButton.onClick.AddListener(() => { SM.SendEvent("SwitchPrice"); });

                ShopAlreadySet = true;

                // The message has no click callback, so the only way forward is clicking the
                // fragments tab.
                CreateNextMessageUI(null);
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "ShopOpen")
            {
                // close Pit ui if it is open
                if (Singleton<Pit>.Instance != null && Singleton<Pit>.Instance.milestoneRewardsController != null)
                {
                    // Any open Pit milestone rewards UI is closed before the shop is checked and
                    // opened.
                    Singleton<Pit>.Instance.milestoneRewardsController.CloseUI();
                }

                // if the Shop is currently closed, open it
                if (Singleton<ShopUI>.Instance == null)
                {
                    // A null ShopUI instance is taken to mean the shop is closed. The shop then
                    // opens on the cards filter, tagged with an onboarding source string.
                    Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
                }
            }
            else if (change.To == "PriceSwitch")
            {
                RemovePulse(Singleton<ShopUI>.Instance.fragmentsPricesButton.gameObject);
                // The fragments tab is switched off after its first click has moved the step on.
                Singleton<ShopUI>.Instance.fragmentsPricesButton.enabled = false;

                CreateNextMessageUI(() => { SM.SendEvent("Finish"); });
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                // ShowRewards is handed to the manager as a callback rather than called here. This
                // object is destroyed right after the call.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, ShowRewards);
                GameObject.Destroy(this.gameObject);
            }
        }

        /// <summary>
        /// Builds the rewards popup inside the shop UI from the onboarding reward category, then
        /// clears that category. GenerateUI reads the category before Clear empties it.
        /// </summary>
        private void ShowRewards()
        {
            GameObject rewards_ui_go = GameObject.Instantiate(rewardsPopUpPrefab);
            RewardsReceivedUI rewards_ui = rewards_ui_go.GetComponent<RewardsReceivedUI>();

            if (rewards_ui)
            {
                rewards_ui.transform.SetParent(Singleton<ShopUI>.Instance.transform, false);
                rewards_ui.GenerateUI(OnboardingManager.rewardCategory);
                // Dismissing the popup requests FragmentsIntro3 and then destroys the popup.
                rewards_ui.SetupDismissButtons(() =>
                    {
                        Singleton<OnboardingManager>.Instance.SendEvent("FragmentsIntro3");
                        GameObject.Destroy(rewards_ui_go);
                    });
            }

            // Clear runs whether or not the prefab had a RewardsReceivedUI component.
            Singleton<ReceivedRewardsManager>.Instance.Clear(OnboardingManager.rewardCategory);
        }
    }
}
