/*
 * Third evolution tutorial step, entered at EvoThirdStep. RefreshEvoUI brings the evolution UI to
 * the reward card, disables its buttons and opens a conversation. In Evolve the evolve button
 * pulses and its click sends OK. CardEvolved removes the pulse and listener, re-enables the
 * buttons and opens another conversation. On Finished it completes the step with a callback that
 * shows rewards with a null argument. SendEvent refuses Map under the same Apothecary and daily
 * login conditions as the second step.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Onboarding
{
    public class NewEvoOnboarding3 : OnboardingStep
    {
        public GameObject GodRayPrefab;
        public GameObject evoStep1Prefab;
        private GameObject GodRay;
        public override bool SendEvent(string e)
        {
          // This is computed on every event, not only Map, so the DailyLogin queries run even for
          // events that ignore the result.
          bool showDailyLogin = Singleton<DailyLogin>.Instance && (Singleton<DailyLogin>.Instance.CanShowDailyLoginCalendar() || !Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(Singleton<DailyLogin>.Instance.onboardingStepRequirement));
            if (e == "Map")
            {
                if (!FrontEnd.IsLocationAvailable(FrontEnd.MapLocation.Apothecary) || showDailyLogin)
                    return false;
            }

            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }

            return false;
        }

        void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "EvoThirdStep")
            {
                StartCoroutine(RefreshEvoUI());
            }
            else if (change.To == "Evolve")
            {
                AddPulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
                // The listener turns the player's evolve press into the OK event. It is removed on
                // CardEvolved so later presses do not send OK again.
                Singleton<EvolutionUI>.Instance.evolveButton.onClick.AddListener(OnClickOk);
            }
            else if (change.To == "CardEvolved")
            {
                // Re-enables the buttons that RefreshEvoUI disabled.
                Singleton<EvolutionUI>.Instance.SetButtonsActive(true);
                RemovePulse(Singleton<EvolutionUI>.Instance.evolveButton.gameObject);
                Singleton<EvolutionUI>.Instance.evolveButton.onClick.RemoveListener(OnClickOk);

                CreateNextConversation(OnClickOk);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();

                // Unlike the second step, the reward callback passes null to ShowRewards.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, () => Singleton<EvoOnboardingUI>.Instance.ShowRewards(null));
                Destroy(gameObject);
            }
        }

        IEnumerator RefreshEvoUI()
        {
            // Collection data is refreshed, when a CardManagement instance exists, before the
            // evolution UI is refreshed or rebuilt.
            if (Singleton<CardManagement>.Instance)
            {
                Singleton<CardManagement>.Instance.RefreshCollectionData();
            }

            // If EvolutionUI is already in Details, a refresh is enough. Otherwise the UI is
            // reopened from the Apothecary and the reward card is selected again, the same way as
            // in the second step.
            if (Singleton<EvolutionUI>.Instance.SM.CurrentState == "Details")
            {
                Singleton<EvolutionUI>.Instance.RefreshUI();
            }
            else
            {
                Card cardToEvo = null;
                foreach (RewardContainer container in evoStep1Prefab.GetComponents<RewardContainer>())
                {
                    if (container.IsCard())
                    {
                        cardToEvo = container.card;
                        break;
                    }
                    else if(container.IsOnDemandCard())
                    {
                        if(!container.onDemandCard.IsLoaded)
                        {
                            // Push and Pop bracket the wait for the on-demand card, so the
                            // connecting overlay shows only while it loads.
                            Singleton<ConnectingUI>.Instance.Push();
                            StartCoroutine(container.onDemandCard.Load(this));
                            while(!container.onDemandCard.IsLoaded)
                            {
                                yield return new WaitForEndOfFrame();
                            }
                            Singleton<ConnectingUI>.Instance.Pop();
                        }
                        cardToEvo = container.onDemandCard.GetReference().GetComponent<Card>();
                        break;
                    }
                }

                MapLocation apothecary = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
                apothecary.OnClickFromCode(true);
                Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");
                foreach (Transform card_transform in Singleton<EvolutionUI>.Instance.cardContainer.transform)
                {
                    CardButton card_button = card_transform.GetComponentInChildren<CardButton>();
                    // Matches by card Id. If no reward card was found, nothing is selected and the
                    // UI stays on the card list.
                    if (cardToEvo && card_button && card_button.Card && card_button.Card.Id == cardToEvo.Id)
                    {
                        Singleton<EvolutionUI>.Instance.SelectCard(card_button.Card);
                        break;
                    }
                }
            }

            // Buttons stay disabled until CardEvolved re-enables them, and the conversation's OK
            // advances the state machine.
            Singleton<EvolutionUI>.Instance.SetButtonsActive(false);
            CreateNextConversation(OnClickOk);
        }
    }
}
