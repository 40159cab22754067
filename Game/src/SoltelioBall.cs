/*
 * A crushable ball that carries an energy value. A crack animation plays at life 1. At life zero
 * it plays its removal, and then calls OnRemoved once and clears it. The removal shows a crack
 * effect and an aura particle whose run time grows with Energy. It reports completion through
 * CBID_REMOVE when the removal animation sends its event.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using Firebase.Analytics;

public class SoltelioBall : CrushableObstacle {
  public const string GoalID = "oddryball";

  public int Energy = 0;

  public UnityAction OnRemoved = null;

  public override string GetGoalId() {
    return GoalID;
  }

  protected override void OnDestroy () {
    base.OnDestroy();

    OnRemoved = null;
  }

  protected override void OnLifeZero (Page page, string with = null) {
    PlayRemoveAni(() => {
      if (OnRemoved != null) {
        OnRemoved();
        // Cleared after the call, so a second removal cannot notify the owner twice.
        OnRemoved = null;
      } 
    }, with);
  }

  public override void PlayRemoveAni (UnityAction callback = null, string with = null) {
    base.PlayRemoveAni(callback, with);

    SoundManager.Instance.PlayEffect("obstacle_oddryball");

    AniHelper.Play("oddrymode_oddryball_remove");
    PlayCrackEffect();

    var effect = EffectPool.Instance.GetItem<MonoBehaviourEx>("oddryball_energy_aura", Util.Vec3(transform.localPosition, transform.localPosition.z - 0.00001f), transform.parent);
    effect.OnStarted(() => {
      var particle = TransformUtil.FindComponent<ParticleSystem>(effect.transform, "light");
      particle.Play();

      // The aura runs 0.6 seconds plus Energy times MinVelocity. With Energy 0, it stops at 0.6
      // seconds and is released at 0.9 seconds. SetTarget binds both tweens to the effect's
      // transform.
      DOVirtual.DelayedCall(0.6f + (Energy * MinVelocity), () => {
        particle.Stop();
      }).SetTarget(effect.transform);

      DOVirtual.DelayedCall(0.6f + (Energy * MinVelocity) + 0.3f, () => {
        EffectPool.Instance.ReleaseItem(effect);
      }).SetTarget(effect.transform);
    });

    AnimationListener.SetListener((ev) => {
      AnimationListener.ClearListener();
      
      Callback(CBID_REMOVE, 1);
    });
  }

  public override void OnReuse () {
    base.OnReuse();

    OnStarted(() => {
      AniHelper.Play("oddrymode_oddryball_create");
    });
  }

  public void PlayReset () {
    OnStarted(() => {
      AniHelper.Play("oddrymode_oddryball_reset");
    });
  }

  void PlayCrackEffect () {
    // The effect is placed at the parent's local position inside the grandparent. After 0.4
    // seconds it clears the attacked state and returns to the pool.
    var position = transform.parent.localPosition;
    EffectPool.Instance.GetItemAsync("oddryball_remove", delegate(Transform effect) {
      DOVirtual.DelayedCall(0.4f, () => {
        OffState(States.ATTACKED);
        EffectPool.Instance.ReleaseItem(effect);
      }).SetTarget(effect);
    }, Util.Vec3(position, 0.1f), transform.parent.parent);
  }

  public override void OnChangedLife (bool attacked) {
    base.OnChangedLife(attacked);

    if (Life == 1) {
      AniHelper.Play("oddrymode_oddryball_crack");
      PlayCrackEffect();

      // Sound plays only for a real hit, so a life change made without an attack cracks silently.
      if (attacked) {
        SoundManager.Instance.PlayEffect("obstacle_oddryball");
      }
    }
  }

  protected override void OnAfterAttacked (Page page, string with = null) {
    // Lower life values are handled by OnChangedLife; only zero triggers removal.
    if (Life == 0) {
      OnLifeZero(page, with);
    }
  }
}
