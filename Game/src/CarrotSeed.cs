/*
 * Implements a carrot seed goal block held under another block. Like Carrot, it can be attacked
 * only through its Over block and never by the raygun. Removal and ShowSeed both reactivate the
 * game object first and then defer their work through OnStarted.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class CarrotSeed : Block
{
    public const string ID = "carrot_seed";
    public const string GoalID = "carrot_seed";

    public CarrotSeed()
    {
    }

    public override bool CanAttack( int attackTime = -1 )
    {
        if( Over != null )
        {
            return Over.CanAttack();
        }

        return false;
    }

    public override bool CanRaygunAttack( int attackTime = -1 )
    {
        return false;
    }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        // The object is activated before OnStarted is called. Even the base PlayRemoveAni call
        // happens inside the deferred block, so the callback is handed over only when that block
        // runs.
        gameObject.SetActive( true );
        OnStarted( delegate ()
        {
            base.PlayRemoveAni( callback, with );

            SetMasking( false );
            transform.localPosition = Util.Vec3( transform.localPosition, 0.1f );

            DOVirtual.DelayedCall( MinVelocity, delegate ()
            {
                SoundManager.Instance.PlayEffect( "obstacle_carrot" );
            } );

            AniHelper.Play( "carrotseed_remove01" );

            // The first animation event clears the listener and reports CBID_REMOVE.
            AnimationListener.SetListener( delegate ()
            {
                AnimationListener.ClearListener();
                Callback( CBID_REMOVE );
            } );
        } );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        SetMasking( true );
        // Reuse plays "carrotseed_reset02" directly, not through OnStarted.
        AniHelper.Play( "carrotseed_reset02" );
    }

    public void ShowSeed()
    {
        gameObject.SetActive( true );
        OnStarted( delegate ()
        {
            // Plays "carrotseed_remove02" without any removal callback.
            AniHelper.Play( "carrotseed_remove02" );
        } );
    }
}
