// Stands in for DOTween (DG.Tweening): TweenExtensions, control and queries of a tween.
namespace DG.Tweening
{
	public static class TweenExtensions
	{
		// Goes to the end, firing OnUpdate and OnComplete (not for infinite loops or nested tweens).
		public static void Complete(this Tween t)
		{
			if (t == null || !t.active || t.parent != null || t.loops < 0 || t.isComplete) return;
			t.delayComplete = true;
			t.elapsedDelay = t.delay;
			t.GotoFull(t.FullDuration, CallMode.Goto);
		}

		// Kills the tween: OnComplete never fires, unless complete is true (it is completed first).
		public static void Kill(this Tween t, bool complete = false)
		{
			if (t == null || !t.active || t.parent != null) return;
			if (complete) t.Complete();
			t.DoKill(true);
		}

		public static T Pause<T>(this T t) where T : Tween
		{
			if (t != null && t.active && t.parent == null) t.isPlaying = false;
			return t;
		}

		public static T Play<T>(this T t) where T : Tween
		{
			if (t != null && t.active && t.parent == null && !t.isComplete && !t.isPlaying)
			{
				t.isPlaying = true;
				t.playPending = true;
			}
			return t;
		}

		// Back to the start values and playing again from the start (with the delay unless includeDelay is false).
		public static void Restart(this Tween t, bool includeDelay = true)
		{
			if (t == null || !t.active || t.parent != null) return;
			Rewind(t, includeDelay);
			t.isPlaying = true;
			t.playPending = true;
		}

		// Back to the start values, paused.
		public static void Rewind(this Tween t, bool includeDelay = true)
		{
			if (t == null || !t.active || t.parent != null) return;
			t.GotoStart();
			t.loopIndex = 0;
			t.position = 0f;
			t.isComplete = false;
			t.isPlaying = false;
			if (includeDelay)
			{
				t.elapsedDelay = 0f;
				t.delayComplete = t.delay <= 0f;
			}
		}

		public static bool IsActive(this Tween t)
		{
			return t != null && t.active;
		}

		public static bool IsComplete(this Tween t)
		{
			return t != null && t.active && t.isComplete;
		}

		public static bool IsPlaying(this Tween t)
		{
			return t != null && t.active && t.isPlaying && !t.isComplete;
		}

		public static float Duration(this Tween t, bool includeLoops = true)
		{
			if (t == null || !t.active) return 0f;
			return includeLoops ? t.FullDuration : t.duration;
		}

		public static float Elapsed(this Tween t, bool includeLoops = true)
		{
			if (t == null || !t.active) return 0f;
			return includeLoops ? (float)t.ElapsedFull : t.position;
		}
	}
}
