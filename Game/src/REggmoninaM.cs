/*
 * Medium 2x2 rock-egg obstacle with a base score of 600, scaled by InitLife/DefaultLife and
 * rounded to tens. Hits that leave it alive play a damage animation chosen by the remaining life,
 * and removal plays its animation, effect and sound, then reports CBID_REMOVE when that animation
 * signals its listener.
 */
using UnityEngine;
using UnityEngine.Events;
public class REggmoninaM:REggmonina
{
	public const string ID = "reggmonina_m";
	public REggmoninaM()
	{
		_blockSize.Reset(2, 2);

	}
	private static CryptInt _score= new CryptInt( 600);

	public override int Score{
		get{ return Mathf.RoundToInt( _score.Get()*((float)InitLife/DefaultLife)/10)*10;}
	}
	public override void PlayRemoveAni(UnityEngine.Events.UnityAction callback=null, string with=null)
	{
		base.PlayRemoveAni (callback, with);
		AniHelper.Play("rockegg_m_remove01");

		FireScoreEvent();
		PlayAttackEffect("reggmonina_remove02");
		SoundManager.Instance.PlayEffect("obstacle_rock_break2");
		AniHelper.AnimationListener.SetListener(()=>{
			Callback(CBID_REMOVE, 1);
		});
	}
	public override void OnReuse (){
		base.OnReuse();
		OnStarted(()=>{
			AniHelper.Play("rockegg_m_reset");
		});
	}
	public override void OnChangedLife (bool attacked){
		base.OnChangedLife(attacked);
		if(attacked && Life > 0){
			PlayAttackEffect("reggmonina_remove01");

			// Life of 3 or more shows remove04, 2 shows remove03 and 1 shows remove02.
			if(Life >= 3 ){
				AniHelper.Play("rockegg_m_remove04");
			}else if(Life == 2){
				AniHelper.Play("rockegg_m_remove03");
			}else if(Life == 1){
				AniHelper.Play("rockegg_m_remove02");
			}
		}
	}
}
