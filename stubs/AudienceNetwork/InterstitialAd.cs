// Stand-in for Facebook Audience Network 5.x (AudienceNetwork.InterstitialAd and its bridge delegates):
// an interstitial loads at once and, when shown, closes at once. The delegates are called on the next
// frame on the main thread, as the SDK's bridge calls them.
using System;
using UnityEngine;

namespace AudienceNetwork
{
	public delegate void FBInterstitialAdBridgeCallback();

	public delegate void FBInterstitialAdBridgeErrorCallback(string error);

	public sealed class InterstitialAd : IDisposable
	{
		readonly string _placementId;
		bool _loaded;
		bool _disposed;

		public InterstitialAd(string placementId)
		{
			_placementId = placementId;
		}

		public FBInterstitialAdBridgeCallback InterstitialAdDidLoad { get; set; }
		public FBInterstitialAdBridgeCallback InterstitialAdDidClose { get; set; }
		public FBInterstitialAdBridgeErrorCallback InterstitialAdDidFailWithError { get; set; }

		public void Register(GameObject gameObject)
		{
		}

		public void LoadAd()
		{
			SdkMainThread.Post(() =>
			{
				if (_disposed)
					return;
				_loaded = true;
				InterstitialAdDidLoad?.Invoke();
			});
		}

		public bool IsValid() => _loaded && !_disposed;

		public bool Show()
		{
			if (!IsValid())
				return false;
			_loaded = false;
			Debug.Log("[AudienceNetwork] interstitial shown: " + _placementId);
			SdkMainThread.Post(() =>
			{
				if (!_disposed)
					InterstitialAdDidClose?.Invoke();
			});
			return true;
		}

		public void Dispose()
		{
			_disposed = true;
			_loaded = false;
		}
	}
}
