// Stand-in for GoogleMobileAds.Api.InterstitialAd: loads at once; Show closes it at once (OnAdClosed on
// the next frame).
using System;

namespace GoogleMobileAds.Api
{
	public class InterstitialAd
	{
		bool _loaded;
		bool _destroyed;

		public InterstitialAd(string adUnitId)
		{
		}

		public event EventHandler<EventArgs> OnAdLoaded;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
		public event EventHandler<EventArgs> OnAdClosed;

		/// <summary>
		/// Unlike the SDK, loading here never fails and ignores the request, so OnAdFailedToLoad is
		/// never raised.
		/// </summary>
		public void LoadAd(AdRequest request)
		{
			SdkMainThread.Post(() =>
			{
				if (_destroyed)
					return;
				_loaded = true;
				OnAdLoaded?.Invoke(this, EventArgs.Empty);
			});
		}

		public bool IsLoaded() => _loaded && !_destroyed;

		public void Show()
		{
			if (!IsLoaded())
				return;
			_loaded = false;
			UnityEngine.Debug.Log("[AdMob] interstitial shown");
			SdkMainThread.Post(() =>
			{
				if (!_destroyed)
					OnAdClosed?.Invoke(this, EventArgs.Empty);
			});
		}

		public void Destroy()
		{
			_destroyed = true;
			_loaded = false;
		}
	}
}
