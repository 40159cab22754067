// Stand-in for GoogleMobileAds.Api.BannerView: a banner that loads at once (OnAdLoaded on the next frame).
using System;

namespace GoogleMobileAds.Api
{
	/// <summary>
	/// Loading never fails here, so OnAdFailedToLoad is never raised.
	/// </summary>
	public class BannerView
	{
		readonly AdSize _size;
		bool _destroyed;

		public BannerView(string adUnitId, AdSize adSize, AdPosition position)
		{
			_size = adSize;
		}

		public event EventHandler<EventArgs> OnAdLoaded;
		public event EventHandler<AdFailedToLoadEventArgs> OnAdFailedToLoad;

		public void LoadAd(AdRequest request)
		{
			SdkMainThread.Post(() =>
			{
				if (!_destroyed)
					OnAdLoaded?.Invoke(this, EventArgs.Empty);
			});
		}

		public void Show()
		{
		}

		public void Hide()
		{
		}

		public void Destroy()
		{
			_destroyed = true;
		}

		public float GetHeightInPixels() => _size.HeightInPixels;
	}
}
