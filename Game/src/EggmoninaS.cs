/*
 * A small egg monster that keeps the default footprint and the base damage rules from
 * CrushableObject, turns scared at 1 life, and has base score 100. Its life icons appear only when
 * DefaultLife is above 2.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class EggmoninaS : Eggmonina {
  public const string ID = "eggmonina_s";

  public EggmoninaS() {
  }

  public override int Score {
    get {
      // At full life, InitLife equals DefaultLife and the score is 100; with InitLife 1 and
      // DefaultLife 2 it is 50.
      return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
    }
  }

  protected override int ScaredLife {
    get {
      return 1;
    }
  }

  public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
    base.PlayRemoveAni(callback, with);
    EffectPool.Instance.GetItemAsync<MonoBehaviourEx>("eggmonina_s_die", delegate(MonoBehaviourEx e) {
      FireScoreEvent();
      SoundManager.Instance.PlayEffect("eggmonina_s_die");
      transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
      _ani.AniHelper.Animator.gameObject.SetActive(false);
      // Removal is signalled 0.4s after the die effect arrives.
      DOVirtual.DelayedCall(0.4f, delegate() {
        EffectPool.Instance.ReleaseItem(e);
        Callback(CBID_REMOVE, 1);
      }).SetTarget(transform);
    }, transform);
  }

  public override void OnReuse() {
    base.OnReuse();
    OnStarted(delegate() {
      _ani.AniHelper.Animator.gameObject.SetActive(true);
      _ani.Play("reset");
      PlayNormalAni();
    });
  }

  public override void OnChangedLife(bool attacked) {
    base.OnChangedLife(attacked);
    // Unlike the larger sizes, a hit plays only a sound; the one change of clip is to "scared".
    if(attacked && Life > 0) {
      SoundManager.Instance.PlayEffect("eggmonina_s_attack");
    }
    if(IsScared()) {
      _ani.Play("scared");
    }
  }

  private void PlayNormalAni() {
    if(IsScared()) return;
    // Each idle clip is preceded by "reset"; a roll of 0 or 1 picks default02.
    _ani.Play("reset");
    int ran = Util.Random(0, 5);
    string id = "default01";
    if(ran <= 1)
      id = "default02";
    _ani.Play(id, (AnimationEvent e) => {
      if(!IsScared())
        PlayNormalAni();
    });
  }
  
  private static CryptInt _score = new CryptInt(100);
}
