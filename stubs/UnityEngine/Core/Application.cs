// Stand-in for UnityEngine.Application, Screen, QualitySettings, SleepTimeout, Caching, SystemLanguage and NetworkReachability
// (Unity engine): a player on a device with a network, nothing shown.
using System;

namespace UnityEngine
{
	public enum SystemLanguage
	{
		Chinese,
		English,
		French,
		German,
		Italian,
		Japanese,
		Korean,
		Portuguese,
		Russian,
		Spanish,
		ChineseSimplified,
		ChineseTraditional,
		Unknown
	}

	public enum NetworkReachability
	{
		NotReachable,
		ReachableViaCarrierDataNetwork,
		ReachableViaLocalAreaNetwork
	}

	public static class Application
	{
		/// <summary>
		/// These values are fixed here; Unity reports the real play mode, editor state, network and
		/// device language.
		/// </summary>
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static string dataPath { get { return Environment.CurrentDirectory; } }
		public static int targetFrameRate { get; set; } = -1;
		public static NetworkReachability internetReachability { get { return NetworkReachability.ReachableViaLocalAreaNetwork; } }
		public static SystemLanguage systemLanguage { get { return SystemLanguage.English; } }

		/// <summary>
		/// Only logs; Unity opens the link, and writes the file that CaptureScreenshot skips here.
		/// </summary>
		public static void OpenURL(string url) { Debug.Log("Application.OpenURL: " + url); }
		public static void CaptureScreenshot(string filename) { }

		// Sends OnApplicationQuit and tells the host's loop to stop (Engine.QuitRequested).
		public static void Quit()
		{
			if (Engine.QuitRequested) return;
			Engine.SendToAll("OnApplicationQuit");
			Engine.QuitRequested = true;
		}
	}

	public static class Screen
	{
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class QualitySettings
	{
		static int level = 3;

		public static int GetQualityLevel() { return level; }
		public static void SetQualityLevel(int index, bool applyExpensiveChanges) { level = index; }
	}

	public static class Caching
	{
		public static int expirationDelay { get; set; } = 150 * 24 * 3600;
		public static bool CleanCache() { return true; }
	}
}
