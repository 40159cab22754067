/*
 * Implements a carrot goal block that sits under other blocks and leaves the board from exit
 * cells. It can be attacked only through the block above it, and never by the raygun. CheckExit
 * removes the carrot at most once, when its cell is a carrot exit, both it and any Over block
 * allow it, and it is idle. The exit animation slides it halfway toward the neighbouring cell
 * along the container's flow.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Carrot : Block
{
    public const string ID = "carrot";
    public const string GoalID = "carrot";

    /// <summary>
    /// Prevents a second exit after CheckExit starts one; OnReuse clears it.
    /// </summary>
    private bool _exited = false;

    public Carrot()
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

    public void PlayRemoveAni( Position flow, UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        SetMasking( false );
        transform.localPosition = Util.Vec3( transform.localPosition, 0.1f );

        DOVirtual.DelayedCall( MinVelocity, delegate ()
        {
            SoundManager.Instance.PlayEffect( "obstacle_carrot" );
        } );

        // The Lerp factor 0.5 moves the carrot half the distance toward Position + flow over 0.5s
        // with OutQuad easing. CBID_REMOVE is reported when the move completes.
        transform.DOLocalMove( Vector3.Lerp( transform.localPosition, Page.GetLocalPosition( Position + flow, FixedZ ), 0.5f ), 0.5f )
            .OnComplete( delegate ()
            {
                Callback( CBID_REMOVE );
            } )
            .SetEase( Ease.OutQuad );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        SetMasking( true );
        _exited = false;
    }

    public void CheckExit( Page page )
    {
        if( _exited ) return;
        // An Over block still in OPEN_STATE_NONE keeps the carrot in place.
        if( Over != null && Over.IsOnState( OPEN_STATE_NONE ) ) return;

        BlockContainer container = page.GetContainer( Position );

        if( container.CarrotExit && State == OPEN_STATE_NONE )
        {
            _exited = true;

            PlayRemoveAni( container.GetFlow(), delegate ()
            {
                RemoveSelf( page, true );
            } );
        }
    }

    public override void OnBounce()
    {
        AniHelper.Play( "carrot_drop" );
    }

    /// <summary>
    /// Uses the same stacking rule as Bulb: a new layer needs a lower FixedZ than every block in
    /// the chain, a type none of them has, and an idle top block.
    /// </summary>
    public override bool CanSetOver( string typeid, float fixedZ )
    {
        if( Over != null )
        {
            if( Over.TypeID == typeid || Over.FixedZ <= fixedZ )
            {
                return false;
            }

            return Over.CanSetOver( typeid, fixedZ );
        }

        return fixedZ < FixedZ && State == OPEN_STATE_NONE;
    }
}
