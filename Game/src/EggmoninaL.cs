/*
 * A large egg monster with a 2x3 footprint. Special-block hits take 2 life and combo hits take 3.
 * At 3 life or less it switches to scared animations. On removal it plays "die", fires the score
 * event, spawns the die effect, hides its animator and sends CBID_REMOVE after 0.5s.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class EggmoninaL : Eggmonina {
  public const string ID = "eggmonina_l";

  public EggmoninaL() {
    _blockSize.Reset(2, 3);
    LifeRendererPosition = new Vector3(0.36f, -0.1f, -0.1f);
  }

  public override int Score {
    get {
      // The base score in _score is scaled by InitLife/DefaultLife and rounded to the nearest 10:
      // 1000 × 6/9 = 666.7, then /10 = 66.7, which rounds to 67, giving 670.
      return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
    }
  }

  protected override int ScaredLife {
    get {
      return 3;
    }
  }

  protected override void SubLife(string with) {
    // A combo hit at Life 2 gives max(-1, 0) = 0.
    if(SpecialBlock.IsRaygunRaygun(with) || SpecialBlock.IsBombBomb(with))
      Life = Mathf.Max(Life - 3, 0);
    else if(SpecialBlock.IsSpecialBlock(with))
      Life = Mathf.Max(Life - 2, 0);
    else
      Life--;
  }

  public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
    base.PlayRemoveAni(callback, with);
    SoundManager.Instance.PlayEffect("eggmonina_l_uaua");
    SoundManager.Instance.PlayEffect("eggmonina_l_uaua1");
    // The score event and the die effect wait for the "die" animation's event; removal is
    // signalled 0.5s after the effect arrives.
    _ani.Play("die", (AnimationEvent ev) => {
      FireScoreEvent();
      EffectPool.Instance.GetItemAsync<MonoBehaviourEx>("eggmonina_l_die", delegate(MonoBehaviourEx e) {
        SoundManager.Instance.PlayEffect("eggmonina_l_die");
        SoundManager.Instance.PlayEffect("eggmonina_l_die1");
        transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
        _ani.AniHelper.Animator.gameObject.SetActive(false);
        DOVirtual.DelayedCall(0.5f, delegate() {
          EffectPool.Instance.ReleaseItem(e);
          Callback(CBID_REMOVE, 1);
        }).SetTarget(transform);
      }, new Vector3(0.36f, 0.49f, 0), transform.transform);
    });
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
    // Sound and attack clip are chosen from the scared state after damage; PlayAni(0) then forces
    // default01. Changes that are not attacks go straight to PlayAni.
    if(attacked && Life > 0) {
      if(IsScared()) {
        SoundManager.Instance.PlayEffect("eggmonina_l_scared");
      } else {
        SoundManager.Instance.PlayEffect("eggmonina_l_attack");
      }
      _ani.Play(IsScared() ? "attack_scared" : "attack", delegate(AnimationEvent e) {
        PlayAni(0);
      });
    }
    else {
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
      ran = Util.Random(0, 8);
    string id = "default01";
    if(ran == 5) {
      id = "default02";
      SoundManager.Instance.PlayEffect("eggmonina_l_laugh");
    }
    _ani.Play(id, (AnimationEvent e) => {
      // The idle loop re-enters PlayNormalAni, whose scared check ends it.
      if(Life >= 3)
        PlayNormalAni();
    });
  }
  
  private static CryptInt _score = new CryptInt(1000);
}
