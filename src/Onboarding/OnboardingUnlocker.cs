/*
 * Names a step to unlock, and when to do so; Add unlocks it and then removes this component.
 */
using UnityEngine;

namespace Onboarding
{
	[AdvancedInspector.AdvancedInspector(InspectDefaultItems = true)]
	public class OnboardingUnlocker : MonoBehaviour 
	{
		public enum EWhenUnlocked
		{
			DungeonBegin,
			DungeonBeaten
		}

		public EWhenUnlocked When;
		public OnboardingStep Step;
		
		public OnboardingUnlocker()
		{
		}

		public void Add()
		{
			// Unlocks by the step's GameObject name.
			Singleton<OnboardingManager>.Instance.UnlockStep(Step.name);
			Object.Destroy(this);
		}
	}
}
