// Stands in for DOTween (DG.Tweening): ShortcutExtensions, tweens on Transform and AudioSource, and DOKill.
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Core.PathCore;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
	public static class ShortcutExtensions
	{
		// Kills every tween (and delayed call) whose target is this object; complete: completes them first.
		public static int DOKill(this Component target, bool complete = false)
		{
			return DOTween.Kill(target, complete);
		}

		public static Tweener DOFade(this AudioSource target, float endValue, float duration)
		{
			if (endValue < 0f) endValue = 0f;
			else if (endValue > 1f) endValue = 1f;
			return TweenBuilder.Float(target, () => target.volume, x => target.volume = x, endValue, duration);
		}

		public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.V3(target, () => target.position, x => target.position = x, endValue, duration, snapping);
		}

		public static Tweener DOMoveY(this Transform target, float endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.Float(target, () => target.position.y, y => { var p = target.position; p.y = y; target.position = p; }, endValue, duration, snapping);
		}

		public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.V3(target, () => target.localPosition, x => target.localPosition = x, endValue, duration, snapping);
		}

		public static Tweener DOLocalMoveX(this Transform target, float endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.Float(target, () => target.localPosition.x, x => { var p = target.localPosition; p.x = x; target.localPosition = p; }, endValue, duration, snapping);
		}

		public static Tweener DOLocalMoveY(this Transform target, float endValue, float duration, bool snapping = false)
		{
			return TweenBuilder.Float(target, () => target.localPosition.y, y => { var p = target.localPosition; p.y = y; target.localPosition = p; }, endValue, duration, snapping);
		}

		public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
		{
			return Rotate(target, false, endValue, duration, mode);
		}

		public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
		{
			return Rotate(target, true, endValue, duration, mode);
		}

		// Fast: to the end angles the short way round; FastBeyond360: by the full angle difference;
		// WorldAxisAdd / LocalAxisAdd: endValue is added as a rotation about world / local axes.
		static Tweener Rotate(Transform target, bool local, Vector3 endValue, float duration, RotateMode mode)
		{
			var t = new TweenerCore<Quaternion, Vector3, NoOptions>();
			Quaternion startRot = Quaternion.identity;
			Vector3 startEuler = new Vector3(0f, 0f, 0f), change = new Vector3(0f, 0f, 0f);
			t.startup = () =>
			{
				startRot = local ? target.localRotation : target.rotation;
				startEuler = local ? target.localEulerAngles : target.eulerAngles;
				if (mode == RotateMode.Fast || mode == RotateMode.FastBeyond360)
				{
					change = t.isRelative ? endValue : new Vector3(endValue.x - startEuler.x, endValue.y - startEuler.y, endValue.z - startEuler.z);
					if (mode == RotateMode.Fast && !t.isRelative)
						change = new Vector3(Shortest(change.x), Shortest(change.y), Shortest(change.z));
				}
				else change = endValue;
				return true;
			};
			t.apply = v =>
			{
				Quaternion q;
				if (mode == RotateMode.WorldAxisAdd) q = Quaternion.Euler(TweenBuilder.Scale(change, v)) * startRot;
				else if (mode == RotateMode.LocalAxisAdd) q = startRot * Quaternion.Euler(TweenBuilder.Scale(change, v));
				else q = Quaternion.Euler(TweenBuilder.Add(startEuler, TweenBuilder.Scale(change, v)));
				if (local) target.localRotation = q;
				else target.rotation = q;
			};
			return TweenBuilder.Register(t, target, duration);
		}

		static float Shortest(float deg)
		{
			deg %= 360f;
			if (deg > 180f) deg -= 360f;
			else if (deg < -180f) deg += 360f;
			return deg;
		}

		public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
		{
			return TweenBuilder.V3(target, () => target.localScale, x => target.localScale = x, endValue, duration);
		}

		public static Tweener DOScale(this Transform target, float endValue, float duration)
		{
			return DOScale(target, new Vector3(endValue, endValue, endValue), duration);
		}

		// Punches localScale by punch and springs back to the start scale.
		public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
		{
			return TweenBuilder.Punch(target, () => target.localScale, x => target.localScale = x, punch, duration, vibrato, elasticity);
		}

		// Shakes localPosition within strength and ends where it started.
		public static Tweener DOShakePosition(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
		{
			DOSetter<Vector3> set = snapping ? (x => target.localPosition = TweenBuilder.Round(x)) : (x => target.localPosition = x);
			return TweenBuilder.Shake(target, () => target.localPosition, set, strength, duration, vibrato, randomness, fadeOut);
		}

		// Shakes the local rotation (euler angles, degrees) within strength and ends where it started.
		public static Tweener DOShakeRotation(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
		{
			return TweenBuilder.Shake(target, () => target.localEulerAngles, x => target.localRotation = Quaternion.Euler(x), strength, duration, vibrato, randomness, fadeOut);
		}

		public static Tweener DOShakeScale(this Transform target, float duration, Vector3 strength, int vibrato = 10, float randomness = 90f, bool fadeOut = true)
		{
			return TweenBuilder.Shake(target, () => target.localScale, x => target.localScale = x, strength, duration, vibrato, randomness, fadeOut);
		}

		// numJumps hops of jumpPower height while moving localPosition to endValue; a Sequence as in DOTween
		// (its own ease, OutQuad, shapes the whole move).
		public static Sequence DOLocalJump(this Transform target, Vector3 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
		{
			if (numJumps < 1) numJumps = 1;
			var hop = new TweenerCore<Vector3, Vector3, NoOptions>();
			hop.easeType = Ease.Linear;
			hop.rawProgress = true;
			Vector3 start = new Vector3(0f, 0f, 0f);
			hop.startup = () => { start = target.localPosition; return true; };
			hop.apply = p =>
			{
				Vector3 pos = TweenBuilder.Lerp(start, endValue, p);
				float k = p * numJumps;
				float f = p >= 1f ? 0f : k - (float)Math.Floor(k);
				pos.y += jumpPower * 4f * f * (1f - f);
				target.localPosition = snapping ? TweenBuilder.Round(pos) : pos;
			};
			hop.target = target;
			hop.duration = duration > 0f ? duration : 0f;
			var s = new Sequence();
			s.InsertChild(0f, hop);
			s.easeType = Ease.OutQuad;
			return TweenBuilder.Register(s, target, s.duration);
		}

		/// <summary>
		/// pathMode and gizmoColor are ignored here; in DOTween, pathMode affects how the target is
		/// oriented along the path, and gizmoColor sets the colour of the editor gizmo.
		/// </summary>
		public static TweenerCore<Vector3, Path, PathOptions> DOPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
			PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
		{
			return PathTween(target, false, path, duration, pathType, resolution);
		}

		public static TweenerCore<Vector3, Path, PathOptions> DOLocalPath(this Transform target, Vector3[] path, float duration, PathType pathType = PathType.Linear,
			PathMode pathMode = PathMode.Full3D, int resolution = 10, Color? gizmoColor = null)
		{
			return PathTween(target, true, path, duration, pathType, resolution);
		}

		// From the position at start through the waypoints (straight or Catmull-Rom), at constant speed.
		static TweenerCore<Vector3, Path, PathOptions> PathTween(Transform target, bool local, Vector3[] waypoints, float duration, PathType pathType, int resolution)
		{
			var t = new TweenerCore<Vector3, Path, PathOptions>();
			var p = new Path(pathType, waypoints, resolution);
			t.startup = () => { p.Build(local ? target.localPosition : target.position); return true; };
			t.apply = v =>
			{
				Vector3 pos = p.Point(v);
				if (local) target.localPosition = pos;
				else target.position = pos;
			};
			return TweenBuilder.Register(t, target, duration);
		}
	}
}
