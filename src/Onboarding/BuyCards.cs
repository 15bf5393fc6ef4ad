/*
 * Abstract base for the card-buying onboarding steps. It converts the shop pack, card lists, quest
 * and gem-step event name between live references and an id-based config. GetConfig writes ids out
 * and LoadConfig resolves them back, so both must agree on the fields of BuyCardsConfig.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Onboarding
{
	public abstract class BuyCards : OnboardingStep
	{
		protected class BuyCardsConfig : OnboardingStepConfig
		{
			public List<string> cardsInPack = new List<string>();
			public List<string> feederCardsInPack = new List<string>();
			public string giveGemsStep;
			public string pack;

			public string buyCardsQuestId;
		}

		public List<Card> cardsInPack;
		public List<FeederCard> feederCardsInPack;
		/// <summary>
		/// Event name that subclasses forward to OnboardingManager when the pack is bought.
		/// </summary>
		public string giveGemsStep;
		public BaseShopPack pack;
		public Quest buyCardsQuest;
				
		protected BuyCards ()
		{
		}

		public override void GetConfig( ref ConfigBase configBase )
		{
			configBase = new BuyCardsConfig();
			base.GetConfig( ref configBase );
			
			BuyCardsConfig config = (configBase as BuyCardsConfig);
			
			foreach( Card currentCard in cardsInPack )
			{
				config.cardsInPack.Add( currentCard.Id );
			}
			foreach( FeederCard currentCard in feederCardsInPack )
			{
				config.feederCardsInPack.Add( currentCard.Id );
			}

			config.giveGemsStep = giveGemsStep;
		
			// A missing pack is stored as an empty id rather than null.
			config.pack = (pack == null) ? "" : pack.Id;
			
			// An unassigned quest leaves buyCardsQuestId null, which LoadConfig treats like an
			// empty id.
			if ( buyCardsQuest )
			{
				config.buyCardsQuestId = buyCardsQuest.Id;
			}
			
		}
		
		public override void LoadConfig( object configBase )
		{
			base.LoadConfig( configBase );
			
			BuyCardsConfig config = (configBase as BuyCardsConfig);
			
			cardsInPack = ConfigBase.Load<Card>( config.cardsInPack );
			feederCardsInPack = ConfigBase.Load<FeederCard>( config.feederCardsInPack );
			giveGemsStep = config.giveGemsStep;

			pack = Singleton<ConfigResourceManager>.Instance.GetResource<BaseShopPack>(config.pack);

			// With a null or empty id, buyCardsQuest is left untouched and keeps whatever value it
			// held.
			if( config.buyCardsQuestId != "" && config.buyCardsQuestId != null )
			{
				buyCardsQuest = ConfigBase.Load<Quest>( config.buyCardsQuestId );
			}
		}
		
		public override void ApplyConfigPatches()
		{
			if( Singleton<ConfigPatchManager>.Instance != null )
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BuyCardsConfig>(this, false);
			}
		}
	}
}
