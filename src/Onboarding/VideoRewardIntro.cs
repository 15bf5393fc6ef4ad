/*
 * Onboarding modal that, on entering Active, clones the front end's more-loot button into its own
 * message UI, makes the clone pulse, and sends "OK" when it is clicked. It also pauses the battle
 * button's pulse. Events reach the base step only after the player has completed the required
 * dungeon. OnDestroy removes the pulse from the original loot button and re-enables the battle
 * pulse.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Onboarding
{
    public class VideoRewardIntro : OnboardingModal
    {
        public Dungeon requiredCompletedDungeon;

        public override void OnStateMachineStateChange( StateMachine.StateChange change )
        {
            base.OnStateMachineStateChange(change);

            if (change.To == "Active" && Singleton<FrontEnd>.Instance != null && OnboardingMessageUIInstance)
            {
                var moreLootButton = UnityEngine.Object.Instantiate( Singleton<FrontEnd>.Instance.dungeonsUI.moreLootButton.gameObject );
                moreLootButton.SetActive( true );
                // Passing false keeps the clone's local layout values under the message UI.
                moreLootButton.transform.SetParent( OnboardingMessageUIInstance.transform, false );

                // A pulse is added only when the clone lacks one, so it never gets two.
                if (moreLootButton.GetComponent<UIPulse>() == null)
                {
                    moreLootButton.AddComponent<UIPulse>();
                }

                Button button = moreLootButton.GetComponent<Button>();
                if (button)
                {
                    button.onClick.AddListener( () => { SM.SendEvent("OK"); } );
                }

                UIPulse battlePulse = Singleton<FrontEnd>.Instance.dungeonsUI.battleButton.GetComponent<UIPulse>();
                if (battlePulse != null)
                {
                    battlePulse.enabled = false;
                }
            }
        }

        public override bool SendEvent( string e )
        {
            // Until the required dungeon is done, every event is dropped and false is returned.
            if (Singleton<Session>.Instance.Player.HasCompletedDungeon( requiredCompletedDungeon ))
            {
                return base.SendEvent(e);
            }
            return false;
        }

        public override bool NeedsToComplete( string e )
        {
            // This returns true only for this event while the step is still Inactive.
            if (e == "UnlockMoreLootButton" && (GetComponent<StateMachine>()).CurrentState == "Inactive")
            {
                return true;
            }

            return false;
        }

        void OnDestroy()
        {
            var frontEnd = Singleton<FrontEnd>.Instance;
            if (frontEnd != null)
            {
                if (frontEnd.dungeonsUI != null && frontEnd.dungeonsUI.moreLootButton != null)
                {
                    // This targets the original button's pulse, not the clone's.
                    UIPulse lootPulse = frontEnd.dungeonsUI.moreLootButton.GetComponent<UIPulse>();
                    if (lootPulse != null)
                    {
                        UnityEngine.Object.Destroy( lootPulse );
                    }
                }

                if (frontEnd.dungeonsUI != null && frontEnd.dungeonsUI.battleButton != null)
                {
                    UIPulse battlePulse = frontEnd.dungeonsUI.battleButton.GetComponent<UIPulse>();
                    if (battlePulse != null)
                    {
                        battlePulse.enabled = true;
                    }
                }
            }
        }
    }
}
