// Stand-in for Google Play Games' PlayGamesPlatform: a social platform whose player is a guest who is not signed in.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames
{
	public class PlayGamesPlatform : GuestPlatform
	{
		static PlayGamesPlatform instance;

		public static PlayGamesPlatform Instance { get { return instance ?? (instance = new PlayGamesPlatform()); } }

		/// <summary>Makes this platform the one that Social uses.</summary>
		public static PlayGamesPlatform Activate()
		{
			Social.Active = Instance;
			return Instance;
		}

		public void SignOut()
		{
		}

		public void IncrementAchievement(string achievementID, int steps, Action<bool> callback)
		{
			if (callback != null)
				callback(false);
		}

	}
}
