/*
 * Onboarding step that introduces card management through three narrated message boxes, each tied
 * to a state machine state. Update holds the DeckSizeIncrease state until the progress events
 * display is gone, then sends CardManagementMessage; that box opens card management on OK. The
 * CardManagement state explains the screen. The BoughtPack box completes and destroys the step
 * from its OK callback, so the step stays alive until the player taps it.
 */
using UnityEngine;

namespace Onboarding
{
    public class CardManagementIntro : OnboardingStep
    {
        public override bool SendEvent(string e)
        {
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

            // Polled each frame so that the message waits for any progress display to close; once
            // the state changes, this check no longer matches.
            if( SM.CurrentState == "DeckSizeIncrease" )
            {
                if( !ProgressEvents.Instance.IsShowing() )
                {
                    SM.SendEvent( "CardManagementMessage" );
                }
            }
        }

        public override void OnStateMachineStateChange(StateMachine.StateChange change)
        {
            base.OnStateMachineStateChange(change);
            
            if (change.To == "CardManagementMessage")
            {
                MessageBoxManager.Instance.Enqueue( 
                    "Now that your deck size has increased, let’s check out your cards and get you some new ones!", 
                    true,   //Narrate
                    new System.Collections.Generic.List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonDataAction(
                            "OK",
                            delegate(MessageBox.ButtonData x) 
                            {
                                CardManagement.Instance.Open();
                            },
                            MessageBox.ButtonData.ButtonType.Generic
                        ),
                    }
                );
            }
            else if (change.To == "CardManagement")
            {
                // The OK action is empty, so this box only needs dismissing.
                MessageBoxManager.Instance.Enqueue(
                    "This is where you can edit your deck and check out your cards to see how they are progressing. " +
                    "Cards earn XP from fighting. When their XP is maxed out, you can use gold or keys to level them up. Remember! " +
                    "Cards don’t continue to earn XP nce they are maxed so be sure to level them up quickly! " +
                    "You can also buy card packs from here. The first one is on us!",
                    true,   //Narrate
                    new System.Collections.Generic.List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonDataAction(
                            "OK",
                            delegate(MessageBox.ButtonData x) 
                            {

                            },
                            MessageBox.ButtonData.ButtonType.Generic
                        ),
                    }
                );
            }
            else if (change.To == "BoughtPack")
            {
                MessageBoxManager.Instance.Enqueue(
                    "Great! Card packs give out random cards. Buy the better packs for a better chance at great cards. " +
                    "Now let’s see what you got. You can swap cards between your deck and your collection by dragging them. Tap ‘EDIT DECK’ to access your collection.",
                    true,   //Narrate
                    new System.Collections.Generic.List<MessageBox.ButtonData>()
                    {
                        new MessageBox.ButtonDataAction(
                            "OK",
                            delegate(MessageBox.ButtonData x) 
                            {
                                CardManagement.Instance.Open();

                                // Completion happens inside the button callback, after card
                                // management has been opened again.
                                OnboardingManager.Instance.CompleteStep(this);
                                Destroy(gameObject);
                            },
                            MessageBox.ButtonData.ButtonType.Generic
                        ),
                    }
                );
            }
        }
    }
}
