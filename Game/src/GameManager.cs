using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;

/// <summary>
/// In-game manager on the root of prefabs/ingame/gameLayer. Loads the level Session points at,
/// builds one Page per page of the level, spends moves, counts goals and runs the end of the game:
/// the move bonus and GameEnding on a win, the out-of-moves popup when the moves run out.
/// </summary>
public class GameManager : MonoBehaviourEx
{
	public static Material Sprite3dMaterial;
	public static Material ParticleMaterial;
	static GameManager _instance;

	public int Level;
	public long Score;
	public Config.Level LevelConfig;
	public bool StartedGame;
	public bool EndedGame;
	public bool ForceQuit;
	public bool GoalCompleted;
	public Vector3 PageScale = Vector3.one;
	public SoltelioBoard SoltelioBoard;

	List<Page> _pages = new List<Page>();
	int _activePageIdx;
	int _playOnCount;
	int _addedMoves;
	// An out-of-moves offer is open: two swaps' turn checks run together, and only one offers.
	bool _offeringMoves;
	// Weekly tour: the page-clear bonuses earned so far (part of Score) and the last page paid.
	int _pageBonus;
	int _paidPage = -1;
	// Time-limit levels: seconds left on the clock, stopped while paused.
	float _timeLeft;
	bool _paused;
	SpriteRenderer _dimmed;
	GameEnding _ending;

	public Page ActivePage { get { return _pages.Count > 0 ? _pages[_activePageIdx] : null; } }
	public int ActivePageIdx { get { return _activePageIdx; } }

	/// <summary>
	/// The moves left live in Session, where GameUI reads them on Game_ChangeMoves.
	/// </summary>
	public int Moves
	{
		get { return Session.Instance.moves; }
		set
		{
			Session.Instance.moves = Mathf.Max(value, 0);
			EventManager.TriggerEvent(EventName.Game_ChangeMoves, Session.Instance.moves);
		}
	}

	protected override void Started()
	{
		base.Started();
		_instance = this;

		if (Sprite3dMaterial == null) Sprite3dMaterial = Common.Instance.LoadResource<Material>("shader/sprite3d");
		if (ParticleMaterial == null) ParticleMaterial = Common.Instance.LoadResource<Material>("shader/particle");
		_dimmed = TransformUtil.FindComponent<SpriteRenderer>(transform, "dimmed");
		if (_dimmed != null) _dimmed.gameObject.SetActive(false);

		Session.Instance.clearedLevel = false;
		Level = Session.Instance.level;
		LevelConfig = Session.IsWeeklyTourMode()
			? Session.Instance.GetWeeklyTourConfig(0)
			: Session.Instance.GetLevelConfig(Level, Session.Instance.levelMode);
		if (LevelConfig == null)
		{
			Util.Log("GameManager: no level", Level);
			return;
		}
		Session.Instance.moves = LevelConfig.moves;
		// A level with a "time" is played against the clock.
		Session.Instance.levelType = LevelConfig.time > 0 ? Session.LevelType.Time : Session.LevelType.Turn;
		if (Session.IsTimeAttackLevel())
		{
			_timeLeft = LevelConfig.time;
			Session.Instance.moves = ClockValue(_timeLeft);
		}
		// While the Christmas event runs, a normal level drops a gift box once ShowRate1% and again
		// once ShowRate2% of its moves are spent (BlockMaker reads the moves-left turns).
		Session.ResetChristmasGift();
		if (Session.Instance.levelMode == Session.LevelMode.Normal && ReqManager.EventEndTime > Util.NowUnixTimeStamp())
		{
			Session.ChristmasGiftTurn.Add(Session.Instance.moves * (100 - ChristmasQuest.ShowRate1) / 100);
			Session.ChristmasGiftTurn.Add(Session.Instance.moves * (100 - ChristmasQuest.ShowRate2) / 100);
		}

		for (int i = 0; i < LevelConfig.pages.Count; i++)
		{
			Page page = Common.Instance.InstantiateResource<Page>("prefabs/ingame/page", transform);
			page.name = "page" + i;
			page.GameManager = this;
			SetBounds(page, LevelConfig.pages[i]);
			page.gameObject.SetActive(i == 0);
			_pages.Add(page);
		}
		for (int i = 0; i < _pages.Count; i++)
		{
			Page page = _pages[i];
			int idx = i;
			page.InitColorList(LevelConfig.pages[i]);
			page.SetConfig(LevelConfig.pages[i], i, _pages, LevelConfig.continuousPage);
			// The page builds its cells in its own Started; the board is laid over them after.
			page.OnStarted(() => page.PageBoard.InitWithPage(_pages, idx, LevelConfig.continuousPage));
		}
		_activePageIdx = 0;
		ActivePage.ActivePage = true;

		// Soltelio mode: the walker's ring lies over the page's outer cells.
		if (LevelConfig.soltelioMode && LevelConfig.soltelioBoard != null)
		{
			SoltelioBoard = Common.Instance.InstantiateResource<SoltelioBoard>("prefabs/ingame/object/mode/oddrymode_board", ActivePage.transform);
			SoltelioBoard.SetConfig(LevelConfig.soltelioBoard);
		}

		EventManager.AddListener(EventName.Game_SwapBlock, OnSwapBlock, this);
		EventManager.AddListener(EventName.Game_RemovedBlock, OnRemovedBlock, this);
		EventManager.AddListener(EventName.Game_UseItem, OnUseItem, this);
		EventManager.AddListener(EventName.Game_SoltelioChance, OnSoltelioChance, this);
		EventManager.AddListener(EventName.Game_RequestQuit, OnRequestQuit, this);
		EventManager.AddListener(EventName.Game_ForcedEndGame, OnForcedEndGame, this);
		EventManager.AddListener(EventName.Game_GetScore, OnGetScore, this);
		EventManager.AddListener(EventName.Game_AddedBlock, OnAddedBlock, this);
		EventManager.AddListener(EventName.Game_RemovedSoltelioBall, OnRemovedSoltelioBall, this);
		EventManager.AddListener(EventName.Game_CompletedSoltelioGoal, OnCompletedSoltelioGoal, this);
		EventManager.AddListener(EventName.Game_Pause, OnPause, this);
		EventManager.AddListener(EventName.Game_Resume, OnResume, this);

		// GameUI listens from its own Started, so the event waits one frame for it.
		DOVirtual.DelayedCall(0f, () => {
			EventManager.TriggerEvent(EventName.Game_LoadedGame, this);
		}).SetTarget(transform);
	}

	protected override void OnDestroy()
	{
		base.OnDestroy();
		if (_instance == this) _instance = null;
		_pages = null;
	}

	/// <summary>
	/// Min and Max enclose the page's playable cells that are not holes; Size is their extent.
	/// </summary>
	static void SetBounds(Page page, Config.Page config)
	{
		Position min = new Position(Config.Page.COL, Config.Page.ROW);
		Position max = new Position(-1, -1);
		for (int c = Config.Page.START_COL; c < Config.Page.END_COL; c++)
		{
			for (int r = Config.Page.START_ROW; r < Config.Page.END_ROW; r++)
			{
				if (config.blocks[c, r].blockType == Config.BlockType.Empty) continue;
				min.col = Mathf.Min(min.col, c);
				min.row = Mathf.Min(min.row, r);
				max.col = Mathf.Max(max.col, c);
				max.row = Mathf.Max(max.row, r);
			}
		}
		page.Min = min;
		page.Max = max;
		page.Size = new Position(max.col - min.col + 1, max.row - min.row + 1);
	}

	/// <summary>
	/// What the level still asks for: the goals left on the active page and on the pages after it.
	/// </summary>
	public Config.Goal CalcRemainingGoal()
	{
		Config.Goal goal = new Config.Goal();
		for (int i = _activePageIdx; i < _pages.Count; i++)
		{
			foreach (var g in _pages[i].Goal.Data)
				goal.Data[g.Key] = goal.Get(g.Key) + g.Value;
		}
		return goal;
	}

	public bool IsCompletedSoltelioMode()
	{
		return SoltelioBoard != null && SoltelioBoard.IsCompleted;
	}

	/// <summary>
	/// The first soltelio level plays its tutorial until it was shown once (saved as StartGame starts it).
	/// </summary>
	public bool IsSoltelioTutorial()
	{
		return Level == 8 && LevelConfig != null && LevelConfig.soltelioMode && Session.Instance.levelMode == Session.LevelMode.Normal && !SaveHelper.Instance.GetBool("showed_tutorial_soltelio");
	}

	public void ReviewGame()
	{
		if (SoltelioBoard != null)
		{
			// The ring is laid out and the walker drops in before the game starts.
			SoltelioBoard.ShowBoard(() => {
				EventManager.TriggerEvent(EventName.Game_StartPage, _activePageIdx);
				EventManager.TriggerEvent(EventName.Game_EndedReview);
			});
			return;
		}
		EventManager.TriggerEvent(EventName.Game_StartPage, _activePageIdx);
		EventManager.TriggerEvent(EventName.Game_EndedReview);
	}

	public void StartGame()
	{
		StartedGame = true;
		// The first level opens with the goal tutorial, once (GameUI shows it; HideTutorial ends it).
		if (Level == 1 && Session.Instance.levelMode == Session.LevelMode.Normal && !SaveHelper.Instance.GetBool("showed_tutorial_game_1_1"))
		{
			SaveHelper.Instance.Put("showed_tutorial_game_1_1", true, true);
			EventManager.TriggerEvent(EventName.Game_Tutorial1_1);
			EventManager.TriggerEvent(EventName.ShowedTutorial);
		}
		if (Session.Instance.startItems.Count > 0)
		{
			// The boosters picked on the start popup are spent as the level starts.
			foreach (string item in Session.Instance.startItems)
				UserInfo.Instance.AddItemCount(item, -1);
			ActivePage.AddStartItem(Session.Instance.startItems.ToArray());
		}
		if (IsSoltelioTutorial()) SaveHelper.Instance.Put("showed_tutorial_soltelio", true, true);
	}

	public void AddMoves(int moves, UnityAction cb)
	{
		_addedMoves += moves;
		if (Session.IsTimeAttackLevel())
		{
			// A bought move is ten more seconds on the clock.
			_timeLeft += moves * 10f;
			Moves = ClockValue(_timeLeft);
			if (cb != null) cb();
			return;
		}
		Moves += moves;
		if (cb != null) cb();
	}

	public void HideTutorial()
	{
		TutorialMask.Instance.Hide();
		OverUI.Instance.HideTutorialMessage();
		EventManager.TriggerEvent(EventName.HidedTutorial);
	}

	public void StartPageClearBonus()
	{
		ActivePage.WaitTurn(() => {
			EventManager.TriggerEvent(EventName.Game_EndWeeklyTourPageBonus);
		});
	}

	public void NextWeeklyTourPage()
	{
		MovePage(_activePageIdx + 1);
	}

	/// <summary>
	/// GameUI reads a time level's moves as minutes * 1000 + tenths of a second.
	/// </summary>
	static int ClockValue(float seconds)
	{
		int tenths = Mathf.CeilToInt(seconds * 10f);
		return tenths / 600 * 1000 + tenths % 600;
	}

	/// <summary>
	/// The clock of a time-limit level runs while the game is on and nothing covers the board;
	/// when it runs out the board settles and the level ends as when the moves run out.
	/// </summary>
	void Update()
	{
		if (!StartedGame || EndedGame || _paused || _timeLeft <= 0f || !Session.IsTimeAttackLevel()) return;
		if (PopupManager.Instance.GetPopupCount() > 0) return;
		_timeLeft = Mathf.Max(_timeLeft - Time.deltaTime, 0f);
		int clock = ClockValue(_timeLeft);
		if (clock != Moves) Moves = clock;
		if (_timeLeft <= 0f) ActivePage.WaitTurn(CheckEnd);
	}

	void OnPause(object p)
	{
		_paused = true;
		if (ActivePage != null) ActivePage.Paused = true;
	}

	void OnResume(object p)
	{
		_paused = false;
		if (ActivePage != null) ActivePage.Paused = false;
	}

	void OnSwapBlock(object p)
	{
		if (EndedGame) return;
		if (!Session.IsTimeAttackLevel()) Moves--;
		ActivePage.WaitTurn(CheckEnd);
	}

	void OnRemovedBlock(object p)
	{
		Block b = (Block)p;
		Page page = ActivePage;
		if (page == null || EndedGame && GoalCompleted) return;
		// Page.MakeBlock counts the blocks on the page by goal id (the carrots a maker may add); a removed one leaves it.
		page.BlockCounter.AddBlockCountByGoalID(b.GetGoalId(), -1);

		if (b is Stardust) return;
		// A moves block broken in play flies its moves to the counter (GameUI adds them).
		MovesBlock mb = b as MovesBlock;
		if (mb != null && !EndedGame)
		{
			page.OnRemovedMovesBlock(mb.transform.position, mb.Moves);
		}
		OnProgress(page, b.GetGoalId(), b);
	}

	void OnProgress(Page page, string goalId, Block b)
	{
		if (page.Goal.IsIncomplete(goalId))
		{
			page.Goal.Progress(goalId, 1, b);
		}
		if (!GoalCompleted && page.Goal.IsCompleted())
		{
			page.GoalCompleted = true;
			page.OnGoalCompleted();
			page.WaitTurn(CheckEnd);
		}
	}

	/// <summary>
	/// Stardust counts as it spreads onto a cell, not as it is removed.
	/// </summary>
	void OnAddedBlock(object p)
	{
		Stardust s = p as Stardust;
		if (s == null || ActivePage == null || EndedGame) return;
		OnProgress(ActivePage, s.GetGoalId(), s);
	}

	/// <summary>
	/// A soltelio ball goes back to its maker without Game_RemovedBlock; it counts here, and its
	/// energy moves the walker on the ring.
	/// </summary>
	void OnRemovedSoltelioBall(object p)
	{
		if (ActivePage == null || EndedGame) return;
		SoltelioBallMaker maker = (SoltelioBallMaker)p;
		if (SoltelioBoard != null && maker.SoltelioBallEnergy > 0)
		{
			SoltelioBoard.AddEnergy(maker.SoltelioBallEnergy, maker.transform.position, () => { });
		}
		OnProgress(ActivePage, SoltelioBall.GoalID, null);
	}

	void OnCompletedSoltelioGoal(object p)
	{
		if (ActivePage == null || EndedGame) return;
		OnProgress(ActivePage, Soltelio.GoalID, null);
	}

	void OnGetScore(object p)
	{
		Score += ((Game_GetScore)p).score;
	}

	void OnUseItem(object p)
	{
		ActivePage.OnUseItem(p);
	}

	void OnSoltelioChance(object p)
	{
		Game_SoltelioChance info = (Game_SoltelioChance)p;
		ActivePage.SoltelioChance(info.position, info.item, info.chance);
	}

	/// <summary>
	/// Runs when the board has settled after a turn: a completed goal ends the page (or the game),
	/// no moves left brings up the out-of-moves popup.
	/// </summary>
	void CheckEnd()
	{
		if (EndedGame || IsDead) return;

		if (ActivePage.Goal.IsCompleted())
		{
			if (_activePageIdx + 1 < _pages.Count)
			{
				if (Session.IsWeeklyTourMode())
				{
					// Both turn checks after the clearing swap come here; the bonus is paid once.
					// GameUI flies it into the score shown, which then shows Score.
					if (_paidPage == _activePageIdx) return;
					_paidPage = _activePageIdx;
					_pageBonus += Moves * 100;
					Score += Moves * 100;
					EventManager.TriggerEvent(EventName.Game_ClearWeeklyTourPage, Moves * 100);
				}
				else
				{
					MovePage(_activePageIdx + 1);
				}
				return;
			}
			if (Session.IsWeeklyTourMode())
			{
				EndWeeklyTour();
				return;
			}
			Win();
			return;
		}

		if (Moves == 0 && !_offeringMoves)
		{
			OutOfMoves();
		}
	}

	void MovePage(int idx)
	{
		EventManager.TriggerEvent(EventName.Game_MovingPage, true);
		ActivePage.ActivePage = false;
		ActivePage.gameObject.SetActive(false);
		_activePageIdx = idx;
		ActivePage.gameObject.SetActive(true);
		ActivePage.ActivePage = true;
		// A weekly-tour page is a level of its own (GameUI shows it as LV.n); a level's pages share its moves.
		if (Session.IsWeeklyTourMode()) Moves = LevelConfig.moves;
		EventManager.TriggerEvent(EventName.Game_MovingPage, false);
		EventManager.TriggerEvent(EventName.Game_StartPage, _activePageIdx);
	}

	void OutOfMoves()
	{
		_offeringMoves = true;
		if (Session.IsWeeklyTourMode())
		{
			OutOfMovesWtPopup wt = PopupManager.Instance.LoadPopup<OutOfMovesWtPopup>("outOfMovesWt");
			wt.Init((int)Score, _playOnCount, _addedMoves);
			wt.OnClosed = () => OnClosedOutOfMoves(wt.BoughtCount);
			return;
		}

		OutOfMovesPopup popup = PopupManager.Instance.LoadPopup<OutOfMovesPopup>("outOfMoves");
		popup.Init(LevelConfig.goal, CalcRemainingGoal(), LevelConfig.HardLevel, _playOnCount, _addedMoves, true);
		popup.OnClosed = () => OnClosedOutOfMoves(popup.BoughtCount);
	}

	void OnClosedOutOfMoves(int bought)
	{
		_offeringMoves = false;
		if (bought == 5) _playOnCount++;
		if (bought > 0)
		{
			// GameUI adds the moves when the bought icon lands; play goes on until they run out.
			return;
		}
		if (Session.IsWeeklyTourMode())
		{
			EndWeeklyTour();
			return;
		}
		Fail();
	}

	/// <summary>
	/// A weekly-tour run ends when its moves run out (or its last page is cleared): the score is
	/// the result, a new best is kept for the week and sent with the next upload, and the results
	/// show before the lobby.
	/// </summary>
	void EndWeeklyTour()
	{
		if (EndedGame) return;
		EndPages();
		int score = (int)Score;
		int best = WeeklyTourManager.MyRank.score;
		if (score > best)
		{
			WeeklyTourManager.MyRank.score = score;
			UserInfoManager.Instance.ForceSendData = true;
		}
		WtResultsPopup popup = PopupManager.Instance.LoadPopup<WtResultsPopup>("wtResults");
		popup.Init(score - _pageBonus, score > _pageBonus ? (float)_pageBonus / (score - _pageBonus) : 0f, score, best);
		popup.OnClosed = BackToLobby;
	}

	void OnRequestQuit(object p)
	{
		if (EndedGame) return;
		if (Session.ChristmasGiftCollected.Count > 0)
		{
			// The gifts collected in this level are lost on a quit; their popup warns first.
			ChristmasQuitPopup gifts = PopupManager.Instance.LoadPopup<ChristmasQuitPopup>("christmasQuit");
			gifts.Init(Session.ChristmasGiftCollected);
			gifts.OnClosed = () => {
				if (gifts.Quit)
				{
					ForceQuit = true;
					Fail();
				}
			};
			return;
		}
		QuitGamePopup popup = PopupManager.Instance.LoadPopup<QuitGamePopup>("quitgame");
		popup.Init(LevelConfig.goal, CalcRemainingGoal(), LevelConfig.HardLevel);
		popup.OnClosed = () => {
			if (popup.Quit)
			{
				ForceQuit = true;
				Fail();
			}
		};
	}

	void OnForcedEndGame(object p)
	{
		ForceQuit = true;
		Fail();
	}

	void EndPages()
	{
		EndedGame = true;
		for (int i = 0; i < _pages.Count; i++)
		{
			_pages[i].EndedGame = true;
		}
		EventManager.TriggerEvent(EventName.Game_EndGame);
	}

	/// <summary>
	/// A lost level costs a life, as the start popup's life check expects.
	/// </summary>
	void Fail()
	{
		if (EndedGame) return;
		EndPages();
		if (UserInfo.Instance.InfinityLife == 0)
		{
			UserInfo.Instance.SetLife(UserInfo.Instance.Life - 1);
		}
		EventManager.TriggerEvent(EventName.ChangedUserInfo, null);
		if (ForceQuit)
		{
			LOGReporter.QuitLevel(Level);
			BackToLobby();
			return;
		}
		LOGReporter.FailLevel(Level);
		// A lost level offers a retry here: the start popup's Play reloads the game scene in place,
		// closing it goes back to the lobby.
		BasePopup popup = StartGamePopup.Load(Level, true);
		popup.OnClosed = () => {
			if (!(popup is StartGamePopup) || !((StartGamePopup)popup).GameStarted) BackToLobby();
		};
	}

	void Win()
	{
		GoalCompleted = true;
		EndPages();
		Session.Instance.clearedLevel = true;
		LOGReporter.EndLevel(Level, Moves);

		_ending = Common.Instance.InstantiateResource<GameEnding>("prefabs/ingame/ending/gameEnding", transform);
		_ending.HardLevel = LevelConfig.HardLevel;
		_ending.HidedTextCallback = MoveBonus;
	}

	/// <summary>
	/// Every move left turns a block into a bonus coin that flies into the ending's tally, then the
	/// special blocks left on the board go off.
	/// </summary>
	void MoveBonus()
	{
		Vector3 from = _ending.transform.position;
		if (!Session.IsTimeAttackLevel() && Moves > 0 && ActivePage.ChangeBonusCoin(from, (coin) => _ending.InhaleCoin(coin, 1f, true)))
		{
			Moves--;
			DOVirtual.DelayedCall(0.15f, MoveBonus).SetTarget(transform);
			return;
		}
		Moves = 0;
		ActivePage.WaitTurn(UseLeftItems);
	}

	void UseLeftItems()
	{
		if (ActivePage.ItemRandomUse())
		{
			ActivePage.WaitTurn(UseLeftItems);
			return;
		}
		EventManager.TriggerEvent(EventName.Game_EndedMoveBonus);
		WaitCoins();
	}

	void WaitCoins()
	{
		if (_ending.CoinAnimating)
		{
			DOVirtual.DelayedCall(0.1f, WaitCoins).SetTarget(transform);
			return;
		}
		_ending.End(() => {
			if (Session.Instance.levelMode == Session.LevelMode.Normal && Level == UserInfo.Instance.Level)
			{
				UserInfo.Instance.Level = Level + 1;
				UserInfo.Instance.LevelUpdateTime = Util.NowUnixTimeStamp();
				if (ClientInfo.ToEpisode(Level + 1) > ClientInfo.ToEpisode(Level))
					Session.Instance.standbyPopup.UnlockEpisode = true;
			}
			Session.SaveChristmasGift();
			UserInfo.Instance.Save();
			BackToLobby();
		});
	}

	void BackToLobby()
	{
		// With no lives left, the lobby offers more (StandbyPopup.NoLife).
		Session.Instance.standbyPopup.NoLife = UserInfo.Instance.NoLife;
		LoadingUI.Instance.ShowLoading(() => {
			Common.Instance.MoveScene(Common.LobbyScene);
		});
	}

	public static void ShowDimmed(float z, float alpha, float duration)
	{
		if (_instance == null || _instance._dimmed == null) return;
		SpriteRenderer dimmed = _instance._dimmed;
		dimmed.DOKill();
		dimmed.transform.localPosition = new Vector3(0f, 0f, -z);
		dimmed.gameObject.SetActive(true);
		dimmed.DOFade(alpha, duration);
	}

	public static void HideDimmed(float duration = 0.2f)
	{
		if (_instance == null || _instance._dimmed == null) return;
		SpriteRenderer dimmed = _instance._dimmed;
		dimmed.DOKill();
		dimmed.DOFade(0f, duration).OnComplete(() => dimmed.gameObject.SetActive(false));
	}

	/// <summary>
	/// Puts every sprite under t inside (or out of) the board mask, as Block.SetMasking does.
	/// </summary>
	public static void SetMasking(Transform t, bool masking)
	{
		SpriteRenderer[] srs = t.GetComponentsInChildren<SpriteRenderer>(true);
		for (int i = 0; i < srs.Length; ++i)
		{
			srs[i].sharedMaterial = Sprite3dMaterial;
			srs[i].maskInteraction = masking ? SpriteMaskInteraction.VisibleInsideMask : SpriteMaskInteraction.None;
		}
	}
}
