// Stand-in for GoogleMobileAds.Api.RewardBasedVideoAd: the shared rewarded video loads at once; Show plays
// it to the end, so OnAdRewarded then OnAdClosed are raised (on the next frame).
using System;

namespace GoogleMobileAds.Api
{
	public class RewardBasedVideoAd
	{
		static readonly RewardBasedVideoAd _instance = new RewardBasedVideoAd();

		bool _loading;
		bool _loaded;

		RewardBasedVideoAd()
		{
			UnityEngine.Engine.Resetting += () =>
			{
				_loading = false;
				_loaded = false;
			};
		}

		public static RewardBasedVideoAd Instance => _instance;

		public event EventHandler<EventArgs> OnAdLoaded;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;
		public event EventHandler<Reward> OnAdRewarded;
		public event EventHandler<EventArgs> OnAdClosed;

		/// <summary>
		/// Never raises OnAdFailedToLoad, unlike the real SDK, which raises it when no ad can be
		/// loaded.
		/// </summary>
		public void LoadAd(AdRequest request, string adUnitId)
		{
			if (_loading)
				return;
			if (_loaded)
			{
				SdkMainThread.Post(() => OnAdLoaded?.Invoke(this, EventArgs.Empty));
				return;
			}
			_loading = true;
			SdkMainThread.Post(() =>
			{
				_loading = false;
				_loaded = true;
				OnAdLoaded?.Invoke(this, EventArgs.Empty);
			});
		}

		public bool IsLoaded() => _loaded;

		public void Show()
		{
			if (!_loaded)
				return;
			_loaded = false;
			UnityEngine.Debug.Log("[AdMob] rewarded video shown");
			SdkMainThread.Post(() =>
			{
				OnAdRewarded?.Invoke(this, new Reward());
				OnAdClosed?.Invoke(this, EventArgs.Empty);
			});
		}
	}
}
