using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Sits beside an Animator and hands its animation events to one listener. The clips call the
/// function "OnEvent"; the event's stringParameter tells the listener what happened ("start",
/// "hit", "fired"...). Pooled effects use it as their ObjectPoolItem.
/// </summary>
public class AnimationEventListener : ObjectPoolItem
{
	private UnityAction<AnimationEvent> _listener;

	/// <summary>
	/// Replaces the listener; it gets every event until cleared.
	/// </summary>
	public void SetListener(UnityAction<AnimationEvent> listener)
	{
		_listener = listener;
	}

	/// <summary>
	/// A listener that ignores the event's data. The unused optional argument only keeps
	/// `SetListener(delegate { ... })` bound to the overload above, which C# would otherwise call
	/// ambiguous.
	/// </summary>
	public void SetListener(UnityAction listener, bool unused = false)
	{
		if (listener == null)
			_listener = null;
		else
			_listener = (ev) => listener();
	}

	public void ClearListener()
	{
		_listener = null;
	}

	/// <summary>
	/// The receiving function named in the clips' events.
	/// </summary>
	public void OnEvent(AnimationEvent ev)
	{
		// Read once, so a listener that clears or replaces itself takes effect from the next event.
		var listener = _listener;
		if (listener != null)
			listener(ev);
	}

	/// <summary>
	/// A reused effect starts with no listener from its previous use.
	/// </summary>
	public override void OnReuse()
	{
		base.OnReuse();
		_listener = null;
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		_listener = null;
	}
}
