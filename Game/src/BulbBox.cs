/*
 * Implements a breakable box that scatters a random number of bulbs from its position when its
 * life runs out. MinBulb and MaxBulb are read from the "min" and "max" properties before start.
 * Visuals follow life. OnChangedLife plays a damage clip and effect on hits and restores the
 * resting pose on other life changes. ShowRemoveEffect chooses one of three pooled effects, and
 * ResetAni chooses the resting clip.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using System.Collections.Generic;

public class BulbBox : CrushableObstacle
{
    public const string ID = "bulbbox";

    /// <summary>
    /// These are the range handed to Util.Random in OnLifeZero. Both stay 0 unless the properties
    /// supply "min" and "max".
    /// </summary>
    public int MinBulb = 0;
    public int MaxBulb = 0;

    public BulbBox()
    {

    }

    /// <summary>
    /// Score scales with starting life and rounds to tens. Example: InitLife 2 and DefaultLife 3
    /// give 100 * 0.667 / 10 = 6.67, which rounds to 7, so the score is 70.
    /// </summary>
    public override int Score { get { return Mathf.RoundToInt( _score.Get() * ( InitLife / ( float ) DefaultLife ) / 10 ) * 10; } }

    static CryptInt _score = new CryptInt( 100 );

    protected override void OnLifeZero( Page page, string with = null )
    {
        // Position and count are fixed before the delay, so the delayed spread uses the values
        // from the moment life hit zero.
        Vector3 pos = transform.position;
        int count = Util.Random( MinBulb, MaxBulb );

        // Waits MinVelocity seconds before spreading the bulbs. The tween is targeted at the box's
        // transform.
        DOVirtual.DelayedCall( MinVelocity, delegate ()
        {
            Config.GenItem item = new Config.GenItem();
            item.id = Bulb.ID;
            page.SpreadBlocks( pos, item, count );
        } ).SetTarget( transform );

        base.OnLifeZero( page, with );
    }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        AniHelper.Play( "bulbbox_remove01" );
        SoundManager.Instance.PlayEffect( "obstacle_woodbox_break" );

        ShowRemoveEffect();

        FireScoreEvent();

        // Removal is reported after a fixed 0.5s, not on an animation event.
        DOVirtual.DelayedCall( 0.5f, delegate ()
        {
            Callback( CBID_REMOVE );
        } ).SetTarget( transform );
    }

    public override void ApplyPropertiesBeforeStart( Dictionary<string, object> properties )
    {
        base.ApplyPropertiesBeforeStart( properties );

        MinBulb = JsonUtil.GetInt( properties, "min", 0 );
        MaxBulb = JsonUtil.GetInt( properties, "max", 0 );
    }

    private void ShowRemoveEffect()
    {
        Transform ob = null;
        // Life 2 selects "remove03" and Life 1 selects "remove02". Every other value, including 0
        // and 3, selects "remove01". Each effect is released 0.9s later.
        if( Life == 2 )
        {
            ob = EffectPool.Instance.GetItem<Transform>( "bulbbox_remove03", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        }
        else if( Life == 1 )
        {
            ob = EffectPool.Instance.GetItem<Transform>( "bulbbox_remove02", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        }
        else
        {
            ob = EffectPool.Instance.GetItem<Transform>( "bulbbox_remove01", Util.Vec3( transform.localPosition, 0.1f ), transform.parent );
        }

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
        // Life 0 and Life 1 share the "reset01" clip.
        if( Life == 3 )
        {
            AniHelper.Play( "bulbbox_reset03" );
        }
        else if( Life == 2 )
        {
            AniHelper.Play( "bulbbox_reset02" );
        }
        else if( Life == 1 )
        {
            AniHelper.Play( "bulbbox_reset01" );
        }
        else
        {
            AniHelper.Play( "bulbbox_reset01" );
        }
    }

    public override void OnChangedLife( bool attacked )
    {
        base.OnChangedLife( attacked );

        OnStarted( delegate ()
        {
            if( attacked )
            {
                string sound_id = "obstacle_woodbox";
                string ani_clip = null;

                // Uses the same life-to-clip mapping as ShowRemoveEffect: Life 2 plays "remove03"
                // and Life 1 plays "remove02".
                if( Life == 2 )
                {
                    ani_clip = "bulbbox_remove03";
                }
                else if( Life == 1 )
                {
                    ani_clip = "bulbbox_remove02";
                }

                SoundManager.Instance.PlayEffect( sound_id );
                AniHelper.Play( ani_clip );
                ShowRemoveEffect();
            }
            else
            {
                // A life change that was not a hit snaps to the resting pose for the new life.
                ResetAni();
            }
        } );
    }
}
