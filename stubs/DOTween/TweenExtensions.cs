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

		public static T Play<T>(this T t) where T : Tween
		{
			if (t != null && t.active && t.parent == null && !t.isComplete && !t.isPlaying)
			{
				t.isPlaying = true;
				t.playPending = true;
			}
			return t;
		}

		public static bool IsComplete(this Tween t)
		{
			return t != null && t.active && t.isComplete;
		}

		public static bool IsPlaying(this Tween t)
		{
			return t != null && t.active && t.isPlaying && !t.isComplete;
		}

	}
}
