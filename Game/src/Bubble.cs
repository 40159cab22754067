/*
 * Implements a bubble obstacle whose sprite follows its remaining life. A hit on it is also passed
 * to any Hotdig among the lower blocks of its cell. The two life sprites are loaded once into a
 * static array shared by every bubble, the first time OnChangedLife runs. When life reaches zero,
 * OnLifeZero passes the removal from the page to PlayRemoveAni as its callback. PlayRemoveAni then
 * reports CBID_REMOVE through Callback on the first animation event of the remove clip.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Bubble : CrushableObject
{
    public const string ID = "bubble";

    /// <summary>
    /// Shared by all bubbles and null until the first InitSprites call; the null check there makes
    /// later calls return at once.
    /// </summary>
    private static Sprite[] _sprites;
    public Bubble()
    {
    }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        AniHelper.Play( "bubble_remove" );
        SoundManager.Instance.PlayEffect( "obstacle_bubble2" );
        FireScoreEvent();

        // The listener clears itself before reporting, so only the first animation event ends the
        // removal.
        AnimationListener.SetListener( delegate ( AnimationEvent ev )
        {
            AnimationListener.ClearListener();
            Callback( CBID_REMOVE );
        } );
    }

    protected override void OnLifeZero( Page page, string with = null )
    {
        PlayRemoveAni( delegate ()
        {
            RemoveSelf( page, false, false, false, true );
        }, with );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        AniHelper.Play( "bubble_reset" );
    }

    private void InitSprites()
    {
        if( _sprites != null )
        {
            return;
        }

        // Index ii loads suffix ii + 1, so _sprites[0] is "_01" and _sprites[1] is "_02", matching
        // the Life - 1 lookup in OnChangedLife.
        _sprites = new Sprite[2];
        for( int ii = 0; ii < 2; ii++ )
        {
            _sprites[ii] = Common.Instance.LoadResource<Sprite>( "img/ingame/block/obstacle/obstacle_bubble_0" + ( ii + 1 ) );
        }
    }

    public override void OnChangedLife( bool attacked )
    {
        OnStarted( delegate ()
        {
            InitSprites();

            if( attacked ) SoundManager.Instance.PlayEffect( "obstacle_bubble1" );

            // Life 1 shows _sprites[0] and Life 2 shows _sprites[1]. At Life 0 the sprite is left
            // alone while the remove animation plays. Life must stay within 0 to 2, because the
            // array holds two entries.
            if( Life != 0 ) _img.sprite = _sprites[Life - 1];
        } );
    }

    public override bool OnAttacked( Page page, int attackTime, int direction, string with = null, Block link = null )
    {
        // A bubble with no life left refuses the hit, so the Hotdig forwarding below is skipped as
        // well.
        if( Life == 0 ) return false;

        if( !base.OnAttacked( page, attackTime, direction, with ) )
        {
            return false;
        }

        BlockContainer container = page.GetContainer( Position );
        // Selects the effect: "bubble_remove01" by default, or "bubble_remove02" when this
        // bubble's Life reads 0 after a Hotdig under it has been hit.
        bool change_effect = true;

        for( int ii = 0; ii < container.LowerBlocks.Count; ii++ )
        {
            if( container.LowerBlocks[ii] is Hotdig )
            {
                // Each Hotdig in the lower blocks gets the same page, time, direction and source
                // as this hit, but not the link block.
                container.LowerBlocks[ii].OnAttacked( page, attackTime, direction, with );
                if( Life == 0 )
                    change_effect = false;
            }
        }

        Vector3 pos = Util.Vec3( transform.localPosition, 0.1f );

        // The effect arrives asynchronously. It is released 0.7s after it arrives, and the delay
        // tween is targeted at the effect's transform.
        EffectPool.Instance.GetItemAsync<Transform>( change_effect ? "bubble_remove01" : "bubble_remove02", delegate ( Transform ob )
        {
            DOVirtual.DelayedCall( 0.7f, delegate ()
            {
                EffectPool.Instance.ReleaseItem( ob );
            } ).SetTarget( ob.transform );
        }, pos, transform.parent );

        // Returns true whenever the base class accepted the hit, whatever the Hotdig loop did.
        return true;
    }
}
