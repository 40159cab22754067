using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Animation root of an Anima2D monster (Eggmonina, Heli, Hotdig, Leon). The Animator, its
/// AniHelper and AnimationEventListener sit on a child; this plays its states and masks its
/// renderers.
/// </summary>
public class Ani2dContainer : MonoBehaviourEx
{
	/// <summary>
	/// Plays the state. With onEvent, the next animation event of the clip (e.g. the end of "die")
	/// calls it once; without, the listener is cleared so an earlier callback can't fire.
	/// </summary>
	public void Play(string state, UnityAction<AnimationEvent> onEvent = null)
	{
		var listener = AnimationListener;
		if (listener != null)
		{
			if (onEvent == null)
			{
				listener.ClearListener();
			}
			else
			{
				listener.SetListener((AnimationEvent ev) =>
				{
					listener.ClearListener();
					onEvent(ev);
				});
			}
		}

		if (AniHelper != null)
			AniHelper.Play(state);
	}

	/// <summary>
	/// Shows the monster only inside the board mask (true) or everywhere (false).
	/// </summary>
	public void SetMasking(bool masking)
	{
		var interaction = masking ? SpriteMaskInteraction.VisibleInsideMask : SpriteMaskInteraction.None;

		var srs = GetComponentsInChildren<SpriteRenderer>(true);
		for (int i = 0; i < srs.Length; ++i)
			srs[i].maskInteraction = interaction;

		var prds = GetComponentsInChildren<ParticleSystemRenderer>(true);
		for (int i = 0; i < prds.Length; ++i)
			prds[i].maskInteraction = interaction;
	}
}
