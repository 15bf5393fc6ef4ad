// Stand-in for Unity's cloud crash reporting plug-in (UnityEngine.CrashLog.CrashReporting): reports nothing.
namespace UnityEngine.CrashLog
{
	public static class CrashReporting
	{
		public static void Init(string appId, string version, string userId)
		{
		}
	}
}
