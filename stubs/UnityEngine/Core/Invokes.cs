// Part of the UnityEngine stand-in: MonoBehaviour.Invoke / InvokeRepeating timers (scaled time).
using System.Collections.Generic;

namespace UnityEngine
{
	internal static class Invokes
	{
		class Entry
		{
			public MonoBehaviour Owner;
			public string Method;
			public double Due;
			public float Repeat;
		}

		static readonly List<Entry> _entries = new List<Entry>();

		internal static void Reset() => _entries.Clear();

		internal static void Cancel(MonoBehaviour owner, string method)
		{
			_entries.RemoveAll(e => e.Owner == owner && (method == null || e.Method == method));
		}

		// Runs the invokes that are due (once per frame, after Update).
		internal static void Tick()
		{
			foreach (Entry e in _entries.ToArray())
			{
				if (!_entries.Contains(e) || e.Due > Time._time + 1e-6)
					continue;
				if (Object.IsNull(e.Owner))
				{
					_entries.Remove(e);
					continue;
				}
				if (e.Repeat > 0f)
					e.Due += e.Repeat;
				else
					_entries.Remove(e);
				if (e.Owner.isActiveAndEnabled || e.Repeat <= 0f)
					Messages.InvokeByName(e.Owner, e.Method, null);
			}
		}
	}
}
