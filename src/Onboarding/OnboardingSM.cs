namespace Onboarding
{
	/// <summary>
	/// State and event names shared by the onboarding steps' state machines.
	/// </summary>
	public static class OnboardingSM
	{
		public const string StateInactive = "Inactive";
		public const string StateIntro = "Intro";
		public const string StateOutro = "Outro";
		public const string StateFinished = "Finished";

		public const string EventFinished = "Finished";
		public const string EventOK = "OK";
	}

	/// <summary>
	/// State names of the UpgradeCard step's state machine.
	/// </summary>
	public static class UpgradeCardSM
	{
		public const string StateCardManagement = "CardManagement";
		public const string StateGetFeeders = "GetFeeders";
		public const string StateCardManagementIntro = "CardManagementIntro";
	}

	/// <summary>
	/// State and event names of the UpgradeCardBree step's state machine.
	/// </summary>
	public static class UpgradeCardBreeSM
	{
		public const string EventOpenCardManagement = "OpenCardManagement";
		public const string StateCardManagement = "CardManagement";
	}
}
