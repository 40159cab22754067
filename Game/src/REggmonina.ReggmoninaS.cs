/*
 * Implements the small rock egg, worth 300 points scaled by starting life and rounded to tens. A
 * hit that leaves life plays "rockegg_s_remove02" together with the base class's jittered rock
 * effect. The final removal plays "rockegg_s_remove01", fires the score event, shows the same
 * effect, and reports CBID_REMOVE on an animation event.
 */
using UnityEngine;

public class REggmoninaS : REggmonina
{
    public const string ID = "reggmonina_s";

    public REggmoninaS()
    {
    }

    /// <summary>
    /// Example: InitLife 1 and DefaultLife 3 give 300 * 0.333 / 10 = 10, so the score is 100.
    /// </summary>
    public override int Score { get { return Mathf.RoundToInt( _score.Get() * ( InitLife / ( float ) DefaultLife ) / 10 ) * 10; } }

    static CryptInt _score = new CryptInt( 300 );

    public override void PlayRemoveAni( UnityEngine.Events.UnityAction callback = null, string with = null )
    {
        base.PlayRemoveAni( callback, with );

        AniHelper.Play( "rockegg_s_remove01" );
        FireScoreEvent();
        PlayAttackEffect( "reggmonina_remove01" );

        SoundManager.Instance.PlayEffect( "obstacle_rock_break2" );

        AniHelper.AnimationListener.SetListener( delegate ()
        {
            Callback( CBID_REMOVE );
        } );
    }

    public override void OnReuse()
    {
        base.OnReuse();

        OnStarted( delegate ()
        {
            AniHelper.Play( "rockegg_s_reset" );
        } );
    }

    public override void OnChangedLife( bool attacked )
    {
        base.OnChangedLife( attacked );

        // Skipped when Life is 0, so the final hit gets its effect only from PlayRemoveAni.
        if( attacked && Life > 0 )
        {
            PlayAttackEffect( "reggmonina_remove01" );
            AniHelper.Play( "rockegg_s_remove02" );
        }
    }
}
