/// <summary>
/// Onboarding gate names, as queried through OnboardingManager.HasCompleted and sent as events.
/// </summary>
public static class Constants
{
	public const string kOnboarding_ShopUnlocked = "ShopUnlocked";
	public const string kOnboarding_CardUpgrade = "CardUpgrade";
	public const string kOnboarding_CardUpgradeBree = "CardUpgradeBree";
	public const string kOnboarding_ForceQuestCollection = "ForceQuestCollection";
}
