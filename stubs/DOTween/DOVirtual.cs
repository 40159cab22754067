// Stands in for DOTween (DG.Tweening): DOVirtual.DelayedCall, the game's timer.
namespace DG.Tweening
{
	public static class DOVirtual
	{
		// Calls back after delay seconds (unscaled time unless ignoreTimeScale is false), never synchronously.
		// It is an empty sequence whose step end fires the callback; Kill() cancels it, and it has no target
		// unless SetTarget is called.
		public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
		{
			var s = new Sequence();
			s.duration = delay > 0f ? delay : 0f;
			s.onStepComplete = callback;
			s.ignoreTimeScale = ignoreTimeScale;
			TweenManager.Add(s);
			return s;
		}
	}
}
