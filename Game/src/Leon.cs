/*
 * A colour-changing monster block: it holds one colour drawn at random from ColorList and can be
 * matched by colour while alive. Each hit that leaves it alive plays a sound and switches to a
 * different colour by swapping the body mesh partway through a colour-change animation. After that
 * it returns to an idle animation loop, or to a scared pose once Life falls to ScaredLife or
 * below. The colour picks the removal effect and is saved to and restored from JSON.
 */
using Anima2D;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class Leon : CrushableObject, IRaygunAttackable, IMatchableBlock{
	public const string ID = "leon";
	/// <summary>
	/// The removal effect is loaded asynchronously and chosen by the current colour. The body
	/// animator is hidden when it arrives, the block moves to z 0.1, and after 0.4s the effect is
	/// released and CBID_REMOVE fires.
	/// </summary>
	public override void PlayRemoveAni (UnityEngine.Events.UnityAction callback=null, string with=null){
		base.PlayRemoveAni(callback, with);
		EffectPool.Instance.GetItemAsync<MonoBehaviourEx>(EffectMap[CurrentColor], (e)=>{
			SoundManager.Instance.PlayEffect("eggmonina_s_die");
			transform.localPosition = Util.Vec3(transform.localPosition, 0.1f);
			_ani.AniHelper.Animator.gameObject.SetActive(false);
			DOVirtual.DelayedCall(0.4f, ()=>{
				EffectPool.Instance.ReleaseItem(e);
				Callback(CBID_REMOVE, 1);
			}).SetTarget(transform);
		}, transform);
	}
	/// <summary>
	/// The colour is reset to None and a new one is drawn only once the object has started and a
	/// colour list has been set.
	/// </summary>
	public override void OnReuse (){
		base.OnReuse();
		CurrentColor = NormalBlock.ColorType.None;
		this.OnStarted(()=>{
			if(_colorList!=null){
				ChangeColor(false);
			}
			_ani.AniHelper.Animator.gameObject.SetActive(true);
			_ani.Play("reset");
			PlayNormalAni();
		});
	}

	/// <summary>
	/// Only reaching zero life is handled after an attack, which routes the block into the
	/// life-zero handling.
	/// </summary>
	protected override void OnAfterAttacked (Page page, string with=null){
		if(Life==0){
			OnLifeZero(page, with);
		}
	}
	/// <summary>
	/// With more than one colour, it makes up to 100 random draws until one differs from the
	/// current colour. With a single colour, that colour is used. On a hit, the mesh of the body_1
	/// child is swapped first, and the main body mesh is swapped and cb runs only when the
	/// colour-change animation fires its listener. Without a hit, the main body mesh is swapped at
	/// once.
	/// </summary>
	private void ChangeColor(bool attacked, UnityEngine.Events.UnityAction cb=null){
		if(ColorList.Count>1){
			for(int i=0; i<100; i++){
				int newIdx = Util.Random(0, ColorList.Count-1);
				if(CurrentColor!=ColorList[newIdx]){
					CurrentColor=ColorList[newIdx];
					break;
				}
			}
		}else{
			CurrentColor=ColorList[ColorList.Count-1];
		}
		if(attacked){
			SpriteMeshInstance mi = TransformUtil.FindComponent<SpriteMeshInstance>(transform, "leon/Texture/"+ID+"_body/"+ID+"_body_1");
			mi.spriteMesh = Common.Instance.LoadResource<SpriteMesh>(MeshMap[CurrentColor]);
			_ani.Play("leon_colorchange");
			_ani.AnimationListener.SetListener(()=>{
				_ani.AnimationListener.ClearListener();
				mi = TransformUtil.FindComponent<SpriteMeshInstance>(transform, "leon/Texture/"+ID+"_body");
				mi.spriteMesh = Common.Instance.LoadResource<SpriteMesh>(MeshMap[CurrentColor]);
				if(cb != null ){
					cb();
				}
			});
		}else{
			SpriteMeshInstance mi = TransformUtil.FindComponent<SpriteMeshInstance>(transform, "leon/Texture/"+ID+"_body");
			mi.spriteMesh = Common.Instance.LoadResource<SpriteMesh>(MeshMap[CurrentColor]);
		}
	}

	/// <summary>
	/// On a non-lethal hit, the ATTACKED state stays on until the colour change finishes. Any other
	/// life change only switches to the scared pose when Life is at or below ScaredLife.
	/// </summary>
	public override void OnChangedLife (bool attacked){
		base.OnChangedLife(attacked);
		if(attacked && Life>0){
			SoundManager.Instance.PlayEffect("eggmonina_s_attack");
			ChangeColor(true, ()=>{
				OffState(States.ATTACKED);
				if(IsScared()){
					_ani.Play("leon_default03");
				}else{
					PlayNormalAni();
				}
			});
		}else if(IsScared()){
			_ani.Play("leon_default03");
		}
	}

	/// <summary>
	/// Each idle animation calls this again when it ends, so the loop stops as soon as the block is
	/// scared. Util.Random(0, 5) at 1 or below picks default02, and anything higher picks
	/// default01.
	/// </summary>
	private void PlayNormalAni (){
		if(IsScared())return;
		_ani.Play("leon_reset");
		int rand = Util.Random(0, 5);
		string aniName = "leon_default01";
		if(rand <=1 ){
			aniName = "leon_default02";
		}
		_ani.Play(aniName, (e)=>{
			if(!IsScared()){
				PlayNormalAni();
			}
		});
	}

	/// <summary>
	/// Shared lookups from colour to removal-effect id and to the body mesh resource path, filled
	/// once in the static constructor. A colour missing from these maps, such as None, has no
	/// entry.
	/// </summary>
	private static System.Collections.Generic.Dictionary<NormalBlock.ColorType, string> EffectMap = new System.Collections.Generic.Dictionary<NormalBlock.ColorType, string>();
	private static System.Collections.Generic.Dictionary<NormalBlock.ColorType, string> MeshMap   = new System.Collections.Generic.Dictionary<NormalBlock.ColorType, string>();
	public NormalBlock.ColorType CurrentColor;
	static Leon(){
		EffectMap.Add(NormalBlock.ColorType.Blue  , "leon_b_die");
		EffectMap.Add(NormalBlock.ColorType.Green , "leon_g_die");
		EffectMap.Add(NormalBlock.ColorType.Pink  , "leon_p_die");
		EffectMap.Add(NormalBlock.ColorType.Purple, "leon_v_die");
		EffectMap.Add(NormalBlock.ColorType.Red   , "leon_r_die");
		EffectMap.Add(NormalBlock.ColorType.White , "leon_w_die");

		MeshMap.Add(NormalBlock.ColorType.Blue  , "img/ingame/block/mon/leon_mesh/"+ID+"_body_b");
		MeshMap.Add(NormalBlock.ColorType.Green , "img/ingame/block/mon/leon_mesh/"+ID+"_body_g");
		MeshMap.Add(NormalBlock.ColorType.Pink  , "img/ingame/block/mon/leon_mesh/"+ID+"_body_p");
		MeshMap.Add(NormalBlock.ColorType.Purple, "img/ingame/block/mon/leon_mesh/"+ID+"_body_v");
		MeshMap.Add(NormalBlock.ColorType.Red   , "img/ingame/block/mon/leon_mesh/"+ID+"_body_r");
		MeshMap.Add(NormalBlock.ColorType.White , "img/ingame/block/mon/leon_mesh/"+ID+"_body_w");
	}

	/// <summary>
	/// Setting the list after start redraws the colour at once. Before start, the colour is drawn
	/// by OnReuse.
	/// </summary>
	public List<NormalBlock.ColorType> ColorList{
		get{return _colorList;}
		set{
			_colorList=value;
			if(IsStarted){
				ChangeColor(false);
			}
		}
	}
	public List<NormalBlock.ColorType> _colorList;
	protected virtual int ScaredLife{
		get{return 1;}
	}
	protected Ani2dContainer _ani;
	protected override void Started (){
		base.Started();
		_ani = GetComponent<Ani2dContainer>();
	}
	protected override void OnDestroy (){
		base.OnDestroy();
		_ani = null;
	}
	public override void SetGlobalMasking (bool v){
		if(_ani!=null){
			_ani.OnStarted (()=>{
				_ani.SetMasking(v);
			});
		}
		base.SetGlobalMasking (v);
	}
	/// <summary>
	/// With the default ScaredLife of 1, the block is scared at 1 life or less.
	/// </summary>
	public bool IsScared(){
		return Life <= ScaredLife;
	}

	public override void FromJsonData(IDictionary data)
	{
		base.FromJsonData(data);
		// A missing or empty colour keeps whatever CurrentColor was set before.
		string colorID = JsonUtil.GetString(data, "color");
		if(!string.IsNullOrEmpty(colorID)){
			CurrentColor = NormalBlock.ToColor(colorID);
		}
	}
	public override Dictionary<string, object> JsonData()
	{
		Dictionary<string, object> data = base.JsonData();
		data.Add("color", NormalBlock.ToID(CurrentColor));
		return data;
	}

	protected UnityEngine.Vector3 LifeRendererPosition;

	/// <summary>
	/// Hidden blocks and blocks that are not alive never match.
	/// </summary>
	public bool CanMatch ()	{
		if(IsHiddenBlock())return false;
		return State == STATE_ALIVE;
	}
	public override bool CanAttack (int attackTime=-1){
		if(!base.CanAttack(attackTime))return false;
		return !IsOnState(STATE_LOCK_RAYGUN_ATTACK);
	}
	/// <summary>
	/// A successful hit removes the raygun lock state, which lets CanAttack accept later attacks.
	/// </summary>
	public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
	{
		if(base.OnAttacked(page, attackTime, direction, with, link)){
			OffState(STATE_LOCK_RAYGUN_ATTACK);
			return true;
		}
		return false;
	}
	public void OnRaygunAttacked (){}
	public void OnRaygunAttackReleased (){}

	public NormalBlock.ColorType GetColor(){
		return CurrentColor;
	}
}
