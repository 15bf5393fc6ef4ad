/*
 * Second evolution tutorial step. It accepts Map only while the Apothecary is available and no
 * daily login prompt is pending, then marks the Apothecary with a descending god ray and a pulse.
 * On GoToApothecary it lifts and destroys the ray and opens the evolution UI through OpenEvoUI,
 * with the card granted by evoStep1Prefab selected. It then shows the next conversation, whose OK
 * moves the state machine on. On Finished it completes the step with a callback that shows the
 * EvoThirdStep rewards.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;

namespace Onboarding
{
    public class NewEvoOnboarding2 : OnboardingStep
    {
        public GameObject GodRayPrefab;
        /// <summary>
        /// Prefab holding RewardContainer components; the first card or on-demand card among them
        /// is the card OpenEvoUI selects.
        /// </summary>
        public GameObject evoStep1Prefab;

        /// <summary>
        /// Instance of GodRayPrefab. It is created once in EvoSecondStep, reused if that state is
        /// entered again, and destroyed one second after GoToApothecary.
        /// </summary>
        private GameObject GodRay;

        public override bool SendEvent(string e)
        {
            // Daily login counts as pending when the calendar can be shown or the player has not
            // completed the onboarding step DailyLogin requires. With no DailyLogin instance it is
            // false.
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

            if (change.To == "EvoSecondStep")
            {
                CreateNextConversation(OnClickOk);
                MapLocation location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);

                if (location)
                {
                    if (GodRay == null)
                    {
                        GodRay = GameObject.Instantiate(GodRayPrefab);
                        // The ray starts 9 units above the location, and the tween below drops it
                        // onto the location over 1 s.
                        GodRay.transform.position = location.transform.position + new Vector3(0,9f,0);
                    }

                    iTween.MoveTo(GodRay, iTween.Hash("position", location.transform.position, "islocal", false, "easetype", iTween.EaseType.easeOutQuad, "time", 1f));

                    AddPulse(location.gameObject);
                }

                Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
            }
            else if (change.To == "GoToApothecary")
            {
                MapLocation location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);

                RemovePulse(location.gameObject);
                if (GodRay)
                {
                    // The ray rises 9 units over 0.5 s; the 1 s destroy delay lets that tween
                    // finish first.
                    iTween.MoveTo(GodRay, iTween.Hash("position", GodRay.transform.position + new Vector3(0, 9f, 0), "islocal", false, "easetype", iTween.EaseType.easeInQuad, "time", .5f));
                    Destroy(GodRay, 1f);
                }

                StartCoroutine(OpenEvoUI());

                CreateNextConversation(OnClickOk);
            } else if (change.To == "Finished")
            {
                DestroyUIElement();

                // Completing this step now will give the rewards, but we want them after the third Evo step.
                Singleton<OnboardingManager>.Instance.CompleteStep(this, () => Singleton<EvoOnboardingUI>.Instance.ShowRewards("EvoThirdStep"));
                Destroy(gameObject);
            }
        }

        IEnumerator OpenEvoUI()
        {
            Card cardToEvo = null;
            // Takes the first container, in component order, that is a card or an on-demand card.
            // If none is, cardToEvo stays null and no card is selected below.
            foreach (RewardContainer container in evoStep1Prefab.GetComponents<RewardContainer>())
            {
                if (container.IsCard())
                {
                    cardToEvo = container.card;
                    break;
                }
                else if(container.IsOnDemandCard()){
                  if(!container.onDemandCard.IsLoaded){
                    // ConnectingUI is pushed before loading and popped once the card reports
                    // loaded, polling at each end of frame. The load coroutine runs on this
                    // component.
                    Singleton<ConnectingUI>.Instance.Push();
                    StartCoroutine(container.onDemandCard.Load(this));
                  while(!container.onDemandCard.IsLoaded){
                    yield return new WaitForEndOfFrame();
                  }
                  Singleton<ConnectingUI>.Instance.Pop();
                    }
                    cardToEvo = container.onDemandCard.GetReference().GetComponent<Card>();
                    break;
                }
            }

            MapLocation apothecary = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Apothecary);
            // Opening the Apothecary and then sending CardList puts EvolutionUI on its card list,
            // whose buttons in cardContainer are searched next.
            apothecary.OnClickFromCode(true);
            Singleton<EvolutionUI>.Instance.SM.SendEvent("CardList");
            foreach (Transform card_transform in Singleton<EvolutionUI>.Instance.cardContainer.transform)
            {
                CardButton card_button = card_transform.GetComponentInChildren<CardButton>();
                // Buttons are matched by card Id rather than by reference, because cardToEvo can
                // come from the prefab's card or from the on-demand reference.
                if (cardToEvo && card_button && card_button.Card && card_button.Card.Id == cardToEvo.Id)
                {
                    Singleton<EvolutionUI>.Instance.SelectCard(card_button.Card);
                    break;
                }
            }
        }
    }
}
