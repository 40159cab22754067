using UnityEngine;

/// <summary>
/// Wraps the Animator on this object (or below it) so callers play states by name. Its
/// AnimationListener (MonoBehaviourEx) is the AnimationEventListener beside the Animator.
/// </summary>
public class AniHelper : MonoBehaviourEx
{
	private Animator _animator;
	public Animator Animator
	{
		get
		{
			if (_animator == null)
			{
				_animator = GetComponent<Animator>();
				if (_animator == null)
					_animator = GetComponentInChildren<Animator>(true);
			}
			return _animator;
		}
	}

	/// <summary>
	/// Where the current state is, 0 at its start and 1 at its end (more when it loops).
	/// </summary>
	public float NormalizedTime
	{
		get
		{
			if (Animator == null) return 0f;
			return Animator.GetCurrentAnimatorStateInfo(0).normalizedTime;
		}
	}

	/// <summary>
	/// Restarts the state from its beginning.
	/// </summary>
	public void Play(string state)
	{
		if (Animator == null) return;
		Animator.Play(state, -1, 0f);
	}

	public void Play(string state, int layer)
	{
		if (Animator == null) return;
		Animator.Play(state, layer, 0f);
	}

	/// <summary>
	/// Starts the state at normalizedTime (0..1), e.g. a random phase so copies don't move
	/// together.
	/// </summary>
	public void Play(string state, float normalizedTime)
	{
		if (Animator == null) return;
		Animator.Play(state, -1, normalizedTime);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		_animator = null;
	}
}
