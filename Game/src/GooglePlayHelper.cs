/*
 * Wraps Google Play Games sign-in, achievements and leaderboards behind an eagerly created
 * singleton. Every public method except IsConnected first calls LazyInit, so callers need not call
 * Init beforehand. Optional callbacks receive the success flag and are skipped when null.
 */
using GooglePlayGames;
using GooglePlayGames.BasicApi;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SocialPlatforms;

public class GooglePlayHelper {

	private static GooglePlayHelper _instance = new GooglePlayHelper();

	public static GooglePlayHelper Instance { 
		get {
			return _instance;
		}
	}

	private bool _inited = false;

	public void LazyInit(){
		if (_inited)
			return;

		// The flag is set before activation, so activation runs at most once, even if it throws.
		_inited = true;

		// Activate the Google Play Games platform
		PlayGamesClientConfiguration config = new PlayGamesClientConfiguration.Builder().Build();
		PlayGamesPlatform.InitializeInstance(config);
		PlayGamesPlatform.Activate();
	}

	public void Init(){
		LazyInit ();
	}

	public void SignIn(UnityAction<bool> callback = null){
		LazyInit ();

		Social.localUser.Authenticate((bool success) => {
			if (callback != null)
				callback(success);
		});
	}

	public void SignOut(){
		LazyInit ();

		PlayGamesPlatform.Instance.SignOut();
	}

	/// <summary>
	/// Does not call LazyInit, so it only reads the current Social user state.
	/// </summary>
	public bool IsConnected(){
		return Social.localUser != null && Social.localUser.authenticated;
	}

	public void UnlockAchievement(string achievementId, UnityAction<bool> callback = null){
		LazyInit ();

		// Reports 100 percent progress, which completes the achievement.
		Social.ReportProgress(achievementId, 100.0f, (bool success) => {
			if (callback != null)
				callback(success);
		});
	}

	public void IncrementAchievement(string achievementId, int step, UnityAction<bool> callback = null){
		LazyInit ();

		PlayGamesPlatform.Instance.IncrementAchievement (achievementId, step, (bool success) => {
			if (callback != null)
				callback(success);
		});
	}

	public void ReportScore(string leaderboardId, long score, UnityAction<bool> callback = null){
		LazyInit ();

		Social.ReportScore(score, leaderboardId, (bool success) => {
			if (callback != null)
				callback(success);
		});
	}

	public void ShowAchievementsUI(){
		LazyInit ();

		Social.ShowAchievementsUI();
	}

	public void ShowLeaderboardUI(string leaderboardId = null){
		LazyInit ();

		// A null id shows the general leaderboard screen; a given id opens that board directly.
		if (leaderboardId != null)
			PlayGamesPlatform.Instance.ShowLeaderboardUI(leaderboardId);
		else
			Social.ShowLeaderboardUI ();
	}
}
