// Stands in for DOTween (DG.Tweening): TweenSettingsExtensions, the chained settings and callbacks of a tween.
namespace DG.Tweening
{
	public static class TweenSettingsExtensions
	{

		// The object DOKill / DOTween.Kill find this tween by (and whose destruction kills it).
		public static T SetTarget<T>(this T t, object target) where T : Tween
		{
			if (t != null) t.target = target;
			return t;
		}

		// loops: -1 = infinite (turned into 1 when the tween is nested in a sequence).
		public static T SetLoops<T>(this T t, int loops) where T : Tween
		{
			if (t == null || t.startupDone) return t;
			if (loops < -1) loops = -1;
			else if (loops == 0) loops = 1;
			if (t.parent != null && loops < 0) loops = 1;
			t.loops = loops;
			return t;
		}

		public static T SetEase<T>(this T t, Ease ease) where T : Tween
		{
			if (t != null) t.easeType = ease;
			return t;
		}

		// Waits delay seconds before starting (no effect once started; nested tweens turn it into an offset).
		public static T SetDelay<T>(this T t, float delay) where T : Tween
		{
			if (t == null || t.startupDone || t.parent != null) return t;
			t.delay = delay > 0f ? delay : 0f;
			t.elapsedDelay = 0f;
			t.delayComplete = t.delay <= 0f;
			return t;
		}

		public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
		{
			if (t != null) t.onUpdate = action;
			return t;
		}

		public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
		{
			if (t != null) t.onComplete = action;
			return t;
		}

		// Adds a tween at the end of the sequence's timeline.
		public static Sequence Append(this Sequence s, Tween t)
		{
			if (s != null && s.active && !s.startupDone) s.InsertChild(s.duration, t);
			return s;
		}
	}
}
