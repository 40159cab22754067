/*
 * Implements a UFO obstacle that, at the end of a turn in which it took no damage, hops to a
 * neighbouring cell and swaps places with any block there. OnStartedTurn records life in
 * _turnLife, and OnEndedTurn moves only if life still matches. A move locks both cells empty and
 * marks the moving blocks with OPEN_STATE_MOVE for a 0.4s tween, then unlocks the cells. When life
 * reaches zero the UFO hides and shows an effect. After 0.3s it removes itself and spawns an
 * "eggmonina_s" block in its cell.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class UFO : CrushableObstacle
{
    public const string ID = "ufo";
    public const string GoalID = "ufo";

    public UFO()
    {
    }

    /// <summary>
    /// Example: a base of 500 with InitLife 2 and DefaultLife 3 gives 500 * 0.667 / 10 = 33.3,
    /// which rounds to 33, so the score is 330.
    /// </summary>
    public override int Score { get { return Mathf.RoundToInt( _score.Get() * ( InitLife / ( float ) DefaultLife ) / 10 ) * 10; } }

    /// <summary>
    /// Holds the life at turn start. It is reset to 0 on reuse and refreshed by each OnStartedTurn.
    /// </summary>
    int _turnLife = 0;
    /// <summary>
    /// A zero vector here makes OnEndedTurn skip the same-direction attempt.
    /// </summary>
    Position _lastDir = new Position();

    static CryptInt _score = new CryptInt( 500 );

    protected override void OnLifeZero( Page page, string with = null )
    {
        // The cell is saved before the delayed removal, so the egg is created where the UFO stood.
        Position pos = Position;

        // The UFO vanishes at once. Removal and spawning wait 0.3s on a tween targeted at the
        // page.
        gameObject.SetActive( false );

        SoundManager.Instance.PlayEffect( "ufo_remove" );

        Transform effect = EffectPool.Instance.GetItem<Transform>( "ufo_remove", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        DOVirtual.DelayedCall( 0.3f, delegate ()
        {
            FireScoreEvent();

            RemoveSelf( page, false, false, false, true );

            Config.GenItem item = new Config.GenItem();
            item.id = "eggmonina_s";

            Block block = page.InitBlock( item, pos );
            block.OnStarted( delegate ()
            {
                // The new block is set to OPEN_STATE_NONE once it has started.
                block.OnState( OPEN_STATE_NONE );
            } );
        } ).SetTarget( page.transform );

        DOVirtual.DelayedCall( 0.9f, delegate ()
        {
            EffectPool.Instance.ReleaseItem( effect );
        } ).SetTarget( effect );
    }

    public override void OnReuse()
    {
        base.OnReuse();
        _turnLife = 0;

        OnStarted( delegate ()
        {
            // Clears any listener left over from an attack clip, so it cannot switch the reused
            // UFO to "ufo_default02".
            AniHelper.AnimationListener.ClearListener();
            AniHelper.Play( "ufo_default01" );
        } );
    }

    public void PlayAttackEffect()
    {
        Transform effect = EffectPool.Instance.GetItem<Transform>( "ufo_attack", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        DOVirtual.DelayedCall( 1f, delegate ()
        {
            EffectPool.Instance.ReleaseItem( effect );
        } ).SetTarget( effect );
    }

    public override void OnChangedLife( bool attacked )
    {
        base.OnChangedLife( attacked );

        if( attacked && Life > 0 )
        {
            SoundManager.Instance.PlayEffect( "ufo_attack" );

            AniHelper.Play( "ufo_attack" );
            PlayAttackEffect();

            // After the attack clip's first animation event, the UFO returns to the
            // "ufo_default02" idle clip.
            AniHelper.AnimationListener.SetListener( delegate ()
            {
                AniHelper.AnimationListener.ClearListener();
                AniHelper.Play( "ufo_default02" );
            } );
        }
    }

    public override void OnStartedTurn( Page page )
    {
        base.OnStartedTurn( page );
        _turnLife = Life;
    }

    public override bool CanMove()
    {
        // The block on top decides whether the stack can move. Without one, the UFO can move only
        // while idle.
        if( Over != null )
        {
            return Over.CanMove();
        }

        return State == OPEN_STATE_NONE;
    }

    public override bool OnEndedTurn( Page page )
    {
        // The UFO stays put if the base refuses, something sits on it, it is not idle, or its life
        // changed since turn start.
        if( !base.OnEndedTurn( page ) ) return false;
        if( Over != null ) return false;
        if( State != OPEN_STATE_NONE || _turnLife != Life ) return false;

        BlockContainer container = page.GetContainer( Position );
        // Its own cell must not be locked empty.
        if( container.IsLockedEmpty() ) return false;

        Block next_block = null;
        BlockContainer next_container = null;
        Position next_pos = new Position();
        bool find = false;

        if( _lastDir.col != 0 || _lastDir.row != 0 )
        {
            // 같은 방향으로 이동 
            if( Util.Random( 0, 1 ) == 0 )
            {
                next_pos = Position + _lastDir;

                next_block = page.GetBlock( next_pos );
                next_container = page.GetContainer( next_pos );
                // The target is rejected if it has no container, is locked empty, holds a fixed or
                // busy block, or a wall blocks the step.
                if( next_container == null || next_container.IsLockedEmpty()
                    || ( ( next_block != null ) && ( next_block.IsFixed() || next_block.State != OPEN_STATE_NONE ) )
                    || ( !Wall.CanThrough( page, page, Position, next_pos ) ) )
                {
                    next_block = null;
                    next_container = null;
                }

                find = true;
            }
        }

        if( !find )
        {
            // Copies Position.Near before shuffling, so the shared list keeps its order. The first
            // neighbour that passes every check is chosen.
            List<Position> dirs = new List<Position>( Position.Near );
            Util.Shuffle( dirs, 10 );

            for( int ii = 0; ii < dirs.Count; ii++ )
            {
                next_pos = Position + dirs[ii];

                // Off-board neighbours are skipped before any page lookup.
                if( !Page.IsInBoard( next_pos ) )
                {
                    next_block = null;
                    next_container = null;

                    continue;
                }

                next_block = page.GetBlock( next_pos );
                next_container = page.GetContainer( next_pos );
                if( next_container == null || next_container.IsLockedEmpty()
                    || ( ( next_block != null ) && ( next_block.IsFixed() || next_block.State != OPEN_STATE_NONE ) )
                    || ( !Wall.CanThrough( page, page, Position, next_pos ) ) )
                {
                    next_block = null;
                    next_container = null;

                    continue;
                }

                find = true;

                break;
            }
        }

        if( !find )
        {
            // With no usable neighbour, the UFO stays and reports no move.
            return false;
        }

        if( next_block != null )
        {
            // The displaced block is marked as moving, and both cells are locked empty so nothing
            // fills them during the swap.
            next_block.OnState( OPEN_STATE_MOVE );
        }

        next_container.LockEmpty();

        OnState( OPEN_STATE_MOVE );
        container.LockEmpty();

        Position next_position = next_pos;
        // The current position is saved before SetBlock places the UFO in the new cell, so the
        // displaced block goes to the old cell.
        Position cur_position = Position;
        page.SetBlock( next_position, this );
        page.SetBlock( cur_position, next_block );

        SoundManager.Instance.PlayEffect( "ufo_move" );

        // 블럭 이동
        if( next_block != null )
        {
            // The displaced block tweens to its new cell and clears its own move state on
            // completion.
            next_block.transform
                .DOLocalMove( page.GetLocalPosition( next_block ), 0.4f )
                .SetEase( Ease.OutQuad )
                .OnComplete( delegate ()
                {
                    next_block.OffState( OPEN_STATE_MOVE );
                } );
        }

        transform
            .DOLocalMove( page.GetLocalPosition( this ), 0.4f )
            .SetEase( Ease.OutQuad );

        // At 0.4s, matching the tweens, the UFO's move state is cleared if
        // IsOnState(OPEN_STATE_NONE) holds, and both cells are unlocked.
        DOVirtual.DelayedCall( 0.4f, delegate ()
        {
            if( IsOnState( OPEN_STATE_NONE ) ) OffState( OPEN_STATE_MOVE );
            next_container.UnlockEmpty();
            container.UnlockEmpty();
        } ).SetTarget( page.transform );

        // Returns true only when a move was started.
        return true;
    }
}
