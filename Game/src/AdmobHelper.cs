/*
 * Wraps the Google Mobile Ads SDK behind one shared instance that loads, shows and removes a
 * bottom banner, an interstitial and a rewarded video. Each ad kind keeps its own readiness flags,
 * which SDK event handlers set; the interstitial and video handlers do their work through
 * AdManager.AddQueue before they touch state or run callbacks. Callers call Init, then a Ready
 * method to start a load, poll the matching IsReady, and call Show with callbacks that run once
 * and are then cleared. After an interstitial closes or fails, or a video fails, DOTween delayed
 * calls start a new load after 30 or 120 seconds.
 */
using System;
using DG.Tweening;
using GoogleMobileAds.Api;

using UnityEngine;
using UnityEngine.Events;

public class AdmobHelper
{
    private enum State
    {
        NotReady,
        Loading,
        Ready,
        Playing
    }

    private enum PlacementType
    {
        Banner,
        Interstitial,
        Reward
    }

    /// <summary>
    /// Passed to MobileAds.Initialize in Init.
    /// </summary>
    public const string APP_ID = "ca-app-pub-0000000000000000~0000000000";

    public const string VIDEO_ID = "ca-app-pub-0000000000000000/0000000001";

    public const string INTERSTITIAL_ID = "ca-app-pub-0000000000000000/0000000002";

    public const string BANNER_ID = "ca-app-pub-0000000000000000/0000000003";

    private BannerView _bannerView;

    /// <summary>
    /// Set only by the first OnAdLoaded event; ShowBanner and SetVisibleBanner do nothing until it
    /// is true.
    /// </summary>
    private bool _bannerViewLoaded;

    private InterstitialAd _interstitial;

    /// <summary>
    /// Created eagerly, so delayed reload lambdas can reach the helper through Instance.
    /// </summary>
    private static AdmobHelper _instance = new AdmobHelper();

    public static AdmobHelper Instance => _instance;

    private RewardBasedVideoAd _video;

    /// <summary>
    /// Set by ReadyVideo and cleared on load, failure or show; together with _videoReady and
    /// _videoPlaying it stops a second load from starting.
    /// </summary>
    private bool _videoLoading;

    private bool _videoPlaying;

    private bool _videoReady;

    private bool _isReadyInterstitial;

    /// <summary>
    /// Held from ShowInterstitial until the close event, then taken and cleared before it runs, so
    /// it fires once.
    /// </summary>
    private UnityAction<bool> _interstitialClosedCallback;

    /// <summary>
    /// True while an interstitial is on screen; a second ShowInterstitial reports false until
    /// InterstitialOnAdClosed clears it.
    /// </summary>
    public bool Showed;

    /// <summary>
    /// Set by the reward event; OnVideoClosed reads it to decide whether the reward callback runs.
    /// </summary>
    private bool _rewarded;

    private UnityAction _videoRewardedCallback;

    private UnityAction<bool> _videoClosedCallback;

    /// <summary>
    /// Every placement type gets a default request with no extra options.
    /// </summary>
    private AdRequest GetAdRequest(PlacementType ptype = PlacementType.Banner)
    {
        if (ptype == PlacementType.Reward)
        {
            return new AdRequest.Builder()
                .Build();
        }
        return new AdRequest.Builder().Build();
    }

    public bool IsReadyBanner()
    {
        return _bannerViewLoaded;
    }

    public float GetBannerHeight()
    {
        // Returns 0 until ReadyBanner has created a view; after that it asks the SDK even if the
        // banner has not loaded yet.
        if (_bannerView == null)
        {
            return 0;
        }
        return _bannerView.GetHeightInPixels();
    }

    /// <summary>
    /// Creates the banner only once: while a view exists, calls answer AlreadyLoaded or Loading
    /// with no new request, so only the first caller's callback hears the load outcome.
    /// </summary>
    public void ReadyBanner(AdSize bannerSize,UnityAction<AdManager.BannerReadyResult> callback)
    {
        if (_bannerView != null && _bannerViewLoaded)
        {
            if (callback != null)
            {
                callback(AdManager.BannerReadyResult.AlreadyLoaded);
            }
            return;
        }

        if (_bannerView != null)
        {
            if (callback != null)
            {
                callback(AdManager.BannerReadyResult.Loading);
            }
            return;
        }

        _bannerView = new BannerView(BANNER_ID, bannerSize, AdPosition.Bottom);
        // Called when an ad request failed to load.
        _bannerView.OnAdFailedToLoad += (sender, args) =>
        {
            // The failure is reported 0.1 s later, after Common.HideBanner(true); _bannerView is
            // kept, so later ReadyBanner calls get Loading until RemoveBanner clears it.
            DOVirtual.DelayedCall(0.1f, () =>
            {
                Common.HideBanner(true);

                if (callback != null)
                {
                    callback(AdManager.BannerReadyResult.LoadFailed);
                    // Cleared so a repeated failure event cannot call it again.
                    callback = null;
                }
            });
        };

        _bannerView.OnAdLoaded += (sender, args) =>
        {
            // Only the first load event counts; a later load event neither hides the banner again
            // nor calls back.
            if (_bannerViewLoaded == false)
            {
                _bannerViewLoaded = true;
                // A loaded banner starts hidden, so ShowBanner or SetVisibleBanner decides when it
                // appears.
                _bannerView.Hide();
                if (callback != null)
                {
                    callback(AdManager.BannerReadyResult.LoadSuccess);
                    callback = null;
                }
            }
        };

        _bannerView.LoadAd(GetAdRequest(PlacementType.Banner));
    }

    public void ShowBanner()
    {
        if (_bannerView == null || !_bannerViewLoaded)
        {
            return;
        }
        _bannerView.Show();
    }

    public void SetVisibleBanner(bool show)
    {
        if (_bannerView == null || !_bannerViewLoaded)
        {
            return;
        }
        if (show)
        {
            _bannerView.Show();
        }
        else
        {
            _bannerView.Hide();
        }
    }

    public void RemoveBanner()
    {
        if (_bannerView == null)
        {
            return;
        }

        // Errors from Destroy are swallowed, so the fields below are reset anyway and the next
        // ReadyBanner builds a fresh view.
        try
        {
            _bannerView.Destroy();
        }
        catch (Exception)
        {
            // ignored
        }
        _bannerView = null;
        _bannerViewLoaded = false;
    }

    public void RemoveInterstitial()
    {
        if (_interstitial == null)
        {
            return;
        }
        _interstitial.Destroy();
        _interstitial = null;
        _isReadyInterstitial = false;
    }

    public void RemoveAllAds()
    {
        RemoveBanner();
        RemoveInterstitial();
    }

    public bool IsReadyInterstitial()
    {
        if (_isReadyInterstitial)
        {
            return true;
        }
        return false;
    }

    private void InterstitialOnAdLoaded(object sender, EventArgs args)
    {
        _isReadyInterstitial = true;
    }

    /// <summary>
    /// The ready flag drops at once, but teardown waits for the AdManager queue: handlers are
    /// detached, the ad destroyed, and a reload is tried 120 s later only if no other interstitial
    /// was made meanwhile.
    /// </summary>
    private void InterstitialOnAdFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        _isReadyInterstitial = false;

        AdManager.AddQueue(() =>
        {
            try
            {
                if (_interstitial != null)
                {
                    _interstitial.OnAdLoaded -= InterstitialOnAdLoaded;
                    _interstitial.OnAdFailedToLoad -= InterstitialOnAdFailedToLoad;
                    _interstitial.OnAdClosed -= InterstitialOnAdClosed;
                    _interstitial.Destroy();
                    _interstitial = null;
                    DOVirtual.DelayedCall(120F, () =>
                    {
                        if (_interstitial == null)
                        {
                            Instance.ReadyInterstitial();
                        }
                    });
                }
            }
            catch (Exception)
            {
                // ignored
            }

            // Nulled even if Destroy threw, so ReadyInterstitial can start over.
            _interstitial = null;
        });
    }

    /// <summary>
    /// Keeps one interstitial at a time; while an object exists, loaded or not, it returns without
    /// a new request.
    /// </summary>
    public void ReadyInterstitial()
    {
        if (_interstitial != null)
        {
            return;
        }

        var interstitial = new InterstitialAd(INTERSTITIAL_ID);
        var adRequest = GetAdRequest(PlacementType.Interstitial);

        
        _interstitial = interstitial;
        _interstitial.OnAdLoaded += InterstitialOnAdLoaded;
        _interstitial.OnAdFailedToLoad += InterstitialOnAdFailedToLoad;
        _interstitial.OnAdClosed += InterstitialOnAdClosed;
        _interstitial.LoadAd(adRequest);
    }

    /// <summary>
    /// The ad is destroyed and all flags, Showed included, are cleared at once; the callback with
    /// true and a reload 30 s later happen on the AdManager queue.
    /// </summary>
    private void InterstitialOnAdClosed(object sender, EventArgs args)
    {
        if (_interstitial != null)
        {
            _interstitial.Destroy();
        }

        _interstitial = null;
        _isReadyInterstitial = false;
        Showed = false;

        AdManager.AddQueue(() =>
        {
            if (_interstitialClosedCallback != null)
            {
                // Copied and cleared before the call, so a callback that shows another ad can
                // store a new one.
                UnityAction<bool> tmp = _interstitialClosedCallback;
                _interstitialClosedCallback = null;
                tmp(true);
            }

            DOVirtual.DelayedCall(30F, () =>
            {
                if (_interstitial == null)
                {
                    Instance.ReadyInterstitial();
                }
            });
        });
    }

    public void ShowInterstitial(UnityAction<bool> closedCallback = null)
    {
        // Reports false at once if no interstitial exists, the SDK says it is not loaded, or one
        // is already on screen.
        if (_interstitial == null || _interstitial.IsLoaded() == false || Showed)
        {
            if (closedCallback != null)
            {
                closedCallback(false);
            }
            return;
        }

        _interstitialClosedCallback = closedCallback;
        Showed = true;
        _interstitial.Show();
    }

    /// <summary>
    /// With no closed callback, the reward callback fires here; otherwise OnVideoClosed runs it, so
    /// it comes before the closed callback.
    /// </summary>
    private void OnVideoRewarded(object sender, Reward args)
    {
        AdManager.AddQueue(() =>
        {
            _rewarded = true;
            if (_videoClosedCallback == null && _videoRewardedCallback != null)
            {
                var tmp = _videoRewardedCallback;
                _videoRewardedCallback = null;
                tmp();
            }
        });
    }

    private void OnVideoLoaded(object sender, EventArgs args)
    {
        AdManager.AddQueue(() =>
        {
            _videoLoading = false;
            _videoReady = true;
        });
    }

    /// <summary>
    /// Runs the reward callback first if a reward came, then the closed callback with true; the
    /// load retry about 0.016 s later is set up only in the closed-callback branch.
    /// </summary>
    private void OnVideoClosed(object sender, EventArgs args)
    {
        AdManager.AddQueue(() =>
        {
            _videoPlaying = false;
            if (_rewarded && _videoRewardedCallback != null)
            {
                var tmp = _videoRewardedCallback;
                _videoRewardedCallback = null;
                tmp();
            }

            if (_videoClosedCallback != null)
            {
                var tmp = _videoClosedCallback;
                _videoClosedCallback = null;
                tmp(true);

                DOVirtual.DelayedCall(0.016F, () =>
                {
                    if (!_videoReady && !_videoLoading && !_videoPlaying)
                    {
                        Instance.ReadyVideo();
                    }
                });
            }
        });
    }

    /// <summary>
    /// The reward callback is dropped and any pending closed callback gets false; a new load is
    /// tried 120 s later if nothing is ready, loading or playing.
    /// </summary>
    private void OnVideoFailedToLoad(object sender, AdFailedToLoadEventArgs args)
    {
        AdManager.AddQueue(() =>
        {
            _videoLoading = false;
            _videoReady = false;
            _videoRewardedCallback = null;

            if (_videoClosedCallback != null)
            {
                var tmp = _videoClosedCallback;
                _videoClosedCallback = null;
                tmp(false);
            }

            DOVirtual.DelayedCall(120F, () =>
            {
                if (!_videoReady && !_videoLoading && !_videoPlaying)
                {
                    Instance.ReadyVideo();
                }
            });
        });
    }

    /// <summary>
    /// Subscribes the handlers to the SDK's shared rewarded video object once; a non-null _video
    /// prevents a second subscription.
    /// </summary>
    private void VideoInit()
    {
        if (_video != null)
        {
            return;
        }
        
        RewardBasedVideoAd rewardBasedVideo = RewardBasedVideoAd.Instance;
        rewardBasedVideo.OnAdFailedToLoad += OnVideoFailedToLoad;
        rewardBasedVideo.OnAdClosed += OnVideoClosed;
        rewardBasedVideo.OnAdLoaded += OnVideoLoaded;
        rewardBasedVideo.OnAdRewarded += OnVideoRewarded;

        
        _video = rewardBasedVideo;
        
    }

    /// <summary>
    /// The first call initialises and then loads; later calls return while a video is playing,
    /// ready or loading.
    /// </summary>
    public void ReadyVideo()
    {
        if (_video == null)
        {
            VideoInit();
        }
        else if (_videoPlaying || _videoReady || _videoLoading)
        {
            return;
        }

        if (_video != null && !_videoLoading)
        {
            // Reward flag and callbacks are cleared before each load, so nothing from an earlier
            // show carries over.
            _rewarded = false;
            _videoRewardedCallback = null;
            _videoClosedCallback = null;
            _videoLoading = true;

            var adRequest = GetAdRequest(PlacementType.Reward);
            _video.LoadAd(adRequest, VIDEO_ID);
        }
    }

    public void Init()
    {
        MobileAds.SetiOSAppPauseOnBackground(true);
        MobileAds.Initialize(APP_ID);
    }

    /// <summary>
    /// Answers from the SDK's IsLoaded; when not loaded and not loading or playing it starts a
    /// load, so polling also retries.
    /// </summary>
    public bool IsReadyVideo()
    {
        if(_video == null)
        {
            VideoInit();
        }
        if (_video.IsLoaded())
        {
            return true;
        }

        if (!_videoLoading && !_videoPlaying)
        {
            ReadyVideo();
        }
        return false;
    }

    public void ShowVideo(string adUnitId, UnityAction rewardedCallback, UnityAction<bool> closedCallback = null)
    {
        
        // Reports false at once when the SDK has no loaded video.
        if (_video == null || _video.IsLoaded() == false)
        {
            if (closedCallback != null)
            {
                closedCallback(false);
            }
            return;
        }

        _rewarded = false;
        // Ready is cleared here so a later ReadyVideo is not blocked once the video closes.
        _videoReady = false;
        _videoLoading = false;
        _videoPlaying = true;
        _videoRewardedCallback = rewardedCallback;
        _videoClosedCallback = closedCallback;
        if (_video != null && _video.IsLoaded())
        {
            _video.Show();
        }
    }
}
