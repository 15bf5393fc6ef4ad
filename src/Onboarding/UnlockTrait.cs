/*
 * Guides the player through training a hero in the tavern, offering only `ForcedArchetype` while
 * the step is active. While inactive, it sends "ObjectiveOpenPartyScreen" to the onboarding
 * manager whenever the quest UI is idle and `unlockQuest` is active. "Intro" hides the map and
 * disables every side button except heroes. "Unlock" re-enables them and locks the player in the
 * tavern with the first ability highlighted. "Finished" undoes the tavern lock and pulse, then
 * completes the step.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Onboarding
{
    public class UnlockTrait : OnboardingStep, IOverrideTavernHeroes, IDisableMapItems
    {
        public Archetype ForcedArchetype;
        public Quest unlockQuest;

        protected class UnlockTraitConfig : OnboardingStepConfig
        {
            public string forcedArchetype;
            public string unlockQuestId;
        }

        public override void GetConfig(ref ConfigBase o)
        {
            o = new UnlockTraitConfig();
            base.GetConfig(ref o);

            UnlockTraitConfig c = o as UnlockTraitConfig;

            // Both `ForcedArchetype` and `unlockQuest` must be set, because only their Ids are
            // stored.
            c.forcedArchetype = ForcedArchetype.Id;
            c.unlockQuestId = unlockQuest.Id;
        }

        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            UnlockTraitConfig c = o as UnlockTraitConfig;

            ForcedArchetype = Singleton<ConfigResourceManager>.Instance.GetResource<Archetype>(c.forcedArchetype);
            unlockQuest = Singleton<ConfigResourceManager>.Instance.GetResource<Quest>(c.unlockQuestId);
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance)
                ConfigPatchManager.Instance.ApplyConfigPatches<UnlockTraitConfig>(this, false);
        }

        /// <summary>
        /// The hiring flag is ignored; the same archetype is returned for hiring and for other
        /// uses.
        /// </summary>
        public Archetype GetAllowedArchetype(bool hiring)
        {
            return ForcedArchetype;
        }

        public bool IsDisabled(FrontEnd.MapLocation location)
        {
            return false;
        }

        public bool RestrictTavernHeroes(bool hiring)
        {
            // Restriction applies in every state except "Inactive" and "Finished".
            return SM.CurrentState != "Inactive" && SM.CurrentState != "Finished";
        }

        public override bool SendEvent(string e)
        {
            if(e == "Map")
            {
                // This is set whether or not the event causes a transition; entering "Intro" sets
                // it back to false.
                FrontEnd.Instance.HideHeroManagement = true;
            }

            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        protected override void Update()
        {
            base.Update();

            // The event is sent every frame while all these conditions hold, until this step
            // leaves "Inactive".
            if (SM.CurrentState == "Inactive" && QuestUI.Instance && QuestUI.Instance.GetComponent<StateMachine>().CurrentState == "Inactive")
            {
                Quest q = QuestManager.Instance.ActiveQuests.Find(x => x.Id == unlockQuest.Id);
                if (q)
                {
                    Singleton<OnboardingManager>.Instance.SendEvent("ObjectiveOpenPartyScreen");
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                FrontEnd.Instance.HideHeroManagement = false;

                CreateNextMessageUI(null);

                EnableButton(FrontEnd.Instance.heroesSideButton);
                DisableButton(FrontEnd.Instance.missionsSideButton);
                DisableButton(FrontEnd.Instance.cardManagementButton);
                DisableButton(FrontEnd.Instance.cardShopSideButton);
                DisableButton(FrontEnd.Instance.mailBoxSideButton);

                // Every map location is told to disappear, so only the heroes button remains as
                // the route forward.
                foreach(MapLocation ml in WorldMap.Instance.mapLocations)
                {
                    ml.SetTrigger("Disappear");
                }
            }
            else if(change.To == "Unlock")
            {
				// Removes any pulse on the heroes button's `Button` object, if one is present.
				UIPulse heroButton = FrontEnd.Instance.heroesSideButton.GetComponentInChildren<UnityEngine.UI.Button>().gameObject.GetComponent<UIPulse>();
                if (heroButton)
                    heroButton.Remove();

                AbilityUIElement[] ablities = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>();
                if(ablities.Length > 0)
                {
                    ablities[0].action.gameObject.AddComponent<UIPulse>();
                }

                // With the back button hidden and the dimmer not interactable, the player cannot
                // leave the tavern until "Finished" restores both.
                TavernUI.Instance.backButton.gameObject.SetActive(false);
                TavernUI.Instance.dimmerButton.interactable = false;

                EnableButton(FrontEnd.Instance.missionsSideButton);
                EnableButton(FrontEnd.Instance.cardManagementButton);
                EnableButton(FrontEnd.Instance.cardShopSideButton);
                EnableButton(FrontEnd.Instance.mailBoxSideButton);

                foreach (MapLocation ml in WorldMap.Instance.mapLocations)
                {
                    ml.SetTrigger("Appear");
                }

                DestroyUIElement();
                CreateNextMessageUI(null);
            }

            // This is a separate `if`, but a state change has only one target, so it never runs in
            // the same call as the branches above.
            if(change.To == "Finished")
            {
                AbilityUIElement[] ablities = TavernUI.Instance.content.GetComponentsInChildren<AbilityUIElement>();
                if (ablities.Length > 0)
                {
                    UIPulse u = ablities[0].action.gameObject.GetComponent<UIPulse>();
                    if (u)
                        u.Remove();
                }
                TavernUI.Instance.backButton.gameObject.SetActive(true);
                TavernUI.Instance.dimmerButton.interactable = true;
                TavernUI.Instance.heroBoard.SetActive(true);

                DestroyUIElement();

                Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                Destroy(this.gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            // "AllowTrainHeroes" is required in every state; "InteractWithMap" and "ShopUnlocked"
            // are required only after the step leaves "Inactive".
            if (e == "AllowTrainHeroes")
                return true;

            if (SM.CurrentState != "Inactive")
            {
                if (e == "InteractWithMap")
                {
                    return true;
                }
                else if (e == "ShopUnlocked")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
