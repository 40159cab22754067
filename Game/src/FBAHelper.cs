/*
 * Loads and shows one Audience Network interstitial at a time through static state.
 * ReadyInterstitial makes the ad, registers it with AdManager's game object and sets delegates
 * that mark it loaded, dispose it on error or close, and schedule another load. ShowInterstitial
 * gives the close callback to those delegates, which call it with true when the ad closes; any
 * failure to show reports false at once. Retries wait 120 s after a load error and 30 s after a
 * close or failed show.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class FBAHelper
{
    public const string FB_INTERSTITIAL = "YOUR_PLACEMENT_ID";

    public static bool IsReadyInterstitial()
    {
        return interstitialAd_loaded;
    }

    /// <summary>
    /// Returns false with no new request while an ad object exists, and true once a load has
    /// started.
    /// </summary>
    public static bool ReadyInterstitial()
    {
        if (interstitialAd != null)
        {
            return false;
        }

        interstitialAd_loaded = false;
        interstitialAd = new AudienceNetwork.InterstitialAd(FB_INTERSTITIAL);
        interstitialAd.Register(AdManager.Instance.gameObject);
        // Set delegates to get notified on changes or when the user interacts with the ad.
        interstitialAd.InterstitialAdDidLoad = delegate ()
        {
            interstitialAd_loaded = true;
        };

        interstitialAd.InterstitialAdDidFailWithError = delegate (string error)
        {
            Debug.Log("Interstitial ad failed to load with error: " + error);
            if (interstitialAd != null)
            {
                interstitialAd_loaded = false;
                interstitialAd.Dispose();
                interstitialAd = null;
                // After 120 s a new load is tried only if nothing has loaded by then.
                DOVirtual.DelayedCall(120F, () =>
                {
                    if (!IsReadyInterstitial())
                    {
                        ReadyInterstitial();
                    }
                });
            }
        };

        interstitialAd.InterstitialAdDidClose = delegate ()
        {
            // Does nothing if the ad was already disposed.
            if (interstitialAd != null)
            {
                if (closedCallback != null)
                {
                    // Copied and cleared before the call so it runs once.
                    UnityAction<bool> temp = closedCallback;
                    closedCallback = null;
                    temp(true);
                }
                interstitialAd.Dispose();
                interstitialAd = null;
                Reset();

                DOVirtual.DelayedCall(30F, () =>
                {
                    if (!IsReadyInterstitial())
                    {
                        ReadyInterstitial();
                    }
                });
            }
        };

        // Initiate a request to load an ad.
        interstitialAd.LoadAd();
        return true;
    }

    private static void Reset()
    {
        interstitialAd_loaded = false;
        closedCallback = null;
    }

    public static void ShowInterstitial(UnityAction<bool> closedCallback)
    {

        // Reports false at once when no ad exists or the library says it is not valid.
        if (interstitialAd == null || !interstitialAd.IsValid())
        {
            if (closedCallback != null)
                closedCallback(false);
            return;
        }

        // Clears the loaded flag before showing, so IsReadyInterstitial reports false while the ad
        // is up.
        Reset();
        FBAHelper.closedCallback = closedCallback;
        bool result = interstitialAd.Show();
        // A failed Show disposes the ad, reports false and retries 30 s later.
        if (result == false)
        {
            interstitialAd.Dispose();
            interstitialAd = null;

            if (closedCallback != null)
            {
                closedCallback(false);
            }

            DOVirtual.DelayedCall(30F, () =>
            {
                if (!IsReadyInterstitial())
                {
                    ReadyInterstitial();
                }
            });
        }
    }

    /// <summary>
    /// Shared by the static methods and the delegates set in ReadyInterstitial.
    /// </summary>
    static AudienceNetwork.InterstitialAd interstitialAd = null;
    static bool interstitialAd_loaded = false;
    static UnityEngine.Events.UnityAction<bool> closedCallback;
}
