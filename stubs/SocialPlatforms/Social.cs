// Stand-in for Unity's social API (UnityEngine.Social and UnityEngine.SocialPlatforms): the player is a guest who is not
// signed in; signing in fails, no achievements load and no progress is reported.
using System;

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string userName { get; }
		string id { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		bool authenticated { get; }
		void Authenticate(Action<bool> callback);
	}

	public interface IAchievement
	{
	}

	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
		void LoadAchievements(Action<IAchievement[]> callback);
		void ReportProgress(string achievementID, double progress, Action<bool> callback);
		void ShowAchievementsUI();
	}

	/// <summary>A player who is not signed in and whom no sign-in admits.</summary>
	public sealed class GuestUser : ILocalUser
	{
		public string userName { get { return string.Empty; } }
		public string id { get { return "0"; } }
		public bool authenticated { get { return false; } }

		public void Authenticate(Action<bool> callback)
		{
			if (callback != null)
				callback(false);
		}
	}

	/// <summary>The platform in use before another is activated: a guest, nothing loaded or reported.</summary>
	public class GuestPlatform : ISocialPlatform
	{
		readonly ILocalUser user = new GuestUser();

		public ILocalUser localUser { get { return user; } }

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

		public void ShowAchievementsUI()
		{
		}
	}
}

namespace UnityEngine
{
	using UnityEngine.SocialPlatforms;

	public static class Social
	{
		static ISocialPlatform active;

		public static ISocialPlatform Active
		{
			get { return active ?? (active = new GuestPlatform()); }
			set { active = value; }
		}

		public static ILocalUser localUser { get { return Active.localUser; } }

		public static void LoadAchievements(Action<IAchievement[]> callback) { Active.LoadAchievements(callback); }

		public static void ReportProgress(string achievementID, double progress, Action<bool> callback) { Active.ReportProgress(achievementID, progress, callback); }
	}
}
