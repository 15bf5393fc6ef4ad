/*
 * Onboarding step that leads the player from the map into the card shop to buy one configured
 * pack. While Inactive, Update waits until the quest UI is idle, CardUpgrade has been completed
 * and the buy-cards quest is active, then sends ObjectiveOpenCardShop. Intro disables the other
 * side buttons and pulses the card shop button. CardShop re-enables them, hides shop navigation
 * and limits the pack list to the target pack, and BoughtPack and Finished close out as in the
 * other buy-cards steps. NeedsToComplete answers event-name queries according to the current
 * state.
 */
using UnityEngine;
using UnityEngine.UI;
using Prime31;

namespace Onboarding
{
	public class BuyCardsMonty : BuyCards
	{
		public BuyCardsMonty()
		{
		}
		
		public override bool SendEvent( string e )
		{
			if( e == "Map" )
			{
				// On the map, the card shop side button and every currency button are made
				// unusable and the currency plus icons are hidden.
				DisableButton( Singleton<FrontEnd>.Instance.cardShopSideButton );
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
		
		public override void OnStateMachineStateChange( StateMachine.StateChange change )
		{
			base.OnStateMachineStateChange( change );

			if( change.To == "Intro" )
			{
				CreateNextMessageUI( null );

				DisableButton( Singleton<FrontEnd>.Instance.missionsSideButton );
				DisableButton( Singleton<FrontEnd>.Instance.heroesSideButton );
				DisableButton( Singleton<FrontEnd>.Instance.cardManagementButton );
				DisableButton( Singleton<FrontEnd>.Instance.mailBoxSideButton );
				// The card shop button is the only side button left enabled, and it is pulsed
				// during Intro.
				EnableButton( Singleton<FrontEnd>.Instance.cardShopSideButton );
				AddPulse( Singleton<FrontEnd>.Instance.cardShopSideButton );
			}
			else if( change.To == "CardShop" )
			{
				RemovePulse( Singleton<FrontEnd>.Instance.cardShopSideButton );
				EnableButton( Singleton<FrontEnd>.Instance.missionsSideButton );
				EnableButton( Singleton<FrontEnd>.Instance.heroesSideButton );
				EnableButton( Singleton<FrontEnd>.Instance.cardManagementButton );
				EnableButton( Singleton<FrontEnd>.Instance.mailBoxSideButton );
				
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive( false );
				Singleton<ShopUI>.Instance.dimmerButton.interactable = false;

				Singleton<ShopUI>.Instance.cardPacksButton.gameObject.SetActive( false );
				DisableButton( Singleton<ShopUI>.Instance.cardPacksButton.gameObject );
				DisableButton( Singleton<ShopUI>.Instance.gemOffersButton.gameObject );
				Singleton<ShopUI>.Instance.gemOffersButton.gameObject.SetActive( false );
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = true;
				Singleton<ShopUI>.Instance.materialsButton.gameObject.SetActive( false );

				DestroyUIElement();
				CreateNextMessageUI( null );

				// Unlike the per-frame loops in the sibling steps, this runs once on entering
				// CardShop. Every child of itemsList is expected to carry a ShopPackButton, since
				// none is skipped.
				foreach( Transform child in Singleton<ShopUI>.Instance.itemsList.transform )
				{
					if( child.GetComponent<ShopPackButton>().Pack.Id != pack.Id )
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
			else if( change.To == "BoughtPack" )
			{
				Singleton<OnboardingManager>.Instance.SendEvent( giveGemsStep );
				Singleton<OnboardingManager>.Instance.CompleteStep( this, null );
				DestroyUIElement();
			}
			else if( change.To == "PackOpened" )
			{
				// GetComponentInChildren returns the first CardButton or null, and the pulse is
				// added only if none is already present.
				CardButton defaultCoin = Singleton<CardOpeningUI>.Instance.CardLayout.GetComponentInChildren<CardButton>();
				if( defaultCoin )
				{
					UIPulse pulse = defaultCoin.gameObject.GetComponent<UIPulse>();
					if( pulse == null )
					{
						defaultCoin.gameObject.AddComponent<UIPulse>();
					}
				}

				CreateNextMessageUI( null );
			}
			if( change.To == "Finished" )
			{
				Singleton<ShopUI>.Instance.cardPacksButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.DisableSpecialOffersButton = false;
				Singleton<ShopUI>.Instance.gemOffersButton.gameObject.SetActive( true );
				Singleton<ShopUI>.Instance.materialsButton.gameObject.SetActive( true );

				Singleton<ShopUI>.Instance.dimmerButton.interactable = true;
				Singleton<ShopUI>.Instance.backButton.gameObject.SetActive( true );
				DestroyUIElement();

				Destroy( this.gameObject );

				Singleton<Shop>.Instance.GetComponent<StateMachine>().SendEvent( "Close" );
			}
		}
		
		public override bool NeedsToComplete( string e )
		{
			// InteractWithMap requires completion in any state except Inactive.
			if( SM.CurrentState != "Inactive" && e == "InteractWithMap")
			{
				return true;
			}
			// Example: Inactive, with CardUpgrade completed and buyCardsQuest among the active
			// quests, gives true; Inactive with no such quest falls through to false.
			// buyCardsQuest must be set for the Id lookup.
			if( e == "ForceQuestCollection" )
			{
				if( SM.CurrentState != "Inactive" )
				{
					return true;
				}
				if( Singleton<OnboardingManager>.Instance.HasCompleted("CardUpgrade") )
				{
					Quest thisquest = Singleton<QuestManager>.Instance.ActiveQuests.Find( x => x.Id == buyCardsQuest.Id );
					if ( thisquest )
					{
						return true;
					}
				}
			}
			if( e == "PayForPacks" )
			{
				if( SM.CurrentState == "Intro" || SM.CurrentState == "CardShop" )
				{
					return true;
				}
			}
			// ShopCanOpen is answered false only in Intro and CardShop and true in every other
			// state.
			if( e == "ShopCanOpen" )
			{
				if( SM.CurrentState == "Intro" || SM.CurrentState == "CardShop" )
				{
					return false;
				}
				return true;
			}
			if( e == "ShopUnlocked" )
			{
				return true;
			}
			
			return false;
		}

		protected override void Update()
		{
			base.Update();

			if( SM.CurrentState == "Inactive" )
			{
				if( Singleton<QuestUI>.Instance && Singleton<QuestUI>.Instance.GetComponent<StateMachine>().CurrentState == "Inactive" )
				{
					if( Singleton<OnboardingManager>.Instance.HasCompleted("CardUpgrade") )
					{
						// While these conditions hold the event is sent every frame; it stops once
						// the state machine leaves Inactive.
						Quest thisquest = Singleton<QuestManager>.Instance.ActiveQuests.Find( x => x.Id == buyCardsQuest.Id );
						if ( thisquest )
						{
							SM.SendEvent( "ObjectiveOpenCardShop" );
						}
					}
				}
			}
		}
	}
}
