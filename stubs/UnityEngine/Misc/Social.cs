// Stand-in for UnityEngine.Social and UnityEngine.SocialPlatforms: a local platform that signs in one local user with no friends.
using System;

namespace UnityEngine.SocialPlatforms
{
	public interface IUserProfile
	{
		string id { get; }
	}

	public interface ILocalUser : IUserProfile
	{
		void Authenticate(Action<bool> callback);
		bool authenticated { get; }
		IUserProfile[] friends { get; }
	}

	/// <summary>The calls the game makes through Social (a sign-in service such as Play Games implements it).</summary>
	public interface ISocialPlatform
	{
		ILocalUser localUser { get; }
		void ReportProgress(string achievementID, double progress, Action<bool> callback);
		void ReportScore(long score, string board, Action<bool> callback);
		void ShowAchievementsUI();
		void ShowLeaderboardUI();
	}

	/// <summary>Unity's default platform off the phone: one local user whose sign-in succeeds.</summary>
	public class Local : ISocialPlatform
	{
		readonly LocalUser _user = new LocalUser();

		public ILocalUser localUser => _user;

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
			=> callback?.Invoke(_user.authenticated);

		public void ReportScore(long score, string board, Action<bool> callback)
			=> callback?.Invoke(_user.authenticated);

		public void ShowAchievementsUI()
		{
		}

		public void ShowLeaderboardUI()
		{
		}

		sealed class LocalUser : ILocalUser
		{
			public string id => authenticated ? "local" : "";
			public bool authenticated { get; private set; }
			public IUserProfile[] friends => Array.Empty<IUserProfile>();

			public void Authenticate(Action<bool> callback)
			{
				authenticated = true;
				callback?.Invoke(true);
			}
		}
	}
}

namespace UnityEngine
{
	using UnityEngine.SocialPlatforms;

	public static class Social
	{
		static ISocialPlatform _active;

		static Social()
		{
			Engine.Resetting += () => _active = null;
		}

		/// <summary>The platform in use; a sign-in service may replace it (Play Games' Activate()).</summary>
		public static ISocialPlatform Active
		{
			get => _active ??= new Local();
			set => _active = value;
		}

		public static ILocalUser localUser => Active.localUser;

		public static void ReportProgress(string achievementID, double progress, Action<bool> callback)
			=> Active.ReportProgress(achievementID, progress, callback);

		public static void ReportScore(long score, string board, Action<bool> callback)
			=> Active.ReportScore(score, board, callback);

		public static void ShowAchievementsUI() => Active.ShowAchievementsUI();
		public static void ShowLeaderboardUI() => Active.ShowLeaderboardUI();
	}
}
