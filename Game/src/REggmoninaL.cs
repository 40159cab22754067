/*
 * Large 2x3 rock-egg obstacle with a base score of 1500, scaled by InitLife/DefaultLife and
 * rounded to tens, so at full life the score is 1500. Each hit that leaves it alive plays a damage
 * animation chosen by the remaining life, with 5 or more life grouped together. Removal fires the
 * score event, effect and sound, and reports CBID_REMOVE only when the removal animation signals
 * its listener.
 */
using UnityEngine;
using UnityEngine.Events;
public class REggmoninaL:REggmonina
{
	public const string ID = "reggmonina_l";
	public REggmoninaL()
	{
		_blockSize.Reset(2, 3);

	}
	private static CryptInt _score= new CryptInt( 1500);

	public override int Score{
		get{ return Mathf.RoundToInt( _score.Get()*((float)InitLife/DefaultLife)/10)*10;}
	}
	public override void PlayRemoveAni(UnityEngine.Events.UnityAction callback=null, string with=null)
	{
		base.PlayRemoveAni (callback, with);
		AniHelper.Play("rockegg_l_remove01");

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
			AniHelper.Play("rockegg_l_reset");
		});
	}
	public override void OnChangedLife (bool attacked){
		base.OnChangedLife(attacked);
		if(attacked && Life > 0){
			PlayAttackEffect("reggmonina_remove01");

			// Remaining life picks the damage stage. For example, at 3 life, remove04 plays, and
			// any life of 5 or more plays remove06.
			if(Life >= 5 ){
				AniHelper.Play("rockegg_l_remove06");
			}else if(Life == 4){
				AniHelper.Play("rockegg_l_remove05");
			}else if(Life == 3 ){
				AniHelper.Play("rockegg_l_remove04");
			}else if(Life == 2){
				AniHelper.Play("rockegg_l_remove03");
			}else if(Life == 1){
				AniHelper.Play("rockegg_l_remove02");
			}
		}
	}
}
