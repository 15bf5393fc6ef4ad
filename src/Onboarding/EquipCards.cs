/*
 * Runs a scripted card-swap lesson. It locks the front-end and card management screens down to one
 * path, pulses the cards to move between deck and collection, then unlocks everything. Cards and
 * the quest are written to and read back from the nested EquipCardsConfig by Id, and config
 * patches use the same type. Update sends "ObjectiveOpenCardManagement" once the quest is active
 * and the prerequisites are met. After that, each arrival in Intro, CardManagement, Deck,
 * EditedDeck, Outro or Finished is handled in OnStateMachineStateChange. EditedDeck moves on to
 * Outro itself, and the Outro message callback moves on to Finished.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
    public class EquipCards : OnboardingStep
    {
        /// <summary>
        /// Config form of the step: card Ids for the two swap lists and the quest Id, added to the
        /// fields OnboardingStepConfig carries.
        /// </summary>
        protected class EquipCardsConfig : OnboardingStepConfig
        {
            public string				equipCardsQuestId;
            public List<string>		    swapIn = new List<string>();
            public List<string>		    swapOut = new List<string>();
        }

        /// <summary>
        /// swapIn is matched by Id against the collection list and swapOut against the deck list in
        /// the Deck and EditedDeck states.
        /// </summary>
        public List<Card>               swapIn;
        public List<Card>               swapOut;
        /// <summary>
        /// Quest whose presence among the active quests gates the start in Update; it is stored in
        /// config by Id.
        /// </summary>
        public Quest                    equipCardsQuest;

        public EquipCards()
        {}

        /// <summary>
        /// o is replaced with a new EquipCardsConfig before the base call, so the base fills its
        /// shared fields into this derived instance and the as-cast below cannot give null. Cards
        /// are stored by Id in list order, and equipCardsQuest's Id is read unconditionally, so it
        /// has to be set.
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
        /// Rebuilds both card lists from the config Ids. An Id that ConfigResourceManager cannot
        /// resolve is dropped, so swapIn Ids [a, b] with b unknown end as [a]. The lists are
        /// cleared first, so a second load replaces the contents instead of appending.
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

			equipCardsQuest 	= ConfigBase.Load<Quest>(config.equipCardsQuestId);
        }

        public override void ApplyConfigPatches()
        {
            // Patching is skipped when no ConfigPatchManager instance exists; otherwise patches
            // are applied to this step under the nested EquipCardsConfig type.
            if (Singleton<ConfigPatchManager>.Instance != null)
            {
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<EquipCardsConfig>(this);
            }
        }

        /// <summary>
        /// Forwards e to SM only when SM.HasTransition(e) is true; the return value tells the
        /// caller whether it was forwarded.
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
        /// Polled every frame. The start event is sent only while SM is "Inactive", the QuestUI
        /// singleton exists with its own StateMachine also "Inactive", and the "CardUpgrade" and
        /// "ShopUnlocked" steps are both complete.
        /// </summary>
        protected override void Update()
        {
            base.Update();

            if (SM.CurrentState == "Inactive" && Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" && Singleton<OnboardingManager>.Instance.HasCompleted("CardUpgrade") && Singleton<OnboardingManager>.Instance.HasCompleted("ShopUnlocked"))
            {
                // The quest is matched by Id among the active quests; Find gives null when it is
                // absent, and the step keeps waiting.
                var q = Singleton<QuestManager>.Instance.ActiveQuests.Find(x => x.Id == equipCardsQuest.Id);
                if (q)
                {
                    SM.SendEvent("ObjectiveOpenCardManagement");
                }
            }
        }

		/// <summary>
		/// Returns true for "InteractWithMap" and "ShopUnlocked" only once SM has left "Inactive".
		/// It returns true for "ForceQuestCollection" in every state but "Finished", including
		/// "Inactive". Any other event gives false.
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

			// Intro: the mailbox, missions, heroes and shop side buttons are disabled, and the
			// card management button is enabled and pulsed, leaving it as the one route forward.
			if (change.To == "Intro")
			{
                CreateNextMessageUI();

                DisableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
				DisableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
                DisableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
                DisableButton(Singleton<FrontEnd>.Instance.cardShopSideButton);
                EnableButton(Singleton<FrontEnd>.Instance.cardManagementButton);
				AddPulse(Singleton<FrontEnd>.Instance.cardManagementButton);
			}
			else if (change.To == "CardManagement")
			{
                // CardManagement: the intro pulse comes off and the side buttons are restored. The
                // card management screen's own buttons are locked, leaving the edit deck button
                // and the heroes, which get a UIPulse, as the pulsed targets.
                RemovePulse(Singleton<FrontEnd>.Instance.cardManagementButton);

                EnableButton(Singleton<FrontEnd>.Instance.mailBoxSideButton);
                EnableButton(Singleton<FrontEnd>.Instance.missionsSideButton);
                EnableButton(Singleton<FrontEnd>.Instance.heroesSideButton);
                EnableButton(Singleton<FrontEnd>.Instance.cardShopSideButton);

				DisableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
                DisableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
                Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
                Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = false;
				DisableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				DisableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
				Singleton<CardManagement>.Instance.editDeckButton.gameObject.AddComponent<UIPulse>();

                foreach (Transform hero in Singleton<CardManagement>.Instance.heroes)
                {
					hero.gameObject.AddComponent<UIPulse>();
                }

                // Deck list card buttons have their Button component disabled, so clicking a card
                // there does nothing on this screen.
                foreach (var cardButtonInDeckList in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
				{
					cardButtonInDeckList.GetComponent<UnityEngine.UI.Button>().enabled = false;
				}

                CreateNextMessageUI();
            }
			else if (change.To == "Deck")
			{
                // Deck: done, sort and archetype changing are locked, so leaving the deck screen
                // or switching archetype is blocked while the swap is pending.
                DisableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
                DisableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);
                Singleton<CardManagement>.Instance.DisableChangingArchetype();

				var hasSwappedIn = false;

                // A collection card whose Id is in swapIn is pulsed; every other collection card
                // is disabled and loses drag. Each card's Button component is disabled either way,
                // so clicks do nothing on any of them.
                foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
				{
                    if (swapIn.Find(x => x.Id == cardButtonInCollection.Card.Id) != null)
                    {
                        cardButtonInCollection.gameObject.AddComponent<UIPulse>();
                        hasSwappedIn = true;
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

				// Fallback when no swapIn card is in the collection list: the first card button
				// found is pulsed, enabled and made draggable, and the break leaves the rest as
				// set above. An empty list leaves nothing pulsed.
				if (!hasSwappedIn)
				{
					foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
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

                // siblingIndex starts at -2 and is raised by 2 before each use. The first swapOut
                // card's parent goes to sibling index 0, the second to 2, the third to 4, toward
                // the front of the deck list.
                var hasSwappedOut = false;
                var siblingIndex = -2;

                foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
                {
                    if (swapOut.Find(x => x.Id == cardButtonInDeck.Card.Id) != null)
                    {
                        cardButtonInDeck.gameObject.AddComponent<UIPulse>();
                        cardButtonInDeck.transform.parent.SetSiblingIndex(siblingIndex += 2);
                        hasSwappedOut = true;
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

                // Reset so that the fallback card also goes to sibling index 0. When no swapOut
                // card is in the deck, only the first deck card button is pulsed, enabled and made
                // draggable.
                siblingIndex = -2;
				if (!hasSwappedOut)
				{
					foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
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
                // EditedDeck: swapOut cards now in the collection list and swapIn cards now in the
                // deck list lose drag and their pulse, so they can no longer be dragged. The step
                // then sends "Outro" at once.
                foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
                {
                    if (swapOut.Find(x => x.Id == cardButtonInCollection.Card.Id) != null)
                    {
                        var drag = cardButtonInCollection.GetComponent<CardButtonDragAndDrop>();
                        if (drag != null)
                        {
                            drag.enabled = false;
                        }

                        var p = cardButtonInCollection.gameObject.GetComponent<UIPulse>();
                        if (p != null)
                        {
                            GameObject.Destroy(p);
                        }
                    }
                }

                foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
                {
                    if (swapIn.Find(x => x.Id == cardButtonInDeck.Card.Id) != null)
                    {
                        var drag = cardButtonInDeck.GetComponent<CardButtonDragAndDrop>();
                        if (drag != null)
                        {
                            drag.enabled = false;
                        }

                        var p = cardButtonInDeck.gameObject.GetComponent<UIPulse>();
                        if (p != null)
                        {
                            GameObject.Destroy(p);
                        }
                    }
                }

				SM.SendEvent("Outro");
			}
			else if (change.To == "Outro")
			{
                // Outro: the Card pool of UIVisibilityProxy is cleared and the UI element removed
                // before the step is marked complete. The next message's callback is what sends
                // "Finished", so Finished waits on that message.
                UIVisibilityProxy<Card>.ClearPool();
                DestroyUIElement();

				Singleton<OnboardingManager>.Instance.CompleteStep(this);

				CreateNextMessageUI(() =>
				{
					SM.SendEvent("Finished");
				});

                // Every card button in both lists has its pulse destroyed and is re-enabled,
                // undoing the Deck-state lock.
                foreach (var cardButtonInCollection in Singleton<CardManagement>.Instance.deckScreenCollectionList.GetComponentsInChildren<CardButton>())
                {
                    var p = cardButtonInCollection.gameObject.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        GameObject.Destroy(p);
                    }

                    EnableButton(cardButtonInCollection.gameObject);
                }

                foreach (var cardButtonInDeck in Singleton<CardManagement>.Instance.deckList.GetComponentsInChildren<CardButton>())
                {
                    var p = cardButtonInDeck.gameObject.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        GameObject.Destroy(p);
                    }

                    EnableButton(cardButtonInDeck.gameObject);
                }
            }
			else if (change.To == "Finished")
			{
                // Finished: Unity destroys the object at the end of the frame, so the lines after
                // Destroy still run. They restore the card management buttons, archetype changing
                // and the pulses added in CardManagement.
                DestroyUIElement();
                GameObject.Destroy(gameObject);

				EnableButton(Singleton<CardManagement>.Instance.heroAbilitiesButton.gameObject);
				EnableButton(Singleton<CardManagement>.Instance.collectionButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.backButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.storeButton.gameObject);
                Singleton<CardManagement>.Instance.deckManagementUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
                Singleton<CardManagement>.Instance.upgradeUI.GetComponent<UnityEngine.UI.Button>().interactable = true;
                EnableButton(Singleton<CardManagement>.Instance.doneButton.gameObject);
                EnableButton(Singleton<CardManagement>.Instance.sortButton.gameObject);
                Singleton<CardManagement>.Instance.EnableChangingArchetype();

                // These pulses were attached with AddComponent in the CardManagement state; here
                // they are taken off through UIPulse.Remove, and a missing one is skipped.
                var p = Singleton<CardManagement>.Instance.editDeckButton.GetComponent<UIPulse>();
                if (p != null)
                {
                    p.Remove();
                }
                foreach (Transform hero in Singleton<CardManagement>.Instance.heroes)
                {
                    p = hero.GetComponent<UIPulse>();
                    if (p != null)
                    {
                        p.Remove();
                    }
                }

                // Sent twice in a row, so two "Back" events reach the CardManagement StateMachine.
                Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");
                Singleton<CardManagement>.Instance.GetComponent<StateMachine>().SendEvent("Back");

                // Quest collection is activated only when QuestUI exists and ShouldForceCollection
                // returns true.
                if (Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.ShouldForceCollection())
                {
                    Singleton<QuestUI>.Instance.GetComponent<StateMachine>().SendEvent("Activate");
                }
			}
		}
    }
}
