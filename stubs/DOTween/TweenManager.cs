// Stands in for DOTween (DG.Tweening): the list of running tweens, moved on once per frame by the engine stand-in.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
	internal static class TweenManager
	{
		static readonly List<Tween> _active = new List<Tween>();
		static bool _hooked;

		internal static void Add(Tween t)
		{
			Hook();
			_active.Add(t);
		}

		// Subscribes to the player loop (again after a reset, in case the engine dropped its subscribers).
		static void Hook()
		{
			if (_hooked) return;
			_hooked = true;
			Engine.Updating -= Update;
			Engine.Updating += Update;
			Engine.Resetting -= Reset;
			Engine.Resetting += Reset;
		}

		// Raised once per frame after Update(): moves every playing top-level tween made before this frame's step.
		static void Update()
		{
			float scaled = Time.deltaTime;
			float unscaled = Time.unscaledDeltaTime;
			int n = _active.Count;
			for (int i = 0; i < n && i < _active.Count; i++)
			{
				var t = _active[i];
				if (!t.active || t.parent != null || !t.isPlaying) continue;
				if (TargetGone(t.target))
				{
					// DOTween's safe mode: a tween whose target was destroyed dies silently.
					t.DoKill(false);
					continue;
				}
				float dt = (t.ignoreTimeScale ? unscaled : scaled) * t.timeScale * DOTween.timeScale;
				try { t.Step(dt); }
				catch (Exception e) { Report(e); }
			}
			_active.RemoveAll(t => !t.active || t.parent != null);
		}

		static void Reset()
		{
			foreach (var t in _active) t.DoKill(false);
			_active.Clear();
			DOTween.timeScale = 1f;
			_hooked = false;
		}

		// Top-level tweens matching a target or id (null: all).
		internal static List<Tween> Find(object targetOrId, bool all)
		{
			var list = new List<Tween>();
			foreach (var t in _active)
			{
				if (!t.active || t.parent != null) continue;
				if (all || ReferenceEquals(t.target, targetOrId) || (t.id != null && t.id.Equals(targetOrId)))
					list.Add(t);
			}
			return list;
		}

		internal static int Kill(List<Tween> tweens, bool complete)
		{
			int count = 0;
			foreach (var t in tweens)
			{
				if (!t.active) continue;
				t.Kill(complete);
				count++;
			}
			return count;
		}

		internal static bool TargetGone(object target)
		{
			var o = target as UnityEngine.Object;
			return !ReferenceEquals(o, null) && o == null;
		}

		// An exception from a callback: printed and recorded as the engine does for its own callbacks.
		internal static void Report(Exception e)
		{
			Debug.LogException(e);
		}

		internal static void Warn(Tween t, Exception e)
		{
			Debug.LogWarning("DOTween: a tween's target or setter failed (" + e.GetType().Name + ": " + e.Message + "), the tween is killed");
		}
	}
}
