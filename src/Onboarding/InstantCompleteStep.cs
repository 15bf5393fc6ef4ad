using UnityEngine;

//We instant complete so we dont take up the tutorial state machines processing time
namespace Onboarding
{
	/// <summary>
	/// Completes and removes itself on its first Start, so it never handles events.
	/// </summary>
	public class InstantCompleteStep : OnboardingStep
	{
		void Start()
		{
			OnboardingManager.Instance.CompleteStep(this);
			Destroy(this.gameObject);
		}

		public override bool SendEvent(string e)
		{
			return false;
		}
	}
}
