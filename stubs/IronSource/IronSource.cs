// Stand-in for the ironSource 6.x Unity SDK: IronSource (its Agent), IronSourceIAgent, IronSourceConfig and
// IronSourceError. Ads load at once and, when shown, complete at once; the events (IronSourceEvents) are
// raised on the next frame on the main thread, as the SDK's event object raises them.
// Compiled with the game, like the SDK's own scripts in Unity: IronSourceEvents uses the game's
// IronSourcePlacement (Game/src/IronSource.cs), so it cannot live in the Stubs assembly.
using System;
using UnityEngine;

public interface IronSourceIAgent
{
	void onApplicationPause(bool pause);
	void reportAppStarted();
	void init(string appKey, params string[] adUnits);
	void validateIntegration();
	bool isRewardedVideoAvailable();
	void showRewardedVideo();
	bool isInterstitialReady();
	void loadInterstitial();
	void showInterstitial();
}

public class IronSource : IronSourceIAgent
{
	static readonly IronSource _agent = new IronSource();

	bool _inited;
	bool _rewardedAvailable;
	bool _interstitialReady;

	IronSource()
	{
		Engine.Resetting += () =>
		{
			_inited = false;
			_rewardedAvailable = false;
			_interstitialReady = false;
		};
	}

	public static IronSourceIAgent Agent => _agent;

	public void onApplicationPause(bool pause)
	{
	}

	public void reportAppStarted()
	{
	}

	public void init(string appKey, params string[] adUnits)
	{
		if (_inited)
			return;
		_inited = true;
		Debug.Log("[IronSource] initialized: " + appKey);
		if (adUnits != null && Array.IndexOf(adUnits, IronSourceAdUnits.REWARDED_VIDEO) >= 0)
			LoadRewarded();
	}

	public void validateIntegration()
	{
	}

	public bool isRewardedVideoAvailable() => _rewardedAvailable;

	public void showRewardedVideo()
	{
		if (!_rewardedAvailable)
		{
			Post(() => IronSourceEvents.RaiseRewardedVideoAdShowFailed(new IronSourceError(509, "No ads to show")));
			return;
		}
		_rewardedAvailable = false;
		Debug.Log("[IronSource] rewarded video shown");
		Post(() =>
		{
			IronSourceEvents.RaiseRewardedVideoAdOpened();
			IronSourceEvents.RaiseRewardedVideoAvailabilityChanged(false);
			IronSourceEvents.RaiseRewardedVideoAdStarted();
			IronSourceEvents.RaiseRewardedVideoAdEnded();
			IronSourceEvents.RaiseRewardedVideoAdRewarded(new IronSourcePlacement("DefaultRewardedVideo", "Virtual Item", 1));
			IronSourceEvents.RaiseRewardedVideoAdClosed();
			// The SDK loads the next rewarded video by itself.
			LoadRewarded();
		});
	}

	public bool isInterstitialReady() => _interstitialReady;

	public void loadInterstitial()
	{
		Post(() =>
		{
			if (!_inited)
			{
				IronSourceEvents.RaiseInterstitialAdLoadFailed(new IronSourceError(510, "Interstitial not initialized"));
				return;
			}
			_interstitialReady = true;
		});
	}

	public void showInterstitial()
	{
		if (!_interstitialReady)
		{
			Post(() => IronSourceEvents.RaiseInterstitialAdShowFailed(new IronSourceError(509, "No ads to show")));
			return;
		}
		_interstitialReady = false;
		Debug.Log("[IronSource] interstitial shown");
		Post(() =>
		{
			IronSourceEvents.RaiseInterstitialAdOpened();
			IronSourceEvents.RaiseInterstitialAdShowSucceeded();
			IronSourceEvents.RaiseInterstitialAdClosed();
		});
	}

	void LoadRewarded()
	{
		Post(() =>
		{
			if (!_inited || _rewardedAvailable)
				return;
			_rewardedAvailable = true;
			IronSourceEvents.RaiseRewardedVideoAvailabilityChanged(true);
		});
	}

	// Runs on the frame after the call, as the SDK's events arrive.
	static void Post(Action a) => SdkMainThread.Post(a);
}

public class IronSourceConfig
{
	static readonly IronSourceConfig _instance = new IronSourceConfig();

	public static IronSourceConfig Instance => _instance;

	public void setClientSideCallbacks(bool status)
	{
	}
}

public class IronSourceError
{
	readonly int _code;
	readonly string _description;

	public IronSourceError(int errorCode, string errorDescription)
	{
		_code = errorCode;
		_description = errorDescription;
	}

	public override string ToString() => _code + " : " + _description;
}
