/*
 * Runs the first map tutorial as a step driven by a state machine. On entering PreIntro it darkens
 * the sun, hides every map and dungeon location, flies the camera to the campaign location and
 * times the reveal and the OK event from that camera override's duration. Update then fades the
 * sun back in, and RevealMap makes the locations appear one after another. Later states show a
 * conversation, prompt the missions button, and finally complete the step and destroy its object.
 * Events reach the state machine only through SendEvent, which holds back Map while an
 * ElementalFirstDungeon step is registered.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace Onboarding
{
    public class MapIntro : OnboardingStep
    {
        Light SunLight;
        float SunIntensity;

        public override bool SendEvent(string e)
        {
            // Map is refused while the manager still holds an ElementalFirstDungeon step, before
            // any button is disabled.
            if(e == "Map" && Singleton<OnboardingManager>.Instance.GetStep<ElementalFirstDungeon>() != null)
            {
                return false;
            }

            // The two side buttons are disabled on every accepted Map event, even when the state
            // machine has no transition for it.
            if(e == "Map")
            {
                DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
                DisableButton(Singleton<FrontEnd>.Instance.cardManagementButton);
            }

            if(SM.HasTransition(e))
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

        void ShowBuildings()
        {
            StartCoroutine(RevealMap());
        }

        IEnumerator RevealMap()
        {
            // Locations appear with a 0.1 s gap between each. With 8 locations, the last Appear
            // trigger fires 0.7 s after the first.
            foreach (MapLocation l in Singleton<WorldMap>.Instance.mapLocations)
            {
                l.SetTrigger("Appear");
            
                yield return new WaitForSeconds(0.1f);
            }
            yield break;
        }

        protected override void Update()
        {
            base.Update();
        
            if(SM.CurrentState == "PreIntro" && SunLight)
            {
                // This ease depends on frame rate: each frame closes deltaTime*2 of the remaining
                // gap, about 3.3% at 60 fps. Intensity therefore approaches the saved value
                // without ever exactly reaching it.
                SunLight.intensity = Mathf.Lerp(SunLight.intensity, SunIntensity, Time.deltaTime * 2f);
            }
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if(change.To == "PreIntro")
            {
                // The current intensity is saved before it is set to zero, so Update has a target
                // to fade back to.
                SunLight = Singleton<WorldMap>.Instance.Sun.GetComponentInChildren<Light>();
                if(SunLight)
                {
                    SunIntensity = SunLight.intensity;
                    SunLight.intensity = 0;
                }

            
                MapLocation location = Singleton<WorldMap>.Instance.mapLocations.Find(x => x.location == FrontEnd.MapLocation.Campaign);

                if(Singleton<WorldMap>.Instance.TouchCamera && location)
                {
                    if(Singleton<LetterBox>.Instance)
                    {
                        Singleton<LetterBox>.Instance.TurnOn(true);
                    }
                
                    Singleton<WorldMap>.Instance.TouchCamera.SetOverridePosition("InTheClouds", location.gameObject);
                    Singleton<WorldMap>.Instance.TouchCamera.ApplyOverride("MapIntro", location.gameObject, iTween.EaseType.easeInOutQuad);
                
                    // Invoke finds methods by name, so renaming ShowBuildings or OnClickOk breaks
                    // these calls silently. With an override time of 2 s, buildings start
                    // appearing at 1.75 s and OK is sent at 2.75 s. If the camera or the campaign
                    // location is missing, neither call is scheduled and nothing here sends OK.
                    Invoke("ShowBuildings", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time - 0.25f);
                    Invoke("OnClickOk", Singleton<WorldMap>.Instance.TouchCamera.CameraOverrides["MapIntro"].Time + 0.75f);
                }
            
                // Hiding happens in the same call that schedules the reveal, so every location is
                // hidden before RevealMap fires Appear.
                foreach (MapLocation l in Singleton<WorldMap>.Instance.mapLocations)
                {
                    l.SetAnimState("Hidden");
                }
            
                foreach (DungeonSequenceLocation l in Singleton<WorldMap>.Instance.dungeonSequenceLocations)
                {
                    l.SetAnimState("Hidden");
                }

                Singleton<WorldMap>.Instance.TouchCamera.DisableMovement = true;
            }
            else if(change.To == "Intro")
            {
                CreateNextConversation(OnClickOk);
            }
            else if(change.To == "PromptQuest")
            {
                CreateNextMessageUI();
                AddPulse(Singleton<FrontEnd>.Instance.missionsSideButton);
                // Hides the parent object of the quest screen's lore text while the quest prompt
                // is shown.
                Singleton<QuestUI>.Instance.loreText.transform.parent.gameObject.SetActive(false);
            }
            else if(change.To == "QuestScreen")
            {
                RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);
                CreateNextMessageUI();
            } else if(change.To == "Finished")
            {
                DestroyHighlight();
                DestroyUIElement();
                RemovePulse(Singleton<FrontEnd>.Instance.missionsSideButton);

                // The step reports itself complete to the manager and then destroys its own
                // object.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                Destroy(gameObject);
            }
        }
    }
}
