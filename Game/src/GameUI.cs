/*
 * Drives the in-game HUD canvas: the level label, the move counter or timer, the goal icons or
 * weekly-tour score, the item buttons, the reward panels and the dimmed overlay used for item
 * targeting and pausing. Started finds the child objects and subscribes to game events. The canvas
 * then does nothing until Game_LoadedGame hands it the GameManager, which every later handler
 * relies on. After the intro review and mission popup finish, the item buttons become clickable
 * and the game is started. The static throw table describes how cleared blocks fly into their goal
 * icon.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using static GoalIcon;

public class GameUI : MonoBehaviourEx
{
	#region public static Field
	/// <summary>
	/// Maps a block TypeID to how its icon flies to the goal board; OnProgressGoal only animates
	/// blocks whose TypeID has an entry here, and every other block just bumps the goal count.
	/// </summary>
	public static Dictionary<string, ThrowIconInfo> ThrowGoalTypes = new Dictionary<string, ThrowIconInfo>();

	static Dictionary<string, float> _goalIconScaleMap = new Dictionary<string, float>();

	/// <summary>
	/// Cache of gemstone sprites per color, filled lazily by GetGemStoneSprite.
	/// </summary>
	static Dictionary<NormalBlock.ColorType, Sprite> gemstoneMap = new Dictionary<NormalBlock.ColorType, Sprite>();
	/// <summary>
	/// Pool item names for the floating score numbers, keyed by block color; OnGetScore indexes
	/// this directly, so every color that reaches it needs an entry.
	/// </summary>
	static Dictionary<NormalBlock.ColorType, string> scoreMap = new Dictionary<NormalBlock.ColorType, string>() {
		{ NormalBlock.ColorType.Blue, "score_b" },
		{ NormalBlock.ColorType.Green, "score_g" },
		{ NormalBlock.ColorType.Pink, "score_p" },
		{ NormalBlock.ColorType.Red, "score_r" },
		{ NormalBlock.ColorType.Purple, "score_v" },
		{ NormalBlock.ColorType.White, "score_w" }
	};
	#endregion
	#region public Field
	#endregion
	#region private Field
	/// <summary>
	/// Set in Started and cleared in OnDestroy only when it still points at this object, so the
	/// static MovesPosition sees at most the live HUD.
	/// </summary>
	static GameUI _instance;

	Canvas _canvas;
	RectTransform _overui;
	ButtonHelper _dimmed;
	RectTransform _paused;
	RectTransform _selected;
	Text _lv;
	/// <summary>
	/// Move count taken from the GameManager on load.
	/// </summary>
	int _numMoves;
	Text _moves;

	ImageText _times;

	MissionPopup _missionPopup;

	GameManager _gameManager;

	List<RectTransform> _bottomUI = new List<RectTransform>();

	ImageText _score;
	GoalIcon[] _goals;

	List<ButtonHelper> _btns = new List<ButtonHelper>();
	ButtonHelper _btnRocketH;
	ButtonHelper _btnRocketV;
	ButtonHelper _btnHammer;
	ButtonHelper _activeItem;
	RectTransform _settings;
	Transform _itemSelectEffect;

	RectTransform _scores;
	RectTransform _reward;

	RectTransform _vipReward;
	RectTransform _clearBonus;
	ImageText _clearBonusScore;

	Image _alert;


	/// <summary>
	/// Stays false until the mission popup sequence after the review finishes; until then
	/// OnChangedAllowGesture leaves the item buttons unclickable.
	/// </summary>
	bool _endedReview;


	bool _isVIP;

	Tween _moveTween;
	/// <summary>
	/// Looping blink on the timer alert in time levels, or a short two-cycle blink on the moves
	/// board otherwise; killed and replaced as the counter changes.
	/// </summary>
	Tween _moveAlertTween;
	#endregion

	#region public static Event
	#endregion
	#region Methods
	#region public static Method
	/// <summary>
	/// Builds the throw table once per type. AddThrowInfo uses Dictionary.Add, so a repeated type
	/// id would throw here. Returned entries are adjusted after creation, as with the carrot can,
	/// which shakes 0.4 s and flies 0.85 s instead of the 1.2 s and 1.3 s defaults.
	/// </summary>
	static GameUI()
	{
		AddThrowInfo("carrot", GoalIcon.GetSpriteData("carrot").spritePath, Vector3.zero, 1f, 0.8f);
		AddThrowInfo("bulb", GoalIcon.GetSpriteData("bulb").spritePath, Vector3.zero, 1f, 0.8f);
		AddThrowInfo("carrot_seed", "img/ingame/block/obstacle/obstacle_carrotseed05", Vector3.zero, 1.4f, 0.8f, true).shakeDuration = 0.5f;
		var c = AddThrowInfo("carrot_can", "img/ingame/block/obstacle/fan_ss/fan_can", Vector3.zero, 1f, 0.8f, true);
		c.shakeDuration = 0.4f;
		c.duration = 0.85f;
		AddThrowInfo("hotdig_m", "img/ingame/block/mon/monster03_01", new Vector3(0f, Block.Size.y) * 0.5f, 0.65f, 0.4f, true);//0.75~1.15f
		AddThrowInfo("hotdig_l", "img/ingame/block/mon/monster03_01", new Vector3(Block.Size.x, Block.Size.y * 2f) * 0.5f, 1f, 0.4f, true);
		AddThrowInfo("door", "img/ingame/block/obstacle/door_ss/obstacle_door", Vector3.zero, 1.1f, 0.6f, true);
		// Registered with a null path because its sprite depends on the gemstone's color and is
		// assigned in OnProgressGoal before each throw.
		AddThrowInfo("gemstone", null, Vector2.zero, 1f, 1f);

		AddThrowInfo("block_b", "img/ingame/block/color/normal_ss/block_b", Vector3.zero, 1f, 0.6f).duration = 0.8f;
		AddThrowInfo("block_g", "img/ingame/block/color/normal_ss/block_g", Vector3.zero, 1f, 0.6f).duration = 0.8f;
		AddThrowInfo("block_p", "img/ingame/block/color/normal_ss/block_p", Vector3.zero, 1f, 0.6f).duration = 0.8f;
		AddThrowInfo("block_r", "img/ingame/block/color/normal_ss/block_r", Vector3.zero, 1f, 0.6f).duration = 0.8f;
		AddThrowInfo("block_v", "img/ingame/block/color/normal_ss/block_v", Vector3.zero, 1f, 0.6f).duration = 0.8f;
		AddThrowInfo("block_w", "img/ingame/block/color/normal_ss/block_w", Vector3.zero, 1f, 0.6f).duration = 0.8f;
	}

	/// <summary>
	/// Returns the cached sprite for the color, loading it on first use. Any color without its own
	/// case, White included, gets the white sprite. A cached null entry is reloaded rather than
	/// returned.
	/// </summary>
	public Sprite GetGemStoneSprite(NormalBlock.ColorType color)
	{
		if (gemstoneMap.ContainsKey(color) && gemstoneMap[color] != null) return gemstoneMap[color];

		Sprite sprite;
		switch (color)
		{
			case NormalBlock.ColorType.Blue: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_b_1"); break;
			case NormalBlock.ColorType.Green: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_g_1"); break;
			case NormalBlock.ColorType.Pink: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_p_1"); break;
			case NormalBlock.ColorType.Red: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_r_1"); break;
			case NormalBlock.ColorType.Purple: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_v_1"); break;
			default: sprite = Common.Instance.LoadResource<Sprite>("img/ingame/block/obstacle/gemstone_ss/gemstone_w_1"); break;
		}

		if (gemstoneMap.ContainsKey(color))
		{
			gemstoneMap[color] = sprite;
		} else
		{
			gemstoneMap.Add(color, sprite);
		}

		return sprite;
	}
	/// <summary>
	/// Defaults: shaking icons shake for 1.2 s and non-shaking ones for 0; every icon flies for 1.3
	/// s unless the caller changes the returned entry.
	/// </summary>
	static ThrowIconInfo AddThrowInfo(string typeid, string spritePath, Vector2 margin, float scale = 1f, float endScale = 0.6f, bool shake = false)
	{
		ThrowIconInfo info = new ThrowIconInfo
		{
			spritePath = spritePath,
			scale = scale,
			endScale = endScale,
			margin = margin,
			shake = shake,
			shakeDuration = shake ? 1.2f : 0.0f,
			duration = 1.3f
		};

		ThrowGoalTypes.Add(typeid, info);

		return info;
	}
	#endregion

	#region public Method
	/// <summary>
	/// World position of the move counter, used as the landing point for flying move bonuses; zero
	/// when no HUD is alive.
	/// </summary>
	public static Vector3 MovesPosition
	{
		get
		{
			if (_instance == null) return Vector3.zero;

			return _instance._moves.transform.parent.TransformPoint(_instance._moves.transform.localPosition);
		}
	}
	#endregion

	#region protected Method
	/// <summary>
	/// Drops references so pending tween callbacks that run after destruction find nulls rather
	/// than destroyed components.
	/// </summary>
	protected override void OnDestroy()
	{
		base.OnDestroy();
		_canvas = null;
		_overui = null;
		_dimmed = null;
		_paused = null;

		_selected = null;

		_lv = null;
		_moves = null;
		_times = null;

		_missionPopup = null;

		_gameManager = null;

		_goals = null;
		_btnRocketH = null;
		_btnRocketV = null;
		_btnHammer = null;
		_activeItem = null;
		_settings = null;
		_btns = null;

		_itemSelectEffect = null;
		_bottomUI = null;

		_clearBonus = null;
		_clearBonusScore = null;

		_scores = null;

		if (_instance == this) _instance = null;

	}

	/// <summary>
	/// Runs the one-time setup: it finds the UI parts, sets each mode's labels and wires the event
	/// handlers. The goal icons, score and mission popup are created later in OnLoadedGame, once
	/// the GameManager exists.
	/// </summary>
	protected override void Started()
	{
		base.Started();

		_instance = this;

		LoadingUI.Instance.CheckCamera();

		_isVIP = UserInfo.Instance.IsVIP;

		_canvas = GetComponent<Canvas>();

		_canvas.planeDistance = 0.0f;

		_reward = TransformUtil.FindComponent<RectTransform>(transform, "reward");
		_vipReward = TransformUtil.FindComponent<RectTransform>(transform, "vipReward");

		_overui = Util.FindComponent<RectTransform>(transform, "overui");

		_dimmed = Util.FindComponent<ButtonHelper>(transform, "dimmed");
		// Pressing and dragging on the dimmed layer both move the target highlight; only a click
		// commits an item.
		_dimmed.OnPressed = OnMovedDimmed;
		_dimmed.OnMoved = OnMovedDimmed;
		_dimmed.OnClicked = OnClickedDimmed;

		_paused = TransformUtil.FindRectTransform(transform, "overui/paused");

		_selected = Util.FindComponent<RectTransform>(transform, "overui/selected");
		_lv = Util.FindComponent<Text>(transform, "topui/move/txt_lv");
		_moves = Util.FindComponent<Text>(transform, "topui/move/moves");
		_times = TransformUtil.FindComponent<ImageText>(transform, "topui/move/time");


		_btnRocketH = TransformUtil.FindComponent<ButtonHelper>(transform, "btnRocketH");
		// The UserObject string is the item id used for inventory lookups and the Game_UseItem
		// event.
		_btnRocketH.UserObject = "gameitem_rocket_h";
		_btnRocketV = TransformUtil.FindComponent<ButtonHelper>(transform, "btnRocketV");
		_btnRocketV.UserObject = "gameitem_rocket_v";
		_btnHammer = TransformUtil.FindComponent<ButtonHelper>(transform, "btnHammer");
		_btnHammer.UserObject = "gameitem_hammer";

		_settings = TransformUtil.FindComponent<RectTransform>(transform, "settings");

		_clearBonus = TransformUtil.FindRectTransform(transform, "clearBonus");
		_alert = TransformUtil.FindComponent<Image>(transform, "topui/move/alert");

		MultiLangHelper mlh = TransformUtil.FindComponent<MultiLangHelper>(transform, "topui/topbg/board/txtGoal");
		// Weekly tour shows a running score instead of goals. Outside it the clear-bonus box is
		// hidden and _clearBonusScore stays null, so its handlers are only registered in weekly
		// tour.
		if (Session.IsWeeklyTourMode())
		{
			_scores = TransformUtil.FindRectTransform(transform, "scores");
			_scores.gameObject.SetActive(true);

			_clearBonusScore = TransformUtil.FindComponent<ImageText>(_clearBonus, "score");
			mlh.SetText(MultiLang.Get("score"));
		} else
		{
			TransformUtil.FindRectTransform(transform, "clearBonus").gameObject.SetActive(false);
			mlh.SetText(MultiLang.Get("goal"));
		}

		MultiLangHelper moveText = TransformUtil.FindComponent<MultiLangHelper>(transform, "topui/move/txt_moves");
		// Time levels reuse the moves slot: the value passed to SetMoves is shown as a clock in
		// _times instead of a number in _moves.
		if (Session.Instance.levelType == Session.LevelType.Time)
		{
			moveText.SetText(MultiLang.Get("time"));
			_times.gameObject.SetActive(true);
			_moves.gameObject.SetActive(false);
		} else
		{
			moveText.SetText(MultiLang.Get("moves"));
			_times.gameObject.SetActive(false);
			_moves.gameObject.SetActive(true);
		}

		// _btns holds the settings button and the three items, which OnEndedReview makes
		// clickable. _bottomUI holds the same four rects, which slide off-screen when the goal is
		// completed.
		_btns.Add(TransformUtil.FindComponent<ButtonHelper>(transform, "settings/btnSetting"));
		_btns.Add(_btnRocketH);
		_btns.Add(_btnRocketV);
		_btns.Add(_btnHammer);

		_bottomUI.Add(TransformUtil.FindComponent<RectTransform>(transform, "settings"));
		_bottomUI.Add(_btnRocketH.RectTransform);
		_bottomUI.Add(_btnRocketV.RectTransform);
		_bottomUI.Add(_btnHammer.RectTransform);

		// InitItem disables raycasts, so items can't be used before the review ends.
		InitItem(_btnRocketH, UserInfo.Instance.GetItemCount("gameitem_rocket_h"));
		InitItem(_btnRocketV, UserInfo.Instance.GetItemCount("gameitem_rocket_v"));
		InitItem(_btnHammer, UserInfo.Instance.GetItemCount("gameitem_hammer"));

		// On screens where IsRatio34 holds, the scaler matches height only.
		if (Util.IsRatio34())
		{
			CanvasScaler cs = GetComponent<CanvasScaler>();
			cs.matchWidthOrHeight = 1f;
		}

		EventManager.AddListener(EventName.Game_LoadedGame, this.OnLoadedGame, this);
		EventManager.AddListener(EventName.Game_ChangeMoves, OnMove, this);
		EventManager.AddListener(EventName.Game_EndedReview, OnEndedReview, this);
		EventManager.AddListener(EventName.Game_ProgressGoal, OnProgressGoal, this);
		EventManager.AddListener(EventName.Game_ChangedAllowGesture, OnChangedAllowGesture, this);
		EventManager.AddListener(EventName.Game_MovingPage, OnMovingPage, this);
		EventManager.AddListener(EventName.ChangedUserInfo, OnChangedUserInfo, this);
		EventManager.AddListener(EventName.Game_BoughtMoves, OnBoughtMoves, this);
		EventManager.AddListener(EventName.Game_EndGame, OnEndGame, this);

		EventManager.AddListener(EventName.Game_ChangedReward, OnChangedReward, this);
		EventManager.AddListener(EventName.Game_StartGetReward, OnStartGetReward, this);
		EventManager.AddListener(EventName.Game_EndGetReward, OnEndGetReward, this);

		EventManager.AddListener(EventName.Game_EndedMoveBonus, OnEndedMoveBonus, this);

		EventManager.AddListener(EventName.Game_StartPage, OnStartPage, this);

		EventManager.AddListener(EventName.Game_Tutorial1_1, OnTutorial1_1, this);
		EventManager.AddListener(EventName.ShowedTutorial, OnShowedTutorial, this);
		EventManager.AddListener(EventName.HidedTutorial, OnHidedTutorial, this);

		EventManager.AddListener(EventName.Game_Pause, OnPaused, this);
		EventManager.AddListener(EventName.Game_Resume, OnResumed, this);

		EventManager.AddListener(EventName.Game_RemovedMovesBlock, OnRemovedMovesBlock, this);
		if (Session.IsWeeklyTourMode())
		{
			EventManager.AddListener(EventName.Game_GetScore, OnGetScore, this);
			EventManager.AddListener(EventName.Game_ClearWeeklyTourPage, OnClearWeeklyTourPage, this);
			EventManager.AddListener(EventName.Game_EndWeeklyTourPageBonus, OnEndWeeklyTourPageBonus, this);
		}
	}

	bool _isNotFirst;
	/// <summary>
	/// Layout fix-ups that need the canvas rect after scaling, so they run from the first Update
	/// rather than Started. On 3:4 screens the top texts are re-centred at fixed offsets.
	/// Otherwise, when the CanvasHelper match is positive, positions scale with how much narrower
	/// the canvas is than the design width.
	/// </summary>
	void FirstUpdate()
	{
		_isNotFirst = true;


		// A canvas 10% narrower than the design width gives ratio 0.1. The move panel then moves
		// 24.2 units right, its children 9.6 units left, and the goal board scales to 0.8 and
		// moves 12.325 units right.
		float ratio = 1.0f - (RectTransform.rect.width / RootObject.DesignResolution.x);


		CanvasHelper helper = GetComponent<CanvasHelper>();
		float extraRatio = helper.Match;
		if (Util.IsRatio34())
		{
			Vector2 po = _lv.rectTransform.anchoredPosition;
			po.x = 0.0f;
			_lv.rectTransform.anchoredPosition = po;

			po = _moves.rectTransform.anchoredPosition;
			po.x = 0.0f;
			_moves.rectTransform.anchoredPosition = po;

			po = _times.RectTransform.anchoredPosition;
			po.x = 0.0f;
			_times.RectTransform.anchoredPosition = po;

			Text moveTxt = Util.FindComponent<Text>(transform, "topui/move/txt_moves");
			po = moveTxt.rectTransform.anchoredPosition;
			po.x = 0.0f;

			moveTxt.rectTransform.anchoredPosition = po;

			RectTransform topui = TransformUtil.FindComponent<RectTransform>(transform, "topui/move");
			po = topui.anchoredPosition;
			po.x = 112.0f;
			topui.anchoredPosition = po;

			RectTransform topbg = TransformUtil.FindComponent<RectTransform>(transform, "topui/topbg/board");
			po = topbg.anchoredPosition;
			po.x = 60.0f;
			topbg.anchoredPosition = po;

			if (Common.ShowedBanner)
			{
				RectTransform ui = TransformUtil.FindRectTransform(transform, "topui");
				ui.localScale = new Vector3(0.9f, 0.9f, 1f);
				ui.offsetMin = new Vector2(ui.offsetMin.x - 30f, ui.offsetMin.y);
			}
		} else if (extraRatio > 0f)
		{
			RectTransform moveUI = TransformUtil.FindComponent<RectTransform>(transform, "topui/move");
			Vector2 pos = moveUI.anchoredPosition;
			float posXRatio = 242.0f * ratio;
			pos.x += posXRatio;
			moveUI.anchoredPosition = pos;

			for (int i = 0; i < moveUI.childCount; ++i)
			{
				RectTransform trans = moveUI.GetChild(i).GetComponent<RectTransform>();
				// The alert child keeps its place because it is the background blink behind the
				// counter.
				if (trans != null && trans.name != "alert")
				{
					trans.anchoredPosition = trans.anchoredPosition - new Vector2(192f * ratio * 0.5f, 0.0f);
				}
			}

			RectTransform topbg = TransformUtil.FindComponent<RectTransform>(transform, "topui/topbg/board");
			topbg.localScale = new Vector3(1.0f - (ratio * 2.0f), 1.0f - (ratio * 2.0f), 1.0f);

			Vector2 po = topbg.anchoredPosition;
			topbg.anchoredPosition = po + new Vector2(246.5f * ratio * 0.5f, 0f);

			CanvasHelper ch = GetComponent<CanvasHelper>();
			// With a notched top, the move panel's children move up 22 and grow to 1.1, the top
			// bar moves down 71, and the goal board texts are pinned to fixed heights.
			if (Common.IsOnSafeTop() && ch.SafeTop > 1f)
			{
				for (int i = 0; i < moveUI.childCount; ++i)
				{
					RectTransform trans = moveUI.GetChild(i).GetComponent<RectTransform>();
					if (trans != null && trans.name != "alert")
					{
						trans.anchoredPosition = trans.anchoredPosition + new Vector2(0f, 22f);
					}
				}

				Transform topUI = transform.Find("topui");
				for (int i = 0; i < topUI.childCount; ++i)
				{
					RectTransform trans = topUI.GetChild(i).GetComponent<RectTransform>();
					if (trans != null)
					{
						trans.anchoredPosition = trans.anchoredPosition - new Vector2(0f, 71f);
					}
				}

				Transform topBG = transform.Find("topui/topbg");
				for (int i = 0; i < topBG.childCount; ++i)
				{
					RectTransform trans = topBG.GetChild(i).GetComponent<RectTransform>();
					if (trans != null)
					{
						trans.anchoredPosition = new Vector2(trans.anchoredPosition.x, 0f);
					}
				}

				RectTransform goalText = TransformUtil.FindComponent<RectTransform>(topBG, "board/txtGoal");
				goalText.anchoredPosition = new Vector2(goalText.anchoredPosition.x, 56f);

				for (int i = 0; i < moveUI.childCount; ++i)
				{
					RectTransform trans = moveUI.GetChild(i).GetComponent<RectTransform>();
					if (trans != null && trans.name != "alert")
					{
						trans.localScale = new Vector3(1.1f, 1.1f, 1f);
					}
				}
			}
		}

		if (Common.IsOnSafeArea())
		{
			CanvasHelper ch = GetComponent<CanvasHelper>();
			ch.AdjustChildrenSafeArea(transform);
		}
	}

	/// <summary>
	/// FirstUpdate sets _isNotFirst, so after the first frame this only checks a flag.
	/// </summary>
	void Update()
	{
		if (_isNotFirst == false) FirstUpdate();
	}

	/// <summary>
	/// In weekly tour each page is a level, so the label shows the 1-based page index, for example
	/// "LV.3" on the third page.
	/// </summary>
	void OnStartPage(object p)
	{
		if (Session.IsWeeklyTourMode() == true)
		{
			_lv.text = "LV." + (_gameManager.ActivePageIdx + 1);
		}
		else if (_goals != null)
		{
			// The goal board lays out again with what is left from the page that starts.
			RectTransform first = _goals[0].RectTransform;
			// The surviving first icon is placed midway between the old first and last icons
			// before SetIcons rebuilds the row from it.
			first.anchoredPosition = (first.anchoredPosition + _goals[_goals.Length - 1].RectTransform.anchoredPosition) * 0.5f;
			for (int i = 1; i < _goals.Length; ++i) Destroy(_goals[i].gameObject);
			_goals = GoalIcon.SetIcons(_gameManager.CalcRemainingGoal(), _goals[0]);
		}
	}

	/// <summary>
	/// Slides the top bar to y 242 over one second after the move bonus.
	/// </summary>
	void OnEndedMoveBonus(object p)
	{
		RectTransform r = TransformUtil.FindComponent<RectTransform>(transform, "topui");
		r.DOAnchorPosY(242.0f, 1f);
	}

	/// <summary>
	/// p is the final reward as a float, rounded to coins. After 0.5 s the shown counts run down to
	/// 0 and their panels hide. Five coins fly from each panel 0.1 s apart, and after 1 s the coins
	/// are credited: value, or value × 2 for VIP (a reward of 40 adds 80).
	/// </summary>
	void OnEndGetReward(object p)
	{
		int value = Mathf.RoundToInt((float)p);

		if (SocialHelper.Instance.IsLoggedIn() && value >= 50)
		{
			SocialHelper.Instance.UnlockAchievement("ACHIEVEMENT_ID_PLACEHOLDER", true);
		}
		ImageText reward_count = TransformUtil.FindComponent<ImageText>(_reward, "count");
		DOVirtual.DelayedCall(0.5f, () =>
		{
			reward_count.ToNumber(0, 0.5f, () => {
				_reward.gameObject.SetActive(false);
			});
		}).SetTarget(transform);

		Vector3 position = _reward.TransformPoint(_reward.Find("icon").localPosition);
		// The resource bar update is paused, so the coin total does not jump before the thrown
		// coins arrive.
		PopupManager.Instance.ShowResourceUI(false);
		PopupManager.Instance.ResourceUI.PauseUpdate();
		for (int i = 0; i < 5; ++i)
		{
			PopupManager.Instance.ThrowCoin(position, 1f, null, i * 0.1f);
		}

		if (_isVIP)
		{
			ImageText vipCount = TransformUtil.FindComponent<ImageText>(_vipReward, "count");
			DOVirtual.DelayedCall(0.5f, () =>
			{
				vipCount.ToNumber(0, 0.5f, () =>
				{
					_vipReward.gameObject.SetActive(false);
				});
			}).SetTarget(transform);

			Vector3 vipPosition = _vipReward.TransformPoint(_vipReward.Find("icon").localPosition);

			for (int i = 0; i < 5; ++i)
			{
				PopupManager.Instance.ThrowCoin(vipPosition, 1f, null, i * 0.1f);
			}
		}

		DOVirtual.DelayedCall(1f, () =>
		{
			if (_isVIP)
			{
				ReqManager.Instance.CLog("clearbonus", UserInfo.Instance.Coin, value * 2);
				UserInfo.Instance.Coin += value * 2;
			} else
			{
				ReqManager.Instance.CLog("clearbonus", UserInfo.Instance.Coin, value);
				UserInfo.Instance.Coin += value;
			}
			EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
		}).SetTarget(transform);
	}
	/// <summary>
	/// p is a world position. The reward panel is placed 170 canvas units to its right, keeping its
	/// own height, and the VIP panel another 170 units right of that.
	/// </summary>
	void OnStartGetReward(object p)
	{
		_reward.gameObject.SetActive(true);
		Vector2 sp = Camera.main.WorldToScreenPoint((Vector3)p);
		Vector2 lp = Vector2.zero;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(_reward, sp, Camera.main, out lp);
		lp.x += 170f;
		_reward.anchoredPosition = new Vector2(lp.x, _reward.anchoredPosition.y);

		if (_isVIP)
		{
			_vipReward.gameObject.SetActive(true);
			lp = _reward.anchoredPosition;
			lp.x += 170f;
			_vipReward.anchoredPosition = lp;
		}
	}
	/// <summary>
	/// Both panels count to the same rounded value; the VIP doubling only applies when coins are
	/// credited in OnEndGetReward.
	/// </summary>
	void OnChangedReward(object p)
	{
		int value = Mathf.RoundToInt((float)p);
		TransformUtil.FindComponent<ImageText>(_reward, "count").ToNumber(value, 0.1f);

		if (_isVIP)
		{
			TransformUtil.FindComponent<ImageText>(_vipReward, "count").ToNumber(value, 0.1f);
		}
	}

	/// <summary>
	/// Input to the HUD stops when the game ends. On goal completion each bottom control slides
	/// below its anchor by half its height plus 20, out of view.
	/// </summary>
	void OnEndGame(object p)
	{
		GetComponent<GraphicRaycaster>().enabled = false;

		if (_gameManager.GoalCompleted)
		{
			TransformUtil.FindComponent<IngameSettings>(transform, "settings").Off();
			for (int i = 0; i < _bottomUI.Count; ++i)
			{
				_bottomUI[i].DOAnchorPosY((_bottomUI[i].rect.height * -0.5f) - 20f, 0.5f);
			}
		}
	}

	/// <summary>
	/// Turning gestures off cancels item mode. Once the review has ended, each item button takes
	/// clicks only when gestures are allowed, or when it is the active item, so a second click can
	/// still cancel it.
	/// </summary>
	void OnChangedAllowGesture(object p)
	{
		bool bAllow = (bool)p;

		if (bAllow == false) DeactiveItemUseMode();
		if (_endedReview == false) return;

		_btnRocketH.GetComponent<Image>().raycastTarget = (_activeItem == _btnRocketH) || bAllow;
		_btnRocketV.GetComponent<Image>().raycastTarget = (_activeItem == _btnRocketV) || bAllow;
		_btnHammer.GetComponent<Image>().raycastTarget = (_activeItem == _btnHammer) || bAllow;
	}

	void OnShowedTutorial(object p)
	{
		GetComponent<GraphicRaycaster>().enabled = false;
	}

	void OnHidedTutorial(object p)
	{
		GetComponent<GraphicRaycaster>().enabled = true;
	}

	/// <summary>
	/// In time levels the value packs minutes in the thousands and tenths of a second below. For
	/// example, 3250 reads as minutes 3 and (250 / 10) = 25 seconds, shown "03:25".
	/// </summary>
	void SetMoves(int moves)
	{
		if (Session.Instance.levelType == Session.LevelType.Time)
		{
			int minutes = Mathf.FloorToInt(moves / 1000.0f);
			int seconds = Mathf.FloorToInt((moves % 1000) / 10);
			_times.Text = minutes.ToString("D2") + ":" + seconds.ToString("D2");
			// The looping alert starts at 5 minutes or less and speeds up as time drops: timeScale
			// is 1 + (1 − moves / 5000) × 3, which gives 2.05 at 3250 and 4 at 0.
			if (minutes <= 5)
			{
				if (_alert.gameObject.activeSelf == false)
				{
					_alert.gameObject.SetActive(true);

					Sequence sq = DOTween.Sequence();
					sq.Append(_alert.DOFade(1.0f, 0.2f).SetDelay(0.2f));
					sq.Append(_alert.DOFade(0.0f, 0.2f).SetDelay(0.2f));
					sq.SetLoops(-1);
					_moveAlertTween = sq.Play();
				}

				if (_moveAlertTween != null)
				{
					_moveAlertTween.timeScale = 1f + (1f - (moves / 5000f)) * 3f;
				}
			} else
			{
				if (_moveAlertTween != null)
				{
					_moveAlertTween.Kill();
					_moveAlertTween = null;
				}

				_alert.color = new Color(1f, 1f, 1f, 0f);
				_alert.gameObject.SetActive(false);
			}
		} else
		{
			_moves.text = moves.ToString();
			// In move levels, 10 moves or fewer show the orange board, replaced by the red one at
			// exactly 5. Each change restarts a two-cycle blink, which clears the tween reference
			// when done.
			if (moves <= 10 && (_gameManager == null || _gameManager.EndedGame == false))
			{
				if (_alert.gameObject.activeSelf == false)
				{
					_alert.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/img_moveboard_o");
					_alert.gameObject.SetActive(true);
				}

				if (moves == 5) _alert.sprite = Common.Instance.LoadResource<Sprite>("ui/ingame/img_moveboard_r");
				if (_moveAlertTween != null) _moveAlertTween.Kill();

				Sequence sq = DOTween.Sequence();
				sq.Append(_alert.DOFade(1.0f, 0.01f).SetDelay(0.12f));
				sq.Append(_alert.DOFade(0.0f, 0.01f).SetDelay(0.12f));
				sq.SetLoops(2).OnComplete(() => _moveAlertTween = null);
				_moveAlertTween = sq.Play();
			} else
			{
				if (_moveAlertTween != null)
				{
					_moveAlertTween.Kill();
					_moveAlertTween = null;

					_alert.color = new Color(1f, 1f, 1f, 0f);
				}

				_alert.gameObject.SetActive(false);
			}

			// Each change at 5 moves or fewer punches the counter harder: 0.3 + 0.5 × (1 − moves /
			// 5) gives 0.3 at 5, 0.7 at 1 and 0.8 at 0. The scale then returns to 1.
			if (_gameManager != null && moves <= 5 && !_gameManager.EndedGame)
			{
				if (_moveTween != null) _moveTween.Kill();
				_moveTween = _moves.transform.DOPunchScale(new Vector3(0.3f + 0.5f * (1f - moves / 5f), 0.3f + 0.5f * (1f - moves / 5f), 0f), 0.2f, vibrato: 10).OnComplete(() =>
				{
					_moveTween = null;
					_moves.transform.DOScale(Vector3.one, 0.1f);
				});
			}
		}
	}

	/// <summary>
	/// Removes itself so the setup runs once. Weekly tour hides the goal mask and shows the score;
	/// other modes build goal icons from the remaining goals. The mission popup is loaded hidden,
	/// and the board review starts 0.5 s later.
	/// </summary>
	void OnLoadedGame(object p)
	{
		EventManager.RemoveListeners(EventName.Game_LoadedGame, this);

		IAPHelper.Instance.EnabledHandler = true;

		GameManager m = (GameManager)p;
		_gameManager = m;

		if (Session.IsWeeklyTourMode()) _lv.text = "LV." + 1;
		else _lv.text = "LV." + m.Level;

		_numMoves = m.Moves;

		SetMoves(_numMoves);

		if (Session.IsWeeklyTourMode())
		{
			TransformUtil.FindComponent<RectTransform>(transform, "topui/topbg/board/masking").gameObject.SetActive(false);

			_score = TransformUtil.FindComponent<ImageText>(transform, "topui/topbg/board/score");
			_score.gameObject.SetActive(true);
		} else
		{
			GoalIcon goalIcon = TransformUtil.FindComponent<GoalIcon>(transform, "topui/topbg/board/masking/goalIcon");
			_goals = GoalIcon.SetIcons(m.CalcRemainingGoal(), goalIcon);
		}

		if (Session.IsWeeklyTourMode())
		{
			_missionPopup = PopupManager.Instance.LoadPopup<MissionPopup>("missionWt", null, false);
		}
		else
		{
			_missionPopup = PopupManager.Instance.LoadPopup<MissionPopup>("mission", null, false);
		}
		_missionPopup.SetMission(m.LevelConfig.goal, m.LevelConfig.HardLevel);

		DOVirtual.DelayedCall(0.5f, () =>
		{
			ReviewGame(m);
		}).SetTarget(transform);
	}
	/// <summary>
	/// If any popup is open, this re-runs from that popup's OnClosed, after its original callback,
	/// so the mission popup never stacks on top. The listener is removed first, so only this chain
	/// can re-enter.
	/// </summary>
	void OnEndedReview(object p)
	{
		EventManager.RemoveListeners(EventName.Game_EndedReview, this);

		BasePopup popup = PopupManager.Instance.GetFirstPopup();
		if (popup != null)
		{
			UnityAction cb = popup.OnClosed;
			popup.OnClosed = () =>
			{
				if (cb != null) cb();
				OnEndedReview(p);
			};
		} else
		{
			if (_gameManager.ForceQuit == false)
			{
				_missionPopup.UpdateGoal(_gameManager.CalcRemainingGoal());

				if (Session.IsTimeAttackLevel())
				{
					DOVirtual.DelayedCall(0.2f, () =>
					{
						SoundManager.Instance.PlayEffect("drop_box");
					}).SetTarget(transform);
				}

				// Order matters: show the mission, check the clock, then after 0.6 s enable the
				// buttons and start the game before closing the popup.
				_missionPopup.Show(() =>
				{
					_missionPopup.CheckShowClock((clock) =>
					{
						DOVirtual.DelayedCall(0.6f, () =>
						{
							_endedReview = true;
							for (int i = 0; i < _btns.Count; ++i)
							{
								_btns[i].GetComponent<Image>().raycastTarget = true;
							}
							_gameManager.StartGame();

							_missionPopup.Close(true, () =>
							{
								_missionPopup = null;
							});
						}).SetTarget(_missionPopup.transform);
					});
				});
			}
		}
	}

	/// <summary>
	/// The review runs only after the loading screen has hidden, with a music choice that depends
	/// on whether the level is time attack.
	/// </summary>
	void ReviewGame(GameManager m)
	{
		LoadingUI.Instance.Hide(() =>
		{
			if (Session.IsTimeAttackLevel())
			{
				SoundManager.Instance.PlayMusic("bgm_ingame2", 0.5f);
			} else
			{
				SoundManager.Instance.PlayMusic("bgm_ingame", 3f);
			}
			m.ReviewGame();
		});
	}

	/// <summary>
	/// Reads the count from the Session, not from the event payload.
	/// </summary>
	void OnMove(object p)
	{
		SetMoves(Session.Instance.moves);
	}

	/// <summary>
	/// Once the game has ended, the page is told the bonus was applied without animation. Otherwise
	/// a +5 icon (5 moves) or +2 icon (any other count) flies to the counter, and the moves are
	/// added when it lands.
	/// </summary>
	void OnRemovedMovesBlock(object p)
	{
		Game_RemovedMovesBlock info = (Game_RemovedMovesBlock)p;

		if (_gameManager.EndedGame == true)
		{
			EventManager.TriggerEvent(EventName.Game_AppliedMovesBlock, info.page);
			return;
		}

		Vector3 objPos = info.from;
		Vector3 dest = _moves.transform.parent.TransformPoint(_moves.transform.localPosition);

		string sprPath = (info.moves == 5) ? _movesSprite[0] : _movesSprite[1];

		Image img = PopupManager.Instance.ThrowIcon(objPos, dest, sprPath, 1.0f, -1,
				() => {
					SoundManager.Instance.PlayEffect("bonus");
					_gameManager.AddMoves(info.moves, () => {
						GetComponent<GraphicRaycaster>().enabled = true;
					});
					EventManager.TriggerEvent(EventName.Game_AppliedMovesBlock, info.page);
				}, 0f, "effect_reach_goal");
		img.transform.localScale = Vector3.one;
	}

	private static string[] _movesSprite = { "img/ingame/block/item/item_+5", "img/ingame/block/item/item_+2" };

	/// <summary>
	/// Finds the goal icon whose GoalID matches the event and ignores the event if none does.
	/// Weekly tour has no goal icons, so it returns at once.
	/// </summary>
	void OnProgressGoal(object p)
	{
		Game_ProgressGoal info = (Game_ProgressGoal)p;

		if (Session.IsWeeklyTourMode())
		{
			return;
		}

		GoalIcon icon = null;
		for (int i = 0; i < _goals.Length; ++i)
		{
			if (_goals[i].GoalID == info.goalId)
			{
				icon = _goals[i];
				break;
			}
		}

		if (icon == null) return;

		// Blocks in ThrowGoalTypes fly to the icon, and the count rises only on arrival, unless
		// the HUD is dead by then. Other blocks add to the count immediately.
		if (info.block != null && ThrowGoalTypes.ContainsKey(info.block.TypeID))
		{
			Block block = info.block;
			Vector3 objPos = block.transform.parent.TransformPoint(block.transform.localPosition);
			Hotdig hotdig = block as Hotdig;
			if (hotdig != null && hotdig.Rotated)
			{
				// A rotated Hotdig lies sideways, so the start shifts half a block right.
				objPos.x += Block.Size.x * 0.5f;
			}
			Vector3 dest = icon.transform.parent.TransformPoint(icon.transform.localPosition);
			ThrowIconInfo iconInfo = ThrowGoalTypes[block.TypeID];
			objPos += iconInfo.margin;
			// direction is 1 when the icon starts right of its target and −1 otherwise.
			int direction = objPos.x > dest.x ? 1 : -1;

			Gemstone gemstone = block as Gemstone;
			if (gemstone != null)
			{
				objPos = block.transform.Find("img/gemstone").transform.position;
				// The shared gemstone entry gets the sprite for the block's current color before
				// each throw, since its path is null.
				iconInfo.sprite = GetGemStoneSprite(gemstone.CurrentColor);
			}

			Image img = PopupManager.Instance.ThrowIcon(objPos, dest, iconInfo.sprite, iconInfo.duration, direction, () =>
			{
				if (IsDead) return;
				SoundManager.Instance.PlayEffect("bonus");
				icon.AddCount(info.added);
			}, iconInfo.shakeDuration, "effect_reach_goal");

			img.transform.localScale = new Vector3(iconInfo.scale, iconInfo.scale, 1f);
			// Shaking icons punch, shake up to 15° for shakeDuration, grow to 1.1 × scale, then
			// ease to endScale; others punch, then ease straight to endScale.
			if (iconInfo.shake)
			{
				img.transform.localScale = new Vector3(iconInfo.scale, iconInfo.scale, 1f);
				img.transform.DOPunchScale(new Vector3(0.3f, 0.3f, 0f), 0.4f, vibrato: 10);

				Sequence sq = DOTween.Sequence();
				sq.Append(img.transform.DOShakeRotation(iconInfo.shakeDuration, new Vector3(0f, 0f, 15f), 10, 90f, true));
				sq.Append(img.transform.DOScale(new Vector3(iconInfo.scale * 1.1f, iconInfo.scale * 1.1f, 1f), 0.5f));
				sq.Append(img.transform.DOScale(new Vector3(iconInfo.endScale, iconInfo.endScale, 1f), 0.5f).SetEase(Ease.Linear));
				sq.SetTarget(img.transform);
				sq.Play();
			} else
			{
				img.transform.localScale = new Vector3(iconInfo.scale, iconInfo.scale, 1f);
				img.transform.DOPunchScale(new Vector3(0.3f, 0.3f, 0f), 0.4f, vibrato: 10).OnComplete(() =>
				{
					img.transform.DOScale(new Vector3(iconInfo.endScale, iconInfo.endScale, 1f), 0.5f).SetEase(Ease.Linear);
				});
			}
		} else
		{
			icon.AddCount(info.added);
		}
	}

	void InitItem(ButtonHelper btn, int count)
	{
		btn.GetComponent<Image>().raycastTarget = false;
		btn.OnClicked = OnClickedItem;
		SetItemCount(btn, count);
	}

	/// <summary>
	/// A click while an item is active cancels item mode. With no stock, a buy popup opens instead,
	/// and time-attack levels pause. Otherwise the button moves into the overlay and a selection
	/// effect marks it.
	/// </summary>
	void OnClickedItem(ButtonHelper btn, Vector2 p)
	{
		if (_activeItem != null)
		{
			DeactiveItemUseMode();
			return;
		}

		if (_gameManager.ActivePage.AllowGesture == false) return;

		int count = UserInfo.Instance.GetItemCount(btn.UserObject.ToString());
		if (count == 0)
		{
			BuyItemPopup popup = PopupManager.Instance.LoadPopup<BuyItemPopup>("buyItem", null, true);
			popup.SetItem(btn.UserObject.ToString());

			if (Session.IsTimeAttackLevel())
			{
				EventManager.TriggerEvent(EventName.Game_Pause);
			}

			return;
		}

		ShowOverUI();

		_selected.gameObject.SetActive(false);
		_activeItem = btn;
		btn.RectTransform.SetParent(_overui);
		// Sibling order puts the dimmed layer under the overlay and the chosen button on top of
		// the overlay.
		_dimmed.RectTransform.SetAsLastSibling();
		_overui.SetAsLastSibling();
		btn.RectTransform.SetAsLastSibling();

		btn.ResetAni();

		Transform eft = EffectPool.Instance.GetItem<Transform>("gameitem_select", btn.transform.localPosition, transform);
		_itemSelectEffect = eft;
	}

	/// <summary>
	/// While an item is active, the highlight follows whichever block is under the finger and hides
	/// when none is.
	/// </summary>
	void OnMovedDimmed(ButtonHelper btn, Vector2 p)
	{
		if (_activeItem == null) return;

		Block target = _gameManager.ActivePage.BlockHitTestByScreenPoint(p, false);

		if (target == null && _selected.gameObject.activeSelf)
		{
			_selected.gameObject.SetActive(false);
		} else if (target != null)
		{
			if (!_selected.gameObject.activeSelf)
			{
				_selected.gameObject.SetActive(true);
			}

			_selected.localPosition = _overui.InverseTransformPoint(target.transform.parent.TransformPoint(target.transform.localPosition));
		}
	}

	/// <summary>
	/// While paused, a tap anywhere resumes. In item mode, a tap on an attackable block uses one
	/// item, refreshes the count and raises Game_UseItem. Any other tap just leaves item mode.
	/// </summary>
	void OnClickedDimmed(ButtonHelper btn, Vector2 p)
	{
		if (_paused.gameObject.activeSelf)
		{
			EventManager.TriggerEvent(EventName.Game_Resume);
			return;
		}

		if (_activeItem != null && _gameManager.ActivePage.AllowGesture == true)
		{
			Block target = _gameManager.ActivePage.BlockHitTestByScreenPoint(p, false);
			if (target != null && target.CanAttack() == true)
			{
				string useItem = _activeItem.UserObject.ToString();
				UserInfo.Instance.SetItemCount(useItem, UserInfo.Instance.GetItemCount(useItem) - 1);
				SetItemCount(_activeItem, UserInfo.Instance.GetItemCount(useItem));
				EventManager.TriggerEvent(EventName.Game_UseItem, new Game_UseItem(target, useItem));

				LOGReporter.UseItem(_gameManager.Level, useItem);
			}
		}
		// The page took this tap's press as a selection of the block under it; the tap ends it.
		_gameManager.ActivePage.Select(null);
		DeactiveItemUseMode();
	}

	/// <summary>
	/// Releases the selection effect even when no item is active. Otherwise it returns the button
	/// to the HUD root, hides the highlight and, unless told not to, fades out the overlay.
	/// </summary>
	void DeactiveItemUseMode(bool noResetOverUI = false)
	{
		if (_itemSelectEffect != null)
		{
			EffectPool.Instance.ReleaseItem(_itemSelectEffect);
			_itemSelectEffect = null;
		}

		if (_activeItem == null) return;

		_activeItem.RectTransform.SetParent(RectTransform);
		_activeItem.RectTransform.SetAsLastSibling();
		_activeItem.ResetAni();

		_selected.gameObject.SetActive(false);

		_activeItem = null;

		if (!noResetOverUI) HideOverUI();
	}

	/// <summary>
	/// Item mode draws this canvas at sortingOrder −1 and fades the dim to 60%.
	/// </summary>
	void ShowOverUI()
	{
		_canvas.sortingOrder = -1;
		_dimmed.gameObject.SetActive(true);
		_overui.gameObject.SetActive(true);

		Image img = _dimmed.GetComponent<Image>();
		img.DOFade(0.6f, 0.4f);
	}

	/// <summary>
	/// Pausing keeps this canvas at order 7 and the overlay at 8, with the dim set at once to 60%.
	/// Settings moves into the overlay so it stays usable above the dim. While the mission popup
	/// exists, the popup canvas moves to the Default sorting layer.
	/// </summary>
	void ShowPausedUI()
	{
		_canvas.sortingOrder = 7;
		_dimmed.gameObject.SetActive(true);
		_overui.gameObject.SetActive(true);
		Image img = _dimmed.GetComponent<Image>();
		Color co = img.color;
		co.a = 0.6f;
		img.color = co;

		_dimmed.RectTransform.SetAsLastSibling();

		_overui.GetComponent<Canvas>().sortingOrder = 8;
		_settings.SetParent(_overui);
		if (_missionPopup != null)
		{
			PopupManager.Instance.Canvas.sortingLayerName = "Default";
		}
	}

	/// <summary>
	/// Undoes ShowPausedUI: settings returns to the root, the overlay drops to order 1 and hides,
	/// and the popup canvas goes back to the UI layer.
	/// </summary>
	void HidePausedUI()
	{
		_settings.SetParent(RectTransform);

		_canvas.sortingOrder = 7;
		_dimmed.GetComponent<Image>().DOFade(0f, 0.4f).OnComplete(() =>
		{
			_dimmed.gameObject.SetActive(false);
		}
		);
		_dimmed.RectTransform.SetAsLastSibling();
		_overui.SetAsLastSibling();

		_overui.GetComponent<Canvas>().sortingOrder = 1;
		_overui.gameObject.SetActive(false);
		PopupManager.Instance.Canvas.sortingLayerName = "UI";
	}

	void HideOverUI()
	{
		_canvas.sortingOrder = 7;
		_dimmed.GetComponent<Image>().DOFade(0f, 0.4f).OnComplete(() =>
		{
			_dimmed.gameObject.SetActive(false);
		}
		);
		_dimmed.RectTransform.SetAsLastSibling();
		_overui.SetAsLastSibling();

		_overui.gameObject.SetActive(false);
	}

	/// <summary>
	/// Negative counts show as 0. At 0 the "+" badge shows instead of the number.
	/// </summary>
	void SetItemCount(ButtonHelper btn, int count)
	{
		if (count < 0)
		{
			count = 0;
		}

		Text text = TransformUtil.FindComponent<Text>(btn.transform, "bg_ea/num");
		Transform add = btn.transform.Find("bg_ea/+");
		add.gameObject.SetActive(count == 0);
		text.gameObject.SetActive(count > 0);
		text.text = count.ToString();
	}

	/// <summary>
	/// Refreshes all three item counts, since the buttons used are only found in Started.
	/// </summary>
	void OnChangedUserInfo(object p)
	{
		OnStarted(() =>
		{
			SetItemCount(_btnHammer, UserInfo.Instance.GetItemCount(_btnHammer.UserObject.ToString()));
			SetItemCount(_btnRocketH, UserInfo.Instance.GetItemCount(_btnRocketH.UserObject.ToString()));
			SetItemCount(_btnRocketV, UserInfo.Instance.GetItemCount(_btnRocketV.UserObject.ToString()));

			return;
		});
	}

	/// <summary>
	/// Dims the screen while a bought-moves or bought-time icon flies to the counter. The 5 variant
	/// sprite is used when exactly 5 were bought. On landing the moves are added, then input is
	/// restored and the dim cleared.
	/// </summary>
	void OnBoughtMoves(object p)
	{
		Game_BoughtMoves info = (Game_BoughtMoves)p;
		Vector3 objPos = info.position;
		Vector3 dest = _moves.transform.parent.TransformPoint(_moves.transform.localPosition);

		GameManager.ShowDimmed(0.1f, 0.5f, 0.5f);

		string sprName;
		if (Session.IsTimeAttackLevel())
		{
			sprName = (info.moves == 5) ? "ui/ingame/dt_clockicon01" : "ui/ingame/dt_clockicon02";
		} else
		{
			sprName = (info.moves == 5) ? "ui/ingame/img_five_move" : "ui/ingame/img_two_move";
		}

		PopupManager.Instance.ThrowIcon(objPos, dest, sprName, 1.0f, 1,
				() => {
					SoundManager.Instance.PlayEffect("bonus");
					_gameManager.AddMoves(info.moves, () => {
						GetComponent<GraphicRaycaster>().enabled = true;
						GameManager.HideDimmed();
					});
				}, 0.2f, "buy_5moves", true);
	}

	/// <summary>
	/// Masks a 4.8 × 1.2 world-unit rect at the goal board and shows the tutorial message below the
	/// top edge.
	/// </summary>
	void OnTutorial1_1(object po)
	{
		CanvasScaler scaler = GetComponent<CanvasScaler>();
		RectTransform board = TransformUtil.FindComponent<RectTransform>(transform, "topui/topbg/board/masking");

		Rect rect;
		rect = new Rect();
		rect.position = board.position;
		rect.width = 4.8f; rect.height = 1.2f;
		TutorialMask.Instance.MaskWithRect(new Rect[1] { rect });

		// The board takes no move until OK.
		_gameManager.ActivePage.AllowGesture = false;
		RectTransform popup = OverUI.Instance.ShowTutorialMessage(MultiLang.Get("tutorial_game_1_1"), OverUI.ButtonType.OK, () =>
		{
			_gameManager.ActivePage.AllowGesture = true;
			_gameManager.HideTutorial();
		});
		popup.pivot = new Vector2(0.5f, 1f);
		RectTransform canvas = TransformUtil.GetParentCanvas(popup).GetComponent<RectTransform>();

		Vector2 pos = board.anchoredPosition;
		pos.x = 0.0f;
		// The popup's top sits 150 units, plus the pixel inset from the safe area's top to the
		// screen top, below the canvas top edge.
		pos.y = canvas.rect.height * 0.5f - (150f + (Screen.height - (Common.SafeArea.y + Common.SafeArea.height)));
		popup.anchoredPosition = pos;
	}
	/// <summary>
	/// Points go to the clear-bonus counter while that box is visible, and to the main score
	/// otherwise.
	/// </summary>
	void OnGetScore(object p)
	{
		Game_GetScore data = (Game_GetScore)p;

		if (_clearBonus.gameObject.activeSelf == false)
		{
			_score.ToNumber(_score.CurrentNumber + data.score, 0.5f);
		} else
		{
			_clearBonusScore.ToNumber(_clearBonusScore.CurrentNumber + data.score, 0.5f);
		}

		// White has no score color of its own here, so a random one from NormalBlock.Colors is
		// used.
		if (data.color == NormalBlock.ColorType.White)
		{
			data.color = NormalBlock.Colors[Util.Random(0, NormalBlock.Colors.Count - 1)];
		}

		data.position.z = 0f;
		ImageText score = EffectPool.Instance.GetItem<ImageText>(scoreMap[data.color], transform.InverseTransformPoint(data.position), _scores);
		score.transform.localScale = new Vector3(0f, 0f, 1f);
		score.RectTransform.anchoredPosition = TransformUtil.WorldToCanvasPos(data.position, score.RectTransform);
		score.Text = data.score.ToString();

		Vector3 scoreScale;
		// Larger scores pop bigger: for example 45 uses 0.85, 250 uses 1.05 and 1500 uses 1.3. A
		// score of exactly 1000 matches no band and takes the final else, scale 1.
		if (data.score < 30) scoreScale = new Vector3(0.8f, 0.8f, 1f);
		else if (data.score < 50) scoreScale = new Vector3(0.85f, 0.85f, 1f);
		else if (data.score < 100) scoreScale = new Vector3(1f, 1f, 1f);
		else if (data.score < 300) scoreScale = new Vector3(1.05f, 1.05f, 1f);
		else if (data.score < 500) scoreScale = new Vector3(1.1f, 1.1f, 1f);
		else if (data.score < 1000) scoreScale = new Vector3(1.2f, 1.2f, 1f);
		else if (data.score > 1000) scoreScale = new Vector3(1.3f, 1.3f, 1f);
		else scoreScale = Vector3.one;

		score.transform.DOScale(scoreScale, 0.2f).SetEase(Ease.OutBack);
		score.RectTransform.DOAnchorPosY(score.RectTransform.anchoredPosition.y + 10f, 0.6f);

		// The number rises 10 units over 0.6 s, then shrinks for 0.1 s and goes back to the pool.
		DOVirtual.DelayedCall(0.6f, () =>
		{
			score.transform.DOScale(new Vector3(0f, 0f, 1f), 0.1f).OnComplete(() =>
			{
				EffectPool.Instance.ReleaseItem(score);
			});
		}).SetTarget(score.transform);
	}

	/// <summary>
	/// If a page clear bonus is showing, its number flies along a curve into the main score, which
	/// then catches up to the manager's total. p is true while a page moves, and input is blocked
	/// during the move unless the game has ended or was force-quit.
	/// </summary>
	void OnMovingPage(object p)
	{
		if (_clearBonus.gameObject.activeSelf)
		{
			_clearBonus.transform.Find("txt").transform.DOScale(new Vector3(0f, 0f, 1f), 0.3f);

			Vector3[] waypoints = new Vector3[2];
			Vector2 from = _clearBonusScore.transform.position;
			Vector2 to = _score.transform.position;
			float distance = Vector3.Distance(from, to);
			float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(from, to));
			// The midpoint waypoint is half the distance out, turned 10° off the straight line,
			// which bends the path.
			waypoints[0] = from + TransformUtil.RotatePointAroundPivot(new Vector2(distance * 0.5f, 0f), Vector2.zero, angle + (-10f));
			waypoints[1] = to;

			// Flight time grows with distance beyond 4.9 units, capped at 0.2 extra: a distance of
			// 5.4 gives 0.6 s, and 7 gives 0.7 s.
			float duration = 0.5f + Mathf.Max(Mathf.Min(((distance - 4.9f) / 1f), 1f) * 0.2f, 0f);

			_clearBonusScore.transform.DOScale(0.3f, 0.5f);
			_clearBonusScore.transform.DOPath(waypoints, duration, PathType.CatmullRom, PathMode.TopDown2D, 10).SetEase(Ease.InCubic).OnComplete(() =>
			{
				SoundManager.Instance.PlayEffect("bonus");
				_score.ToNumber(_gameManager.Score, 0.5f);
				_clearBonus.gameObject.SetActive(false);

				Transform effect = UIEffectPool.Instance.GetItem<Transform>("effect_reach_goal", transform);
				effect.transform.position = to;
				DOVirtual.DelayedCall(0.7f, () =>
				{
					UIEffectPool.Instance.ReleaseItem(effect);
				}).SetTarget(effect.transform);
			});
		}

		if (_gameManager.EndedGame || _gameManager.ForceQuit) return;


		GetComponent<GraphicRaycaster>().enabled = !(bool)p;
	}

	/// <summary>
	/// p is the page's clear score as an int. The bonus box resets, pops in, and only then does the
	/// manager start its page clear bonus.
	/// </summary>
	void OnClearWeeklyTourPage(object p)
	{
		SoundManager.Instance.PlayEffect("ending_coin");
		int score = (int)p;

		_clearBonus.gameObject.SetActive(true);
		_clearBonus.transform.Find("txt").transform.localScale = Vector3.one;
		_clearBonus.transform.localScale = new Vector3(0f, 0f, 1f);
		_clearBonusScore.transform.localScale = Vector3.one;
		_clearBonusScore.RectTransform.anchoredPosition = new Vector2(0f, -42f);
		_clearBonusScore.CurrentNumber = score;

		_clearBonus.transform.DOScale(Vector3.one, 0.3f).SetEase(Ease.OutBack).OnComplete(() =>
		{
			_gameManager.StartPageClearBonus();
		});
	}

	/// <summary>
	/// Waits in 0.1 s steps until the bonus counter stops animating before moving to the next page,
	/// so the flight in OnMovingPage starts from the final value.
	/// </summary>
	void OnEndWeeklyTourPageBonus(object p)
	{
		if (_clearBonus.gameObject.activeSelf)
		{
			if (_clearBonusScore.IsAnimating())
			{
				DOVirtual.DelayedCall(0.1f, () =>
				{
					OnEndWeeklyTourPageBonus(p);
				}).SetTarget(transform);
				return;
			}
			_gameManager.NextWeeklyTourPage();
		}
	}

	/// <summary>
	/// Time-attack levels pause when the app is backgrounded.
	/// </summary>
	void OnApplicationPause(bool pause)
	{
		if (Session.IsTimeAttackLevel() && pause == true)
		{
			EventManager.TriggerEvent(EventName.Game_Pause);
		}
	}

	/// <summary>
	/// Resume and pause act only on a state change, so repeated events are ignored, and both leave
	/// item mode first.
	/// </summary>
	void OnResumed(object p)
	{
		if (_paused != null && _paused.gameObject.activeSelf == true)
		{
			DeactiveItemUseMode();
			_paused.gameObject.SetActive(false);

			HidePausedUI();
		}
	}
	void OnPaused(object p)
	{
		if (_paused != null && _paused.gameObject.activeSelf == false)
		{
			DeactiveItemUseMode();
			_paused.gameObject.SetActive(true);

			ShowPausedUI();
		}
	}
	#endregion

	#region private Method
	#endregion

	/// <summary>
	/// Per-type throw settings: start offset, scale at launch and at arrival, flight time, and
	/// whether and how long the icon shakes.
	/// </summary>
	public class ThrowIconInfo
	{
		Sprite _sprite;
		public string spritePath;
		/// <summary>
		/// Loaded from spritePath on first read and cached, unless set directly as for gemstones.
		/// </summary>
		public Sprite sprite
		{
			get
			{
				if (_sprite == null) _sprite = Common.Instance.LoadResource<Sprite>(spritePath);
				return _sprite;
			}
			set
			{
				_sprite = value;
			}
		}
		public float scale;
		public float endScale;
		public Vector3 margin;
		public bool shake;
		public float shakeDuration;
		public float duration;
	}

	#endregion
}
