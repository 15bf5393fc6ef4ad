// Stand-in for Google Play Games' PlayGamesPlatform: a social platform whose player is a guest who is not signed in.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
	public class PlayGamesPlatform : ISocialPlatform
	{
		static PlayGamesPlatform instance;

		readonly ILocalUser user = new GuestUser();

		public static PlayGamesPlatform Instance { get { return instance ?? (instance = new PlayGamesPlatform()); } }

		/// <summary>Makes this platform the one that Social uses.</summary>
		public static PlayGamesPlatform Activate()
		{
			Social.Active = Instance;
			return Instance;
		}

		public ILocalUser localUser { get { return user; } }

		public void SignOut()
		{
		}

		public void LoadAchievements(Action<IAchievement[]> callback)
		{
			if (callback != null)
				callback(new IAchievement[0]);
		}

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			if (callback != null)
				callback(false);
		}

		public void IncrementAchievement(string achievementID, int steps, Action<bool> callback)
		{
			if (callback != null)
				callback(false);
		}

		public void ShowAchievementsUI()
		{
		}
	}
}
