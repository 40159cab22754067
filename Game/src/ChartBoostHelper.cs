/*
 * Static ad helper whose readiness checks always return false and whose Ready methods do nothing.
 * Each Show method only reports false to its closed callback when one is given, so callers go
 * straight on; Init only sets a one-time flag.
 */
using UnityEngine;
using UnityEngine.Events;

public class ChartBoostHelper
{
	static bool rewarded;
	static UnityAction rewardedCallback;
	static UnityAction<bool> closedCallback;
	static bool inited;

	public static void Init()
	{
		if (inited)
		{
			return;
		}
		inited = true;
	}

	static void SetupDelegates()
	{
	}

	public static void OnEnable()
	{
		SetupDelegates();
	}

	public static void OnDisable()
	{
	}

	static void Reset()
	{
		rewarded = false;
		rewardedCallback = null;
		closedCallback = null;
	}

	public static bool IsReadyRewarded()
	{
		return false;
	}

	public static  bool IsReadyInterstitial()
	{
		return false;
	}

	public static void ReadyInterstitial()
	{
	}

	public static void ReadyVideo()
	{
	}

	/// <summary>
	/// The reward callback is never run; only closedCallback(false) is.
	/// </summary>
	public static void ShowRewarded(UnityAction rewardedCallback, UnityAction<bool> closedCallback)
	{
		if (closedCallback != null)
			closedCallback(false);
	}

	public static void ShowInterstitial(UnityAction<bool> closedCallback)
	{
		if (closedCallback != null)
			closedCallback(false);
	}
}
