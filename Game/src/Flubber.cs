/*
 * Flubber is a sticky layer with two life stages that sits over another block and takes part in
 * matches through it. CanMatch and GetColor delegate to the block in Under, so the flubber matches
 * with that block's colour. Attacks step its life down, with separate animations for two and for
 * one remaining life.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Flubber : CrushableObject, IMatchableBlock
{
    public const string ID = "sticky";
    private static CryptInt _score = new CryptInt(150);


    public Flubber()
    {
    }

    public override int Score
    {
        get
        {
            return Mathf.RoundToInt((_score.Get() * ((float)InitLife / (float)DefaultLife)) / 10) * 10;
        }
    }

    void ShowRemoveEffect()
    {
        var effect = EffectPool.Instance.GetItem<Transform>("flubber_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent);
        DOVirtual.DelayedCall(0.7f, () => EffectPool.Instance.ReleaseItem(effect)).SetTarget(effect);
    }

    public override void PlayRemoveAni(UnityAction callback = null, string with = null)
    {
        base.PlayRemoveAni(callback, with);
        AniHelper.Play("flubber_remove01");
        ShowRemoveEffect();

        FireScoreEvent();

        // CBID_REMOVE is sent from the animation event, and the listener is cleared first so only
        // one removal report is made.
        AnimationListener.SetListener((ev) =>
        {
            AnimationListener.ClearListener();
            Callback(CBID_REMOVE);
        });
    }

    public override void OnReuse()
    {
        base.OnReuse();
        ResetAni();
    }

    private void ResetAni()
    {
        if (Life == 2)
            AniHelper.Play("flubber_reset02");
        else
            AniHelper.Play("flubber_reset01");
    }

    public override void OnChangedLife(bool attacked)
    {
        base.OnChangedLife(attacked);
        OnStarted(() =>
        {
            if (attacked)
            {
                SoundManager.Instance.PlayEffect("obstacle_bubble1");
                // A hit that drops life to 1 switches to the damaged look and shows the burst; a
                // hit that leaves any other life value only plays the sound.
                if (Life == 1)
                {
                    AniHelper.Play("flubber_remove02");
                    ShowRemoveEffect();
                }
            }
            else
            {
                ResetAni();
            }
        });
    }

    public bool CanMatch()
    {
        // Matchable only while alive and while the block underneath is itself matchable and can
        // match; with no block under it, or a non-matchable one, the flubber never matches.
        if (State == STATE_ALIVE && Under is IMatchableBlock && ((IMatchableBlock)Under).CanMatch())
        {
            return true;
        }

        return false;
    }

    public NormalBlock.ColorType GetColor()
    {
        var ob = Under as IMatchableBlock;
        if (ob != null)
            return ob.GetColor();

        // Without a matchable block underneath there is no colour.
        return NormalBlock.ColorType.None;
    }

}
