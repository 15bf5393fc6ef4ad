/*
 * Variant of the card-buying step with no reveal tracking: events are passed straight to the state
 * machine when a transition exists. In CardShop, Update disables every pack entry except the
 * configured pack each frame and pulses the matching one. Entering CardShop hides the shop's
 * navigation. BoughtPack fires the giveGemsStep event and completes the step, and Finished
 * restores the shop UI, destroys the step and sends Close to the shop's state machine.
 */
using UnityEngine;
using UnityEngine.UI;
using Prime31;

namespace Onboarding
{
	public class BuyCardsBrom : BuyCards
	{

		public BuyCardsBrom()
		{
		}

		public override bool SendEvent( string e )
		{
			// Returns false for any event the current state has no transition for.
			if( SM.HasTransition( e ) )
			{
				SM.SendEvent( e );
				return true;
			}

			return false;
		}

		public override bool AllowUIDuringShop
		{
			get { return SM.CurrentState == "CardShop" || SM.CurrentState == "PackOpened"; }
		}

		protected override void Update()
		{
			base.Update();

			if( SM.CurrentState == "CardShop" )
			{
				// Repeated every frame while in CardShop; entries lacking a ShopPackButton are
				// skipped.
				foreach( Transform child in Singleton<ShopUI>.Instance.itemsList.transform )
				{
					ShopPackButton shopItemButton = child.GetComponent<ShopPackButton>();
					if( shopItemButton )
					{
						if( shopItemButton.Pack.Id != pack.Id )
						{
							DisableButton( child.gameObject );
						}
						else
						{
							// Get the last child and pulse that
							Transform button = child.GetChild( child.childCount - 1 );

							AddPulse( button.gameObject );
						}
					}
				}
			}
		}

		public override void OnStateMachineStateChange( StateMachine.StateChange change )
		{
			base.OnStateMachineStateChange( change );

			if( change.To == "CardShop" )
			{
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive( false );
				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;
				
				Singleton<ShopUI>.Instance.cardPacksButton.gameObject.SetActive( false );
				Singleton<ShopUI>.Instance.gemOffersButton.gameObject.SetActive( false );
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = true;
				Singleton<ShopUI>.Instance.materialsButton.gameObject.SetActive( false );

				DestroyUIElement();
				CreateNextMessageUI( null );
			}
			else if( change.To == "BoughtPack" )
			{
				// The gem step is notified before this step reports completion.
				Singleton<OnboardingManager>.Instance.SendEvent( giveGemsStep );
				Singleton<OnboardingManager>.Instance.CompleteStep( this, null );
				DestroyUIElement();
			}
			else if( change.To == "PackOpened" )
			{				
			}
			else if( change.To == "Finished"  )
			{
				Singleton<ShopUI>.Instance.cardPacksButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = false;
				Singleton<ShopUI>.Instance.gemOffersButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.materialsButton.gameObject.SetActive( true );

				Singleton<ShopUI>.Instance.dimmerButton.interactable = true;
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive( true );
				DestroyUIElement();

				Destroy( this.gameObject );

				// Unity defers Destroy to frame end, so this Close event is still sent.
				Singleton<Shop>.Instance.GetComponent<StateMachine>().SendEvent( "Close" );
			}
		}

		public override bool NeedsToComplete( string e )
		{
			if( e == "PayForPacks" )
			{
				return true;
			}

			return false;
		}
	}
}
