/*
 * Leads the player to buy one configured shop pack with fragments. The pack is saved and loaded by
 * id through the config system, and config patches can change it. Entering SilverPackActive either
 * refreshes an open shop and restricts it at once, or opens the shop; in that case Update applies
 * the same restriction and switches the currency to fragments once the shop reports ShopOpen.
 * ShopAlreadySet stops the setup from running twice. Later states complete the step on purchase
 * and show a final message once all cards are revealed, and Finished closes the card opening UI
 * and the shop.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace Onboarding
{
    public class FragmentsIntro3 : OnboardingStep
    {
        /// <summary>
        /// Saved form of this step. It adds only the pack id to the base step config.
        /// </summary>
        protected class FragmentsIntro3Config : OnboardingStepConfig
        {
            public string pack;
        };

        /// <summary>
        /// EnablePackOnly compares every shop entry's pack Id against this, so it has to be set
        /// before SilverPackActive.
        /// </summary>
        public BaseShopPack pack;

        private bool ShopAlreadySet = false;

        public FragmentsIntro3()
            : base()
        {
        }

        public override void GetConfig(ref ConfigBase o)
        {
            // The derived config is created first so that base.GetConfig fills the shared fields
            // into the same object. The pack id is stored afterwards, as an empty string when no
            // pack is set.
            o = new FragmentsIntro3Config();

            base.GetConfig(ref o);

            FragmentsIntro3Config cfg = (o as FragmentsIntro3Config);

            cfg.pack = (pack == null) ? string.Empty : pack.Id;
        }

        /// <summary>
        /// Expects o to be a FragmentsIntro3Config. The pack is looked up by its stored id through
        /// the resource manager.
        /// </summary>
        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            FragmentsIntro3Config cfg = (o as FragmentsIntro3Config);

            pack = Singleton<ConfigResourceManager>.Instance.GetResource<BaseShopPack>(cfg.pack);
        }

        public override void ApplyConfigPatches()
        {
            // Patches are applied against this step's config type. Nothing happens when no patch
            // manager instance exists.
            if (Singleton<ConfigPatchManager>.Instance != null)
                Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<FragmentsIntro3Config>(this, false);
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
        /// Shuts the shop down to the configured pack. Unlike FragmentsIntro2, this leaves the
        /// premium time button alone and switches off both price tabs.
        /// </summary>
        private void EnablePackOnly()
        {
            DisableButton(Singleton<ShopUI>.Instance.backButton.gameObject);
            DisableButton(Singleton<ShopUI>.Instance.cardPacksButton.gameObject);
            DisableButton(Singleton<ShopUI>.Instance.gemOffersButton.gameObject);
            DisableButton(Singleton<ShopUI>.Instance.materialsButton.gameObject);

            // NOTE: If the player clicks on the blank space on the shop background, we SHOULD NOT be
            //  sending the 'Close' event to the Shop SM, but instead forcing the player to read the
            //  message which tells him where to look next.
            Singleton<ShopUI>.Instance.dimmerButton.interactable = false;

            Singleton<ShopUI>.Instance.DisableSpecialOffersButton = true;

            Singleton<ShopUI>.Instance.gemsPricesButton.enabled = false;
            Singleton<ShopUI>.Instance.fragmentsPricesButton.enabled = false;

            foreach (Transform childEntry in Singleton<ShopUI>.Instance.itemsList.transform)
            {
                ShopPackButton button = childEntry.GetComponent<ShopPackButton>();
                if (button)
                {
                    // disable everything but the configured pack
                    if (button.Pack.Id != pack.Id)
                    {
                        DisableButton(childEntry.gameObject);
                    }
                    else
                    {
                        // The entry's last child is taken to be the buy button frame and made to
                        // pulse. An entry with no children would make GetChild throw.
                        Transform buyButtonFrame = childEntry.GetChild(childEntry.childCount - 1);
                        AddPulse(buyButtonFrame.gameObject);

                        // if player buys the pack from the aggregated (fragments) prices tab
                        button.GetComponent<Button>().onClick.AddListener(delegate { DestroyUIElement(); });
                    }
                }
            }
        }

        /// <summary>
        /// Handles only the case where the shop was opened on entering SilverPackActive. When it
        /// was already open, the state change did the setup and set the flag, so nothing happens
        /// here. Only this path switches the currency to fragments.
        /// </summary>
        protected override void Update()
        {
            if (SM.CurrentState == "SilverPackActive" && Singleton<Shop>.Instance &&
                Singleton<Shop>.Instance.SM.CurrentState == "ShopOpen" &&
                !ShopAlreadySet)
            {
                EnablePackOnly();
                Singleton<ShopUI>.Instance.SelectCurrency(Globals.ECurrency.Fragments);

                ShopAlreadySet = true;

                CreateNextMessageUI(null);
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "SilverPackActive")
            {
                // if the Shop is currently opened, refresh it now
                if (Singleton<Shop>.Instance && Singleton<Shop>.Instance.SM.CurrentState == "ShopOpen")
                {
                    // The shop is refreshed first, and the restrictions are applied to its item
                    // list after that.
                    Singleton<ShopUI>.Instance.Refresh();

                    EnablePackOnly();

                    ShopAlreadySet = true;

                    CreateNextMessageUI(null);
                }
                // if closed, open it
                else
                {
                    // Update finishes the setup once the shop reports ShopOpen.
                    Singleton<Shop>.Instance.OpenShop(ShopUI.ShopContentFilter.Cards, "fragments_onboarding");
                }
            }
            else if (change.To == "BoughtPack")
            {
                // Completion is reported as soon as the pack is bought. The step object stays
                // alive to handle AllCardsRevealed and Finished.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
            }
            else if (change.To == "AllCardsRevealed")
            {
                // The final message's click sends Finish.
                CreateNextMessageUI(() => { SM.SendEvent("Finish"); });
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                // Unity delays Destroy until the end of the frame, so the lines below still run.
                GameObject.Destroy(this.gameObject);

                // this closes the card opening UI if it is active
                if (CardOpeningUI.IsActive())
                {
                    Singleton<CardOpeningUI>.Instance.SM.SendEvent("Deactivate");
                }

                // this closes the Shop UI, which was opened during all these steps
                Singleton<Shop>.Instance.SM.SendEvent("Close");
            }
        }
    }
}
