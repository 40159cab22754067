// Stand-in for UnityEngine.Events.UnityEventBase / UnityEvent / UnityEvent<T0..T3>: runtime listeners only.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
	[Serializable]
	public abstract class UnityEventBase
	{
		internal readonly List<Delegate> _listeners = new List<Delegate>();

		// The component whose field holds this event (set by UI components, so a cloned component makes its own).
		[NonSerialized] internal object _owner;

		protected void AddDelegate(Delegate call)
		{
			if (call != null) _listeners.Add(call);
		}

		protected void RemoveDelegate(Delegate call)
		{
			int i = _listeners.IndexOf(call);
			if (i >= 0) _listeners.RemoveAt(i);
		}

		// Listeners added or removed while invoking take effect from the next Invoke, as in Unity.
		protected Delegate[] Snapshot() => _listeners.ToArray();

		public void RemoveAllListeners() => _listeners.Clear();

		public int GetPersistentEventCount() => 0;
	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => AddDelegate(call);
		public void RemoveListener(UnityAction call) => RemoveDelegate(call);

		public void Invoke()
		{
			foreach (var d in Snapshot()) ((UnityAction)d)();
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => AddDelegate(call);
		public void RemoveListener(UnityAction<T0> call) => RemoveDelegate(call);

		public void Invoke(T0 arg0)
		{
			foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1> call) => AddDelegate(call);
		public void RemoveListener(UnityAction<T0, T1> call) => RemoveDelegate(call);

		public void Invoke(T0 arg0, T1 arg1)
		{
			foreach (var d in Snapshot()) ((UnityAction<T0, T1>)d)(arg0, arg1);
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1, T2> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1, T2> call) => AddDelegate(call);
		public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveDelegate(call);

		public void Invoke(T0 arg0, T1 arg1, T2 arg2)
		{
			foreach (var d in Snapshot()) ((UnityAction<T0, T1, T2>)d)(arg0, arg1, arg2);
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0, T1, T2, T3> : UnityEventBase
	{
		public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddDelegate(call);
		public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveDelegate(call);

		public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3)
		{
			foreach (var d in Snapshot()) ((UnityAction<T0, T1, T2, T3>)d)(arg0, arg1, arg2, arg3);
		}
	}
}
