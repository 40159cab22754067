using System;
using UnityEngine;

/// <summary>
/// One place for the social calls of the game: achievements go to Google Play Games
/// (GooglePlayHelper), invites to the OS share sheet with the game's link.
/// </summary>
public class SocialHelper
{
	private static SocialHelper _instance = new SocialHelper();
	public static SocialHelper Instance { get { return _instance; } }

	/// <summary>
	/// Signed in to Google Play Games, where the achievements are.
	/// </summary>
	public bool IsLoggedIn()
	{
		return GooglePlayHelper.Instance.IsConnected();
	}

	/// <summary>
	/// signIn: sign in first when not signed in; otherwise nothing happens without a sign-in.
	/// </summary>
	public void UnlockAchievement(string id, bool signIn)
	{
		WhenSignedIn(signIn, () => GooglePlayHelper.Instance.UnlockAchievement(id));
	}

	/// <summary>
	/// One step of an incremental achievement, when signed in.
	/// </summary>
	public void ProgressAchievement(string id)
	{
		WhenSignedIn(false, () => GooglePlayHelper.Instance.IncrementAchievement(id, 1));
	}

	public void ShowAchievementsUI(bool signIn)
	{
		WhenSignedIn(signIn, () => GooglePlayHelper.Instance.ShowAchievementsUI());
	}

	/// <summary>
	/// Asks friends to play: the share sheet with the invite text and the game's link.
	/// </summary>
	public void Invite()
	{
		NativeShare.Instance.Share(MultiLang.Get("desc_invite") + Environment.NewLine + "https://link.example/share", string.Empty, string.Empty, MultiLang.Get("invite"));
	}

	void WhenSignedIn(bool signIn, Action action)
	{
		if (IsLoggedIn())
		{
			action();
			return;
		}
		if (!signIn)
			return;

		GooglePlayHelper.Instance.SignIn((bool success) =>
		{
			if (success)
				action();
		});
	}
}
