// Stand-in for UnityEngine.Screen, SleepTimeout, QualitySettings and Caching (Unity engine): values held, nothing applied.
namespace UnityEngine
{
	public static class Screen
	{
		/// <summary>The screen size in pixels: a landscape 1920x1080 until SetResolution.</summary>
		public static int width { get; private set; } = 1920;
		public static int height { get; private set; } = 1080;
		public static float dpi { get { return 326f; } }
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
		public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class QualitySettings
	{
		static int level;
		public static string[] names { get; } = { "Fastest", "Fast", "Simple", "Good", "Beautiful", "Fantastic" };
		public static int GetQualityLevel() { return level; }
		public static void SetQualityLevel(int index) { SetQualityLevel(index, true); }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = Mathf.Clamp(index, 0, names.Length - 1); }
	}

	public static class Caching
	{
		public static int expirationDelay { get; set; } = 150 * 24 * 60 * 60;
		/// <summary>There is no cache: cleaning it succeeds.</summary>
		public static bool CleanCache() { return true; }
	}
}
