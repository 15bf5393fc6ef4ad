/*
 * Onboarding step tied to a serialized prologue chapter that ends once the player's current
 * chapter is any other chapter. It ends either on a "Map" event or when its state machine reaches
 * "Finished". Both paths report to OnboardingManager and destroy the step's GameObject, and only
 * the Finished path may first ask for a rating prompt.
 */
using UnityEngine;
using UnityEngine.UI;
using Prime31;

namespace Onboarding
{
	public class BreeToKnollsWood : OnboardingStep, IDisableMapItems
	{
		protected class BreeToKnollsWoodConfig : OnboardingStepConfig
		{
			public string prologueChapterId;
		}

		public Chapter prologueChapter;

		public BreeToKnollsWood ()
		{
		}

		public override void GetConfig(ref ConfigBase configBase)
		{
			// Created before the base call so the shared fields go into this object;
			// prologueChapter must be assigned, as its Id is read directly.
			configBase = new BreeToKnollsWoodConfig();
			base.GetConfig(ref configBase);
			
			BreeToKnollsWoodConfig config = (configBase as BreeToKnollsWoodConfig);
			config.prologueChapterId = prologueChapter.Id;
		}
		
		public override void LoadConfig(object configBase)
		{
			base.LoadConfig(configBase);

			BreeToKnollsWoodConfig config = (configBase as BreeToKnollsWoodConfig);
			prologueChapter = ConfigBase.Load<Chapter>(config.prologueChapterId);
		}
		
		public override void ApplyConfigPatches()
		{
			if( Singleton<ConfigPatchManager>.Instance != null )
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<BreeToKnollsWoodConfig>(this, false);
			}
		}

		#region interface IDisableMapItems

		public bool IsDisabled( FrontEnd.MapLocation location )
		{
			return false;
		}

		#endregion

		public override bool SendEvent( string e )
		{
			// Example: if the current chapter has an Id other than prologueChapter's, the step
			// completes here. Evaluation still falls through to the checks below, since Unity's
			// Destroy takes effect at frame end.
			if (e == "Map" && Singleton<QuestManager>.Instance.CurrentChapter && (Singleton<QuestManager>.Instance.CurrentChapter.Id != prologueChapter.Id)) {
				Singleton<OnboardingManager>.Instance.CompleteStep (this, null);
				Destroy (this.gameObject);
			}

			// Any active state consumes AllowRatingPrompt even without a matching transition.
			if ( SM.CurrentState != "Inactive" && e == "AllowRatingPrompt") {
				return true;
			}
			
			if( SM.HasTransition( e ) )
			{
				SM.SendEvent( e );
				return true;
			}
			
			return false;
		}

		// -----------------------------------------------------------------------------------------
		// UI Event Handlers
		// -----------------------------------------------------------------------------------------

		public void OnClickOk()
		{
			SM.SendEvent( "OK" );
		}

		protected override void Update()
		{
			base.Update();
		}

		public override void OnStateMachineStateChange( StateMachine.StateChange change )
		{
			base.OnStateMachineStateChange( change );

			if (change.To == "Finished") {
				if(Singleton<QuestManager>.Instance.CurrentChapter && (Singleton<QuestManager>.Instance.CurrentChapter.Id != prologueChapter.Id)) {
					Singleton<OnboardingManager>.Instance.ImmediatePromptForRatingIfAppropriate();
				}
				Singleton<OnboardingManager>.Instance.CompleteStep (this, null);
				Destroy (this.gameObject);
			}
		}

		public override bool NeedsToComplete( string e )
		{
			return false;
		}
	}
}
