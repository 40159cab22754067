// Stands in for DOTween (DG.Tweening): internal builders of tweeners (values, punch, shake, path).
using System;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening
{
	internal static class TweenBuilder
	{
		internal static T Register<T>(T t, object target, float duration) where T : Tween
		{
			t.target = target;
			t.duration = duration > 0f ? duration : 0f;
			TweenManager.Add(t);
			return t;
		}

		// A tween from the value read when it starts to endValue (or start + endValue when relative).
		internal static TweenerCore<T, T, NoOptions> To<T>(object target, DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration,
			Func<T, T, float, T> lerp, Func<T, T, T> add)
		{
			var t = new TweenerCore<T, T, NoOptions>();
			T start = default(T), end = default(T);
			t.startup = () =>
			{
				start = getter();
				end = t.isRelative && add != null ? add(start, endValue) : endValue;
				return true;
			};
			t.apply = v => setter(lerp(start, end, v));
			return Register(t, target, duration);
		}

		internal static TweenerCore<float, float, NoOptions> Float(object target, DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration, bool snapping = false)
		{
			DOSetter<float> set = snapping ? (x => setter((float)Math.Round(x))) : setter;
			return To(target, getter, set, endValue, duration, Lerp, (a, b) => a + b);
		}

		internal static TweenerCore<Vector2, Vector2, NoOptions> V2(object target, DOGetter<Vector2> getter, DOSetter<Vector2> setter, Vector2 endValue, float duration, bool snapping = false)
		{
			DOSetter<Vector2> set = snapping ? (x => setter(new Vector2((float)Math.Round(x.x), (float)Math.Round(x.y)))) : setter;
			return To(target, getter, set, endValue, duration, Lerp, (a, b) => new Vector2(a.x + b.x, a.y + b.y));
		}

		internal static TweenerCore<Vector3, Vector3, NoOptions> V3(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 endValue, float duration, bool snapping = false)
		{
			DOSetter<Vector3> set = snapping ? (x => setter(Round(x))) : setter;
			return To(target, getter, set, endValue, duration, Lerp, (a, b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z));
		}

		internal static TweenerCore<Color, Color, NoOptions> Col(object target, DOGetter<Color> getter, DOSetter<Color> setter, Color endValue, float duration)
		{
			return To(target, getter, setter, endValue, duration, Lerp, (a, b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a));
		}

		// Alpha only: the colour is read again on every update so only its alpha changes.
		internal static TweenerCore<Color, Color, NoOptions> Fade(object target, DOGetter<Color> getter, DOSetter<Color> setter, float endValue, float duration)
		{
			DOGetter<float> get = () => getter().a;
			DOSetter<float> set = a => { var c = getter(); c.a = a; setter(c); };
			var t = new TweenerCore<Color, Color, NoOptions>();
			float start = 0f, end = 0f;
			t.startup = () => { start = get(); end = t.isRelative ? start + endValue : endValue; return true; };
			t.apply = v => set(Lerp(start, end, v));
			return Register(t, target, duration);
		}

		// v == 1 gives the end value exactly.
		internal static float Lerp(float a, float b, float v) { return v == 1f ? b : a + (b - a) * v; }

		internal static Vector2 Lerp(Vector2 a, Vector2 b, float v) { return v == 1f ? b : new Vector2(a.x + (b.x - a.x) * v, a.y + (b.y - a.y) * v); }

		internal static Vector3 Lerp(Vector3 a, Vector3 b, float v)
		{
			if (v == 1f) return b;
			return new Vector3(a.x + (b.x - a.x) * v, a.y + (b.y - a.y) * v, a.z + (b.z - a.z) * v);
		}

		internal static Color Lerp(Color a, Color b, float v)
		{
			if (v == 1f) return b;
			return new Color(a.r + (b.r - a.r) * v, a.g + (b.g - a.g) * v, a.b + (b.b - a.b) * v, a.a + (b.a - a.a) * v);
		}

		internal static Vector3 Round(Vector3 x) { return new Vector3((float)Math.Round(x.x), (float)Math.Round(x.y), (float)Math.Round(x.z)); }

		internal static Vector3 Add(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }

		internal static Vector3 Scale(Vector3 a, float s) { return new Vector3(a.x * s, a.y * s, a.z * s); }

		// A tween through offsets from the start value: offsets[i] is reached at ends[i] (fractions of the
		// duration, the last 1); each segment is eased on its own. Used by punch and shake tweens.
		internal static TweenerCore<Vector3, Vector3[], NoOptions> Offsets(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter,
			Vector3[] offsets, float[] ends, float duration)
		{
			var t = new TweenerCore<Vector3, Vector3[], NoOptions>();
			t.rawProgress = true;
			Vector3 start = default(Vector3);
			t.startup = () => { start = getter(); return true; };
			t.apply = p =>
			{
				if (p <= 0f) { setter(start); return; }
				int i = 0;
				while (i < ends.Length - 1 && p > ends[i]) i++;
				float segStart = i == 0 ? 0f : ends[i - 1];
				float len = ends[i] - segStart;
				float local = len > 0f ? Math.Min(1f, (p - segStart) / len) : 1f;
				Vector3 from = i == 0 ? new Vector3(0f, 0f, 0f) : offsets[i - 1];
				setter(Add(start, Lerp(from, offsets[i], t.EaseSegment(local))));
			};
			return Register(t, target, duration);
		}

		// Punch: out to the punch, back past the start by elasticity, smaller each time, ending at the start.
		// Later swings take longer than earlier ones.
		internal static Tweener Punch(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 punch, float duration, int vibrato, float elasticity)
		{
			int n = Math.Max(2, (int)(vibrato * duration));
			var offsets = new Vector3[n];
			var ends = new float[n];
			float sum = 0f;
			for (int i = 0; i < n; i++) sum += i + 1;
			float acc = 0f;
			for (int i = 0; i < n; i++)
			{
				acc += (i + 1) / sum;
				ends[i] = i == n - 1 ? 1f : acc;
				float amp = 1f - (float)i / n;
				if (i == n - 1) offsets[i] = new Vector3(0f, 0f, 0f);
				else if (i == 0) offsets[i] = punch;
				else if (i % 2 == 1) offsets[i] = Scale(punch, -amp * Mathf.Clamp01(elasticity));
				else offsets[i] = Scale(punch, amp);
			}
			return Offsets(target, getter, setter, offsets, ends, duration);
		}

		// Shake: random offsets within strength (randomness: degrees the direction may turn from the opposite
		// of the previous one), fading out if asked, ending at the start. Deterministic with UnityEngine.Random.
		internal static Tweener Shake(object target, DOGetter<Vector3> getter, DOSetter<Vector3> setter, Vector3 strength, float duration, int vibrato, float randomness, bool fadeOut)
		{
			int n = Math.Max(2, (int)(vibrato * duration));
			var offsets = new Vector3[n];
			var ends = new float[n];
			float angle = UnityEngine.Random.Range(0f, 360f);
			for (int i = 0; i < n; i++)
			{
				ends[i] = i == n - 1 ? 1f : (i + 1f) / n;
				if (i == n - 1) { offsets[i] = new Vector3(0f, 0f, 0f); break; }
				if (i > 0) angle = angle + 180f + UnityEngine.Random.Range(-randomness, randomness);
				float rad = angle * Mathf.Deg2Rad;
				float amp = fadeOut ? 1f - (float)i / n : 1f;
				offsets[i] = new Vector3(
					strength.x * amp * (float)Math.Cos(rad),
					strength.y * amp * (float)Math.Sin(rad),
					strength.z * amp * (float)Math.Sin(rad + Math.PI / 4));
			}
			return Offsets(target, getter, setter, offsets, ends, duration);
		}
	}
}
