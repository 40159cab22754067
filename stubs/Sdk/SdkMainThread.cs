// Not a stand-in: a helper shared by the SDK stand-ins (ads, billing, sign-in). It delivers their
// callbacks on the next engine frame on the main thread, as the SDKs' own dispatchers do, so a
// callback never runs inside the call that asked for it. Engine.Boot drops what is still pending.
// Public because the IronSource stand-in, compiled with the game, uses it too.
using System;
using System.Collections.Generic;
using UnityEngine;

public static class SdkMainThread
{
	static readonly List<Action> _pending = new List<Action>();

	static SdkMainThread()
	{
		Engine.Updating += Flush;
		Engine.Resetting += () =>
		{
			lock (_pending)
				_pending.Clear();
		};
	}

	// Runs a on the main thread during the next frame (thread-safe).
	public static void Post(Action a)
	{
		lock (_pending)
			_pending.Add(a);
	}

	static void Flush()
	{
		Action[] batch;
		lock (_pending)
		{
			if (_pending.Count == 0)
				return;
			batch = _pending.ToArray();
			_pending.Clear();
		}
		foreach (Action a in batch)
		{
			try
			{
				a();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
