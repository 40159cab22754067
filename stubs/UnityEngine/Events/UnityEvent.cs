// Stand-in for UnityEngine.Events.UnityEventBase / UnityEvent / UnityEvent<T0>: runtime listeners only.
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

		// Listeners added or removed while invoking take effect from the next Invoke, as in Unity.
		protected Delegate[] Snapshot() => _listeners.ToArray();

	}

	[Serializable]
	public class UnityEvent : UnityEventBase
	{
		public void AddListener(UnityAction call) => AddDelegate(call);

		public void Invoke()
		{
			foreach (var d in Snapshot()) ((UnityAction)d)();
		}
	}

	[Serializable]
	public abstract class UnityEvent<T0> : UnityEventBase
	{
		public void AddListener(UnityAction<T0> call) => AddDelegate(call);

		public void Invoke(T0 arg0)
		{
			foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0);
		}
	}

}
