/*
 * Stages a scripted tutorial fight in which the player uses a limit break, driven by the step's
 * state machine SM. Through IOverrideDeck it hands each player archetype a fixed deck and gives
 * the enemy none. Through ICardController it hides the hand or single cards in certain states.
 * Update polls combat each frame and sends "OK" or "LBReady" when a state's condition is met. Each
 * state entry then changes the scene: it reveals the enemy, tunes ally health and charge, spawns
 * shields, fills the charge, and finally completes and destroys the step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
    public class UseLimitBreak : OnboardingStep, ICardController, IOverrideDeck
    {
        public GameObject bubblePrefab;
        public Archetype breeArchetype;

        public List<Card> montyDeck;
        public List<Card> breeDeck;

        private class UseLimitBreakConfig : OnboardingStepConfig
        {
            public List<string> montyDeck = new List<string>();
            public List<string> breeDeck = new List<string>();
        }

        public override void GetConfig( ref ConfigBase o )
        {
            // o is replaced before base.GetConfig so the base writes its fields into the derived
            // type, and the cast below then yields this same object.
            o = new UseLimitBreakConfig();

            base.GetConfig(ref o);

            UseLimitBreakConfig config = o as UseLimitBreakConfig;
            config.montyDeck = ConfigBase.Save(montyDeck);
            config.breeDeck = ConfigBase.Save(breeDeck);
        }

        public override void LoadConfig( object o )
        {
            base.LoadConfig(o);

            // The cast assumes o is a UseLimitBreakConfig; any other type gives null and the next
            // line throws.
            UseLimitBreakConfig config = o as UseLimitBreakConfig;
            montyDeck = ConfigBase.Load<Card>(config.montyDeck);
            breeDeck = ConfigBase.Load<Card>(config.breeDeck);
        }

        public override void ApplyConfigPatches()
        {
            if (ConfigPatchManager.Instance != null)
            {
                ConfigPatchManager.Instance.ApplyConfigPatches<UseLimitBreakConfig>(this);
            }
        }

        public override bool SendEvent(string e)
        {
            // When the current state has no transition for e, nothing is sent and false tells the
            // caller the event was not consumed.
            if (SM.HasTransition(e))
            {
                SM.SendEvent(e);

                return true;
            }

            return false;
        }

        public List<GameObject> GetEnemyDeck(int i)
        {
            // The enemy gets an empty deck for every index.
            return new List<GameObject>();
        }

        public List<GameObject> GetPlayerDeck(Archetype a)
        {
            List<GameObject> playerDeck = new List<GameObject>();

            // Matching is by Id only, so every archetype other than breeArchetype receives
            // montyDeck.
            if (a.Id == breeArchetype.Id)
            {
                foreach (Card card in breeDeck)
                {
                    playerDeck.Add(card.gameObject);
                }
            }
            else
            {
                foreach (Card card in montyDeck)
                {
                    playerDeck.Add(card.gameObject);
                }
            }

            return playerDeck;
        }

        protected override void Update()
        {
            // The first enemy is hidden again on every PreIntro frame and stays hidden until
            // entering Intro reactivates it.
            if (SM.CurrentState == "PreIntro")
            {
                var enemies = Game.Instance.GetEnemies(0);
                if (enemies.Count > 0)
                {
                    //Enemy
                    enemies[0].Performer.gameObject.SetActive(false);
                }
            }
            else if (SM.CurrentState == "WaitForDragonIdle")
            {
                var enemies = Game.Instance.GetEnemies(0);
                if (enemies.Count > 0)
                {
                    // The state advances only once the enemy's intro action has ended, and the
                    // letterbox is turned off first.
                    if (!enemies[0].Performer.IsPerformingAction())
                    {
                        Singleton<LetterBox>.Instance.TurnOff(false);
                        SM.SendEvent("OK");
                    }
                }
            }
            else if (SM.CurrentState == "CastBubble")
            {
                var allies = Game.Instance.GetAllies(0);
                // "LBReady" is sent only when there is exactly one ally and that ally can play a
                // card.
                if (allies.Count == 1)
                {
                    if (Game.Instance.GameManager.IsCombatantReadyToPlayCard(allies[0], false))
                    {
                        SM.SendEvent("LBReady");
                    }
                }
            }

            base.Update();
        }

        public bool CanShowCards()
        {
            // The hand stays hidden through the intro and limit break states, and at any time the
            // letterbox is not fully off.
            if (SM.CurrentState == "Intro" || SM.CurrentState == "PreIntro" || SM.CurrentState == "WaitForDragonIdle" || SM.CurrentState == "WaitForLB" || SM.CurrentState == "LBOutro")
            {
                return false;
            }

            if (Singleton<LetterBox>.Instance != null && !Singleton<LetterBox>.Instance.IsFullyOff())
            {
                return false;
            }

            return true;
        }

        public bool CanShowCard( int i )
        {
            // In CastLB the hand may show, but every single card reports false.
            if (SM.CurrentState == "CastLB")
            {
                return false;
            }
            
            return true;
        }

        void OnClickOk()
        {
            SM.SendEvent("OK");
        }

        void BackToFrontEnd()
        {
            // The dungeon is marked won and the completion screen deactivated before this step
            // moves to FrontEnd.
            Singleton<DungeonFlow>.Instance.GetComponent<StateMachine>().SendEvent("Win");
            Singleton<DungeonCompletion>.Instance.GetComponent<StateMachine>().SendEvent("Deactivate");
            SM.SendEvent("FrontEnd");
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Intro")
            {
                var m = CreateNextConversation(OnClickOk);
                // The letterbox stays on after this conversation; WaitForDragonIdle is where it is
                // turned off.
                m.LeaveLetterboxed = true;
                var enemies = Game.Instance.GetEnemies(0);
                if (enemies.Count > 0)
                {
                    enemies[0].Performer.gameObject.SetActive(true);
                    enemies[0].Performer.DoIntro();
                }

                var allies = Game.Instance.GetAllies(0);
                foreach (var combatant in allies)
                {
                    if (combatant.Archetype.Id == breeArchetype.Id)
                    {
                        var healthComponent = combatant.GetComponent<HealthComponent>();
                        if (healthComponent)
                        {
                            int shouldbeHealth = 125;
                            // The offset is set so current health plus offset equals 125; for
                            // example, current health 100 gives 25, and current health 140 gives
                            // -15.
                            healthComponent.MaxHealthOffset = shouldbeHealth - healthComponent.CurrentHealth;
                        }
                    }
                    else
                    {
                        var dmgCharge = combatant.LimitBreakCard;
                        if (dmgCharge)
                        {
                            DamageCharge charge = dmgCharge.GetComponent<DamageCharge>();
                            if (charge)
                            {
                                // The multipliers are multiplied, not set, so entering Intro again
                                // compounds them, e.g. 1.2 then 1.44.
                                charge.DamageTakenMultiplier *= 1.2f;
                                charge.ShieldDamageTakenMultiplier *= 0.6f;
                            }
                        }
                    }
                }
            }
            else if (change.To == "CastBubble")
            {
                var allies = Game.Instance.GetAllies(0);
                foreach (var combatant in allies)
                {
                    // Each ally gets its own bubble, and level values are computed before
                    // OnCreated and OnApply run.
                    var bubble = UnityEngine.Object.Instantiate(bubblePrefab);
                    var shield = bubble.GetComponent<Shield>();
                    shield.ComputeLevelValues(0);
                    // Assigning transform.parent keeps the bubble's world position rather than its
                    // local offset.
                    bubble.transform.parent = combatant.transform;
                    shield.OnCreated(combatant, null, null);
                    shield.OnApply(combatant.gameObject);
                    combatant.OnEffectAdded(bubble);
                }
            }
            else if (change.To == "CastLB")
            {
                CreateNextMessageUI();
                var allies = Game.Instance.GetAllies(0);
                // Only the first ally's charge is changed; the other allies are left as they are.
                if (allies.Count > 0 && allies[0].LimitBreakCard)
                {
                    var dmgCharge = allies[0].LimitBreakCard.GetComponent<DamageCharge>();
                    if (dmgCharge)
                    {
                        dmgCharge.Value = 1;
                    }
                }
            }
            else if (change.To == "WaitForLB")
            {
                // This removes the message UI created on entering CastLB.
                DestroyUIElement();
            }
            else if (change.To == "LBOutro")
            {
                GameCamera.SetAdjustForHeight(false);
                var enemies = Game.Instance.GetEnemies(0);
                if (enemies.Count > 0)
                {
                    // The enemy is activated again before the Death trigger, in case it is still
                    // hidden.
                    enemies[0].Performer.gameObject.SetActive(true);
                    enemies[0].Performer.SetTrigger("Death");
                }
                CreateNextConversation(BackToFrontEnd);
            }
            else if (change.To == "Finished")
            {
                DestroyUIElement();
                // The manager is told of completion before the Destroy call, which Unity carries
                // out at the end of the frame.
                Singleton<OnboardingManager>.Instance.CompleteStep(this);
                GameObject.Destroy(gameObject);
            }
        }

        public override bool NeedsToComplete( string e )
        {
            // Only "AllowQuitDungeon" and "AllowPerks" return true; every other event name returns
            // false.
            if (e == "AllowQuitDungeon")
            {
                return true;
            }

            if (e == "AllowPerks")
            {
                return true;
            }

            return false;
        }
    }
}
