// Stands in for DOTween (DG.Tweening): Tween and Tweener, the state of one tween and how it moves to a time.
using System;

namespace DG.Tweening
{
	// How much of the callbacks a move fires: none (rewinds), Goto (Complete: OnUpdate, OnComplete), Update (all).
	internal enum CallMode { None, Goto, Update }

	public abstract class ABSSequentiable
	{
		// Start and end of this tween on its parent sequence's timeline.
		internal float sequencedPosition;
		internal float sequencedEndPosition;
	}

	public abstract class Tween : ABSSequentiable
	{
		// This tween's own time multiplier (ignored while nested in a sequence).
		public float timeScale = 1f;

		internal object target;
		internal object id;
		internal Sequence parent;

		internal float duration;
		internal int loops = 1;
		internal LoopType loopType = LoopType.Restart;
		internal float delay;
		internal float elapsedDelay;
		internal bool delayComplete = true;
		internal Ease easeType = Ease.OutQuad;
		internal bool autoKill = true;
		internal bool ignoreTimeScale;
		internal bool isRelative;

		internal bool active = true;
		internal bool isPlaying = true;
		internal bool isComplete;
		internal bool startupDone;
		internal bool playedOnce;
		internal bool playPending = true;

		// The loop being played and the time inside it (at the end: last loop, position == duration).
		internal int loopIndex;
		internal float position;
		// While nested: the parent's last local time given to this tween (-1: not reached / rewound).
		internal float seqLocal = -1f;

		internal const float Epsilon = 1e-5f;

		internal TweenCallback onStart, onPlay, onUpdate, onStepComplete, onComplete, onKill;

		internal float FullDuration { get { return loops < 0 ? float.PositiveInfinity : duration * loops; } }

		internal double ElapsedFull { get { return (double)loopIndex * duration + position; } }

		// Takes start values the first time the tween moves; false when the target is gone.
		internal abstract bool Startup();

		// Applies the tween for a move from one loop/time to another.
		internal abstract void Move(int fromLoop, float fromPos, int toLoop, float toPos, CallMode mode);

		internal virtual void KillChildren() { }

		// One update of a top-level tween by dt seconds (already scaled).
		internal void Step(float dt)
		{
			if (!delayComplete)
			{
				elapsedDelay += dt;
				if (elapsedDelay < delay - Epsilon) return;
				dt = Math.Max(0f, elapsedDelay - delay);
				elapsedDelay = delay;
				delayComplete = true;
			}
			GotoFull(ElapsedFull + dt, CallMode.Update);
		}

		// Moves to a time counted from the start of the first loop, firing callbacks per mode.
		internal void GotoFull(double to, CallMode mode)
		{
			if (!active) return;
			if (!startupDone)
			{
				if (TweenManager.TargetGone(target))
				{
					Root.DoKill(false);
					return;
				}
				startupDone = true;
				bool ok;
				try { ok = Startup(); }
				catch (Exception e) { TweenManager.Warn(this, e); ok = false; }
				if (!ok)
				{
					Root.DoKill(false);
					return;
				}
			}
			if (mode != CallMode.None)
			{
				if (!playedOnce)
				{
					playedOnce = true;
					Fire(onStart);
					if (!active) return;
				}
				if (playPending)
				{
					playPending = false;
					Fire(onPlay);
					if (!active) return;
				}
			}

			int fromLoop = loopIndex;
			float fromPos = position;
			bool wasComplete = isComplete;
			int toLoop;
			float toPos;
			bool complete = false;
			if (to < 0) to = 0;
			if (duration <= 0f)
			{
				// No length: a rewind goes to the start, any other move ends one loop (or all).
				if (mode == CallMode.None && to <= 0) { toLoop = 0; toPos = 0f; }
				else if (loops >= 0) { toLoop = Math.Max(loops - 1, 0); toPos = 1f; complete = true; }
				else { toLoop = loopIndex + (position > 0f ? 1 : 0); toPos = 1f; }
			}
			else
			{
				// A small tolerance so that summed frame times (1/60 s thirty times) reach 0.5 s.
				double n = Math.Floor((to + Epsilon) / duration);
				if (loops >= 0 && n >= loops) { toLoop = loops - 1; toPos = duration; complete = true; }
				else { toLoop = (int)n; toPos = (float)Math.Max(0.0, to - n * duration); }
			}

			loopIndex = toLoop;
			position = toPos;
			isComplete = complete;
			Move(fromLoop, fromPos, toLoop, toPos, mode);
			if (!active || mode == CallMode.None) return;

			Fire(onUpdate);
			if (!active) return;
			if (mode == CallMode.Update && onStepComplete != null)
			{
				int steps = toLoop - fromLoop + (complete && !wasComplete ? 1 : 0);
				if (duration <= 0f && loops < 0) steps = 1;
				for (int i = 0; i < steps; i++)
				{
					Fire(onStepComplete);
					if (!active) return;
				}
			}
			if (complete && !wasComplete)
			{
				if (parent == null) isPlaying = false;
				Fire(onComplete);
				if (active && autoKill && parent == null) DoKill(true);
			}
		}

		internal void DoKill(bool fireOnKill)
		{
			if (!active) return;
			active = false;
			isPlaying = false;
			KillChildren();
			if (fireOnKill) Fire(onKill);
		}

		// The outermost sequence holding this tween (itself when not nested).
		internal Tween Root
		{
			get
			{
				Tween t = this;
				while (t.parent != null) t = t.parent;
				return t;
			}
		}

		// Runs a callback. One that throws is reported (as the engine reports its own callbacks) and, as in
		// DOTween's safe mode, its tween (the whole sequence when nested) is killed.
		internal void Fire(TweenCallback cb)
		{
			if (cb == null) return;
			try { cb(); }
			catch (Exception e)
			{
				TweenManager.Report(e);
				Root.DoKill(false);
			}
		}
	}

	public abstract class Tweener : Tween
	{
		// Takes the start values (lazily, when the tween first moves).
		internal Func<bool> startup;
		// Sets the target for a progress value: eased 0..1 (plus the loop number for Incremental loops).
		internal Action<float> apply;
		// true: apply gets the linear progress and eases each of its own segments (punch, shake).
		internal bool rawProgress;

		internal override bool Startup()
		{
			return startup == null || startup();
		}

		internal override void Move(int fromLoop, float fromPos, int toLoop, float toPos, CallMode mode)
		{
			float t = duration > 0f ? toPos / duration : (toPos > 0f ? 1f : 0f);
			if (loopType == LoopType.Yoyo && (toLoop & 1) == 1) t = 1f - t;
			float v = rawProgress ? t : EaseManager.Evaluate(easeType, t);
			if (loopType == LoopType.Incremental) v += toLoop;
			// As DOTween's safe mode: a destroyed target or a failing setter kills the tween (the whole sequence
			// when nested), the latter with a warning.
			if (TweenManager.TargetGone(target))
			{
				Root.DoKill(false);
				return;
			}
			try { apply?.Invoke(v); }
			catch (Exception e)
			{
				TweenManager.Warn(this, e);
				Root.DoKill(false);
			}
		}

		// Progress eased per segment, for tweens made of segments (punch, shake).
		internal float EaseSegment(float t)
		{
			return EaseManager.Evaluate(easeType, t);
		}
	}
}

namespace DG.Tweening.Core
{
	// Tweener for a value of type T1 reached through a T2 end value with TPlugOptions options.
	public class TweenerCore<T1, T2, TPlugOptions> : Tweener where TPlugOptions : struct
	{
		internal TweenerCore() { }
	}
}
