namespace AppConstants
{
	/// <summary>
	/// The savegame keys that hold the session's dates.
	/// </summary>
	public static class Globals
	{
		public const string SESSION_DATE_KEY = "SessionDate";
		public const string RESET_SESSION_DATE_KEY = "ResetSessionDate";
	}

	/// <summary>
	/// The log categories of the session code.
	/// </summary>
	public static class Logs
	{
		public const APPDebug.Category SESSION = APPDebug.Category.Shop;
	}
}
