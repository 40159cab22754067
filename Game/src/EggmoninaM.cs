/*
 * A medium egg monster with a 2x2 footprint, using the same damage rules as the large one and
 * turning scared at 2 life. It has no die animation: the score event fires when the die effect
 * arrives, and CBID_REMOVE is sent 0.5s later. While not scared it loops idle clips, with a random
 * roll that now and then picks default02 and a laugh.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class EggmoninaM : Eggmonina {
  public const string ID = "eggmonina_m";

  public EggmoninaM() {
    _blockSize.Reset(2, 2);
    LifeRendererPosition = new Vector3(0.374f, -0.17f, -0.1f);
  }

  public override int Score {
    get {
      // With base 400, InitLife 4 and DefaultLife 6: 400 × 4/6 = 266.7, then 26.7, which rounds to
      // 27, giving 270.
      return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
    }
  }

  protected override int ScaredLife {
    get {
      return 2;
    }
  }

  protected override void SubLife(string with) {
    // Combo hits take 3, other special blocks 2 and plain hits 1, with the first two clamped at 0.
    if(SpecialBlock.IsRaygunRaygun(with) || SpecialBlock.IsBombBomb(with))
      Life = Mathf.Max(Life - 3, 0);
    else if(SpecialBlock.IsSpecialBlock(with))
      Life = Mathf.Max(Life - 2, 0);
    else
      Life--;
  }

  public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
    base.PlayRemoveAni(callback, with);
    // The effect spawns at an offset of (0.36, 0.36) under this transform.
    EffectPool.Instance.GetItemAsync<MonoBehaviourEx>("eggmonina_m_die", delegate(MonoBehaviourEx e) {
      FireScoreEvent();
      SoundManager.Instance.PlayEffect("eggmonina_m_die");
      SoundManager.Instance.PlayEffect("eggmonina_m_die1");
      transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
      _ani.AniHelper.Animator.gameObject.SetActive(false);
      DOVirtual.DelayedCall(0.5f, delegate() {
        EffectPool.Instance.ReleaseItem(e);
        Callback(CBID_REMOVE, 1);
      }).SetTarget(transform);
    }, new Vector3(0.36f, 0.36f, 0), transform);
  }

  public override void OnReuse() {
    base.OnReuse();
    OnStarted(delegate() {
      _ani.AniHelper.Animator.gameObject.SetActive(true);
      PlayNormalAni();
    });
  }

  public override void OnChangedLife(bool attacked) {
    base.OnChangedLife(attacked);
    if(attacked && Life > 0) {
      if(IsScared()) {
        SoundManager.Instance.PlayEffect("eggmonina_m_scared");
      } else {
        SoundManager.Instance.PlayEffect("eggmonina_m_attack");
      }
      // After the attack clip, PlayAni(0) falls back to default01, or to "scared".
      _ani.Play(IsScared() ? "attack_scared" : "attack", (AnimationEvent e) => {
        PlayAni(0);
      });
    } else {
      PlayAni();
    }
  }

  private void PlayAni(int ran = -1) {
    if(IsScared()) {
      _ani.Play("scared");
    } else {
      PlayNormalAni(ran);
    }
  }

  private void PlayNormalAni(int ran = -1) {
    if(IsScared()) return;
    if(ran == -1)
      ran = Util.Random(0, 10);
    string id = "default01";
    if(ran == 5) {
      id = "default02";
      SoundManager.Instance.PlayEffect("eggmonina_m_laugh");
    }
    _ani.Play(id, (AnimationEvent e) => {
      // The idle loop stops once the monster is scared.
      if(!IsScared())
        PlayNormalAni();
    });
  }

  private static CryptInt _score = new CryptInt(400);
}
