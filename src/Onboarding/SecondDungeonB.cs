/*
 * Runs a scripted tutorial battle in one dungeon. It hands out fixed player and enemy decks,
 * blocks perks, and advances its state machine `SM` only through events accepted by `SendEvent`.
 * Each state change in `OnStateMachineStateChange` adjusts the board: it locks or unlocks the
 * second card slot, moves a taunt between enemies, adds a hidden accuracy modifier, and grants
 * `RewardCard`. `CanShowCard`, `CanShowCards` and `NeedsToComplete` read the current state or
 * event name so other systems can ask what is allowed at each point.
 */
using UnityEngine;
using TMPro;
using System.Collections.Generic;

namespace Onboarding
{
    public class SecondDungeonB : OnboardingStep, ICardController, IOverrideDeck, IModifyPlayerCapabilities
    {
        /// <summary>
        /// Decks returned unchanged by the deck overrides below, for the player and for enemy group
        /// 0 and every other group.
        /// </summary>
        public List<GameObject> playerDeck;
        public List<GameObject> enemyDeck;
        public List<GameObject> secondEnemyDeck;

        public Card RewardCard;
        public Dungeon dungeon;
        public GameObject forceMissEffect;
        public GameObject tauntPrefab;

        /// <summary>
        /// The archetype argument is ignored, so every hero gets the same deck during this step.
        /// </summary>
        public List<GameObject> GetPlayerDeck(Archetype a)
        {
            return playerDeck;
        }

        /// <summary>
        /// Index 0 gets `enemyDeck`; every other index, including negative ones, gets
        /// `secondEnemyDeck`.
        /// </summary>
        public List<GameObject> GetEnemyDeck(int i)
        {
            if (i == 0)
                return enemyDeck;
            else
                return secondEnemyDeck;
        }

        public bool CanPerk()
        {
            return false;
        }

        public override bool SendEvent(string e)
        {
            // This runs before the dungeon check below, so the two buttons are disabled on "Map"
            // even when the event is then rejected.
            if(e == "Map")
            {
                DisableButton(FrontEnd.Instance.mailBoxSideButton);
                DisableButton(FrontEnd.Instance.cardManagementButton);
            }

            // Rejects events only when a dungeon is running, `dungeon` is set, and their Ids
            // differ; if any of the three is missing, the check is skipped.
            if (DungeonFlow.Instance && DungeonFlow.Instance.Dungeon && dungeon && DungeonFlow.Instance.Dungeon.Id != dungeon.Id)
                return false;

            // The return value tells the caller whether this step consumed the event.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);
                return true;
            }
            return false;
        }

        public bool CanShowCard (int i)
        {
            // In these four states only the card at index 1 is shown; for example, CanShowCard(0)
            // is false in "Intro" but true in "WaitForBattleOver".
            if (SM.CurrentState == "DragFirstCard" || SM.CurrentState == "WaitForFirstCard" || SM.CurrentState == "Intro" || SM.CurrentState == "EnemyMissed")
                return i == 1;

            return true;
        }

        public bool CanShowCards()
        {
            if (SM.CurrentState == "PreIntro")
                return false;

            return true;
        }

        protected override void Update()
        {
            // This is checked every frame while in "Intro", so the message waits until the game
            // manager reports that cards can be shown and no UI element is present.
            if(SM.CurrentState == "Intro" && UIElementInstance == null && Game.Instance.GameManager.ShouldShowCards())
            {
                CreateNextMessageUI(null);
            }

            base.Update();
        }

        /// <summary>
        /// Completion callback for the "PreIntro" conversation; it moves the state machine on with
        /// "OK".
        /// </summary>
        private void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        /// <summary>
        /// Completion callback for the "Outro" conversation; it deactivates the dungeon completion
        /// screen's state machine before sending "FrontEnd" to this step.
        /// </summary>
        private void BackToFrontEnd()
        {
            DungeonCompletion.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
            SM.SendEvent("FrontEnd");
        }

        /// <summary>
        /// Adds or removes a pulse, scaled up to 1.5, on the speed display of the first enemy in
        /// enemy group 0.
        /// </summary>
        private void PulseNumbers(bool active)
        {
            if (active)
            {
                Combatant enemy = Game.Instance.GetEnemies(0)[0];
                if (enemy)
                {
                    UIPulse pulse = enemy.UI.Speed.gameObject.AddComponent<UIPulse>();
                    pulse.MaxScale = 1.5f;
                }
            }
            else
            {
                Combatant enemy = Game.Instance.GetEnemies(0)[0];
                if (enemy)
                {
                    UIPulse pulse = enemy.UI.Speed.gameObject.GetComponent<UIPulse>();
                    if (pulse)
                        pulse.Remove();
                }
            }
        }

        protected override void LateUpdate()
        {
            base.LateUpdate();
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "PreIntro")
            {
                CreateNextConversation(OnClickOk, null);
            }
            else if (change.To == "Intro")
            {
                // `i` counts every slot, including empty ones, so only the slot at position 1 is
                // targeted. Its drag is blocked, its perk is forced on, and its first status icon
                // pulses.
                CombatantCardUI cardUI = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (cardUI)
                {
                    int i = 0;
                    foreach (CombatantCardUI.CardSlot slot in cardUI.CardSlots)
                    {
                        if (slot.CardUI && slot.CardUI.Card && i == 1)
                        {
                            slot.CardUI.DisableDrag = true;
                            PerkActivator perk = slot.CardUI.Card.GetComponent<PerkActivator>();
                            if (perk)
                            {
                                perk.ForcePerk();
                            }

                            Transform icon = slot.CardUI.StatusIcons.transform.GetChild(0);
                            icon.gameObject.AddComponent<UIPulse>();
                        }
                        i++;
                    }
                }
            }
            else if (change.To == "DragFirstCard")
            {
                // Undoes the "Intro" setup on slot 1. Drag is allowed again, and the pulse added
                // in "Intro" is removed without a null check, so this state must follow "Intro".
                CreateNextMessageUI(null);

                CombatantCardUI cardUI = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (cardUI)
                {
                    int i = 0;
                    foreach (CombatantCardUI.CardSlot slot in cardUI.CardSlots)
                    {
                        if (slot.CardUI && slot.CardUI.Card && i == 1)
                        {
                            slot.CardUI.DisableDrag = false;

                            Transform icon = slot.CardUI.StatusIcons.transform.GetChild(0);
                            UIPulse pulse = icon.gameObject.GetComponent<UIPulse>();
                            pulse.Remove();
                        }
                        i++;
                    }
                }

                Combatant enemy = Game.Instance.GetEnemies(0)[0];
                if (enemy)
                {
                    // The taunt object is parented to the first enemy before `OnEffectAdded` is
                    // called; the same order is used for every effect in this method.
                    GameObject effect = Instantiate<GameObject>(tauntPrefab);
                    effect.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(effect);
                }
            }
            else if (change.To == "WaitForFirstCard")
            {
                // Clears the message and any speed pulses, then re-enables every card in the
                // player's slots.
                PulseNumbers(false);
                DestroyUIElement();

                CombatantCardUI cardUI = DungeonFlow.Instance.PlayerTeam.GetFirstActiveMember().Combatant.CardUI;
                if (cardUI)
                {
                    foreach (CombatantCardUI.CardSlot slot in cardUI.CardSlots)
                    {
                        if (slot.CardUI && slot.CardUI.Card)
                        {
                            slot.CardUI.Card.Disabled = false;

                            UIPulse pulse = slot.CardUI.SpeedText.gameObject.GetComponent<UIPulse>();
                            if (pulse)
                                pulse.Remove();
                        }
                    }
                }

                Combatant enemy = Game.Instance.GetEnemies(0)[0];
                if (enemy)
                {
                    // The accuracy modifier is computed for level 0 and marked hidden before it is
                    // attached to the first enemy.
                    GameObject effect = Instantiate<GameObject>(forceMissEffect);

                    AccuracyModifier effect2 = effect.GetComponent<AccuracyModifier>();
                    effect2.ComputeLevelValues(0);
                    effect2.Hidden = true;

                    effect.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(effect);
                }
            }
            else if (change.To == "EnemyMissed")
            {
                Combatant enemy = Game.Instance.GetEnemies(0)[0];
                if (enemy)
                {
                    // Takes the taunt off the first enemy and gives a new one to the second.
                    // `OnEffectRemoved` is called before the object is destroyed, and
                    // `GetEnemies(0)[1]` requires group 0 to hold at least two enemies.
                    List<Taunt> taunts = enemy.GetActiveEffectsOfType<Taunt>(false);
                    if (taunts.Count > 0)
                    {
                        enemy.OnEffectRemoved(taunts[0]);
                        Destroy(taunts[0].gameObject);
                    }
                }

                enemy = Game.Instance.GetEnemies(0)[1];
                if (enemy)
                {
                    GameObject effect = Instantiate<GameObject>(tauntPrefab);
                    effect.transform.parent = enemy.transform;
                    enemy.OnEffectAdded(effect);
                }

                CreateNextMessageUI(null);
            }
            else if (change.To == "WaitForBattleOver")
            {
                // Only reaching this state through "GiveDungeonRewards" completes the step and
                // queues `RewardCard` under "dungeon"; any other trigger just clears the UI.
                if (change.EventTrigger == "GiveDungeonRewards")
                {
                    Singleton<OnboardingManager>.Instance.CompleteStep(this, null);
                    Singleton<ReceivedRewardsManager>.Instance.AddCardReward("dungeon", RewardCard);
                }

                DestroyUIElement();
            }
            else if (change.To == "Outro")
            {
                CreateNextConversation(BackToFrontEnd, null);
                // Hides the completion screen's tap-to-continue prompt so the conversation
                // callback is the way out.
                Game.Instance.completionUI.tapToContinue.SetActive(false);
            }
            else if(change.To == "Finished")
            {
                Destroy(this.gameObject);
            }
        }

        public override bool NeedsToComplete(string e)
        {
            // "ShowBattleProgress" returns true only while a UI element exists; otherwise it falls
            // through the other checks and returns false.
            if(e == "ShowBattleProgress")
            {
                if (UIElementInstance)
                    return true;
            }
            if (e == "ShuffleCards")
            {
                return true;
            }   
            else if (e == "FixEnemyCardOrder")
            {
                return true;
            }   
            else if (e == "ShowWeaknesses")
            {
                return true;
            }
            else if (e == "AllowQuitDungeon")
            {
                return true;
            }
            return false;
        }
    }
}
