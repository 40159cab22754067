// Stands in for DOTween (DG.Tweening): the path of DOPath/DOLocalPath and its option types.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening.Plugins.Options
{
	public struct NoOptions { }

	/// <summary>
	/// Holds only mode, unlike DOTween's PathOptions, which also carries orientation, closed-path
	/// and axis-lock settings.
	/// </summary>
	public struct PathOptions
	{
		public PathMode mode;
	}
}

namespace DG.Tweening.Plugins.Core.PathCore
{
	// A path from the start position through the waypoints, walked at constant speed.
	public class Path
	{
		internal PathType type;
		internal Vector3[] wps;
		internal int resolution;
		readonly List<Vector3> _samples = new List<Vector3>();
		readonly List<float> _dist = new List<float>();

		internal Path(PathType type, Vector3[] waypoints, int resolution)
		{
			this.type = type;
			wps = waypoints ?? new Vector3[0];
			this.resolution = Math.Max(resolution, 4);
		}

		// Samples the curve from start through the waypoints and measures it.
		internal void Build(Vector3 start)
		{
			var pts = new List<Vector3> { start };
			pts.AddRange(wps);
			_samples.Clear();
			_dist.Clear();
			_samples.Add(start);
			_dist.Add(0f);
			for (int i = 0; i < pts.Count - 1; i++)
			{
				if (type == PathType.Linear)
				{
					AddSample(pts[i + 1]);
					continue;
				}
				Vector3 p0 = i == 0 ? Mirror(pts[0], pts[1]) : pts[i - 1];
				Vector3 p1 = pts[i], p2 = pts[i + 1];
				Vector3 p3 = i + 2 < pts.Count ? pts[i + 2] : Mirror(pts[i + 1], pts[i]);
				for (int s = 1; s <= resolution; s++) AddSample(s == resolution ? p2 : CatmullRom(p0, p1, p2, p3, (float)s / resolution));
			}
		}

		void AddSample(Vector3 p)
		{
			Vector3 last = _samples[_samples.Count - 1];
			float dx = p.x - last.x, dy = p.y - last.y, dz = p.z - last.z;
			_dist.Add(_dist[_dist.Count - 1] + (float)Math.Sqrt(dx * dx + dy * dy + dz * dz));
			_samples.Add(p);
		}

		static Vector3 Mirror(Vector3 at, Vector3 other)
		{
			return new Vector3(2f * at.x - other.x, 2f * at.y - other.y, 2f * at.z - other.z);
		}

		static Vector3 CatmullRom(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, float t)
		{
			float t2 = t * t, t3 = t2 * t;
			return new Vector3(
				Cr(p0.x, p1.x, p2.x, p3.x, t, t2, t3),
				Cr(p0.y, p1.y, p2.y, p3.y, t, t2, t3),
				Cr(p0.z, p1.z, p2.z, p3.z, t, t2, t3));
		}

		static float Cr(float a, float b, float c, float d, float t, float t2, float t3)
		{
			return 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (3f * b - a - 3f * c + d) * t3);
		}

		// The point at a share (0..1) of the path's length.
		internal Vector3 Point(float perc)
		{
			int last = _samples.Count - 1;
			float total = _dist[last];
			if (perc >= 1f || total <= 0f) return _samples[last];
			if (perc <= 0f) return _samples[0];
			float d = perc * total;
			int lo = 0, hi = last;
			while (hi - lo > 1)
			{
				int mid = (lo + hi) / 2;
				if (_dist[mid] <= d) lo = mid; else hi = mid;
			}
			float seg = _dist[hi] - _dist[lo];
			float f = seg > 0f ? (d - _dist[lo]) / seg : 0f;
			Vector3 a = _samples[lo], b = _samples[hi];
			return new Vector3(a.x + (b.x - a.x) * f, a.y + (b.y - a.y) * f, a.z + (b.z - a.z) * f);
		}
	}
}
