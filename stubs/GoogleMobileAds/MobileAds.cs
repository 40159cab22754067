// Stand-in for Google Mobile Ads 3.x (GoogleMobileAds.Api): MobileAds, AdRequest, AdSize, AdPosition and
// the event args. Ads load at once and, when shown, complete at once; the events are raised on the next
// frame, as the SDK raises them some time after the call (the game queues them itself).
using System;

namespace GoogleMobileAds.Api
{
	public class MobileAds
	{
		public static void Initialize(string appId)
		{
			UnityEngine.Debug.Log("[AdMob] initialized: " + appId);
		}

		public static void SetiOSAppPauseOnBackground(bool pause)
		{
		}
	}

	public class AdRequest
	{
		AdRequest()
		{
		}

		public class Builder
		{
			public AdRequest Build() => new AdRequest();
		}
	}

	public class AdSize
	{
		// Height in density-independent pixels (a smart banner on a phone is 50 dp high).
		readonly int _heightDp;

		AdSize(int heightDp)
		{
			_heightDp = heightDp;
		}

		public static readonly AdSize SmartBanner = new AdSize(50);

		internal float HeightInPixels => _heightDp * UnityEngine.Screen.width / 360f;
	}

	public enum AdPosition
	{
		Bottom
	}

	public class AdFailedToLoadEventArgs : EventArgs
	{
	}

	public class Reward : EventArgs
	{
	}
}
