/*
 * Onboarding step whose SendEvent refuses every event by returning false.
 */
using UnityEngine;

namespace Onboarding
{
    public class CardUpgradeWarnings : OnboardingStep
    {
        public override bool SendEvent(string e)
        {
            return false;
        }
    }
}
