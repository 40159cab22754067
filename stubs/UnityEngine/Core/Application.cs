// Stand-in for UnityEngine.Application: app identity, data folder, platform and the low-memory event.
using System;

namespace UnityEngine
{
	public static class Application
	{
		public delegate void LowMemoryCallback();

		public static event LowMemoryCallback lowMemory;

		internal static void Reset()
		{
			lowMemory = null;
			targetFrameRate = -1;
			isQuitting = false;
		}

		internal static bool isQuitting;

		public static string persistentDataPath => Engine.DataPath;
		/// <summary>
		/// Fixed here: Unity reads platform, version, identifier, language and reachability from
		/// the build and device.
		/// </summary>
		public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
		public static string version => "1.0.0";
		public static string identifier => "com.match3.game";
		public static SystemLanguage systemLanguage => SystemLanguage.English;
		public static NetworkReachability internetReachability => NetworkReachability.ReachableViaLocalAreaNetwork;
		public static int targetFrameRate { get; set; } = -1;

		public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

		public static void Quit()
		{
			isQuitting = true;
			Debug.Log("Application.Quit");
		}

	}
}
