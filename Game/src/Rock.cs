/*
 * A crushable obstacle whose removal plays a break clip, then spawns a pooled effect and reports
 * removal when the clip's animation event fires. A hit that leaves one life plays a crack clip,
 * which spawns the same effect from its own event. Its score scales with starting life from a base
 * of 300. Side attacks reach it only at one life and otherwise go to any block placed over it.
 */
using UnityEngine;
using DG.Tweening;
using UnityEngine.Events;

public class Rock : CrushableObstacle {
    public const string ID = "rock";

    public Rock() {
    }

    private static CryptInt _score = new CryptInt(300);
    public override int Score {
        get {
            // Example: base 300 with InitLife 2 and DefaultLife 3 gives 200, and 20 rounded and
            // multiplied by ten gives 200.
            return Mathf.RoundToInt(_score.Get() * (((float)InitLife / DefaultLife))/10) * 10;
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null) {
        base.PlayRemoveAni(callback, with);
        AniHelper.Play("rock_remove01");
        SoundManager.Instance.PlayEffect("obstacle_rock_break2");
        FireScoreEvent();
        // The listener clears itself so that the effect and the removal callback run once.
        AnimationListener.SetListener((AnimationEvent ev) => {
            AnimationListener.ClearListener();
            ShowRemoveEffect();
            Callback(CBID_REMOVE);
        });
    }

    void ShowRemoveEffect() {
        Transform effect = EffectPool.Instance.GetItem<Transform>("rock_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        // The pooled effect is released after 0.9 seconds, on a tween that targets the effect
        // itself.
        DOVirtual.DelayedCall(0.9f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse() {
        base.OnReuse();
        // The clip is reset right away here, not inside OnStarted.
        ResetAni();
    }

    void ResetAni() {
        if (Life == 1)
            AniHelper.Play("rock_reset01");
        else
            AniHelper.Play("rock_reset02");
    }

    public override void OnChangedLife(bool attacked) {
        base.OnChangedLife(attacked);
        OnStarted(() => {
           // A hit that leaves more than one life plays nothing. Only a hit that leaves exactly
           // one life plays the crack clip and its effect.
           if (attacked) {
                if (Life == 1) {
                    SoundManager.Instance.PlayEffect("obstacle_rock");
                    AniHelper.Play("rock_remove02");
                    AnimationListener.SetListener((AnimationEvent ev) => {
                        AnimationListener.ClearListener();
                        ShowRemoveEffect();
                    });
                }
            } else {
                ResetAni();
            }
        });
    }

    public override bool OnSideAttacked(Page page, int attackTime, string with = null) {
        if (Over != null) return Over.OnSideAttacked(page, attackTime, with);
        // With no block over it, a side attack at one life becomes a normal attack with direction
        // 0. At any other life it returns false.
        if (Life == 1) {
            return OnAttacked(page, attackTime, 0, with);
        }
        return false;
    }
}
