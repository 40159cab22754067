/*
 * Implements a capsule that encases the block under it. While the capsule is in OPEN_STATE_NONE,
 * it matches and reports colour on behalf of its Under block. When it breaks, a CarrotSeed inside
 * is animated away and removed while its cell is held locked empty for 0.4s. A Carrot inside is
 * asked to check whether it can exit. A hit that leaves one life raises Game_AddedBlock for the
 * inner block.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Capsule : CrushableObject, IMatchableBlock, IDestoryableObstacle
{
    public const string ID = "capsule";

    public Capsule()
    {
    }

    /// <summary>
    /// Example: a base of 400 with InitLife 1 and DefaultLife 2 gives 400 * 0.5 / 10 = 20, so the
    /// score is 200.
    /// </summary>
    public override int Score { get { return Mathf.RoundToInt( _score.Get() * ( InitLife / ( float ) DefaultLife ) / 10 ) * 10; } }

    static CryptInt _score = new CryptInt( 400 );

    public bool CanMatch()
    {
        // All three conditions are needed: the capsule is idle, Under implements IMatchableBlock,
        // and Under can match itself.
        if( State == OPEN_STATE_NONE && ( Under as IMatchableBlock ) != null && ( ( IMatchableBlock ) Under ).CanMatch() )
            return true;

        return false;
    }

    public NormalBlock.ColorType GetColor()
    {
        IMatchableBlock matchable = Under as IMatchableBlock;
        // An empty capsule, or one whose Under is not matchable, reports ColorType.None.
        if( matchable != null ) return matchable.GetColor();

        return NormalBlock.ColorType.None;
    }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        AniHelper.Play( "blockcapsule_remove01" );
        SoundManager.Instance.PlayEffect( "obstacle_ice" );

        ShowRemoveEffect();

        FireScoreEvent();

        Util.Log( "remove0", Time.frameCount );
        // The listener clears itself, so the first animation event of the remove clip reports
        // CBID_REMOVE.
        AnimationListener.SetListener( delegate ( AnimationEvent ev )
        {
            Util.Log( "remove1", Time.frameCount );
            AnimationListener.ClearListener();
            Callback( CBID_REMOVE );
        } );
    }

    protected override void OnLifeZero( Page page, string with = null )
    {
        // The base handling runs before the inner block is dealt with.
        base.OnLifeZero( page, with );

        if( Under is CarrotSeed )
        {
            CarrotSeed seed = ( CarrotSeed ) Under;
            seed.PlayRemoveAni( delegate ()
            {
                Position pos = seed.Position;

                // The cell is locked empty before the seed is removed. It is unlocked 0.4s later
                // by a tween targeted at the page, not at the capsule or the seed.
                page.GetContainer( pos ).LockEmpty();

                seed.RemoveSelf( page, true, false, false, true );

                DOVirtual.DelayedCall( 0.4f, delegate ()
                {
                    page.GetContainer( pos ).UnlockEmpty();
                } ).SetTarget( page.transform );
            }, with );
        }
        else if( Under is Carrot )
        {
            Carrot carrot = ( Carrot ) Under;

            // CheckExit does nothing if the carrot has already exited or an idle Over block still
            // covers it. Otherwise it removes the carrot only on an exit cell.
            carrot.CheckExit( page );
        }
    }

    private void ShowRemoveEffect()
    {
        Transform ob = EffectPool.Instance.GetItem<Transform>( "capsule_remove", Util.Vec3(transform.localPosition, 0.1f), transform.parent );
        DOVirtual.DelayedCall( 0.9f, delegate ()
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
        // Life 1 plays "reset01" and any other life plays "reset02".
        if( Life == 1 )
        {
            AniHelper.Play( "blockcapsule_reset01" );
        }
        else
        {
            AniHelper.Play( "blockcapsule_reset02" );
        }
    }

    public override void OnChangedLife( bool attacked )
    {
        base.OnChangedLife( attacked );

        OnStarted( delegate ()
        {
            if( attacked )
            {
                SoundManager.Instance.PlayEffect( "obstacle_ice" );
                // A hit that leaves exactly one life raises Game_AddedBlock, with the inner block
                // as the argument.
                if( Life == 1 && Under != null )
                {
                    EventManager.TriggerEvent( EventName.Game_AddedBlock, Under );
                }
                AniHelper.Play( "blockcapsule_remove02" );
                ShowRemoveEffect();
            }
            else
            {
                ResetAni();
            }
        } );
    }

    public override bool IsDropFixed()
    {
        // The capsule counts as drop-fixed only when a block above it is; on its own it never is.
        if( Over != null )
        {
            return Over.IsDropFixed();
        }

        return false;
    }
}
