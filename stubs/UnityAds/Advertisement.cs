// Stand-in for Unity Ads (UnityEngine.Advertisements 2.x/3.x): Advertisement, ShowOptions, ShowResult.
// Initialising makes every placement ready; a shown ad finishes at once (the result arrives on the
// next frame, when the ad would close).
using System;

namespace UnityEngine.Advertisements
{
	public enum ShowResult
	{
		Failed,
		Skipped,
		Finished
	}

	public class ShowOptions
	{
		public Action<ShowResult> resultCallback { get; set; }
	}

	public static class Advertisement
	{
		static bool _initialized;
		static bool _showing;

		static Advertisement()
		{
			Engine.Resetting += () =>
			{
				_initialized = false;
				_showing = false;
			};
		}

		public static bool isInitialized => _initialized;

		public static void Initialize(string gameId)
		{
			if (_initialized)
				return;
			_initialized = true;
			Debug.Log("[UnityAds] initialized: " + gameId);
		}

		public static bool IsReady(string placementId) => _initialized && !_showing;

		public static void Show(string placementId, ShowOptions showOptions)
		{
			ShowResult result = IsReady(placementId) ? ShowResult.Finished : ShowResult.Failed;
			if (result == ShowResult.Finished)
				_showing = true;
			Debug.Log("[UnityAds] show " + placementId + ": " + result);
			SdkMainThread.Post(() =>
			{
				_showing = false;
				showOptions?.resultCallback?.Invoke(result);
			});
		}
	}
}
