// Stands in for DOTween (DG.Tweening): Sequence, a tween that plays nested tweens on its own timeline.
using System;
using System.Collections.Generic;

namespace DG.Tweening
{
	public sealed class Sequence : Tween
	{
		internal readonly List<Tween> children = new List<Tween>();
		// The (eased) timeline time the children were last moved to.
		internal float seqTime;

		internal Sequence()
		{
			easeType = Ease.Linear;
		}

		// Puts a tween on the timeline at a time: its delay becomes an offset, infinite loops become one.
		internal void InsertChild(float at, Tween t)
		{
			if (t == null || t == this || t.parent != null || !t.active) return;
			t.parent = this;
			at += t.delay;
			t.delay = 0f;
			t.elapsedDelay = 0f;
			t.delayComplete = true;
			if (t.loops < 0) t.loops = 1;
			t.autoKill = false;
			t.seqLocal = -1f;
			t.sequencedPosition = at;
			t.sequencedEndPosition = at + t.duration * t.loops;
			if (t.sequencedEndPosition > duration) duration = t.sequencedEndPosition;
			children.Add(t);
		}

		internal override bool Startup()
		{
			return true;
		}

		internal override void Move(int fromLoop, float fromPos, int toLoop, float toPos, CallMode mode)
		{
			if (toLoop < fromLoop || (toLoop == fromLoop && toPos < fromPos))
			{
				Traverse(Map(toLoop, toPos), CallMode.None);
				return;
			}
			for (int l = fromLoop; ; l++)
			{
				// A new Restart/Incremental loop starts from the top: the children go back to their start values.
				if (l != fromLoop && loopType != LoopType.Yoyo) Traverse(0f, CallMode.None);
				float end = l == toLoop ? toPos : (duration > 0f ? duration : 1f);
				Traverse(Map(l, end), mode);
				if (l >= toLoop || !active) break;
			}
		}

		float Map(int loop, float pos)
		{
			float t = duration > 0f ? pos / duration : (pos > 0f ? 1f : 0f);
			if (loopType == LoopType.Yoyo && (loop & 1) == 1) t = 1f - t;
			if (easeType != Ease.Linear) t = EaseManager.Evaluate(easeType, t);
			return t * duration;
		}

		void Traverse(float to, CallMode mode)
		{
			if (to >= seqTime)
			{
				for (int i = 0; i < children.Count; i++)
				{
					var c = children[i];
					if (c.sequencedPosition > to) continue;
					float local = Math.Min(to - c.sequencedPosition, c.FullDuration);
					if (c.seqLocal >= 0f && local <= c.seqLocal) continue;
					c.seqLocal = local;
					c.GotoFull(local, mode);
					if (!active) return;
				}
			}
			else
			{
				// Backwards (a rewind, a Yoyo loop going back): values only, no callbacks.
				for (int i = children.Count - 1; i >= 0; i--)
				{
					var c = children[i];
					if (c.seqLocal < 0f) continue;
					float local = Math.Max(0f, Math.Min(to - c.sequencedPosition, c.FullDuration));
					if (local > c.seqLocal) continue;
					c.GotoFull(local, CallMode.None);
					c.seqLocal = local <= 0f ? -1f : local;
				}
			}
			seqTime = to;
		}

		internal override void KillChildren()
		{
			foreach (var c in children) c.DoKill(false);
		}
	}
}
