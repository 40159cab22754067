/*
 * Implements a bulb obstacle worth a fixed 40 points. Reuse sets the child "bulb_01" renderer to
 * the off sprite, and removal switches it to the on sprite. Life is set to 1 both on reuse and
 * after loading from JSON data. CanSetOver walks the chain of blocks above the bulb, and allows a
 * new layer only with a lower FixedZ than all of them and a type that none of them has.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;

public class Bulb : CrushableObstacle
{
    public const string ID = "bulb";

    public Bulb()
    {
    }

    static CryptInt _score = new CryptInt( 40 );
    public override int Score { get { return _score.Get(); } }

    static Sprite onSprite = null;
    static Sprite offSprite = null;
    /// <summary>
    /// Both sprite properties load on first access and cache the result in statics shared by all
    /// bulbs.
    /// </summary>
    public static Sprite OnSprite
    {
        get
        {
            if( onSprite == null ) onSprite = Common.Instance.LoadResource<Sprite>( "img/ingame/block/obstacle/bulb/bulb_02" );
            return onSprite;
        }
    }

    public static Sprite OffSprite
    {
        get
        {
            if( offSprite == null ) offSprite = Common.Instance.LoadResource<Sprite>( "img/ingame/block/obstacle/bulb/bulb_01" );
            return offSprite;
        }
    }

    public override void PlayRemoveAni( UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        SoundManager.Instance.PlayEffect( "obstacle_dust" );

        TransformUtil.FindComponent<SpriteRenderer>( transform, "bulb_01" ).sprite = OnSprite;
        FireScoreEvent();

        // Removal is reported after a fixed 0.1s and not on an animation event. The delay tween is
        // tied to the bulb's transform.
        DOVirtual.DelayedCall( 0.1f, delegate ()
        {
            Callback( CBID_REMOVE );
        } ).SetTarget( transform );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        OnStarted( delegate ()
        {
            // Logging reads both properties, so both sprites are loaded here even if they were not
            // loaded before.
            Util.Log( "OffSprite", OffSprite, "OnSprite", OnSprite );
            TransformUtil.FindComponent<SpriteRenderer>( transform, "bulb_01" ).sprite = OffSprite;

            Life = 1;
        } );
    }

    public override void FromJsonData( System.Collections.IDictionary data )
    {
        base.FromJsonData( data );

        Life = 1;
    }

    public override void OnBounce()
    {
        AniHelper.Play( "bulb_drop" );
    }

    public override bool CanSetOver( string typeid, float fixedZ )
    {
        if( Over != null )
        {
            // Example: an existing Over at FixedZ 2, asked about fixedZ 3, is refused because 2 <=
            // 3. A request is also refused when a block of the same type is already above.
            if( Over.TypeID == typeid || Over.FixedZ <= fixedZ )
            {
                return false;
            }

            return Over.CanSetOver( typeid, fixedZ );
        }

        // At the top of the chain, the new layer must have a FixedZ below this block's, and this
        // block must be in OPEN_STATE_NONE.
        return fixedZ < FixedZ && State == OPEN_STATE_NONE;
    }
}
