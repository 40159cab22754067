/*
 * Wraps the IronSource ad SDK in static methods for rewarded videos and interstitials. Init must
 * run first: it starts the SDK for both ad units and subscribes handlers to IronSourceEvents.
 * ShowRewarded and ShowInterstitial clear the shared state, store the caller's callbacks in static
 * fields and ask the SDK to show an ad. The SDK events then fire those callbacks, and each handler
 * nulls a field before invoking it, so a stored callback runs at most once. Both ad types share
 * one closedCallback, so only one show is tracked at a time. Interstitial loads are retried
 * through DOTween delayed calls after a failed load or a close.
 */
using DG.Tweening;
using System;
using UnityEngine;
using UnityEngine.Events;

public class IronSourceHelper {
    public const string IRON_APP_KEY = "YOUR_IRONSOURCE_APP_KEY";

    /// <summary>
    /// Set by the rewarded event and cleared by Reset at each show; the close handler reads it to
    /// decide whether to pay out.
    /// </summary>
    static bool rewarded;
    static UnityAction rewardedCallback;
    /// <summary>
    /// Shared by both ad types: it gets true on close, and false on a show failure or when nothing
    /// was ready.
    /// </summary>
    static UnityAction<bool> closedCallback;

    static Action<string> onSegmentReceivedCallback;

    static Action onRewardedVideoAdOpenedCallback;
    static Action onRewardedVideoAdClosedCallback;
    static Action<bool> onRewardedVideoAvailabilityChangedCallback;
    static Action onRewardedVideoAdStartedCallback;
    static Action onRewardedVideoAdEndedCallback;
    static Action<IronSourcePlacement> onRewardedVideoAdRewardedCallback;
    static Action<IronSourceError> onRewardedVideoAdShowFailedCallback;

    static Action<IronSourceError> onInterstitialAdLoadFailedCallback;
    static Action onInterstitialAdShowSucceededCallback;
    static Action<IronSourceError> onInterstitialAdShowFailedCallback;
    static Action onInterstitialAdClickedCallback;
    static Action onInterstitialAdOpenedCallback;
    static Action onInterstitialAdClosedCallback;
    static Action onInterstitialAdReadyCallback;

    static TweenCallback iSInterstTwClbck;
    static TweenCallback iSInterstCldTwClbck;

    public static void Init() {
        IronSource.Agent.reportAppStarted();
        IronSourceConfig.Instance.setClientSideCallbacks(true);
        // Both ad units are initialised here, so this must run before any load or show call.
        IronSource.Agent.init(IRON_APP_KEY, IronSourceAdUnits.REWARDED_VIDEO, IronSourceAdUnits.INTERSTITIAL);

        //Add Rewarded Video Events
        IronSourceEvents.onSegmentReceivedEvent += OnSegementReceivedEvent;

        IronSourceEvents.onRewardedVideoAdOpenedEvent += RewardedVideoAdOpenedEvent;
        IronSourceEvents.onRewardedVideoAdClosedEvent += RewardedVideoAdClosedEvent;
        IronSourceEvents.onRewardedVideoAvailabilityChangedEvent += RewardedVideoAvailabilityChangedEvent;
        IronSourceEvents.onRewardedVideoAdStartedEvent += RewardedVideoAdStartedEvent;
        IronSourceEvents.onRewardedVideoAdEndedEvent += RewardedVideoAdEndedEvent;
        IronSourceEvents.onRewardedVideoAdRewardedEvent += RewardedVideoAdRewardedEvent;
        IronSourceEvents.onRewardedVideoAdShowFailedEvent += RewardedVideoAdShowFailedEvent;

        //Add Interstitial Events
        IronSourceEvents.onInterstitialAdLoadFailedEvent += InterstitialAdLoadFailedEvent;
        IronSourceEvents.onInterstitialAdShowSucceededEvent += InterstitialAdShowSucceededEvent;
        IronSourceEvents.onInterstitialAdShowFailedEvent += InterstitialAdShowFailedEvent;
        IronSourceEvents.onInterstitialAdClickedEvent += InterstitialAdClickedEvent;
        IronSourceEvents.onInterstitialAdOpenedEvent += InterstitialAdOpenedEvent;
        IronSourceEvents.onInterstitialAdClosedEvent += InterstitialAdClosedEvent;

        IronSource.Agent.validateIntegration();
    }

    #region Segment
    public static void OnSegementReceivedEvent(string args) {
    }
    #endregion

    public static bool IsReadyRewarded() {
        return IronSource.Agent.isRewardedVideoAvailable();
    }

    public static bool IsReadyInterstitial() {
        return IronSource.Agent.isInterstitialReady();
    }

    /// <summary>
    /// Skips the request when an interstitial is already ready, so repeated calls don't start extra
    /// loads.
    /// </summary>
    public static void ReadyInterstitial() {
        if (IronSource.Agent.isInterstitialReady()) return;
        IronSource.Agent.loadInterstitial();
    }

    /// <summary>
    /// When no video is available, closedCallback(false) runs at once and nothing is stored.
    /// closedCallback must be non-null, because invoking a null delegate throws
    /// NullReferenceException.
    /// </summary>
    public static void ShowRewarded(UnityAction rewardedCallback, UnityAction<bool> closedCallback) {
        if (!IronSource.Agent.isRewardedVideoAvailable()) {
            closedCallback(false);
            return;
        }
        // Clears callbacks and the reward flag left from an earlier show, so a late event from
        // that show can't pay out or close this one.
        Reset();
        IronSourceHelper.rewardedCallback = rewardedCallback;
        IronSourceHelper.closedCallback = closedCallback;
        IronSource.Agent.showRewardedVideo();
    }

    public static void ShowInterstitial(UnityAction<bool> closedCallback) {
        if (!IronSource.Agent.isInterstitialReady()) {
            closedCallback(false);
            return;
        }
        Reset();
        IronSourceHelper.closedCallback = closedCallback;
        IronSource.Agent.showInterstitial();
    }

    #region Rewarded
    static void RewardedVideoAdOpenedEvent() {
    }

    /// <summary>
    /// The reward goes before the close. Rewarded then closed gives rewardedCallback(), then
    /// closedCallback(true). Closed with no reward event gives only closedCallback(true).
    /// </summary>
    static void RewardedVideoAdClosedEvent() {
        if (rewarded && rewardedCallback != null) {
            var callback = rewardedCallback;
            rewardedCallback = null;
            callback();
        }
        if (closedCallback != null) {
            var callback = closedCallback;
            closedCallback = null;
            callback(true);
        }
    }

    static void Reset() {
        rewarded = false;
        rewardedCallback = null;
        closedCallback = null;
    }

    static void RewardedVideoAvailabilityChangedEvent(bool available) {
    }

    static void RewardedVideoAdStartedEvent() {
    }

    static void RewardedVideoAdEndedEvent() {
    }

    /// <summary>
    /// If the close came first, closedCallback is already null and the reward is paid here.
    /// Otherwise only the flag is set and the close handler pays.
    /// </summary>
    static void RewardedVideoAdRewardedEvent(IronSourcePlacement placement) {
        rewarded = true;
        if (closedCallback == null && rewardedCallback != null) {
            var callback = rewardedCallback;
            rewardedCallback = null;
            callback();
        }
    }

    /// <summary>
    /// rewardedCallback stays stored; the next Reset clears it.
    /// </summary>
    static void RewardedVideoAdShowFailedEvent(IronSourceError error) {
        if (closedCallback != null) {
            var callback = closedCallback;
            closedCallback = null;
            callback(false);
        }
    }
    #endregion

    #region Interstitial Region
    static void InterstitialAdLoadFailedEvent(IronSourceError error) {
        // Waits 120 seconds on a DOTween virtual timer, then reloads only if no interstitial
        // became ready in the meantime.
        DOVirtual.DelayedCall(120f, () => {
            if (!IronSource.Agent.isInterstitialReady()) {
                ReadyInterstitial();
            }
        });
    }

    static void InterstitialAdShowSucceededEvent() {
    }

    static void InterstitialAdShowFailedEvent(IronSourceError error) {
        if (closedCallback != null) {
            var callback = closedCallback;
            closedCallback = null;
            callback(false);
        }
    }

    static void InterstitialAdClickedEvent() {
    }

    /// <summary>
    /// Reports a completed show, then schedules a reload check 30 seconds later so an ad can be
    /// ready for the next ShowInterstitial.
    /// </summary>
    static void InterstitialAdClosedEvent() {
        if (closedCallback != null) {
            var callback = closedCallback;
            closedCallback = null;
            callback(true);
        }
        DOVirtual.DelayedCall(30f, () => {
            if (!IronSource.Agent.isInterstitialReady()) {
                ReadyInterstitial();
            }
        });
    }

    static void InterstitialAdReadyEvent() {
    }

    static void InterstitialAdOpenedEvent() {
    }
    #endregion
}
