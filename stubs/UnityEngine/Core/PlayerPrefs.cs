// Stand-in for UnityEngine.PlayerPrefs: an in-memory key/value store, cleared by Engine.Boot.
using System.Collections.Generic;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		static readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		internal static void Reset() => _values.Clear();

	}
}
