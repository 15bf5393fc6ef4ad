/*
 * Holds local notifications by owner while the app is in the foreground, and passes them to the
 * Android plugin only when the app pauses; on resume they are cancelled again. Entries are cleared
 * once scheduled, so callers must add them again before the next pause.
 */
using UnityEngine;
using System.Collections.Generic;
using System;
using Prime31;

public class NotificationManager : Singleton<NotificationManager>
{
	private class NotificationConfiguration
	{
		public DateTime fireDate;
		public string bodyText;
	};
	
	private Dictionary<string, NotificationConfiguration> localNotificationConfigurations = new Dictionary<string, NotificationConfiguration>();
	/// <summary>
	/// Request codes scheduled at the last pause, kept so that resume can cancel them.
	/// </summary>
	private List<int> localNotificationsInFlight = new List<int>();
	
	private bool Paused { get; set; }
	
	void Start () {
		Paused = false;
	}
	
	void OnApplicationPause(bool p)
	{
		Paused = p;
		
		if(Paused)
		{
			foreach(string local_notification_owner in localNotificationConfigurations.Keys)
			{
				if(local_notification_owner == Singleton<DailyLogin>.Instance.notificationOwner)
				{
					double to_fire_date_seconds = localNotificationConfigurations[local_notification_owner].fireDate.Subtract(DateTime.Now).TotalSeconds;
					
					// Example: a daily-login notification due in 300 seconds is never scheduled,
					// while one due in 900 seconds is.
					if(to_fire_date_seconds < 600) // Give it an extra ten minutes to get the home screen for a local notification about refreshing the home screen.
						continue;
				}
				
				TimeSpan diff = localNotificationConfigurations[local_notification_owner].fireDate.Subtract(DateTime.Now);
				
				AndroidNotificationConfiguration notification = new AndroidNotificationConfiguration((long)diff.TotalSeconds, "BattleHand", localNotificationConfigurations[local_notification_owner].bodyText, localNotificationConfigurations[local_notification_owner].bodyText);
				// The hash of the owner string serves as the request code, so cancelling it first
				// replaces any notification still scheduled for the same owner.
				notification.requestCode = local_notification_owner.GetHashCode();
				
				localNotificationsInFlight.Add(notification.requestCode);
				
				EtceteraAndroid.cancelNotification(notification.requestCode);
				EtceteraAndroid.scheduleNotification(notification);
			}
			
			localNotificationConfigurations.Clear();
		}
		else
		{
			foreach(int local_notification_in_flight_request_code in localNotificationsInFlight)
			{
				EtceteraAndroid.cancelNotification(local_notification_in_flight_request_code);
			}
			
			localNotificationsInFlight.Clear();
		}
	}
	
	public void AddLocalNotification(string owner, string body, DateTime fire_date)
	{
		NotificationConfiguration config = new NotificationConfiguration();
		
		config.fireDate = fire_date;
		config.bodyText = body;
		
		// A second call for the same owner replaces the earlier entry.
		localNotificationConfigurations[owner] = config;
	}
	
	public void RemoveLocalNotification(string owner)
	{
		if(localNotificationConfigurations.ContainsKey(owner))
			localNotificationConfigurations.Remove(owner);
	}
}
