// Stands in for DOTween (DG.Tweening): the static DOTween class (sequences, generic tweens, global control).
using DG.Tweening.Core;

namespace DG.Tweening
{
	public static class DOTween
	{
		// Global time multiplier for every tween.
		public static float timeScale = 1f;

		public static Sequence Sequence()
		{
			var s = new Sequence();
			TweenManager.Add(s);
			return s;
		}

		public static Tweener To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
		{
			return TweenBuilder.To(null, getter, setter, endValue, duration, TweenBuilder.Lerp, (a, b) => a + b);
		}

		public static Tweener To(DOGetter<int> getter, DOSetter<int> setter, int endValue, float duration)
		{
			return TweenBuilder.To(null, getter, setter, endValue, duration,
				(a, b, v) => (int)System.Math.Round(a + (double)(b - a) * v), (a, b) => a + b);
		}

		public static Tweener To(DOGetter<long> getter, DOSetter<long> setter, long endValue, float duration)
		{
			return TweenBuilder.To(null, getter, setter, endValue, duration,
				(a, b, v) => (long)System.Math.Round(a + (double)(b - a) * v), (a, b) => a + b);
		}

		// Kills the tweens with this target or id; complete: completes them first (OnComplete fires).
		public static int Kill(object targetOrId, bool complete = false)
		{
			if (targetOrId == null) return 0;
			return TweenManager.Kill(TweenManager.Find(targetOrId, false), complete);
		}

	}
}
