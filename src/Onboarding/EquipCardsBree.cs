/*
 * Runs an archetype-specific card-swap lesson. In CardManagement the given archetype is selected
 * and its hero pulsed, while the other heroes are greyed out and disabled. In Deck the swapIn
 * collection cards and swapOut deck cards are pulsed as the only draggable ones. EditedDeck
 * unlocks every card and hero, pulses the done button, completes the step and grants RewardFeeder;
 * Finished restores the remaining buttons and destroys the object. Separately, Update completes
 * and destroys the step once the player has completed all FollowOnSteps.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
    public class EquipCardsBree : OnboardingStep
    {
        /// <summary>
        /// Nested type separate from the EquipCardsConfig in EquipCards, though with the same
        /// fields; ApplyConfigPatches targets this one.
        /// </summary>
        protected class EquipCardsConfig : OnboardingStepConfig
        {
            public string				equipCardsQuestId;
            public List<string>		    swapIn = new List<string>();
            public List<string>		    swapOut = new List<string>();
        }

        public List<Card>               swapIn;
        public List<Card>               swapOut;
        public Quest                    equipCardsQuest;
        /// <summary>
        /// Archetype selected on entry to CardManagement and used to pick which hero pulses; it is
        /// not written to or read from the config.
        /// </summary>
        public Archetype                archetype;
        /// <summary>
        /// Feeder card given to the player on reaching EditedDeck; like archetype, it is not part
        /// of the config.
        /// </summary>
        public FeederCard               RewardFeeder;

        public EquipCardsBree()
        {}

        /// <summary>
        /// The new config is assigned before the base call, so the base fills the derived instance.
        /// Only the card Ids and the quest Id are added on top.
        /// </summary>
        public override void GetConfig(ref ConfigBase o)
        {
            o = new EquipCardsConfig();
            base.GetConfig(ref o);

            var config = o as EquipCardsConfig;

            foreach (var card in swapIn)
            {
                config.swapIn.Add(card.Id);
            }

            foreach (var card in swapOut)
            {
                config.swapOut.Add(card.Id);
            }

            config.equipCardsQuestId = equipCardsQuest.Id;
        }

        /// <summary>
        /// Lists are cleared first, so repeated loads do not accumulate, and card Ids that
        /// ConfigResourceManager cannot resolve are dropped.
        /// </summary>
        public override void LoadConfig(object o)
        {
            base.LoadConfig(o);

            var config = o as EquipCardsConfig;

            swapIn.Clear();
            swapOut.Clear();

            foreach (var card in config.swapIn)
            {
                var resource = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(card);
                if (resource != null)
                {
                    swapIn.Add(resource);
                }
            }

            foreach (var card in config.swapOut)
            {
                var resource = Singleton<ConfigResourceManager>.Instance.GetResource<Card>(card);
                if (resource != null)
                {
                    swapOut.Add(resource);
                }
            }

            equipCardsQuest = ConfigBase.Load<Quest>(config.equipCardsQuestId);
        }

        /// <summary>
        /// Skipped when there is no ConfigPatchManager instance.
        /// </summary>
        public override void ApplyConfigPatches()
        {
            if (Singleton<ConfigPatchManager>.Instance != null)
            {
                Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<EquipCardsConfig>(this);
            }
        }

        /// <summary>
        /// Returns true only after forwarding e to SM, which happens only when SM.HasTransition(e)
        /// is true.
        /// </summary>
        public override bool SendEvent(string e)
        {
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Each frame the step checks whether the player has completed every FollowOnSteps entry;
        /// if so, it completes itself and destroys its object, whatever SM's state. With an empty
        /// FollowOnSteps the flag stays true, so the step completes on its first Update.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            var allObjectivesCompleted = true;
            // The loop does not stop at the first incomplete entry, but one incomplete step is
            // still enough to keep the flag false.
            for (int i = 0; i < FollowOnSteps.Count; i++)
            {
                if (!Singleton<Session>.Instance.Player.HasCompletedOnboardingStep(FollowOnSteps[i]))
                {
                    allObjectivesCompleted = false;
                }
            }

            if (allObjectivesCompleted)
            {
				Singleton<OnboardingManager>.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }
        }

        /// <summary>
        /// "InteractWithMap" and "ShopUnlocked" give true only outside "Inactive";
        /// "ForceQuestCollection" gives true in every state except "Finished". Any other event
        /// gives false.
        /// </summary>
        public override bool NeedsToComplete(string e)
        {
            if (SM.CurrentState != "Inactive")
            {
                if (e == "InteractWithMap")
                {
                    return true;
                }
                if (e == "ShopUnlocked")
                {
                    return true;
                }
            }
            if (e == "ForceQuestCollection" && SM.CurrentState != "Finished")
            {
                return true;
            }

            return false;
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            // CardManagement: back, store, deck management, upgrade, hero abilities and collection
            // are locked, the archetype is set through SetArchetype with false, and the edit deck
            // button is pulsed.
            if (change.To == "CardManagement")
            {
                DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
                DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
                Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
                Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
                DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
                DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);

                Singleton<CardManagement>.Instance.SetArchetype(archetype, false);

                AddPulse(Singleton<CardManagement>.Instance.editDeckButton.gameObject);

                // Only the hero whose HeroCollectionItem Archetype Id equals archetype.Id pulses.
                // Every other hero, including one without a HeroCollectionItem, is fully
                // desaturated at 1.0 and disabled, and an existing UIDesaturate is reused rather
                // than a second one added.
                foreach (Transform hero in Singleton<CardManagement>.Instance.heroes)
                {
                    var heroCollectionItem = hero.GetComponentInChildren<HeroCollectionItem>();

                    if (heroCollectionItem && heroCollectionItem.Archetype.Id == archetype.Id)
                    {
                        hero.gameObject.AddComponent<UIPulse>();
                    }
                    else
                    {
                        var desaturate = hero.gameObject.GetComponent<UIDesaturate>();
                        if (desaturate == null)
                        {
                            desaturate = hero.gameObject.AddComponent<UIDesaturate>();
                        }
                        desaturate.SetDesaturation(1.0f);
                        DisableButton(hero.gameObject);
                    }
                }

                // Deck list card buttons are disabled on this screen.
                foreach (var cardButtonInDeckList in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
                {
                    DisableButton(cardButtonInDeckList.gameObject);
                }

                CreateNextMessageUI();
            }
            else if (change.To == "Deck")
            {
                // Deck: the edit deck pulse added in CardManagement is destroyed on entering this
                // state.
                var p = Singleton<CardManagement>.Instance.editDeckButton.gameObject.GetComponent<UIPulse>();
                if (p != null)
                {
                    GameObject.Destroy(p);
                }
                DisableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
                DisableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);
                Singleton<CardManagement>.Instance.DisableChangingArchetype();

                var hasSwappedIn = false;

                // The true argument includes card buttons on inactive objects. swapIn matches are
                // also enabled through EnableButton here, while every card's Button component is
                // still disabled.
                foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>(true))
                {
                    if (swapIn.Find(x => x.Id == cardButtonInCollection.Card.Id) != null)
                    {
                        cardButtonInCollection.gameObject.AddComponent<UIPulse>();
                        hasSwappedIn = true;
                        EnableButton(cardButtonInCollection.gameObject);
                    }
                    else
                    {
                        var drag = cardButtonInCollection.GetComponent<CardButtonDragAndDrop>();
                        DisableButton(cardButtonInCollection.gameObject);
                        if (drag != null)
                        {
                            drag.enabled = false;
                        }
                    }

                    cardButtonInCollection.GetComponent<UnityEngine.UI.Button>().enabled = false;
                }

                // Fallback when no swapIn card is found: only the first collection card button is
                // pulsed, enabled and made draggable before the break.
                if (!hasSwappedIn)
                {
                    foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>(true))
                    {
                        cardButtonInCollection.gameObject.AddComponent<UIPulse>();
                        EnableButton(cardButtonInCollection.gameObject);

                        var drag = cardButtonInCollection.GetComponent<CardButtonDragAndDrop>();
                        if (drag != null)
                        {
                            drag.enabled = true;
                        }

                        break;
                    }
                }

                var hasSwappedOut = false;
                // Starts at -2 and rises by 2 before each use, so the matched swapOut cards'
                // parents go to sibling indices 0, 2, 4 in turn.
                var siblingIndex = -2;

                foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
                {
                    if (swapOut.Find(x => x.Id == cardButtonInDeck.Card.Id) != null)
                    {
                        cardButtonInDeck.gameObject.AddComponent<UIPulse>();
                        cardButtonInDeck.transform.parent.SetSiblingIndex(siblingIndex += 2);
                        hasSwappedOut = true;
                        EnableButton(cardButtonInDeck.gameObject);
                    }
                    else
                    {
                        var drag = cardButtonInDeck.GetComponent<CardButtonDragAndDrop>();
                        DisableButton(cardButtonInDeck.gameObject);
                        if (drag != null)
                        {
                            drag.enabled = false;
                        }
                    }

                    cardButtonInDeck.GetComponent<UnityEngine.UI.Button>().enabled = false;
                }

                siblingIndex = -2;
                // Reset first, so the fallback deck card also goes to index 0; only the first deck
                // card is pulsed, enabled and made draggable.
                if (!hasSwappedOut)
                {
                    foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
                    {
                        cardButtonInDeck.gameObject.AddComponent<UIPulse>();

                        cardButtonInDeck.transform.parent.SetSiblingIndex(siblingIndex += 2);
                        EnableButton(cardButtonInDeck.gameObject);

                        var drag = cardButtonInDeck.GetComponent<CardButtonDragAndDrop>();
                        if (drag != null)
                        {
                            drag.enabled = true;
                        }

                        break;
                    }
                }

                CreateNextMessageUI();
            }
            else if (change.To == "EditedDeck")
            {
                // EditedDeck: every card in both lists, inactive ones included, gets drag and its
                // Button component back and loses its pulse. Heroes are re-enabled, and their
                // desaturation is set back to 0 before the UIDesaturate component is destroyed.
                DestroyUIElement();

                foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>(true))
                {
                    var drag = cardButtonInCollection.GetComponent<CardButtonDragAndDrop>();
                    if (drag != null)
                    {
                        drag.enabled = true;
                    }

                    var p = cardButtonInCollection.gameObject.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        GameObject.Destroy(p);
                    }

                    cardButtonInCollection.GetComponent<UnityEngine.UI.Button>().enabled = true;
                    EnableButton(cardButtonInCollection.gameObject);
                }

                foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>(true))
                {
                    var drag = cardButtonInDeck.GetComponent<CardButtonDragAndDrop>();
                    if (drag != null)
                    {
                        drag.enabled = true;
                    }

                    var p = cardButtonInDeck.gameObject.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        GameObject.Destroy(p);
                    }

                    cardButtonInDeck.GetComponent<UnityEngine.UI.Button>().enabled = true;
                    EnableButton(cardButtonInDeck.gameObject);
                }

                foreach (Transform hero in Singleton<CardManagement>.Instance.heroes)
                {
                    var p = hero.gameObject.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        GameObject.Destroy(p);
                    }
                    EnableButton(hero.gameObject);

                    var desaturate = hero.gameObject.GetComponent<UIDesaturate>();
                    if (desaturate)
                    {
                        desaturate.SetDesaturation(0.0f);
                        GameObject.Destroy(desaturate);
                    }
                }

                // The done button is re-enabled and pulsed as the next target; its pulse is
                // removed in Finished.
                EnableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
                AddPulse(Singleton<CardManagement>.Instance.doneButton.gameObject);

                DestroyUIElement();

                // The step is completed and RewardFeeder granted here, on EditedDeck, not in
                // Finished.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);

                Singleton<Session>.Instance.Player.AddFeederCard(RewardFeeder, true);
            }
            else if (change.To == "Finished")
            {
                // The card management buttons locked in CardManagement are restored here, as
                // EquipCards does.
                EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
                Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
                Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
                Singleton<CardManagement>.Instance.EnableChangingArchetype();
                EnableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);
                // Takes off the pulse added to the done button on EditedDeck.
                RemovePulse(Singleton<CardManagement>.Instance.doneButton.gameObject);

                // Destroy takes effect at the end of the frame, after the buttons above are
                // restored.
                GameObject.Destroy(gameObject);
            }
        }
    }
}
