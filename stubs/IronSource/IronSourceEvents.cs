// Stand-in for the ironSource 6.x Unity SDK's IronSourceEvents: the static events the game subscribes to,
// raised by the IronSource stand-in (stubs/IronSource/IronSource.cs). Compiled with the game.
using System;
using UnityEngine;

public class IronSourceEvents : MonoBehaviour
{
	/// <summary>
	/// Nothing in this stub raises this event, while the SDK raises it from its native callback.
	/// </summary>
	public static event Action<string> onSegmentReceivedEvent;

	public static event Action onRewardedVideoAdOpenedEvent;
	public static event Action onRewardedVideoAdClosedEvent;
	public static event Action<bool> onRewardedVideoAvailabilityChangedEvent;
	public static event Action onRewardedVideoAdStartedEvent;
	public static event Action onRewardedVideoAdEndedEvent;
	public static event Action<IronSourcePlacement> onRewardedVideoAdRewardedEvent;
	public static event Action<IronSourceError> onRewardedVideoAdShowFailedEvent;

	public static event Action<IronSourceError> onInterstitialAdLoadFailedEvent;
	public static event Action onInterstitialAdShowSucceededEvent;
	public static event Action<IronSourceError> onInterstitialAdShowFailedEvent;
	/// <summary>
	/// This stub never raises clicks, unlike the SDK, which reports a tap on the shown
	/// interstitial.
	/// </summary>
	public static event Action onInterstitialAdClickedEvent;
	public static event Action onInterstitialAdOpenedEvent;
	public static event Action onInterstitialAdClosedEvent;

	internal static void RaiseRewardedVideoAdOpened() => onRewardedVideoAdOpenedEvent?.Invoke();
	internal static void RaiseRewardedVideoAdClosed() => onRewardedVideoAdClosedEvent?.Invoke();
	internal static void RaiseRewardedVideoAvailabilityChanged(bool available) => onRewardedVideoAvailabilityChangedEvent?.Invoke(available);
	internal static void RaiseRewardedVideoAdStarted() => onRewardedVideoAdStartedEvent?.Invoke();
	internal static void RaiseRewardedVideoAdEnded() => onRewardedVideoAdEndedEvent?.Invoke();
	internal static void RaiseRewardedVideoAdRewarded(IronSourcePlacement placement) => onRewardedVideoAdRewardedEvent?.Invoke(placement);
	internal static void RaiseRewardedVideoAdShowFailed(IronSourceError error) => onRewardedVideoAdShowFailedEvent?.Invoke(error);

	internal static void RaiseInterstitialAdLoadFailed(IronSourceError error) => onInterstitialAdLoadFailedEvent?.Invoke(error);
	internal static void RaiseInterstitialAdShowSucceeded() => onInterstitialAdShowSucceededEvent?.Invoke();
	internal static void RaiseInterstitialAdShowFailed(IronSourceError error) => onInterstitialAdShowFailedEvent?.Invoke(error);
	internal static void RaiseInterstitialAdOpened() => onInterstitialAdOpenedEvent?.Invoke();
	internal static void RaiseInterstitialAdClosed() => onInterstitialAdClosedEvent?.Invoke();
}
