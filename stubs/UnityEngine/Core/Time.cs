// Stand-in for UnityEngine.Time: simulated time advanced by the Engine's frames.
namespace UnityEngine
{
	public static class Time
	{
		internal static double _time;
		internal static double _unscaledTime;
		internal static double _levelLoadTime;
		internal static int _frameCount;
		static float _timeScale = 1f;

		internal static void Reset()
		{
			_time = 0;
			_unscaledTime = 0;
			_levelLoadTime = 0;
			_frameCount = 0;
			_timeScale = 1f;
		}

		// Called at the end of each frame.
		internal static void Advance()
		{
			_time += deltaTime;
			_unscaledTime += Engine.DeltaTime;
			_frameCount++;
		}

		public static float deltaTime => Engine.DeltaTime * _timeScale;
		public static float unscaledDeltaTime => Engine.DeltaTime;
		public static float time => (float)_time;
		public static float unscaledTime => (float)_unscaledTime;
		/// <summary>
		/// Simulated time here, equal to unscaledTime, while Unity's realtimeSinceStartup is
		/// wall-clock time.
		/// </summary>
		public static float realtimeSinceStartup => (float)_unscaledTime;
		public static float timeSinceLevelLoad => (float)(_time - _levelLoadTime);
		public static int frameCount => _frameCount;

		public static float timeScale
		{
			get => _timeScale;
			set => _timeScale = value < 0f ? 0f : value;
		}
	}
}
