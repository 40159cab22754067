// Stands in for DOTween (DG.Tweening): the easing curves (Robert Penner's equations), progress 0..1 in and out.
using System;

namespace DG.Tweening
{
	internal static class EaseManager
	{
		const float Pi = (float)Math.PI;
		const float HalfPi = Pi * 0.5f;

		/// <summary>
		/// Here overshoot shapes only the Back eases: DOTween also passes it to the Elastic eases
		/// as their amplitude and takes a period for them, which this stub fixes at 0.3, or 0.45
		/// for InOutElastic.
		/// </summary>
		internal static float Evaluate(Ease ease, float t, float overshoot = 1.70158f)
		{
			if (t <= 0f) return 0f;
			if (t >= 1f) return 1f;
			switch (ease)
			{
				case Ease.Linear: return t;
				case Ease.InSine: return 1f - (float)Math.Cos(t * HalfPi);
				case Ease.OutSine: return (float)Math.Sin(t * HalfPi);
				case Ease.InOutSine: return -0.5f * ((float)Math.Cos(Pi * t) - 1f);
				case Ease.InQuad: return t * t;
				case Ease.OutQuad: return 1f - (1f - t) * (1f - t);
				case Ease.InOutQuad: return t < 0.5f ? 2f * t * t : 1f - Pow(-2f * t + 2f, 2) * 0.5f;
				case Ease.InCubic: return t * t * t;
				case Ease.OutCubic: return 1f - Pow(1f - t, 3);
				case Ease.InOutCubic: return t < 0.5f ? 4f * t * t * t : 1f - Pow(-2f * t + 2f, 3) * 0.5f;
				case Ease.InQuart: return Pow(t, 4);
				case Ease.OutQuart: return 1f - Pow(1f - t, 4);
				case Ease.InOutQuart: return t < 0.5f ? 8f * Pow(t, 4) : 1f - Pow(-2f * t + 2f, 4) * 0.5f;
				case Ease.InQuint: return Pow(t, 5);
				case Ease.OutQuint: return 1f - Pow(1f - t, 5);
				case Ease.InOutQuint: return t < 0.5f ? 16f * Pow(t, 5) : 1f - Pow(-2f * t + 2f, 5) * 0.5f;
				case Ease.InExpo: return t <= 0f ? 0f : (float)Math.Pow(2, 10 * t - 10);
				case Ease.OutExpo: return t >= 1f ? 1f : 1f - (float)Math.Pow(2, -10 * t);
				case Ease.InOutExpo:
					if (t <= 0f) return 0f;
					if (t >= 1f) return 1f;
					return t < 0.5f ? (float)Math.Pow(2, 20 * t - 10) * 0.5f : (2f - (float)Math.Pow(2, -20 * t + 10)) * 0.5f;
				case Ease.InCirc: return 1f - (float)Math.Sqrt(Math.Max(0f, 1f - t * t));
				case Ease.OutCirc: return (float)Math.Sqrt(Math.Max(0f, 1f - (t - 1f) * (t - 1f)));
				case Ease.InOutCirc:
					return t < 0.5f
						? (1f - (float)Math.Sqrt(Math.Max(0f, 1f - 4f * t * t))) * 0.5f
						: ((float)Math.Sqrt(Math.Max(0f, 1f - Pow(-2f * t + 2f, 2))) + 1f) * 0.5f;
				case Ease.InElastic: return InElastic(t, 0.3f);
				case Ease.OutElastic: return 1f - InElastic(1f - t, 0.3f);
				case Ease.InOutElastic:
					return t < 0.5f ? InElastic(2f * t, 0.45f) * 0.5f : 1f - InElastic(2f - 2f * t, 0.45f) * 0.5f;
				case Ease.InBack: return t * t * ((overshoot + 1f) * t - overshoot);
				case Ease.OutBack:
				{
					float u = t - 1f;
					return 1f + u * u * ((overshoot + 1f) * u + overshoot);
				}
				case Ease.InOutBack:
				{
					float s = overshoot * 1.525f;
					return t < 0.5f
						? Pow(2f * t, 2) * ((s + 1f) * 2f * t - s) * 0.5f
						: (Pow(2f * t - 2f, 2) * ((s + 1f) * (2f * t - 2f) + s) + 2f) * 0.5f;
				}
				case Ease.InBounce: return 1f - OutBounce(1f - t);
				case Ease.OutBounce: return OutBounce(t);
				case Ease.InOutBounce: return t < 0.5f ? (1f - OutBounce(1f - 2f * t)) * 0.5f : (1f + OutBounce(2f * t - 1f)) * 0.5f;
				default: return 1f - (1f - t) * (1f - t); // Unset: the default ease, OutQuad
			}
		}

		static float Pow(float v, int n)
		{
			float r = 1f;
			for (int i = 0; i < n; i++) r *= v;
			return r;
		}

		// Elastic start: a sine wave of the given period growing exponentially to 1 at t = 1.
		static float InElastic(float t, float period)
		{
			if (t <= 0f) return 0f;
			if (t >= 1f) return 1f;
			float s = period / 4f;
			float u = t - 1f;
			return -(float)(Math.Pow(2, 10 * u) * Math.Sin((u - s) * (2 * Math.PI) / period));
		}

		static float OutBounce(float t)
		{
			const float n = 7.5625f, d = 2.75f;
			if (t < 1f / d) return n * t * t;
			if (t < 2f / d) { t -= 1.5f / d; return n * t * t + 0.75f; }
			if (t < 2.5f / d) { t -= 2.25f / d; return n * t * t + 0.9375f; }
			t -= 2.625f / d;
			return n * t * t + 0.984375f;
		}
	}
}
