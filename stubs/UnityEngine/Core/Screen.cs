// Stand-in for UnityEngine.Screen: a fixed 720 x 1280 portrait screen.
namespace UnityEngine
{
	public static class Screen
	{
		internal static void Reset()
		{
			sleepTimeout = SleepTimeout.SystemSetting;
		}

		public static int width => 720;
		public static int height => 1280;
		public static float dpi => 320f;
		public static Rect safeArea => new Rect(0f, 0f, width, height);
		public static int sleepTimeout { get; set; } = SleepTimeout.SystemSetting;

	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class SystemInfo
	{
		/// <summary>
		/// Always 4096 here, while Unity reports the device's memory in megabytes.
		/// </summary>
		public static int systemMemorySize => 4096;
	}
}
