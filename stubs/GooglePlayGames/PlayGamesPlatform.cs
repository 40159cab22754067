// Stand-in for Google Play Games plugin 0.9.x (GooglePlayGames.PlayGamesPlatform and
// GooglePlayGames.BasicApi.PlayGamesClientConfiguration). Activate() makes it Social.Active; it signs in
// one local user ("local", no friends). Callbacks arrive on the next frame on the main thread, as the
// plugin runs them on the game thread.
using System;
using UnityEngine;
using UnityEngine.SocialPlatforms;

namespace GooglePlayGames.BasicApi
{
	public struct PlayGamesClientConfiguration
	{
		public class Builder
		{
			public PlayGamesClientConfiguration Build() => new PlayGamesClientConfiguration();
		}
	}
}

namespace GooglePlayGames
{
	using GooglePlayGames.BasicApi;

	public class PlayGamesPlatform : ISocialPlatform
	{
		static PlayGamesPlatform _instance;

		readonly LocalUser _localUser = new LocalUser();

		static PlayGamesPlatform()
		{
			Engine.Resetting += () => _instance = null;
		}

		PlayGamesPlatform()
		{
		}

		public static PlayGamesPlatform Instance => _instance ??= new PlayGamesPlatform();

		/// <summary>
		/// The configuration is ignored here; the real plugin builds its client from it.
		/// </summary>
		public static void InitializeInstance(PlayGamesClientConfiguration configuration)
		{
			_instance ??= new PlayGamesPlatform();
		}

		public static PlayGamesPlatform Activate()
		{
			Social.Active = Instance;
			return Instance;
		}

		public ILocalUser localUser => _localUser;

		public void SignOut()
		{
			_localUser.SignOut();
		}

		public void IncrementAchievement(string achievementID, int steps, Action<bool> callback)
		{
			Debug.Log("[PlayGames] increment achievement " + achievementID + " by " + steps);
			Answer(callback);
		}

		public void ReportProgress(string achievementID, double progress, Action<bool> callback)
		{
			Debug.Log("[PlayGames] achievement " + achievementID + " progress " + progress);
			Answer(callback);
		}

		public void ReportScore(long score, string board, Action<bool> callback)
		{
			Debug.Log("[PlayGames] score " + score + " on " + board);
			Answer(callback);
		}

		/// <summary>
		/// Only logs; the real plugin opens the Play Games achievements screen.
		/// </summary>
		public void ShowAchievementsUI()
		{
			Debug.Log("[PlayGames] achievements UI");
		}

		public void ShowLeaderboardUI()
		{
			Debug.Log("[PlayGames] leaderboards UI");
		}

		public void ShowLeaderboardUI(string leaderboardId)
		{
			Debug.Log("[PlayGames] leaderboard UI: " + leaderboardId);
		}

		// Reports succeed only while the user is signed in.
		void Answer(Action<bool> callback)
		{
			bool signedIn = _localUser.authenticated;
			if (callback != null)
				SdkMainThread.Post(() => callback(signedIn));
		}

		sealed class LocalUser : ILocalUser
		{
			public string id => authenticated ? "local" : "";
			public bool authenticated { get; private set; }
			public IUserProfile[] friends => Array.Empty<IUserProfile>();

			/// <summary>
			/// Always succeeds without asking the user; the real sign-in can fail or be cancelled.
			/// </summary>
			public void Authenticate(Action<bool> callback)
			{
				SdkMainThread.Post(() =>
				{
					authenticated = true;
					callback?.Invoke(true);
				});
			}

			public void SignOut()
			{
				authenticated = false;
			}
		}
	}
}
