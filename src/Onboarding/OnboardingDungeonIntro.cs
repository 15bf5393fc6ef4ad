/*
 * Shows a conversation when a configured dungeon sequence is opened. The sequence is stored in
 * config as its id and reloaded through ConfigBase.Load. SendEvent rejects every event, so the
 * step advances only through OnOpenDungeonSequence. That method matches the sequence by Id and
 * shows the next conversation, whose OK completes the step.
 */
using UnityEngine;

namespace Onboarding
{
	public class OnboardingDungeonIntro : OnboardingStep
	{
		protected class OnboardingDungeonIntroConfig : OnboardingStepConfig
		{
			public string dungeonSequence;
		}

		public DungeonSequence dungeonSequence;

		public OnboardingDungeonIntro() {}

		public override void GetConfig(ref ConfigBase o)
		{
			o = new OnboardingDungeonIntroConfig();
			base.GetConfig(ref o);
			OnboardingDungeonIntroConfig obj = o as OnboardingDungeonIntroConfig;
			obj.dungeonSequence = dungeonSequence.Id;
		}

		public override void LoadConfig(object o)
		{
			base.LoadConfig(o);
			OnboardingDungeonIntroConfig obj = o as OnboardingDungeonIntroConfig;
			dungeonSequence = ConfigBase.Load<DungeonSequence>(obj.dungeonSequence);
		}

		public override void ApplyConfigPatches()
		{
			if (Singleton<ConfigPatchManager>.Instance != null)
			{
				Singleton<ConfigPatchManager>.Instance.ApplyConfigPatches<OnboardingDungeonIntroConfig>(this, false);
			}
		}

		public override bool SendEvent(string e)
		{
			return false;
		}

		public void OnOpenDungeonSequence(DungeonSequence ds)
		{
			// Sequences are compared by Id rather than by reference, so a separately loaded
			// instance of the same sequence still matches.
			if (ds.Id == dungeonSequence.Id)
			{
				CreateNextConversation(OnClickedOk, null);
			}
		}
		
		public void OnClickedOk()
		{
			// Completion happens directly here rather than through a "Finished" state, and the
			// game object is destroyed right after.
			Singleton<OnboardingManager>.Instance.CompleteStep(this);
			Object.Destroy(gameObject);
		}
	}
}
