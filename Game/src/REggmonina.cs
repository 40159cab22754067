/*
 * Provides the shared base for rock egg obstacles, which never respond to side attacks.
 * PlayAttackEffect plays the rock sound, places a pooled effect at the centre of a block that may
 * span several cells, and jitters its position randomly. It releases the effect one second later
 * and then runs the optional callback.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class REggmonina : CrushableObstacle
{
    public REggmonina()
    {
    }

    protected void PlayAttackEffect( string effectid, UnityAction cb = null )
    {
        SoundManager.Instance.PlayEffect( "obstacle_rock" );

        string effect_id = effectid;
        float delay = 1f;
        Vector3 pos = Util.Vec3( transform.localPosition, 0.1f );
        // Moves the point to the centre of the block's area. Example: with two columns and Size.x
        // 1, x shifts by (2 - 1) * 1 * 0.5 = 0.5.
        pos.x += ( BlockSize.col - 1 ) * Block.Size.x * 0.5f;
        pos.y += ( BlockSize.row - 1 ) * Block.Size.y * 0.5f;
        // Adds a random offset of up to ±30% of a block size: Random(0, 0.6w) - 0.3w ranges from
        // -0.3w to 0.3w.
        pos.x += Util.Random( 0f, Block.Size.x * 0.6f ) - Block.Size.x * 0.3f;
        pos.y += Util.Random( 0f, Block.Size.y * 0.6f ) - Block.Size.y * 0.3f;
        Transform ob = EffectPool.Instance.GetItem<Transform>( effect_id, pos, transform.parent );

        DOVirtual.DelayedCall( delay, delegate ()
        {
            EffectPool.Instance.ReleaseItem( ob );

            if( cb != null )
            {
                cb();
            }
        } ).SetTarget( transform.parent );
    }

    public override bool OnSideAttacked( Page page, int attackTime, string with = null )
    {
        // Side attacks are always refused, so neighbouring matches do no damage.
        return false;
    }
}
