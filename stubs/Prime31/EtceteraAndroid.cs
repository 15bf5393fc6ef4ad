// Stand-in for Prime31's Etcetera Android plug-in (EtceteraAndroid, AndroidNotificationConfiguration): local notifications
// are kept in a list and never shown; the review page is not opened.
using System.Collections.Generic;

namespace Prime31
{
	public class AndroidNotificationConfiguration
	{
		public long secondsFromNow;
		public string title;
		public string subtitle;
		public string tickerText;
		public int requestCode;

		public AndroidNotificationConfiguration(long secondsFromNow, string title, string subtitle, string tickerText)
		{
			this.secondsFromNow = secondsFromNow;
			this.title = title;
			this.subtitle = subtitle;
			this.tickerText = tickerText;
		}
	}

	public static class EtceteraAndroid
	{
		/// <summary>Notifications scheduled and not cancelled, in the order they were scheduled.</summary>
		public static readonly List<AndroidNotificationConfiguration> ScheduledNotifications = new List<AndroidNotificationConfiguration>();

		public static int scheduleNotification(AndroidNotificationConfiguration config)
		{
			ScheduledNotifications.Add(config);
			return config.requestCode;
		}

		public static void cancelNotification(int requestCode)
		{
			ScheduledNotifications.RemoveAll(n => n.requestCode == requestCode);
		}

		public static void openReviewPageInPlayStore(bool showWarningOnWrongDevice)
		{
		}
	}
}
