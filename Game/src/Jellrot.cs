/*
 * Draws a jelly monster whose look follows its neighbours: each instance is built from nine sprite
 * pieces (a center, four corners and four sides) and switches each piece between a single and a
 * grouped sprite depending on which neighbouring cells hold the same obstacle type, as reported by
 * the shared JellrotManager. Refresh reads those neighbours, swaps the sprites through
 * ChangeSprite and shows or hides pooled diagonal joint pieces through RefreshJoint. A pooled eye
 * child runs a random idle loop. Removal tells the manager first, then plays a pooled effect
 * before reporting completion. When it is destroyed at zero life, it also clears the carrot seed
 * or carrot underneath.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

public class Jellrot:CrushableObstacle
{
	public const  string ID       = "jellrot";
	public const  string GoalID   = ID;

	/// <summary>
	/// Base score before scaling. Score scales it by InitLife/DefaultLife and rounds to tens. For
	/// example, InitLife 2 and DefaultLife 1 give 150*2/10 = 30, so the score is 300.
	/// </summary>
	private static CryptInt _score= new CryptInt( 150);
	public override int Score{
		get{ return Mathf.RoundToInt( _score.Get()*((float)InitLife/DefaultLife)/10)*10;}
	}

	/// <summary>
	/// Piece indices shared by the renderer, position, path, sprite and SpriteEnabled arrays.
	/// Indices 1 to 4 are the corners, which are also the joint slots, with joint slot = corner
	/// index - 1.
	/// </summary>
	protected       const  int CENTER            = 0;
	protected       const  int TOP_LEFT_EDGE     = 1;
	protected       const  int TOP_RIGHT_EDGE    = 2;
	protected       const  int BOTTOM_RIGHT_EDGE = 3;
	protected       const  int BOTTOM_LEFT_EDGE  = 4;
	protected       const  int TOP               = 5;
	protected       const  int RIGHT             = 6;
	protected       const  int BOTTOM            = 7;
	protected       const  int LEFT              = 8;
	protected       const  int LENGTH            = 9;

	/// <summary>
	/// Resource paths per piece index. CENTER uses the same image in both sets, so only the edges
	/// and corners change look when grouped.
	/// </summary>
	private static string[] SinglePath = new string[LENGTH];
	private static string[] GroupPath  = new string[LENGTH];
	/// <summary>
	/// Loaded once by InitSprites and shared by every instance, so all Jellrot objects reuse the
	/// same Sprite references.
	/// </summary>
	private static Sprite[] SingleSprites;
	private static Sprite[] GroupSprites;

	protected virtual string JointId{
		get{return ID+"_joint";}
	}
	protected virtual string RemoveEffectId{
		get{return ID+"_die";}
	}

	/// <summary>
	/// Per-instance children. Renderers is filled in Started. JointRenderers holds pooled joint
	/// objects indexed by corner index - 1 and stays null where no joint is shown.
	/// </summary>
	private SpriteRenderer[] Renderers      = new SpriteRenderer[LENGTH];
	private SpriteRenderer[] JointRenderers = new SpriteRenderer[4];
	/// <summary>
	/// Local offsets of the four joints, in corner order (top-left, top-right, bottom-right,
	/// bottom-left). The slight negative z matches the center piece's depth.
	/// </summary>
	protected static Vector3[] JointPositions  = new Vector3[]{
		new Vector3(-0.355f, 0.365f,-0.001f),
		new Vector3( 0.355f, 0.365f,-0.001f),
		new Vector3( 0.355f,-0.365f,-0.001f),
		new Vector3(-0.355f,-0.365f,-0.001f),
	};

	protected static Vector3[] SinglePositions = new Vector3[LENGTH];
	protected static Vector3[] GroupPositions  = new Vector3[LENGTH];
	static Jellrot(){
		SinglePositions[CENTER           ] = new Vector3( 0.000f, 0.000f, -0.001f);
		SinglePositions[TOP_LEFT_EDGE    ] = new Vector3(-0.290f, 0.285f, 0.000f);
		SinglePositions[TOP_RIGHT_EDGE   ] = new Vector3( 0.290f, 0.285f, 0.000f);
		SinglePositions[BOTTOM_RIGHT_EDGE] = new Vector3( 0.290f,-0.285f, 0.000f);
		SinglePositions[BOTTOM_LEFT_EDGE ] = new Vector3(-0.290f,-0.285f, 0.000f);
		SinglePositions[TOP              ] = new Vector3( 0.000f, 0.285f, 0.000f);
		SinglePositions[RIGHT            ] = new Vector3( 0.290f, 0.000f, 0.000f);
		SinglePositions[BOTTOM           ] = new Vector3( 0.000f,-0.285f, 0.000f);
		SinglePositions[LEFT             ] = new Vector3(-0.290f, 0.000f, 0.000f);
		// The loop starts at 1, so CENTER keeps its own SinglePositions entry and stays the zero
		// vector in GroupPositions. Each edge and corner is pushed 0.010 further out on every
		// nonzero axis. For example, TOP_LEFT_EDGE (-0.290, 0.285) becomes (-0.300, 0.295), and
		// RIGHT (0.290, 0) becomes (0.300, 0).
		for(int i=1;i<SinglePositions.Length;i++){
			Vector3 pos = SinglePositions[i];
			if(pos.x!=0){
				pos.x += (pos.x < 0 ? -0.010f : 0.010f);
			}
			if(pos.y!=0){
				pos.y += (pos.y < 0 ? -0.010f : 0.010f);
			}
			SinglePositions[i] = pos;
			GroupPositions[i]  = pos;
		}

		SinglePath[CENTER           ] = "img/ingame/block/mon/jellrot/monster04_01";
		SinglePath[TOP_LEFT_EDGE    ] = "img/ingame/block/mon/jellrot/monster04_02";
		SinglePath[TOP_RIGHT_EDGE   ] = "img/ingame/block/mon/jellrot/monster04_03";
		SinglePath[BOTTOM_RIGHT_EDGE] = "img/ingame/block/mon/jellrot/monster04_04";
		SinglePath[BOTTOM_LEFT_EDGE ] = "img/ingame/block/mon/jellrot/monster04_05";
		SinglePath[TOP              ] = "img/ingame/block/mon/jellrot/monster04_06";
		SinglePath[RIGHT            ] = "img/ingame/block/mon/jellrot/monster04_07";
		SinglePath[BOTTOM           ] = "img/ingame/block/mon/jellrot/monster04_08";
		SinglePath[LEFT             ] = "img/ingame/block/mon/jellrot/monster04_09";

		GroupPath[CENTER           ] = "img/ingame/block/mon/jellrot/monster04_01";
		GroupPath[TOP_LEFT_EDGE    ] = "img/ingame/block/mon/jellrot/monster04_10";
		GroupPath[TOP_RIGHT_EDGE   ] = "img/ingame/block/mon/jellrot/monster04_11";
		GroupPath[BOTTOM_RIGHT_EDGE] = "img/ingame/block/mon/jellrot/monster04_12";
		GroupPath[BOTTOM_LEFT_EDGE ] = "img/ingame/block/mon/jellrot/monster04_13";
		GroupPath[TOP              ] = "img/ingame/block/mon/jellrot/monster04_14";
		GroupPath[RIGHT            ] = "img/ingame/block/mon/jellrot/monster04_15";
		GroupPath[BOTTOM           ] = "img/ingame/block/mon/jellrot/monster04_16";
		GroupPath[LEFT             ] = "img/ingame/block/mon/jellrot/monster04_17";
	}
	/// <summary>
	/// Per-piece visibility mask. OnReuse sets every entry to true, and ChangeSprite, RefreshJoint
	/// and Refresh apply it with SetActive each time they run.
	/// </summary>
	public bool[] SpriteEnabled = new bool[LENGTH];
	protected virtual void InitSprites(){
		// The shared static arrays are filled on the first call only. Later instances return at
		// once and reuse the loaded sprites.
		if(SingleSprites!=null)return;
		SingleSprites = new Sprite[LENGTH];
		GroupSprites  = new Sprite[LENGTH];
		for(int i=0;i<SinglePath.Length;i++){
			SingleSprites[i] = Common.Instance.LoadResource<Sprite>(SinglePath[i]);
		}

		for(int i=0;i<GroupPath.Length;i++){
			GroupSprites[i]  = Common.Instance.LoadResource<Sprite>(GroupPath[i]);
		}
	}

	public static int[] TopFlags = new int[]{
		CENTER, TOP_LEFT_EDGE, TOP_RIGHT_EDGE,
		TOP, RIGHT, LEFT
	};
	public static int[] RightFlags = new int[]{
		CENTER, TOP_RIGHT_EDGE, TOP,
		BOTTOM_RIGHT_EDGE, TOP, RIGHT, BOTTOM
	};
	public static int[] LeftFlags = new int[]{
		CENTER, TOP_LEFT_EDGE, TOP,
		BOTTOM_LEFT_EDGE, TOP, LEFT, BOTTOM
	};
	public static int[] BottomFlags = new int[]{
		CENTER, BOTTOM_LEFT_EDGE, BOTTOM_RIGHT_EDGE,
		BOTTOM, RIGHT, LEFT
	};

	/// <summary>
	/// Takes a 1-based corner index, the same as RefreshJoint, and shifts it to the joint slot. Any
	/// value outside 1 to 4, including CENTER and the sides, returns false instead of indexing out
	/// of range.
	/// </summary>
	public bool HasJoint(int where){
		--where;
		return where<JointRenderers.Length
			&& where>=0
			&& JointRenderers[where]!=null;

	}

	/// <summary>
	/// Keeps at most one pooled joint per corner. With show true and no joint yet, it takes one
	/// from the pool and fades it in from alpha 0 over 0.5s once the object has started. With show
	/// false, it returns the joint to the pool. An existing joint that was inactive and is about to
	/// turn visible fades in again. The joint's active state always follows SpriteEnabled for the
	/// same corner.
	/// </summary>
	protected void RefreshJoint(int where, bool show){
		bool created = false;
		if(JointRenderers[where-1]==null && show){
			created = true;
			ObjectPoolItem item = BlockPool.Instance.GetItem<ObjectPoolItem>(JointId, JointPositions[where-1], this.transform);
			SpriteRenderer joint = item.GetComponent<SpriteRenderer>();
			JointRenderers[where-1] = joint;
			item.OnStarted(()=>{
				Color c = joint.color;
				c.a = 0;
				joint.color = c;
				joint.DOFade(1,0.5f);
			});
		}else if(!show && JointRenderers[where-1]!=null){
			BlockPool.Instance.ReleaseItem(JointRenderers[where-1]);
			JointRenderers[where-1] = null;
		}

		if(JointRenderers[where-1]!=null){
			if(!created && !JointRenderers[where-1].gameObject.activeSelf && SpriteEnabled[where]){
				ObjectPoolItem item = JointRenderers[where-1].GetComponent<ObjectPoolItem>();
				item.OnStarted(()=>{
					Color c = JointRenderers[where-1].color;
					c.a = 0;
					JointRenderers[where-1].color = c;
					JointRenderers[where-1].DOFade(1,0.5f);
				});
			}
			JointRenderers[where-1].gameObject.SetActive(SpriteEnabled[where]);
		}
	}

	/// <summary>
	/// Returns every joint to the pool and clears the slots, so a later Refresh creates fresh ones.
	/// </summary>
	public void ReleaseJoints(){
		for(int i=0;i<JointRenderers.Length;i++){
			if(JointRenderers[i]!=null){
				BlockPool.Instance.ReleaseItem(JointRenderers[i]);
				JointRenderers[i]=null;
			}
		}
	}

	public JellrotManager Manager;

	/// <summary>
	/// A pooled instance is shown in full again, and the eye idle loop restarts only after Started
	/// has run, since _eye is created there.
	/// </summary>
	public override void OnReuse (){
		base.OnReuse();
		for(int i=0; i<SpriteEnabled.Length; i++){
			SpriteEnabled[i] = true;
		}
		this.OnStarted(()=>{
			OnReuseEye();
		});
	}

	protected virtual void OnReuseEye(){
		_eye.OnStarted(()=>{
			PlayNormalAni();
		});
	}
	protected virtual void OnReleaseEye(){
		_eye.ClearStartEventListeners();
	}

	/// <summary>
	/// Joints are pooled children of this transform, so they are handed back before the base
	/// release, and the manager link is dropped so a reused object does not report to an old
	/// manager.
	/// </summary>
	public override void OnReleased (){
		ReleaseJoints();
		OnReleaseEye();
		Manager = null;
		base.OnReleased();
	}

	/// <summary>
	/// The children are found by name, so the prefab must contain all nine named objects. Every
	/// piece starts at its single position, and ChangeSprite moves it later when grouping changes.
	/// </summary>
	protected override void Started (){
		base.Started();
		Renderers[CENTER           ] = transform.Find("CENTER"           ).GetComponent<SpriteRenderer>();
		Renderers[TOP_LEFT_EDGE    ] = transform.Find("TOP_LEFT_EDGE"    ).GetComponent<SpriteRenderer>();
		Renderers[TOP_RIGHT_EDGE   ] = transform.Find("TOP_RIGHT_EDGE"   ).GetComponent<SpriteRenderer>();
		Renderers[BOTTOM_RIGHT_EDGE] = transform.Find("BOTTOM_RIGHT_EDGE").GetComponent<SpriteRenderer>();
		Renderers[BOTTOM_LEFT_EDGE ] = transform.Find("BOTTOM_LEFT_EDGE" ).GetComponent<SpriteRenderer>();
		Renderers[TOP              ] = transform.Find("TOP"              ).GetComponent<SpriteRenderer>();
		Renderers[RIGHT            ] = transform.Find("RIGHT"            ).GetComponent<SpriteRenderer>();
		Renderers[BOTTOM           ] = transform.Find("BOTTOM"           ).GetComponent<SpriteRenderer>();
		Renderers[LEFT             ] = transform.Find("LEFT"             ).GetComponent<SpriteRenderer>();

		SetEye();
		for(int i=0;i<LENGTH;i++){
			Renderers[i].transform.localPosition = SinglePositions[i];
		}
	}
	protected AnimationEventListener _eye;

	/// <summary>
	/// The eye is a pooled child placed slightly in front of the body, at z -0.002, and masking is
	/// applied once it has started.
	/// </summary>
	protected virtual void SetEye(){
		_eye = BlockPool.Instance.GetItem<AnimationEventListener>(ID+"_eye", new Vector3(0.005f, 0.015f, -0.002f), this.transform);
		_eye.OnStarted(()=>{
			GameManager.SetMasking(_eye.transform, true);
		});
	}
	protected override void OnDestroy (){
		base.OnDestroy();
		Manager = null;
		Renderers = null;
		JointRenderers = null;
	}

	/// <summary>
	/// A block lying over this one decides whether side attacks are allowed. Without one, the usual
	/// attack rules apply.
	/// </summary>
	public override bool AllowedSpecialSideAttack (){
		if(Over!=null){
			return Over.AllowedSpecialSideAttack();
		}else{
			return CanAttack();
		}
	}

	/// <summary>
	/// A side attack counts as a direction-0 hit with no linked block, and it is refused while
	/// something covers this obstacle.
	/// </summary>
	public override bool OnSpecialSideAttacked (Page page, int attackTime, string with=null){
		if(Over!=null || !CanAttack()){
			return false;
		}
		return OnAttacked(page, attackTime, 0, with, null);
	}

	/// <summary>
	/// Runs after start because it needs Renderers, _eye and Manager. A side piece goes grouped
	/// when a neighbour of the same type sits on that side, and a corner goes grouped when either
	/// of its two adjacent sides has one. For example, with neighbours only above, TOP,
	/// TOP_LEFT_EDGE and TOP_RIGHT_EDGE become grouped and the rest stay single.
	/// </summary>
	public void Refresh(bool withFade=false){
		InitSprites();
		this.OnStarted(()=>{
			bool top   = Manager.IsEixsts(TypeID, Position+global::Position.Up);
			bool right = Manager.IsEixsts(TypeID, Position+global::Position.Right);
			bool down  = Manager.IsEixsts(TypeID, Position+global::Position.Down);
			bool left  = Manager.IsEixsts(TypeID, Position+global::Position.Left);
			ChangeSprite(TOP   , top  , withFade);
			ChangeSprite(RIGHT , right, withFade);
			ChangeSprite(BOTTOM, down , withFade);
			ChangeSprite(LEFT  , left , withFade);

			bool upLeft    = Manager.IsEixsts(TypeID, Position+global::Position.UpLeft);
			bool upRight   = Manager.IsEixsts(TypeID, Position+global::Position.UpRight);
			bool downRight = Manager.IsEixsts(TypeID, Position+global::Position.DownRight);
			bool downLeft  = Manager.IsEixsts(TypeID, Position+global::Position.DownLeft);
			ChangeSprite(TOP_LEFT_EDGE    , top||left       , withFade);
			ChangeSprite(TOP_RIGHT_EDGE   , top||right      , withFade);
			ChangeSprite(BOTTOM_RIGHT_EDGE, down||right     , withFade);
			ChangeSprite(BOTTOM_LEFT_EDGE , down||left      , withFade);

			// A diagonal neighbour gets a joint drawn by only one of the pair. This cell shows one
			// only when the diagonal cell does not already hold a joint on its facing corner, for
			// example its BOTTOM_RIGHT_EDGE for this cell's TOP_LEFT_EDGE.
			bool show = upLeft && !Manager.HasJoint(Position + global::Position.UpLeft   , BOTTOM_RIGHT_EDGE);
			RefreshJoint(TOP_LEFT_EDGE    , show);
			show = upRight && !Manager.HasJoint(Position + global::Position.UpRight   , BOTTOM_LEFT_EDGE);
			RefreshJoint(TOP_RIGHT_EDGE   , show);
			show = downRight && !Manager.HasJoint(Position + global::Position.DownRight, TOP_LEFT_EDGE    );
			RefreshJoint(BOTTOM_RIGHT_EDGE, show);
			show = downLeft && !Manager.HasJoint(Position + global::Position.DownLeft , TOP_RIGHT_EDGE   );
			RefreshJoint(BOTTOM_LEFT_EDGE , show);

			Renderers[CENTER].gameObject.SetActive(SpriteEnabled[CENTER]);
			// The eye is visible only at full life. After the first hit it stays hidden even while
			// the center piece is shown.
			if(Life == DefaultLife){
				_eye.gameObject.SetActive(SpriteEnabled[CENTER]);
			}else{
				_eye.gameObject.SetActive(false);
			}
		});
	}
	protected virtual Sprite GetGroupSprite(int where){
		return GroupSprites[where];
	}
	protected virtual Sprite GetSingleSprite(int where){
		return SingleSprites[where];
	}
	public const float FixedZ = 0.49f;
	/// <summary>
	/// The sprite and offset change only when the chosen sprite differs, so repeated Refresh calls
	/// do not move a piece. The fade runs only when the piece is currently inactive and about to be
	/// enabled, which means only pieces that reappear fade in.
	/// </summary>
	private void ChangeSprite(int where, bool group, bool withFade){
		Sprite sprite;
		if(group){
			sprite = GetGroupSprite(where);
		}else{
			sprite = GetSingleSprite(where);
		}

		if(Renderers[where].sprite != sprite){
			Renderers[where].sprite = sprite;
			Renderers[where].transform.localPosition = (group ? GroupPositions[where] : SinglePositions[where]);
		}
		if(Renderers[where]!=null){
			if(withFade && !Renderers[where].gameObject.activeSelf && SpriteEnabled[where]){
				Color c = Renderers[where].color;
				c.a = 0;
				Renderers[where].color = c;
				Renderers[where].DOFade(1,0.5f);
			}
			Renderers[where].gameObject.SetActive(SpriteEnabled[where]);
		}
	}

	/// <summary>
	/// The manager is told before Manager is cleared, so neighbours can refresh without this cell.
	/// The object is hidden at once while a pooled effect plays at z 0.1 under the parent. After
	/// 0.6s the effect is released, the object is reactivated, and CBID_REMOVE fires. The delay is
	/// tied to the effect's transform as its tween target.
	/// </summary>
	public override void PlayRemoveAni (UnityEngine.Events.UnityAction callback=null, string with=null){
		Manager.OnRemoved(this);
		Manager = null;
		ReleaseJoints();
		base.PlayRemoveAni(callback, with);
		Transform effect = EffectPool.Instance.GetItem<Transform>(RemoveEffectId, Util.Vec3(transform.localPosition, 0.1f), transform.parent);
		SoundManager.Instance.PlayEffect(ID+"_die");
		DOVirtual.DelayedCall(0.6f,()=>{
			EffectPool.Instance.ReleaseItem(effect);
			gameObject.SetActive(true);
			Callback(CBID_REMOVE, 1);
		}).SetTarget(effect.transform);
		gameObject.SetActive(false);
	}

	public override bool IsHiddenBlock ()	{
		return true;
	}

	private bool _nextDefaultAni;

	/// <summary>
	/// Rolls Util.Random(0, 30). A roll of 0, 1 or 2 picks one of three special eye animations,
	/// unless the previous pick was already special, which _nextDefaultAni prevents. Any other case
	/// plays the reset animation, clears the flag and schedules another call after a random 0.5 to
	/// 3 second delay. The animation listener calls PlayNormalAni again when the chosen animation
	/// signals.
	/// </summary>
	protected virtual void PlayNormalAni(){
		int rand = Util.Random(0, 30);
		string aniName = ID+"_eye_reset";
		if(!_nextDefaultAni && rand == 0){
			aniName = ID+"_eye_ani01";
			_nextDefaultAni = true;
		}else if(!_nextDefaultAni && rand == 1){
			aniName = ID+"_eye_default02";
			_nextDefaultAni = true;
		}else if(!_nextDefaultAni && rand == 2){
			aniName = ID+"_eye_default01";
			_nextDefaultAni = true;
		}else{
			_nextDefaultAni = false;
			DOVirtual.DelayedCall(Util.Random(0.5f, 3.0f),()=>{
				PlayNormalAni();
			}).SetTarget(transform);
		}
		_eye.OnStarted(()=>{
			_eye.SetListener(()=>{
				_eye.ClearListener();
				PlayNormalAni();
			});
			_eye.AniHelper.Play(aniName, 0);
		});
	}

	public virtual string AniId{
		get{return ID+"_ani";}
	}
	public virtual string SpreadAniLeft {
		get { return ID + "_spread_l"; }
	}
	public virtual string SpreadAniRight {
		get { return ID + "_spread_r"; }
	}
	public virtual string SpreadAniTop {
		get { return ID + "_spread_t"; }
	}
	public virtual string SpreadAniBottom {
		get { return ID + "_spread_b"; }
	}

	/// <summary>
	/// Only real hits are forwarded, which lets the manager react to damage dealt to this cell.
	/// </summary>
	public override void OnChangedLife (bool attacked){
		base.OnChangedLife(attacked);
		if(attacked){
			Manager.OnAttacked(this);
		}
	}

	/// <summary>
	/// A carrot seed underneath is removed along with this obstacle. Its cell is locked empty while
	/// the seed is removed and unlocked 0.4s later. A carrot underneath is asked to check whether
	/// it can exit.
	/// </summary>
	protected override void OnLifeZero (Page page, string with=null){
		base.OnLifeZero(page, with);
		if(Under is CarrotSeed){
			CarrotSeed seed = (CarrotSeed)Under;
			seed.PlayRemoveAni(()=>{
				Position pos = seed.Position;
				page.GetContainer(pos).LockEmpty();
				seed.RemoveSelf(page, true, false, false, true);
				DOVirtual.DelayedCall(0.4f,()=>{
					page.GetContainer(pos).UnlockEmpty();
				}).SetTarget(page.transform);
			}, with);
		}else if(Under is Carrot){
			Carrot c = (Carrot)Under;
			c.CheckExit(page);
		}
	}
}
