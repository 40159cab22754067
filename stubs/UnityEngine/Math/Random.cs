// Stand-in for UnityEngine.Random: one seeded generator, reset by Engine.Boot so runs are deterministic.
using System;

namespace UnityEngine
{
	public static class Random
	{
		public const int DefaultSeed = 12345;

		static System.Random _rng = new System.Random(DefaultSeed);
		static int _seed = DefaultSeed;

		// A new boot starts from the default seed too, should the host not reseed (Engine.Boot may call Reset after).
		static Random()
		{
			Engine.Resetting += () => Reset();
		}

		/// <summary>Host-facing: restarts the generator with a seed (Engine.Boot calls it).</summary>
		public static void Reset(int seed = DefaultSeed)
		{
			_seed = seed;
			_rng = new System.Random(seed);
		}

		public static void InitState(int seed) => Reset(seed);

		/// <summary>A float in [0, 1] inclusive.</summary>
		public static float value => (float)(_rng.Next(0, 0x1000001) / (double)0x1000000);

		/// <summary>An int in [min, max) (max exclusive); min when max &lt;= min.</summary>
		public static int Range(int min, int max)
		{
			if (max <= min) return min;
			return _rng.Next(min, max);
		}

		/// <summary>A float in [min, max] inclusive.</summary>
		public static float Range(float min, float max) => min + (max - min) * value;

		public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
	}
}
