/*
 * Routes rewarded-video, interstitial and banner requests across several ad networks, each
 * identified by a FLAG_ constant, through static entry points backed by one persistent scene
 * object. InitStatic starts the networks once. The IsReady checks ask each network in the order of
 * RewardRates or InterstitialRates. Show calls with flag 0 pick a ready network at random,
 * weighted by those rates, then turn that network's outcome into a ResultType for the caller's
 * callback. Static state remembers which network showed the last video and when, so that network
 * is skipped for 180 seconds. AddQueue hands callbacks to Update, which runs them from the game
 * loop.
 */
using DG.Tweening;
using GoogleMobileAds.Api;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Advertisements;
using UnityEngine.Events;

public class AdManager : MonoBehaviourEx
{
    /// <summary>
    /// Pairs a network flag with its selection weight; a rate of 0 keeps the network out of the
    /// weighted first pass of ShowVideo and ShowInterstitial, but the fallback pass can still pick
    /// it.
    /// </summary>
    public class AdRateInfo
    {
        public int flag;
        public int rate;

        public AdRateInfo(int flag, int rate)
        {
            this.flag = flag;
            this.rate = rate;
        }
    }

    /// <summary>
    /// Because Show and Finished share Success's value and Failed shares Error's, a switch over
    /// ResultType cannot list both an alias and its target as separate cases.
    /// </summary>
    public enum ResultType
    {
        Success,
        Cancel,
        NotInitialized, // 광고 초기화가 안되어있는 경우
        Error,
        Ignored,
        // Names some popups use: an ad shown to the end counts as success.
        Show = Success,
        Finished = Success,
        Failed = Error
    }

    public enum BannerReadyResult
    {
        LoadFailed,
        Loading,
        LoadSuccess,
        AlreadyLoaded
    }

    public enum BannerSize
    {
        Banner,
        Smart
    }

    public const string UNITYADS_ID = "0000000";

    public const int FLAG_ADMOB = 1;
    public const int FLAG_UNITYADS = 2;
    public const int FLAG_FB = 3;
    public const int FLAG_IRON = 4;

    /// <summary>
    /// Time.realtimeSinceStartup of the last video show; together with lastPlayedVideoAds it marks
    /// which network to skip while less than 180 seconds have passed.
    /// </summary>
    public static float LastVideoShowedTime = 0;

    public static List<AdRateInfo> RewardRates;
    public static List<AdRateInfo> InterstitialRates;

    /// <summary>
    /// Weights are relative among the ready candidates: with both video networks ready, AdMob gets
    /// 99 of 100 and Unity Ads 1 of 100. Unity Ads' interstitial weight of 0 means it is chosen
    /// only when neither AdMob nor FB has an interstitial ready. List order also sets the order of
    /// the IsReady scans.
    /// </summary>
    static AdManager()
    {
        RewardRates = new List<AdRateInfo>();
        InterstitialRates = new List<AdRateInfo>();

        RewardRates.Add(new AdRateInfo(FLAG_ADMOB, 99));
        RewardRates.Add(new AdRateInfo(FLAG_UNITYADS, 1));
        
        InterstitialRates.Add(new AdRateInfo(FLAG_ADMOB, 99));
        InterstitialRates.Add(new AdRateInfo(FLAG_FB, 1));
        InterstitialRates.Add(new AdRateInfo(FLAG_UNITYADS, 0));
    }

    private static AdManager _instance = null;
    public static AdManager Instance { get { return _instance; } }
    /// <summary>
    /// Callbacks waiting for Update; every access locks the list itself.
    /// </summary>
    private List<UnityAction> queue = new List<UnityAction>();

    /// <summary>
    /// Flag of the network that showed the last video, 0 before any show.
    /// </summary>
    private static int lastPlayedVideoAds = 0;
    private static int showCount = 0;

    /// <summary>
    /// The inited guard turns every later call into a no-op. The first call initializes AdMob and
    /// IronSource, starts loading an AdMob rewarded video, then initializes Unity Ads if needed.
    /// </summary>
    public static void InitStatic()
    {
        if (inited)
            return;
        inited = true;
        AdmobHelper.Instance.Init();
        IronSourceHelper.Init();

        AdmobHelper.Instance.ReadyVideo();

        CheckInited();
    }

    /// <summary>
    /// Keeps the first AdManager alive across scene loads as Instance; any later one destroys its
    /// own GameObject.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(gameObject);
        }
        else if (_instance != this)
        {
            Destroy(gameObject);
            return;
        }
    }

    public static void UpdateConsent()
    {
        // Saves the "cs2" flag once; after it is stored, further calls return without writing.
        if (SaveHelper.Instance.GetBool("cs2"))
            return;
        SaveHelper.Instance.Put("cs2", true, true);
    }

    protected override void Started ()
	{
        base.Started();
		// Duplicates already destroyed in Awake stop here, so setup added below runs only on the
		// kept instance.
		if (_instance != this)
			return;

	}

    /// <summary>
    /// Called before readiness checks, so Unity Ads initialization is started whenever it has not
    /// yet completed.
    /// </summary>
    static void CheckInited()
    {
        if (!Advertisement.isInitialized)
        {
            Advertisement.Initialize(UNITYADS_ID);
        }
    }

    /// <summary>
    /// Returns true as soon as any network, in RewardRates order, reports a ready video, skipping
    /// the network shown less than 180 seconds ago. Rates are not consulted, so a rate-0 network
    /// still counts. When nothing is ready, it asks AdMob to load a video and returns false.
    /// </summary>
    public static bool IsReadyVideo()
    {
        bool justPlayed = Time.realtimeSinceStartup - LastVideoShowedTime < 180;

        CheckInited();
        if (_instance)
        {
            foreach (var info in RewardRates)
            {
                if (justPlayed && lastPlayedVideoAds == info.flag)
                    continue;
                if (IsReadyVideo(info.flag))
                    return true;
            }
            AdmobHelper.Instance.ReadyVideo();
            return false;
        }
        else
        {
            return false;
        }
    }

    public static void ReadyVideo()
    {
        AdmobHelper.Instance.ReadyVideo();
    }

    /// <summary>
    /// FLAG_FB and any unknown flag return false, so they can never be shown as a video.
    /// </summary>
    public static bool IsReadyVideo(int flag)
    {
        if (flag == FLAG_ADMOB)
        {
            return AdmobHelper.Instance.IsReadyVideo();
        }
        else if (flag == FLAG_UNITYADS)
        {
            return Advertisement.IsReady("rewardedVideo");
        }
        else if (flag == FLAG_IRON)
        {
            return IronSourceHelper.IsReadyRewarded();
        }
        return false;
    }

    /// <summary>
    /// Flag 0 lets the weighted random pick choose the network.
    /// </summary>
    public static void ShowVideo(UnityAction rewardedCallback, UnityAction<ResultType> closedCallback = null)
    {
        ShowVideo(0, rewardedCallback, closedCallback);
    }

    /// <summary>
    /// Any nonzero flag is shown only if that network is ready; otherwise closedCallback gets
    /// NotInitialized. The chosen network and the time are recorded before the show starts,
    /// whatever its outcome. rewardedCallback grants the reward, and closedCallback reports the
    /// final ResultType.
    /// </summary>
    public static void ShowVideo(int flag, UnityAction rewardedCallback, UnityAction<ResultType> closedCallback = null)
    {
        bool justPlayed = Time.realtimeSinceStartup - LastVideoShowedTime < 180;
        if (_instance)
        {
            switch (flag)
            {
                case 0:
                {
                    int total = 0;
                    List<int> pickee = new List<int>();
                    // First pass keeps only ready networks with a nonzero rate, skipping the one
                    // shown in the last 180 seconds.
                    for (int i = 0; i < RewardRates.Count; i++)
                    {
                        var rateInfo = RewardRates[i];
                        if (rateInfo.rate == 0)
                            continue; // not active for random
                        if (justPlayed && rateInfo.flag == lastPlayedVideoAds)
                            continue;
                        if (!IsReadyVideo(rateInfo.flag))
                            continue; // 광고로드조차 안된것은 비워놓는다.
                        total += rateInfo.rate;
                        pickee.Add(i);
                    }
                    // Second pass also admits rate-0 networks; if it is still empty, Error is
                    // reported and nothing is shown.
                    if (pickee.Count == 0)
                    {
                        for (int i = 0; i < RewardRates.Count; i++)
                        {
                            var rateInfo = RewardRates[i];
                            if (justPlayed && rateInfo.flag == lastPlayedVideoAds)
                                continue;
                            if (!IsReadyVideo(rateInfo.flag))
                                continue; // 광고로드조차 안된것은 비워놓는다.
                            total += rateInfo.rate;
                            pickee.Add(i);
                        }
                        if (pickee.Count == 0)
                        {
                            if (closedCallback != null)
                                closedCallback(ResultType.Error);
                            return;
                        }
                    }

                    // Cumulative pick: with AdMob (99) and Unity Ads (1) both ready, total is 100.
                    // A pickValue of 50 is below 99 and picks AdMob, while 99 only falls below the
                    // second sum of 100 and picks Unity Ads.
                    int pickValue = Util.Random(0, total);
                    total = 0;
                    for (int i = 0; i < pickee.Count; i++)
                    {
                        total += RewardRates[pickee[i]].rate;
                        if (pickValue < total)
                        {
                            flag = RewardRates[pickee[i]].flag;
                            break;
                        }
                    }
                    // If no cumulative sum exceeded pickValue, for example when every candidate's
                    // rate is 0 and pickValue is 0, flag is still 0, so a candidate is drawn by
                    // index instead.
                    if (flag == 0)
                    {
                        flag = RewardRates[pickee[Util.Random(0, pickee.Count - 1)]].flag;
                    }

                    break;
                }
                default:
                {
                    if (!IsReadyVideo(flag))
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.NotInitialized);
                        return;
                    }

                    break;
                }
            }

            showCount++;

            // Recorded even if the show later fails, so this network is avoided for the next 180
            // seconds.
            lastPlayedVideoAds = flag;
            LastVideoShowedTime = Time.realtimeSinceStartup;

            if (flag == FLAG_ADMOB)
            {
                // AdMob's bool result maps to Success or Error; the reward callback is handed
                // straight to the helper.
                AdmobHelper.Instance.ShowVideo("ca-app-pub-0000000000000000/0000000000", rewardedCallback, (bool success) =>
                {
                    if (closedCallback != null)
                        closedCallback(success ? ResultType.Success : ResultType.Error);
                });
            }
            else if (flag == FLAG_UNITYADS)
            {
                ShowOptions options = new ShowOptions();
                options.resultCallback = (result) =>
                {
                    // Only a finished Unity Ads video calls rewardedCallback; a skipped one still
                    // reports Success to closedCallback, but with no reward.
                    if (result == ShowResult.Finished)
                    {
                        if (rewardedCallback != null)
                            rewardedCallback();

                        if (closedCallback != null)
                            closedCallback(ResultType.Success);
                    }
                    else if (result == ShowResult.Skipped)
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.Success);
                    }
                    else
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.Error);
                    }
                };
                Advertisement.Show("rewardedVideo", options);
            }
            else if (flag == FLAG_IRON)
            {
                IronSourceHelper.ShowRewarded(rewardedCallback, (success) =>
                {
                    if (closedCallback != null)
                        closedCallback(success ? ResultType.Success : ResultType.Error);
                });
            }
            else
            {
                if (closedCallback != null)
                    closedCallback(ResultType.NotInitialized);
            }
        }
        else
        {
            // Without a live AdManager instance nothing is shown.
            if (closedCallback != null)
                closedCallback(ResultType.NotInitialized);
        }
    }

    /// <summary>
    /// Requests interstitial loads from AdMob, IronSource and FB; the returned bool is FB's result
    /// alone.
    /// </summary>
    public static bool ReadyInterstitial()
    {
        AdmobHelper.Instance.ReadyInterstitial();
        IronSourceHelper.ReadyInterstitial();
        return (FBAHelper.ReadyInterstitial());
    }

    /// <summary>
    /// Unlike the video check, there is no recent-network skip, and rate-0 networks count, so a
    /// ready Unity Ads interstitial makes this true.
    /// </summary>
    public static bool IsReadyInterstitial()
    {
        CheckInited();
        if (_instance)
        {
            foreach (var info in InterstitialRates)
            {
                if (IsReadyInterstitial(info.flag))
                    return true;
            }
            return false;
        }
        else
        {
            return false;
        }
    }

    public static bool IsReadyInterstitial(int flag)
    {
        if (flag == FLAG_ADMOB)
        {
            return AdmobHelper.Instance.IsReadyInterstitial();
        }
        else if (flag == FLAG_UNITYADS)
        {
            return Advertisement.IsReady("video");
        }
        else if (flag == FLAG_FB)
        {
            return FBAHelper.IsReadyInterstitial();
        }
        else if (flag == FLAG_IRON)
        {
            return IronSourceHelper.IsReadyInterstitial();
        }
        return false;
    }

    public static void ShowInterstitial(UnityAction<ResultType> closedCallback)
    {
        ShowInterstitial(0, closedCallback);
    }

    /// <summary>
    /// Uses the same weighted selection as ShowVideo, without the 180-second skip. Every path,
    /// including a nonzero flag, then rechecks readiness, so a flag whose network has nothing
    /// loaded reports NotInitialized. A missing instance reports Error here, not NotInitialized as
    /// it does for videos.
    /// </summary>
    public static void ShowInterstitial(int flag, UnityAction<ResultType> closedCallback)
    {
        if (_instance)
        {
            switch (flag)
            {
                case 0:
                {
                    int total = 0;
                    List<int> pickee = new List<int>();
                    for (int i = 0; i < InterstitialRates.Count; i++)
                    {
                        var rateInfo = InterstitialRates[i];
                        if (rateInfo.rate == 0)
                            continue; // not active for random
                        if (!IsReadyInterstitial(rateInfo.flag))
                            continue; // 광고로드조차 안된것은 비워놓는다.
                        total += rateInfo.rate;
                        pickee.Add(i);
                    }
                    if (pickee.Count == 0)
                    {
                        for (int i = 0; i < InterstitialRates.Count; i++)
                        {
                            var rateInfo = InterstitialRates[i];
                            if (!IsReadyInterstitial(rateInfo.flag))
                                continue; // 광고로드조차 안된것은 비워놓는다.
                            total += rateInfo.rate;
                            pickee.Add(i);
                        }
                        if (pickee.Count == 0)
                        {
                            if (closedCallback != null)
                                closedCallback(ResultType.Error);
                            return;
                        }
                    }

                    int pickValue = Util.Random(0, total);
                    total = 0;
                    for (int i = 0; i < pickee.Count; i++)
                    {
                        total += InterstitialRates[pickee[i]].rate;
                        if (pickValue < total)
                        {
                            flag = InterstitialRates[pickee[i]].flag;
                            break;
                        }
                    }
                    if (flag == 0)
                    {
                        flag = InterstitialRates[pickee[Util.Random(0, pickee.Count - 1)]].flag;
                    }

                    break;
                }
            }

            if (!IsReadyInterstitial(flag))
            {
                if (closedCallback != null)
                    closedCallback(ResultType.NotInitialized);
                return;
            }

            if (flag == FLAG_ADMOB)
            {
                AdmobHelper.Instance.ShowInterstitial((bool success) =>
                {
                    if (closedCallback != null)
                        closedCallback(success ? ResultType.Success : ResultType.Error);
                });
            }
            else if (flag == FLAG_UNITYADS)
            {
                ShowOptions options = new ShowOptions();
                options.resultCallback = (result) =>
                {
                    // Unity Ads interstitials report Success whether finished or skipped; only
                    // other results become Error.
                    if (result == ShowResult.Finished)
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.Success);
                    }
                    else if (result == ShowResult.Skipped)
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.Success);
                    }
                    else
                    {
                        if (closedCallback != null)
                            closedCallback(ResultType.Error);
                    }
                };
                Advertisement.Show("video", options);
            }
            else if (flag == FLAG_FB)
            {
                FBAHelper.ShowInterstitial((bool success) =>
                {
                    if (closedCallback != null)
                        closedCallback(success ? ResultType.Success : ResultType.Error);
                });
            }
            else if (flag == FLAG_IRON)
            {
                IronSourceHelper.ShowInterstitial((success) =>
                {
                    if (closedCallback != null)
                        closedCallback(success ? ResultType.Success : ResultType.Error);
                });
            }
            else
            {
                if (closedCallback != null)
                    closedCallback(ResultType.Error);
            }
        }
        else
        {
            if (closedCallback != null)
                closedCallback(ResultType.Error);
        }
    }

    /// <summary>
    /// Banner calls go to AdMob alone.
    /// </summary>
    public static float GetBannerHeight()
    {
        return AdmobHelper.Instance.GetBannerHeight();
    }

    /// <summary>
    /// Always SmartBanner, which ReadyBanner passes to AdMob.
    /// </summary>
    public static AdSize GetBannerSize()
    {
        return AdSize.SmartBanner;
    }

    public static void ReadyBanner(UnityAction<BannerReadyResult> callback = null)
    {
        AdmobHelper.Instance.ReadyBanner(GetBannerSize(), callback);
    }

    public static bool IsReadyBanner()
    {
        return AdmobHelper.Instance.IsReadyBanner();
    }

    public static void SetVisibleBanner(bool show)
    {
        AdmobHelper.Instance.SetVisibleBanner(show);
    }

    public static void RemoveBanner()
    {
        AdmobHelper.Instance.RemoveBanner();
    }

    /// <summary>
    /// Awake must already have set Instance; while _instance is null, reading its queue throws.
    /// </summary>
    public static void AddQueue(UnityAction cb)
    {
        lock (_instance.queue)
        {
            _instance.queue.Add(cb);
        }
    }

    /// <summary>
    /// Copies the queue under the lock and clears it, then runs the copy outside the lock.
    /// Callbacks queued meanwhile wait for a later frame's batch.
    /// </summary>
    void Update()
    {
        UnityAction[] cbs = null;
        lock (queue)
        {
            if (queue.Count > 0)
            {
                cbs = queue.ToArray();
            }
            queue.Clear();
        }
        if (cbs == null)
            return;

        // The batch runs through DOTween after 0.016 seconds rather than inside this Update call.
        DOVirtual.DelayedCall(0.016f, () =>
        {
            for (int i = 0; i < cbs.Length; i++)
            {
                cbs[i]();
            }
        });
    }

    /// <summary>
    /// Forwards pause and resume to the IronSource SDK agent.
    /// </summary>
    void OnApplicationPause(bool pause)
    {
        IronSource.Agent.onApplicationPause(pause);
    }

    private static UnityAction _rewardCb;
    private static UnityAction<ResultType> _closeCb;
    /// <summary>
    /// Set by InitStatic so its setup runs only once.
    /// </summary>
    private static bool inited = false;
}
