/*
 * Guides the player through buying one specific pack and then turning over the cards it yields. A
 * "Map" event locks the header currency buttons. Entering CardShop hides the shop's navigation
 * buttons, and while in that state each frame disables every other pack entry and pulses the
 * target one. Entering PackOpened captures the revealed CardButtons; Update pulses the first once
 * it is face up, and when all are face up it shows the next message once. BoughtPack fires
 * giveGemsStep and completes the step, and Finished restores the shop UI, destroys the step and
 * closes the shop.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Prime31;
using System.Linq;

namespace Onboarding
{
	public class BuyCardsBree : BuyCards
	{
		FeederCardButton FeederCardToReveal;
		/// <summary>
		/// Filled on entering PackOpened and set to null after the final reveal, so the next
		/// message is created only once.
		/// </summary>
		List<CardButton> ActionCardsToReveal;
		CardButton ActionCardToPulse;

		public BuyCardsBree()
		{
		}

		public override bool SendEvent( string e )
		{
			if( e == "Map" )
			{
				foreach( Button button in Singleton<MapHeaderUI>.Instance.currencyButtons )
				{
					button.interactable = false;
				}
				foreach( Image plus in Singleton<MapHeaderUI>.Instance.currencyPluses )
				{
					plus.gameObject.SetActive( false );
				}
			}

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

			if( SM.CurrentState == "PackOpened" )
			{
				if( FeederCardToReveal )
				{
					if( FeederCardToReveal.FrontCanvas.alpha > 0 )
					{
						UIPulse pulse = FeederCardToReveal.gameObject.GetComponent<UIPulse>();
						if( pulse == null )
						{
							FeederCardToReveal.gameObject.AddComponent<UIPulse>();
						}
					}
				}


				if( ActionCardToPulse )
				{
					if( ActionCardToPulse.IsFaceUp )
					{
						UIPulse pulse = ActionCardToPulse.gameObject.GetComponent<UIPulse>();
						if( pulse == null )
						{
							ActionCardToPulse.gameObject.AddComponent<UIPulse>();
						}
					}

				}

				if( ActionCardsToReveal != null && ActionCardsToReveal.Count > 0 )
				{
					if( ActionCardsToReveal.All( x => x.IsFaceUp ) )
					{
						// Transition to the next step
						CreateNextMessageUI( null );
						FeederCardToReveal = null;
						ActionCardsToReveal = null;
						ActionCardToPulse = null;
					}
				}

			}
			else if( SM.CurrentState == "CardShop" )
			{
				// Runs every frame in this state, so pack entries added after the state began are
				// also covered; children without a ShopPackButton are skipped.
				foreach( Transform child in Singleton<ShopUI>.Instance.itemsList.transform )
				{
					ShopPackButton shopItemButton = child.GetComponent<ShopPackButton>();
					if( shopItemButton )
					{
						// pack must be loaded here, since its Id is read for each entry.
						if( shopItemButton.Pack.Id != pack.Id )
						{
							DisableButton( child.gameObject );
						}
						else
						{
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
				Singleton<OnboardingManager>.Instance.SendEvent( giveGemsStep );
				Singleton<OnboardingManager>.Instance.CompleteStep( this, null );
				DestroyUIElement();
			}
			else if( change.To == "PackOpened" )
			{
				ActionCardsToReveal = Singleton<CardOpeningUI>.Instance.CardLayout.GetComponentsInChildren<CardButton>().ToList();
				// First() throws on an empty list, so the layout needs at least one CardButton
				// when this state is entered.
				ActionCardToPulse = ActionCardsToReveal.First();
			}
			if( change.To == "Finished" )
			{
				Singleton<ShopUI>.Instance.cardPacksButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.gemOffersButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = false;
				Singleton<ShopUI>.Instance.materialsButton.gameObject.SetActive( true );
				
				Singleton<ShopUI>.Instance.dimmerButton.interactable = true;
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive( true );
				DestroyUIElement();

				Destroy( this.gameObject );

				// Runs after Destroy because Unity defers object destruction to the end of the
				// frame.
				Singleton<Shop>.Instance.GetComponent<StateMachine>().SendEvent( "Close" );
			}
		}

		public override bool NeedsToComplete( string e )
		{
			// PayForPacks is reported as requiring completion in every state, unlike
			// BuyCardsMonty, which limits it to Intro and CardShop.
			if( e == "PayForPacks" )
			{
				return true;
			}

			return false;
		}
	}
}
