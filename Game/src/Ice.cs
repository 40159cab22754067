/*
 * Ice is a layered obstacle whose look follows its remaining life. A hit that leaves life plays a
 * crack animation for the new stage and shows a shard effect when that animation raises its event.
 * PlayRemoveAni handles final removal, and OnReuse restores the look for the current life.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Ice : CrushableObstacle
{
    public const string ID = "ice";
    private static CryptInt _score = new CryptInt(250);

    public Ice()
    {
    }

    public override int Score
    {
        get
        {
            // E.g. 250 with InitLife 1 and DefaultLife 3 gives 83.33, then 8.33 rounds to 8, so
            // 80.
            return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
        }
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        AniHelper.Play("ice_remove");
        SoundManager.Instance.PlayEffect("obstacle_ice_break2");
        FireScoreEvent();

        // The shard effect and CBID_REMOVE both wait for the animation event, and the listener is
        // cleared first so each runs once.
        AnimationListener.SetListener((ev) =>
        {
            AnimationListener.ClearListener();
            ShowRemoveEffect();
            Callback(CBID_REMOVE);
        });

    }

    void ShowRemoveEffect()
    {
        var effect = EffectPool.Instance.GetItem<Transform>("ice_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(0.9f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void OnReuse()
    {
        base.OnReuse();
        ResetAni();
    }

    private void ResetAni()
    {
        // Life 1 and life 2 have their own reset animations; any other value, such as 3, uses the
        // third-stage reset.
        if (Life == 1)
            AniHelper.Play("ice_reset");
        else if (Life == 2)
            AniHelper.Play("ice_reset02");
        else
            AniHelper.Play("ice_reset03");
    }

    public override void OnChangedLife(bool attacked)
    {
        base.OnChangedLife(attacked);
        OnStarted(() =>
        {
            if (attacked)
            {
                // A hit down to 2 life plays remove03 and a hit down to 1 plays remove02; other
                // values get no animation here.
                if (Life == 2)
                {
                    SoundManager.Instance.PlayEffect("obstacle_ice");
                    AniHelper.Play("ice_remove03");
                    AnimationListener.SetListener((ev) =>
                    {
                        AnimationListener.ClearListener();
                        ShowRemoveEffect();
                    });
                }
                else if (Life == 1)
                {
                    SoundManager.Instance.PlayEffect("obstacle_ice");
                    AniHelper.Play("ice_remove02");
                    AnimationListener.SetListener((ev) =>
                    {
                        AnimationListener.ClearListener();
                        ShowRemoveEffect();
                    });
                }
            }
            else
            {
                // Without an attack, the look is reset to match the current life.
                ResetAni();
            }
        });
    }
}
