using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Base of the game's components. Unity's Start runs the Started chain once; work queued with
/// OnStarted before that runs right after it, in the order it was queued, and runs at once
/// afterwards. OnDestroy marks the object dead and drops every EventManager listener it added.
/// </summary>
public class MonoBehaviourEx : MonoBehaviour
{
	// Pending start callbacks. _sortedQueue keeps the order across both lists: each entry says
	// which list holds the next callback (false = _startedCallback, true = _startedCallback2).
	[NonSerialized]
	protected List<UnityAction> _startedCallback;
	[NonSerialized]
	protected List<UnityAction<MonoBehaviourEx>> _startedCallback2;
	[NonSerialized]
	protected Queue<bool> _sortedQueue;

	[NonSerialized]
	private bool _isStarted;
	[NonSerialized]
	private bool _isDead;

	public bool IsStarted
	{
		get { return _isStarted; }
	}

	public bool IsDead
	{
		get { return _isDead; }
	}

	protected RectTransform _rectTransform;
	public virtual RectTransform RectTransform
	{
		get
		{
			if (_rectTransform == null)
			{
				_rectTransform = GetComponent<RectTransform>();
				return _rectTransform;
			}
			return _rectTransform;
		}
	}

	// The helper sits on this object, or below it when the Animator is a child (monsters, blocks
	// with an "img" child).
	private AniHelper _aniHelper;
	public AniHelper AniHelper
	{
		get
		{
			if (_aniHelper == null)
			{
				_aniHelper = GetComponent<AniHelper>();
				if (_aniHelper == null)
					_aniHelper = GetComponentInChildren<AniHelper>(true);
			}
			return _aniHelper;
		}
	}

	// Animation events reach only the components beside the Animator, so the listener is looked up
	// on the AniHelper's object first.
	private AnimationEventListener _animationListener;
	public AnimationEventListener AnimationListener
	{
		get
		{
			if (_animationListener == null)
			{
				var helper = AniHelper;
				if (helper != null)
					_animationListener = helper.GetComponent<AnimationEventListener>();
				if (_animationListener == null)
					_animationListener = GetComponent<AnimationEventListener>();
				if (_animationListener == null)
					_animationListener = GetComponentInChildren<AnimationEventListener>(true);
			}
			return _animationListener;
		}
	}

	/// <summary>
	/// Unity calls this once, before the first Update. Subclasses override Started, not Start.
	/// </summary>
	protected void Start()
	{
		Started();

		// Set only after the whole Started chain, so the subclasses' own setup in Started is done
		// before any queued callback runs.
		_isStarted = true;
		RunStartedCallbacks();
	}

	protected virtual void Started()
	{
	}

	/// <summary>
	/// Runs callback now if Started has run, otherwise once it has.
	/// </summary>
	public virtual void OnStarted(UnityAction callback)
	{
		if (callback == null) return;
		if (_isStarted)
		{
			callback();
			return;
		}

		if (_startedCallback == null) _startedCallback = new List<UnityAction>();
		if (_sortedQueue == null) _sortedQueue = new Queue<bool>();
		_startedCallback.Add(callback);
		_sortedQueue.Enqueue(false);
	}

	/// <summary>
	/// Same as OnStarted(UnityAction), but the callback gets this object. The unused optional
	/// argument only keeps `OnStarted(delegate { ... })` bound to the overload above, which C#
	/// would otherwise call ambiguous.
	/// </summary>
	public void OnStarted(UnityAction<MonoBehaviourEx> callback, bool unused = false)
	{
		if (callback == null) return;
		if (_isStarted)
		{
			callback(this);
			return;
		}

		if (_startedCallback2 == null) _startedCallback2 = new List<UnityAction<MonoBehaviourEx>>();
		if (_sortedQueue == null) _sortedQueue = new Queue<bool>();
		_startedCallback2.Add(callback);
		_sortedQueue.Enqueue(true);
	}

	/// <summary>
	/// Drops the callbacks still waiting for Started (a released pool item must not run them).
	/// </summary>
	public void ClearStartEventListeners()
	{
		if (_startedCallback != null) _startedCallback.Clear();
		if (_startedCallback2 != null) _startedCallback2.Clear();
		if (_sortedQueue != null) _sortedQueue.Clear();
	}

	private void RunStartedCallbacks()
	{
		if (_sortedQueue == null) return;

		// Callbacks may queue more or clear the lists while this runs, so each one is taken off
		// its list before it is called.
		while (_sortedQueue.Count > 0 && !_isDead)
		{
			bool second = _sortedQueue.Dequeue();
			if (second)
			{
				if (_startedCallback2 == null || _startedCallback2.Count == 0) continue;
				var cb = _startedCallback2[0];
				_startedCallback2.RemoveAt(0);
				cb(this);
			}
			else
			{
				if (_startedCallback == null || _startedCallback.Count == 0) continue;
				var cb = _startedCallback[0];
				_startedCallback.RemoveAt(0);
				cb();
			}
		}
	}

	protected virtual void OnEnable()
	{
	}

	protected virtual void OnDisable()
	{
	}

	protected virtual void OnDestroy()
	{
		_isDead = true;
		ClearStartEventListeners();
		EventManager.RemoveListeners(this);
		_rectTransform = null;
		_aniHelper = null;
		_animationListener = null;
	}
}
