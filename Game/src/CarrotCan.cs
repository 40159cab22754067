/*
 * Implements a breakable obstacle worth a fixed 50 points that reuses the door clips and effect.
 * Removal plays "door_remove" with two sounds and a pooled effect. It reports CBID_REMOVE on the
 * first animation event, and the listener clears itself first. Reuse plays "door_reset".
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class CarrotCan : Block
{
    public const string ID = "carrot_can";

    public CarrotCan()
    {
    }

    static CryptInt _score = new CryptInt( 50 );
    public override int Score { get { return _score.Get(); } }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        AniHelper.Play( "door_remove" );
        SoundManager.Instance.PlayEffect( "obstacle_woodbox_break" );
        SoundManager.Instance.PlayEffect( "obstacle_carrot" );

        ShowRemoveEffect();

        AnimationListener.SetListener( delegate ( AnimationEvent ev )
        {
            AnimationListener.ClearListener();
            Callback( CBID_REMOVE );
        } );
    }

    private void ShowRemoveEffect()
    {
        // The effect is released after one second by a tween targeted at the effect itself.
        Transform ob = EffectPool.Instance.GetItem<Transform>( "door_remove", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        DOVirtual.DelayedCall( 1f, delegate ()
        {
            EffectPool.Instance.ReleaseItem( ob );
        } ).SetTarget( ob );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        ResetAni();
    }

    private void ResetAni()
    {
        AniHelper.Play( "door_reset" );
    }
}
