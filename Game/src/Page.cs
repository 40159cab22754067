/*
 * Holds and drives one page of a match-3 board. It owns the block and container grids, turns mouse
 * input into selections and swaps, applies matches, finds hints, and reshuffles when no move is
 * left. It also plays the effects that fly blocks in or turn them into coins and score. Update
 * drives everything: once the page is initialised, not released, not paused and the game has
 * started, it lets the dropper and makers fill the board, polls for matches every 0.15 seconds,
 * reads gestures and advances the guide, hint and turn timers. A turn begins with the
 * Game_SwapBlock event and ends through WaitTurn and CheckTurn, which fire queued callbacks only
 * after the board has looked settled on two polls in a row. Counters such as _pageAnimating and
 * _allowGesture, and the locked-empty state of containers, are shared by many methods, so each
 * increment or lock needs its matching release.
 */
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using DG.Tweening;
using System;
using UnityEngine.Events;

public class Page : MonoBehaviourEx {

    //Hint
    private Position[] _hintPosition = new Position[2];

    // Mover
    private Block _selectedBlock;
    /// <summary>
    /// Local point of the press that selected the block; CheckGesture measures drags from it.
    /// </summary>
    private Vector2 _selectedPos;
    /// <summary>
    /// Selection marker, found as the block_select0 child in OnStartedMover and pulsed by a looping
    /// fade.
    /// </summary>
    private SpriteRenderer _selectRender0;
    /// <summary>
    /// Movable normal blocks and their cells, recorded in CheckTurn just before a shuffle and
    /// cleared when the no-moves sequence restores the board.
    /// </summary>
    private Dictionary<Block, Position> _prevPositions = new Dictionary<Block, Position>();

    // Effect
    private Transform _hint;
    /// <summary>
    /// Pooled hint effects shown by ShowHint; HideHint returns them to the pool and sets them back
    /// to null.
    /// </summary>
    private Transform _hint1x1;
    /// <summary>
    /// Number of flow-guide runs still animating; ShowFlowGuide will not start a new round while it
    /// is above zero.
    /// </summary>
    private int _flowAniCount = 0;
    /// <summary>
    /// Z depth that puts effects in front of blocks. The same 0.1 is also used as a time and size:
    /// the turn poll interval, the seconds per cell of the flow guide, the SetBlockIds spacing and
    /// the shake strength of BlockedSwap.
    /// </summary>
    public const float Z_EFFECT = 0.1f;
    /// <summary>
    /// Grid dimensions taken from the page config; the block, id and container arrays below are
    /// sized by them.
    /// </summary>
    public const int COL_COUNT = Config.Page.COL, ROW_COUNT = Config.Page.ROW;

    // State
    private bool _hintExists = false;
    /// <summary>
    /// True while the no-moves popup sequence runs. It stops Nomoves from starting twice and pauses
    /// matching, gestures and the hint search in Update and CheckTurn.
    /// </summary>
    private bool _showingNomoves = false;
    /// <summary>
    /// Number of no-moves popups since a shuffle last produced a hint. On the third one without a
    /// hint, Nomoves ends the game instead of animating a reshuffle.
    /// </summary>
    private int _nomoveCount = 0;
    /// <summary>
    /// Seconds before Update may poll for a hint again after a shuffle that found none.
    /// </summary>
    private float _nomoveDelay = 0f;
    /// <summary>
    /// Seconds until the hint effect appears; ReserveShowHint sets it to 5 and Update counts it
    /// down.
    /// </summary>
    private float _showHintDelay = 0f;
    /// <summary>
    /// Seconds since the last TryMatchAll; the next pass runs when it reaches 0.15.
    /// </summary>
    private float _matchTimer;
    private int _matchCount;

    public List<NormalBlock.ColorType> ShotColors = new List<NormalBlock.ColorType>();

    private BlockContainer[,] _containers = new BlockContainer[COL_COUNT, ROW_COUNT];

    private Block[,] _blocks = new Block[COL_COUNT, ROW_COUNT];
    /// <summary>
    /// Type ids recorded by SetBlockIds after the game ends. _CheckTurn compares the board against
    /// them to detect a board that has stopped changing.
    /// </summary>
    private string[,] _blockIds = new string[COL_COUNT, ROW_COUNT];
    private List<BlockMaker> _blockMakers = new List<BlockMaker>();
    public const float BLOCK_MARGIN = 0.01f;

    /// <summary>
    /// Colors the makers on this page can produce. InitColorList fills it, and every Gemstone holds
    /// the same list object.
    /// </summary>
    public List<NormalBlock.ColorType> ColorList = new List<NormalBlock.ColorType>();

    /// <summary>
    /// Handle pipes indexed by handle group id, with null in unused slots.
    /// </summary>
    private List<HandlePipe> _handlePipes = new List<HandlePipe>();

    public bool Paused = false;
    public GameManager GameManager;
    public bool AutoInitBlock = true;

    /// <summary>
    /// Tallies blocks per goal id; MakeBlock adds one for each block it takes from the pool.
    /// </summary>
    public BlockCounter BlockCounter = new BlockCounter();
    /// <summary>
    /// Time.time of the latest SetBlockIds call, whether or not it took a snapshot.
    /// </summary>
    private float _blockIdSetTime = 0f;
    /// <summary>
    /// Local centre of cell (1,1), computed once in the static constructor.
    /// </summary>
    private static Vector2 _startPosition;

    private bool FlowAnimating { get { return _flowAniCount > 0; } }

    /// <summary>
    /// Setting true restarts the five-second hint delay; setting false hides the effect. In
    /// tutorial mode a false is ignored, so the tutorial hint stays in place and IsAllowedPosition
    /// keeps accepting only its cells.
    /// </summary>
    public bool HintExists {
        get {
            return _hintExists;
        }
        set {
            if (TutorialMode && !value) {
                return;
            }
            _hintExists = value;
            if (value) {
                ReserveShowHint();
            } else {
                HideHint();
            }
        }
    }

    /// <summary>
    /// Pulses the selection marker forever: it fades out over 1 second and back in over 0.4
    /// seconds. Setting the marker's transform as the target ties the looping sequence to that
    /// object for DOTween's kill-by-target calls.
    /// </summary>
    private void OnStartedMover() {
        _selectRender0 = TransformUtil.FindComponent<SpriteRenderer>(transform, "block_select0");

        Sequence s = DOTween.Sequence();
        s.Append(_selectRender0.DOFade(0f, 1f));
        s.Append(_selectRender0.DOFade(1f, 0.4f).SetEase(Ease.OutCubic));
        s.SetLoops(-1);
        s.SetTarget(_selectRender0.transform);
        s.Play();
    }

    /// <summary>
    /// Called from OnDestroy. Afterwards _selectRender0 and _prevPositions are null, so Select and
    /// the shuffle bookkeeping in CheckTurn and Nomoves cannot run on this page.
    /// </summary>
    public void ClearBlockMover() {
        _selectedBlock = null;
        _selectRender0 = null;
        _prevPositions = null;
    }

    /// <summary>
    /// Restarts the hint countdown. Any visible hint is hidden, and Update shows it again after 5
    /// seconds unless the delay is restarted first. Select calls this, so every selection change
    /// postpones the hint.
    /// </summary>
    public void ReserveShowHint() {
        _showHintDelay = 5f;
        HideHint();
    }

    /// <summary>
    /// Shows the hint stored in _hintPosition. A two-cell hint uses one 'hint' effect placed at the
    /// midpoint of the two cells. A single-cell hint, marked by -1 in the second column, puts the
    /// 'hint_1x1' effect on the special block's cell.
    /// </summary>
    public void ShowHint() {
        if (!HintExists) {
            return;
        }
        if (_hintPosition[0].col == -1) {
            return;
        }
        if (_hintPosition[1].col == -1) {
            // effect
            _hint1x1 = EffectPool.Instance.GetItem<Transform>("hint_1x1", transform);
            _hint1x1.transform.localScale = GameManager.PageScale;
            _hint1x1.transform.localPosition = Util.Vec3(GetLocalPosition(_hintPosition[0]), Z_EFFECT);
        } else {
            if (_hint == null) {
                Vector3 p = Vector3.Lerp(GetLocalPosition(_hintPosition[0]), GetLocalPosition(_hintPosition[1]), 0.5f);
                _hint = EffectPool.Instance.GetItem<Transform>("hint", Util.Vec3(p, Z_EFFECT), transform);
                _hint.transform.localScale = GameManager.PageScale;
            }
            // Cells that differ in column lie side by side. For example, (3,5) and (4,5) give a
            // column difference of -1, so the effect is turned 90 degrees to lie across them.
            if ((_hintPosition[0] - _hintPosition[1]).col != 0) {
                _hint.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
            } else {
                _hint.transform.localRotation = Quaternion.Euler(0f, 0f, 0f);
            }
        }
    }

    /// <summary>
    /// Each effect is released only if it is shown, so calling this with no hint on screen does
    /// nothing.
    /// </summary>
    public void HideHint() {
        if (_hint != null) {
            EffectPool.Instance.ReleaseItem(_hint);
            _hint = null;
        }
        if (_hint1x1 != null) {
            EffectPool.Instance.ReleaseItem(_hint1x1);
            _hint1x1 = null;
        }
    }

    /// <summary>
    /// Animates two cells' blocks into each other's places over 0.2 seconds. Once every moving
    /// block has arrived, it commits the exchange in the grid and resolves it: two specials
    /// combine, a single special is used, a match is applied, or the blocks swap back. The 'forced'
    /// flag marks the swap-back, which plays no sound and never triggers another swap-back. Either
    /// cell may be empty.
    /// </summary>
    public void Swap(Position p1, Position p2, bool forced = false) {
        if (!forced) {
            SoundManager.Instance.PlayEffect("block_move1");
        }

        BlockContainer c1 = GetContainer(p1);
        BlockContainer c2 = GetContainer(p2);

        Block b1 = GetBlock(p1);
        Block b2 = GetBlock(p2);

        // Blocks in flight are flagged AnimatingCount and Teleport. Both containers are locked
        // empty, so IsEmpty and the turn check treat the cells as busy until the callback unlocks
        // them.
        if (b1 != null) {
            b1.OnState(Block.States.AnimatingCount | Block.States.Teleport);
        }
        if (b2 != null) {
            b2.OnState(Block.States.AnimatingCount | Block.States.Teleport);
        }

        // Each moving block's tween calls cb once. With both cells filled, the logic runs only on
        // the second call, when both animations are done.
        int callbackCount = b1 == null || b2 == null ? 1 : 2;

        if (c1 != null) {
            c1.LockEmpty();
        }
        if (c2 != null) {
            c2.LockEmpty();
        }

        TweenCallback cb = () => {
            callbackCount--;
            if (callbackCount == 0) {
                if (c1 != null) {
                    c1.UnlockEmpty();
                }
                if (c2 != null) {
                    c2.UnlockEmpty();
                }
                if (b1 != null) {
                    b1.OffState(Block.States.AnimatingCount | Block.States.Teleport);
                }
                if (b2 != null) {
                    b2.OffState(Block.States.AnimatingCount | Block.States.Teleport);
                }

                // The grid changes only here, after the animation, so matching sees the swapped
                // board.
                SetBlock(p1, b2);
                SetBlock(p2, b1);
                // Two specials spread stardust in both directions and are combined instead of
                // being matched.
                if (b1 is SpecialBlock && b2 is SpecialBlock) {
                    StardustManager.Spread(this, p1, p2, false);
                    StardustManager.Spread(this, p2, p1, false);
                    b1.OnState(Block.States.Teleport);
                    b2.OnState(Block.States.Teleport);

                    EventManager.TriggerEvent(EventName.Game_SwapBlock);
                    SpecialBlock.Combine(this, (SpecialBlock)b1, (SpecialBlock)b2);
                } else {
                    // A ray gun swapped with an empty cell or a block that is not
                    // IRaygunAttackable is sent back, and the hint is cleared.
                    RayGunBlock raygun = b1 as RayGunBlock;
                    IRaygunAttackable attackable = b2 as IRaygunAttackable;
                    if (raygun == null) {
                        raygun = b2 as RayGunBlock;
                        attackable = b1 as IRaygunAttackable;
                    }
                    if (raygun != null && attackable == null) {
                        if (!forced) {
                            Swap(p1, p2, true);
                        }
                        HintExists = false;
                        return;
                    }

                    // The swapped flag lets Game_SwapBlock fire at most once per move, whichever
                    // check below first proves the move valid.
                    bool swapped = false;

                    BlockMatcher.PrepareMatchFlags(this);
                    MatchInfo info = null;
                    MatchInfo info2 = null;
                    List<Position> lockedPositions = new List<Position> ();

                    for (int i = 0; i < lockedPositions.Count; i++) {
                        GetContainer (lockedPositions[i]).LockEmpty ();
                    }

                    // Each moved block is checked at its new cell. The first success locks the
                    // containers of both cells while the match is applied.
                    if (b1 != null) {
                        info = BlockMatcher.CheckMatch(this, b1.Position, true);
                        if (info.IsMatched() && !swapped) {
                            lockedPositions.Add(b1.Position);
                            if (b2 != null) {
                                lockedPositions.Add(b2.Position);
                            }
                            for (int j = 0; j < lockedPositions.Count; j++) {
                                GetContainer (lockedPositions[j]).LockEmpty ();
                            }
                            swapped = true;
                            EventManager.TriggerEvent(EventName.Game_SwapBlock);
                        }
                    }
                    if (b2 != null) {
                        info2 = BlockMatcher.CheckMatch(this, b2.Position, true);
                        if (info2.IsMatched() && !swapped) {
                            lockedPositions.Add(b2.Position);
                            if (b1 != null) {
                                lockedPositions.Add(b1.Position);
                            }
                            for (int k = 0; k < lockedPositions.Count; k++) {
                                GetContainer (lockedPositions[k]).LockEmpty ();
                            }
                            swapped = true;
                            EventManager.TriggerEvent(EventName.Game_SwapBlock);
                        }
                    }

                    // When a ray gun is involved, its partner's type id goes to OnMatched.
                    // OnMatched then spares blocks of that type and reserves the special item
                    // instead of creating it.
                    if (info != null && info.IsMatched()) {
                        OnMatched(info, raygun != null ? ((Block)attackable).TypeID : null);
                    }
                    if (info2 != null && info2.IsMatched()) {
                        OnMatched(info2, raygun != null ? ((Block)attackable).TypeID : null);
                    }
                    // A special block in the swap is used even when no match formed. Its argument
                    // is the partner's type id, or null for an empty cell.
                    if (b1 is SpecialBlock) {
                        StardustManager.Spread(this, p1, p2, false);
                        if (!swapped) {
                            lockedPositions.Add(b1.Position);
                            if (b2 != null) {
                                lockedPositions.Add(b2.Position);
                            }
                            for (int k = 0; k < lockedPositions.Count; k++) {
                                GetContainer (lockedPositions[k]).LockEmpty ();
                            }
                            swapped = true;
                            EventManager.TriggerEvent(EventName.Game_SwapBlock);
                        }
                        ((SpecialBlock)b1).Use(this, b2 != null ? b2.TypeID : null);
                    } else if (b2 is SpecialBlock) {
                        StardustManager.Spread(this, p2, p1, false);
                        if (!swapped) {
                            lockedPositions.Add(b2.Position);
                            if (b1 != null) {
                                lockedPositions.Add(b1.Position);
                            }
                            for (int k = 0; k < lockedPositions.Count; k++) {
                                GetContainer (lockedPositions[k]).LockEmpty ();
                            }
                            swapped = true;
                            EventManager.TriggerEvent(EventName.Game_SwapBlock);
                        }
                        ((SpecialBlock)b2).Use(this, b1 != null ? b1.TypeID : null);
                    } else if (!(info != null && info.IsMatched()) && !(info2 != null && info2.IsMatched())) {
                        // Neither a special nor a match: undo the locks, return both match infos
                        // to the pool, and swap back unless this is already the swap-back.
                        for (int i = 0; i < lockedPositions.Count; i++) {
                            GetContainer (lockedPositions[i]).UnlockEmpty ();
                        }
                        if (info != null) {
                            BlockMatcher.ReleaseMatchInfo(info);
                        }
                        if (info2 != null) {
                            BlockMatcher.ReleaseMatchInfo(info2);
                        }
                        if (!forced) {
                            Swap(p1, p2, true);
                        }
                        return;
                    }

                    for (int i = 0; i < lockedPositions.Count; i++) {
                        GetContainer (lockedPositions[i]).UnlockEmpty ();
                    }
                            
                    if (info != null) {
                        BlockMatcher.ReleaseMatchInfo(info);
                    }
                    if (info2 != null) {
                        BlockMatcher.ReleaseMatchInfo(info2);
                    }

                    // Carrots re-check whether they can leave after being moved.
                    if (b1 is Carrot) {
                        ((Carrot)b1).CheckExit(this);
                    }
                    if (b2 is Carrot) {
                        ((Carrot)b2).CheckExit(this);
                    }

                    // A completed move makes the current hint stale, so it is cleared and the
                    // search starts again when the board settles.
                    HintExists = false;
                }
            }
        };

        Vector3 fromPosition = GetLocalPosition(p1);
        Vector3 toPosition = GetLocalPosition(p2);
        if (b1 != null) {
            b1.transform.DOLocalMove(Util.Vec3(toPosition, b1.FixedZ), 0.2f)
                .SetEase(Ease.OutQuad)
                .OnComplete(cb);
        }

        if (b2 != null) {
            b2.transform.DOLocalMove(Util.Vec3(fromPosition, b2.FixedZ), 0.2f)
                .SetEase(Ease.OutQuad)
                .OnComplete(cb);
        }

        // Vector3.forward times 90 is a 90-degree turn about Z, so the move effect lies
        // horizontally for a swap between columns. It is released 0.4 seconds after it appears.
        Vector3 eulerRotation = p1.col != p2.col ? Vector3.forward : Vector3.zero;
        Vector3 centerPosition = Vector3.Lerp(fromPosition, toPosition, 0.5f);
        centerPosition.z = Z_EFFECT;
        
        //Effect
        EffectPool.Instance.GetItemAsync<Transform>("effect_move", (e) => {
            DOVirtual.DelayedCall(0.4f, () => {
                EffectPool.Instance.ReleaseItem(e);
            }).SetTarget(e.transform);
        }, centerPosition, Quaternion.Euler(eulerRotation * 90), BlockParent);
    }

    /// <summary>
    /// Shows the nomoves popup after CheckTurn has shuffled the board. If the shuffle found a hint,
    /// or fewer than three popups have run without one, the uncovered normal blocks fade and gather
    /// at the board centre. After the popup closes they fly to the cells they now hold, which is
    /// what makes the grid-only shuffle visible. Otherwise the game is ended through
    /// Game_ForcedEndGame. Gestures are turned off at the start and back on 0.5 seconds after the
    /// blocks return.
    /// </summary>
    private void Nomoves() {
        if (_showingNomoves) {
            return;
        }
        _showingNomoves = true;
        AllowGesture = false;
        BasePopup p = null;
        // For example, a third popup with no hint found fails the check below, and the game is
        // ended instead.
        _nomoveCount++;
        p = PopupManager.Instance.LoadPopup("nomoves", () => {
            // IsDead stops the delayed callbacks when the page was destroyed while they waited.
            if (IsDead) {
                return;
            }
            if (HintExists || _nomoveCount < 3) {
                Position pos = Position.Create();
                while (pos.col < 11)
                {
                    pos.row = 1;
                    while (pos.row < 12)
                    {
                        NormalBlock r = GetBlock(pos) as NormalBlock;
                        if (r != null && r.Over == null){
                            r.Image.DOFade(0f, 0.2f);
                            r.transform.DOLocalMove(Util.Vec3(Vector3.Lerp(GetLocalPosition(Min), GetLocalPosition(Max), 0.5f), Z_EFFECT), 0.4f);
                        }
                        pos.row++;
                    }
                    pos.col++;
                }
            }
            DOVirtual.DelayedCall(0.5f, () => {
                if (IsDead) {
                    return;
                }
                p.Close(true);
                DOVirtual.DelayedCall(0.2f, () => {
                    if (HintExists || _nomoveCount < 3) {
                        Position pos = Position.Create();
                        while (pos.col < 11)
                        {
                            pos.row = 1;
                            while (pos.row < 12)
                            {
                                NormalBlock r = GetBlock(pos) as NormalBlock;
                                if (r != null && r.Over == null){
                                    // Killing the gather tween first keeps it from competing with
                                    // the return tween.
                                    r.transform.DOKill();
                                    r.Image.DOFade(1f, 0.2f);
                                    r.transform.DOLocalMove(GetLocalPosition(r), 0.5f);
                                }
                                pos.row++;
                            }
                            pos.col++;
                        }
                        DOVirtual.DelayedCall(0.5f, () => {
                            AllowGesture = true;
                            _showingNomoves = false;
                        }).SetTarget(transform);
                        // A found hint resets the failure count and restarts the hint delay.
                        // Otherwise a one-second _nomoveDelay holds off the next hint poll in
                        // Update.
                        _prevPositions.Clear();
                        if (HintExists) {
                            _nomoveCount = 0;
                            ReserveShowHint();
                        } else {
                            _nomoveDelay = 1f;
                        }
                    } else {
                        EventManager.TriggerEvent(EventName.Game_ForcedEndGame);
                    }
                }).SetTarget(transform);
            }).SetTarget(transform);
        }, true);
    }

    /// <summary>
    /// Tests whether swapping the block at p with each neighbour in Position.UpRightList would
    /// match. The swap is done in the grid only: CheckMatch checks both cells, then the swap is
    /// undone, with the match flags updated each way. The first success is stored as the hint and
    /// ends the loop. Both blocks must be able to move, and a wall between the cells rules the pair
    /// out.
    /// </summary>
    private void CheckHint(Position p) {
        Block b = GetBlock(p);
        if (b == null || !b.CanMove()) {
            return;
        }
        int idx;
        for (idx = 0; idx < Position.UpRightList.Length; idx++) {
            Block nearBlock = GetBlock(p + Position.UpRightList[idx]);
            if (nearBlock != null && nearBlock.CanMove()) {
                if (Wall.CanThrough(this, this, p, nearBlock.Position)) {
                    SetBlock(p, nearBlock);
                    SetBlock(p + Position.UpRightList[idx], b);
                    BlockMatcher.ChangeMatchFlags(this, p, p + Position.UpRightList[idx]);
                    MatchInfo info = BlockMatcher.CheckMatch(this, p, true);
                    MatchInfo info2 = BlockMatcher.CheckMatch(this, p + Position.UpRightList[idx], true);
                    // The grid is restored in the same order as the trial: blocks first, then the
                    // match flags swapped back.
                    SetBlock(p, b);
                    SetBlock(p + Position.UpRightList[idx], nearBlock);
                    BlockMatcher.ChangeMatchFlags(this, p + Position.UpRightList[idx], p);
                    if ((info != null && info.IsMatched()) || (info2 != null && info2.IsMatched())) {
                        _hintPosition[0] = p;
                        _hintPosition[1] = p + Position.UpRightList[idx];
                        HintExists = true;
                    }
                    if (info != null) {
                        BlockMatcher.ReleaseMatchInfo(info);
                    }
                    if (info2 != null) {
                        BlockMatcher.ReleaseMatchInfo(info2);
                    }
                    if (HintExists) {
                        break;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Makes 200 attempts to exchange two random children of the block parent. A pair is swapped
    /// only when both are movable NormalBlocks, and only in the grid: transforms stay where they
    /// are until something moves them to GetLocalPosition, as Nomoves does. Picking the same block
    /// twice leaves it in place.
    /// </summary>
    private void Shuffle() {
        for (int i = 0; i < 200; i++){
            int idx1 = Util.Random(0, _blockParent.childCount - 1);
            int idx2 = Util.Random(0, _blockParent.childCount - 1);
            Block b1 = _blockParent.GetChild(idx1).GetComponent<Block>();
            Block b2 = _blockParent.GetChild(idx2).GetComponent<Block>();
            if (!(b1 is NormalBlock) || !(b2 is NormalBlock) || !b1.CanMove() || !b2.CanMove()) {
                continue;
            }
            Position p1 = b1.Position;
            Position p2 = b2.Position;
            SetBlock(p1, b2);
            SetBlock(p2, b1);
        }
    }

    /// <summary>
    /// Searches the board for a swap that would match and stops at the first one. One of four scan
    /// orders, with columns forward or backward and rows up or down, is picked at random. This
    /// makes the first pair found, and so the hint shown, vary between searches. Nothing happens
    /// when a hint already exists.
    /// </summary>
    private void CheckHints() {
        if (HintExists) {
            return;
        }

        BlockMatcher.PrepareMatchFlags(this);

        Position p = Position.Create();

        int rand = Util.Random(0, 3);
        if (rand == 0) {
            while (p.col < 11) {
                p.row = 11;
                while (p.row >= 1) {
                    CheckHint(p);
                    if (HintExists) {
                        break;
                    }
                    p.row--;
                }
                if (HintExists) {
                    break;
                }
                p.col++;
            }
        } else if (rand == 1) {
            while (p.col < 11) {
                p.row = 1;
                while (p.row < 12) {
                    CheckHint(p);
                    if (HintExists) {
                        break;
                    }
                    p.row++;
                }
                if (HintExists) {
                    break;
                }
                p.col++;
            }
        } else if (rand == 2) {
            p.col = 10;
            while (p.col >= 1) {
                p.row = 1;
                while (p.row < 12) {
                    CheckHint(p);
                    if (HintExists) {
                        break;
                    }
                    p.row++;
                }
                if (HintExists) {
                    break;
                }
                p.col--;
            }
        } else {
            p.col = 10;
            while (p.col >= 1) {
                p.row = 11;
                while (p.row >= 1) {
                    CheckHint(p);
                    if (HintExists) {
                        break;
                    }
                    p.row--;
                }
                if (HintExists) {
                    break;
                }
                p.col--;
            }
        }
    }

    /// <summary>
    /// Installs a hint supplied by the caller. The caller's array object itself becomes
    /// _hintPosition, so later writes to its entries, as CheckHint and CheckTurn make, go into that
    /// array.
    /// </summary>
    public void SetHintPosition(Position[] hintPosition) {
        HintExists = true;
        _hintPosition = hintPosition;
    }

    /// <summary>
    /// Outside tutorial mode every cell is allowed. In tutorial mode only the cells of the current
    /// hint are allowed, and none when no hint exists.
    /// </summary>
    private bool IsAllowedPosition(Position p) {
        if (TutorialMode) {
            if (!HintExists) {
                return false;
            }
            bool allow = false;
            for (int i = 0; i < _hintPosition.Length; i++) {
                if (_hintPosition[i] == p) {
                    allow = true;
                    break;
                }
            }
            if (!allow) {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Turns mouse input into selections and swaps. A press with nothing selected selects the
    /// movable block under the pointer. A press with a selection can use a tapped special, swap
    /// with an adjacent block, reselect a distant one, or shake when the target is locked or walled
    /// off. Holding the button and dragging past a threshold swaps the selected block one cell in
    /// the drag direction. An open popup clears the selection and ignores input.
    /// </summary>
    private void CheckGesture() {
        if (!AllowGesture) {
            return;
        }
        if (PopupManager.Instance.GetPopupCount() > 0) {
            Select(null);
            return;
        }
        if (Input.GetMouseButtonDown(0)) {
            if (_selectedBlock == null) {
                // Pointer position in the page's local space; BlockHitTest compares it with block
                // transforms in the same space.
                _selectedPos = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
                Block b = BlockHitTest(_selectedPos);
                if (b != null && b.CanMove()) {
                    // A block whose container is locked empty is busy and cannot be picked.
                    if (GetContainer(b.Position).IsLockedEmpty()) {
                        return;
                    }
                    if (!IsAllowedPosition(b.Position)) {
                        return;
                    }
                    Select(b);
                }
            } else {
                Block b = BlockHitTestByScreenPoint(Input.mousePosition);
                if (b == null || GetContainer(b.Position).IsLockedEmpty()) {
                    if (b != null) {
                        BlockedSwap(_selectedBlock, b.Position);
                    }
                    Select(null);
                    return;
                }
                if (!IsAllowedPosition(b.Position)) {
                    return;
                }
                // Tapping the selected special again uses it in place. Ray guns are left out
                // because they act on a swap partner.
                if (b == _selectedBlock && b is SpecialBlock && b.CanMove() && !(b is RayGunBlock)) {
                    b.OnState(Block.States.Teleport);
                    EventManager.TriggerEvent(EventName.Game_SwapBlock);
                    ((SpecialBlock)b).Use(this);

                    HintExists = false;
                    Select(null);
                } else if (b != _selectedBlock && _selectedBlock.CanMove() && b.CanMove()) {
                    Position diff = _selectedBlock.Position - b.Position;

                    // A Manhattan distance of 1 means the cells share an edge. For example, (3,4)
                    // and (4,4) give |-1| + 0 = 1, while the diagonal (4,5) gives 2 and becomes
                    // the new selection instead.
                    if (Math.Abs(diff.col) + Math.Abs(diff.row) == 1) {
                        // swap
                        if (!Wall.CanThrough(this, this, _selectedBlock.Position, b.Position)) {
                            BlockedSwap(_selectedBlock, b.Position);
                            Select(null);
                            return;
                        }
                        Swap(_selectedBlock.Position, b.Position);
                        Select(null);
                    } else {
                        _selectedPos = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
                        Select(b);
                    }
                }
            }
        } else if (_selectedBlock != null && Input.GetMouseButton(0)) {
            // Drag offset from the press point. Horizontal movement is tested first and needs 0.38
            // of a block width; vertical movement needs 0.32 of a block height. Only one direction
            // is taken. With a block width of 1, a drag of 0.4 to the right targets the next
            // column.
            Vector2 p = transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(Input.mousePosition));
            p -= _selectedPos;
            Position to = _selectedBlock.Position;
            if (p.x > Block.Size.x * 0.38f) {
                to.col++;
            } else if (p.x < -Block.Size.x * 0.38f) {
                to.col--;
            } else if (p.y > Block.Size.y * 0.32f) {
                to.row++;
            } else if (p.y < -Block.Size.y * 0.32f) {
                to.row--;
            }

            if (_selectedBlock.Position == to) {
                return;
            }
            // Dragging off the grid does nothing and keeps the selection.
            if (GetContainer(to) == null) {
                return;
            }
            Block b = GetBlock(to);
            bool canswap = b != null && b.CanMove();
            // Dragging into an empty cell is allowed only when every block in the playable area
            // has exactly the Block state, with no other state flag set.
            if (!canswap && b == null) {
                canswap = true;
                Position pp = Position.Create();
                while (pp.col < 11) {
                    pp.row = 1;
                    while (pp.row < 12) {
                        b = GetBlock(pp);
                        if (b != null && b.State != Block.States.Block) {
                            canswap = false;
                            break;
                        }
                        pp.row++;
                    }
                    if (!canswap) {
                        break;
                    }
                    pp.col++;
                }
            }

            if (!IsAllowedPosition(to)) {
                return;
            }
            // A locked container on either side turns the move into a refused shake and clears the
            // selection.
            if (GetContainer(_selectedBlock.Position).IsLockedEmpty() || GetContainer(to).IsLockedEmpty()) {
                BlockedSwap(_selectedBlock, to);
                Select(null);
                return;
            }
            if (canswap && _selectedBlock.CanMove()) {
                if (!Wall.CanThrough(this, this, _selectedBlock.Position, to)) {
                    BlockedSwap(_selectedBlock, to);
                    Select(null);
                    return;
                }
                Swap(_selectedBlock.Position, to);
            } else {
                BlockedSwap(_selectedBlock, to);
            }

            Select(null);
        }

    }

    /// <summary>
    /// Shows a refused move by shaking the block for 0.3 seconds along the axis of the attempted
    /// move only. Afterwards it restores the local position saved before the shake. AnimatingCount
    /// is set for the duration of the shake.
    /// </summary>
    private void BlockedSwap(Block b, Position to) {
        Position p = b.Position - to;
        b.OnState(Block.States.AnimatingCount);
        Vector3 bp = b.transform.localPosition;
        b.transform.DOShakePosition(0.3f, new Vector3(p.col != 0 ? Z_EFFECT : 0f, p.row != 0 ? Z_EFFECT : 0f, 0f), 10, 0f, false, true).OnComplete(() => {
            b.transform.localPosition = bp;
            b.OffState(Block.States.AnimatingCount);
        });
    }

    /// <summary>
    /// Selects b, or clears the selection when b is null. The marker is placed 0.03 below the
    /// block, at effect depth. Every call restarts the hint delay. The marker is dereferenced
    /// directly, so this needs OnStartedMover to have run.
    /// </summary>
    public void Select(Block b) {
        _selectedBlock = b;
        if (b != null) {
            _selectRender0.gameObject.SetActive(true);
            Vector3 p = b.transform.localPosition;
            p.y -= 0.03f;
            p.z = Z_EFFECT;
            _selectRender0.transform.localPosition = p;
        } else {
            _selectRender0.gameObject.SetActive(false);
        }
        ReserveShowHint();
    }

    public static Vector2 StartPosition {
        get {
            return _startPosition;
        }
    }

    public Block[,] Blocks {
        get {
            return _blocks;
        }
    }

    public BlockContainer[,] Containers {
        get {
            return _containers;
        }
    }

    public List<BlockMaker> BlockMakers {
        get {
            return _blockMakers;
        }
    }

    private void AddAvailableColor(NormalBlock.ColorType color) {
        if (ColorList.IndexOf(color) > -1) {
            return;
        }
        ColorList.Add(color);
    }

    /// <summary>
    /// Scratch fields for SideAttack and SpecialAllSideAttack. Because they are static, every page
    /// shares them.
    /// </summary>
    private static Position _SideAttackPosition;
    private static Block _SideAttackBlock;

    private static Position _SpecialAllSideAttackPosition;
    private static Block _SpecialAllSideAttackBlock;

    /// <summary>
    /// Centres a grid of 10 columns by 11 rows on the page origin and stores the centre of cell
    /// (1,1). With a block width of 1, the grid is 1.01 * 10 - 0.01 = 10.09 wide, so column 1 sits
    /// at -5.045 + 0.5 = -4.545 and column 10 at -4.545 + 9.09 = 4.545.
    /// </summary>
    static Page() {
        _startPosition.x = -((Block.Size.x + BLOCK_MARGIN) * 10 - BLOCK_MARGIN) * 0.5f + Block.Size.x * 0.5f;
        _startPosition.y = -((Block.Size.y + BLOCK_MARGIN) * 11 - BLOCK_MARGIN) * 0.5f + Block.Size.y * 0.5f;
    }

    /// <summary>
    /// All pages of the level, as passed to SetConfig.
    /// </summary>
    private List<Page> _pages;
    private Config.Page _pageConfig;
    public int PageIdx;
    public bool ActivePage = false;
    public bool GoalCompleted = false;
    private bool _endedGame = false;
    public bool _subMode = false;
    public Board PageBoard;

    public bool ContinuousPage;

    public List<Page> Pages {
        get {
            return _pages;
        }
    }

    public bool EndedGame {
        get {
            return _endedGame;
        }
        set {
            _endedGame = value;
            if (_endedGame && IsStarted) {
                // After the game ends, drops slow to 0.2 time scale on time-attack levels. A
                // snapshot of block ids is taken to detect when the board stops changing. A page
                // that never started (a later page not reached) has neither.
                _blockDropper.TimeScale = Session.IsTimeAttackLevel() ? 0.2f : 1f;
                SetBlockIds();
            }
        }
    }
    /// <summary>
    /// Stops this page's block makers once its goal is met. On continuous-page levels they stop
    /// only if the whole game has ended; otherwise they are told to keep making blocks.
    /// </summary>
    public void OnGoalCompleted() {
        bool isEnded = true;
        if (GameManager.LevelConfig.continuousPage) {
            isEnded = GameManager.EndedGame;
        }
        SetEndedBlockMakers(isEnded);
    }
    public void SetEndedBlockMakers(bool ended) {
        for (int i = 0; i < _blockMakers.Count; i++){
            _blockMakers[i].EndedGame = ended;
        }
    }
    /// <summary>
    /// A page in sub mode hides its block parent and its board.
    /// </summary>
    public bool SubMode {
        get {
            return _subMode;
        }
        set {
            _subMode = value;
            if (_blockParent != null) {
                _blockParent.gameObject.SetActive(!value);
            }
            PageBoard.gameObject.SetActive(!value);
        }
    }


    // for tutorial
    private bool _tutorialMode = false;
    /// <summary>
    /// Leaving tutorial mode clears the hint. The flag is written first so the HintExists setter
    /// accepts the false.
    /// </summary>
    public bool TutorialMode {
        get {
            return _tutorialMode;
        }
        set {
            _tutorialMode = value;
            if (!_tutorialMode) {
                HintExists = false;
            }
        }
    }

    private Config.Goal _goal;
    public Position Min;
    public Position Max;
    public Position Size;

    private Transform _blockParent;
    private Transform _lowerBlockParent;
    private Transform _layerBlockParent;
    private JellrotManager _jellrotManager;
    private StardustManager _stardustManager;
    private BlockDropper _blockDropper;

    public bool SoltelioMode = false;
    private int _pageAnimating = 0;
    private float _checkTurnTimer;
    private int _waitCount;
    private float _checkLockContainerTimer = 0f;
    private List<UnityAction> _waitTurnCbs = new List<UnityAction>();
    private List<UnityAction> _waitUnlockContainerCbs = new List<UnityAction>();

    private int _allowGesture = 0;

    private int combo;

    private float _showGuideDelay = 0.01f;
    private CryptLong defaultScore = new CryptLong(10);

    public Config.Page PageConfig {
        get {
            return _pageConfig;
        }
    }

    public Config.Goal Goal {
        get {
            return _goal;
        }
    }

    public Transform BlockParent {
        get {
            return _blockParent;
        }
    }

    public JellrotManager JellrotManager {
        get {
            return _jellrotManager;
        }
    }

    public StardustManager StardustManager {
        get {
            return _stardustManager;
        }
    }

    /// <summary>
    /// A counter rather than a flag: each false adds one and each true removes one, so input
    /// returns only when every caller that disabled it has re-enabled it. For example, two falses
    /// and one true leave the count at 1, with gestures still off. Disabling also clears the
    /// selection, and every set broadcasts the resulting state.
    /// </summary>
    public bool AllowGesture {
        get {
            return _allowGesture == 0;
        }
        set {
            if (value && _allowGesture > 0) {
                _allowGesture--;
            } else if (!value) {
                _allowGesture++;
            }

            if (!value) {
                Select(null);
            }
            EventManager.TriggerEvent(EventName.Game_ChangedAllowGesture, AllowGesture);
        }
    }

    /// <summary>
    /// Finds the child transforms and managers, subscribes to the swap, page-start and moves-block
    /// events, and creates the dropper before setting up the selection marker. Init runs here only
    /// if SetConfig has already supplied a config; otherwise SetConfig runs it once the page has
    /// started.
    /// </summary>
    protected override void Started() {
        base.Started();

        _blockParent = transform.Find("blocks");
        _lowerBlockParent = _blockParent.Find("lowers");
        _layerBlockParent = _blockParent.Find("layers");
        _jellrotManager = TransformUtil.FindComponent<JellrotManager>(_blockParent, "jellrots");
        _stardustManager = TransformUtil.FindComponent<StardustManager>(_blockParent, "stardusts");

        EventManager.AddListener(EventName.Game_SwapBlock, OnSwapBlock, this);
        EventManager.AddListener(EventName.Game_StartPage, OnStartPage, this);
        EventManager.AddListener(EventName.Game_AppliedMovesBlock, OnAppliedMovesBlock, this);

        _blockDropper = new BlockDropper(this);

        OnStartedMover();

        if (_pageConfig != null) {
            Init();
        }
    }

    /// <summary>
    /// Cleans up every container the grid walk reaches (columns below 12, rows 0 to 12), then drops
    /// all references. The dropper exists only after Started, which is why its Clear call is
    /// guarded by IsStarted.
    /// </summary>
    protected override void OnDestroy() {
        base.OnDestroy();

        Position p;

        p = new Position();
        while (p.col < 12) {
            p.row = 0;
            while (p.row < 13) {
                BlockContainer bc = GetContainer(p);
                if (bc != null) {
                    bc.Cleanup();
                }
                p.row++;
            }
            p.col++;
        }

        _containers = null;
        _blocks = null;
        _blockMakers = null;
        _pages = null;
        _waitTurnCbs = null;
        _blockParent = null;
        _lowerBlockParent = null;
        _layerBlockParent = null;
        _jellrotManager = null;
        _stardustManager = null;

        ClearBlockMover();

        if (IsStarted) _blockDropper.Clear();
        _blockDropper = null;
        GameManager = null;
    }

    /// <summary>
    /// Binds the page to its config, index and sibling pages. The page keeps a clone of the
    /// config's goal with events enabled. If the page has already started, the board is built at
    /// once.
    /// </summary>
    public void SetConfig(Config.Page pageConfig, int pageIdx, List<Page> pages, bool continuousPage) {
        ContinuousPage = continuousPage;
        ActivePage = false;
        PageIdx = pageIdx;

        _pages = pages;
        _pageConfig = pageConfig;

        SoltelioMode = pageConfig.soltelioMode;

        // create new goals for game
        _goal = _pageConfig.goal.Clone();
        _goal.eventEnabled = true;

        if (IsStarted) {
            Init();
        }
    }

    /// <summary>
    /// The playable area: columns 1 to 10 and rows 1 to 11.
    /// </summary>
    public static bool IsInBoard(Position p) {
        return p.col >= 1 && p.col < 11 && p.row >= 1 && p.row < 12;
    }

    public static bool IsInBoard(int col, int row) {
        return col >= 1 && col < 11 && row >= 1 && row < 12;
    }

    public Block GetBlock(int col, int row) {
        return _blocks[col, row];
    }

    public Block GetBlock(Position p) {
        return _blocks[p.col, p.row];
    }

    public void SetBlock(Position p, Block b) {
        // The covers over a block stay on its cell.
        for (Block o = b; o != null; o = o.Over) {
            o.Position = p;
        }
        _blocks[p.col, p.row] = b;
    }

    /// <summary>
    /// Returns null outside the array and for column 0; row 0 is still looked up.
    /// </summary>
    public BlockContainer GetContainer(Position p) {
        if (p.col < 1 || p.col >= _containers.GetLength(0) || p.row < 0 || p.row >= _containers.GetLength(1)) {
            return null;
        }
        return _containers[p.col, p.row];
    }

    /// <summary>
    /// Containers with no link to another cell (Link.col of -1) are tagged with this page's index.
    /// </summary>
    public void SetContainer(Position p, BlockContainer b) {
        if (b.Link.col == -1) {
            b.LinkPageIdx = PageIdx;
        }

        _containers[p.col, p.row] = b;
    }

    /// <summary>
    /// Applies the match centred on center, if there is one, and returns the MatchInfo to the pool
    /// in every case.
    /// </summary>
    public void TryMatch(Position center) {
        MatchInfo info = BlockMatcher.CheckMatch(this, center, false);
        if (info.IsMatched()) {
            OnMatched(info);
        }
        BlockMatcher.ReleaseMatchInfo(info);
    }

    /// <summary>
    /// A cell can take a block only if it has no block and its container exists and is not locked
    /// empty. A cell without a container counts as not empty.
    /// </summary>
    public bool IsEmpty(Position p) {
        if (GetBlock(p) != null) {
            return false;
        }
        BlockContainer c = GetContainer(p);
        if (c != null) {
            return !c.IsLockedEmpty();
        }
        return false;
    }

    public Vector3 GetLocalPosition(Block b) {
        return GetLocalPosition(b.Position, b.FixedZ);
    }

    /// <summary>
    /// Centre of a cell in page space. Z grows slightly with row and column; for cell (2,3) at base
    /// z 0, the depth is 3 * 0.0001 + 2 * 0.00001 = 0.00032.
    /// </summary>
    public static Vector3 GetLocalPosition(Position p, float z = 0f) {
        return new Vector3() {
            x = _startPosition.x + (Block.Size.x + BLOCK_MARGIN) * (p.col - 1),
            y = _startPosition.y + (Block.Size.y + BLOCK_MARGIN) * (p.row - 1),
            z = z + p.row * 0.0001f + p.col * 0.00001f
        };
    }

    /// <summary>
    /// Creates a block from a generation entry. Properties needed before Start are applied now and
    /// the rest once the block has started. Handle obstacles are attached to the pipe of their
    /// group id and added to its handle list.
    /// </summary>
    public Block MakeBlock(Config.GenItem config) {
        Block ret = MakeBlock(config.id);

        if (ret is Gemstone) {
            ((Gemstone)ret).ColorList = ColorList;
        }
        ret.ApplyPropertiesBeforeStart(config.properties);
        ret.OnStarted(() => {
            ret.ApplyProperties(config.properties);
        });
        if (ret is HandleObstacle) {
            HandleObstacle h = (HandleObstacle)ret;
            h.Pipe = _handlePipes[h.GroupId];
            _handlePipes[h.GroupId].Handles.Add(h);
        }

        return ret;
    }

    /// <summary>
    /// Takes a block of the given type from the pool under the block parent and counts it toward
    /// its goal id. Gemstones hold the same ColorList object as the page, so later changes to the
    /// list reach them.
    /// </summary>
    public Block MakeBlock(string id) {
        Block b = BlockPool.Instance.GetItem<Block>(id, _blockParent);
        if (b is Gemstone) {
            ((Gemstone)b).ColorList = ColorList;
        }
        BlockCounter.AddBlockCountByGoalID(b.GetGoalId(), 1);
        return b;
    }

    /// <summary>
    /// A block being removed cannot stay selected.
    /// </summary>
    public void OnRemovedBlock(Block b) {
        if (b == _selectedBlock) {
            Select(null);
        }
    }

    /// <summary>
    /// Turns one random uncovered, matchable normal block into the given block. An effect flies for
    /// 1.2 seconds from 'from', given in world space, then the block is removed and replaced in
    /// place with its covers reattached. _pageAnimating stays raised during the flight and for 0.7
    /// seconds after, so turn checks wait. Nothing happens when no block qualifies.
    /// </summary>
    private void SpreadBlock(Vector3 from, Config.GenItem block) {
        List<BlockContainer> cs = new List<BlockContainer>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                b = GetBlock(p);
                if (b != null && (b is NormalBlock) && b.IsMatchableBlock && b.Over == null) {
                    cs.Add(GetContainer(p));
                }
                p.row++;
            }
            p.col++;
        }
        if (cs.Count == 0) {
            return;
        }
        p = cs[Util.Random(0, cs.Count - 1)].Position;
        b= GetBlock(p);
        cs = null;
        
        from = Util.Vec3(transform.InverseTransformPoint(from), Z_EFFECT);
        Vector3 to = GetLocalPosition(p, Z_EFFECT);
        
        if (b != null) {
            b.OnState(Block.States.Progress);
        }
        
        _pageAnimating++;
        EffectPool.Instance.GetItemAsync<Transform>("bulb_tail", (e) => {
            Vector3[] v3s = new Vector3[2];

            float dist = Vector3.Distance(from, to);
            float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(
                    new Vector2(from.x, from.y),
                    new Vector2(to.x, to.y)
            ));

            
            // The path's middle point lies half way along the line, turned 20 degrees to a
            // randomly chosen side, so the Catmull-Rom path bows left or right.
            float rI = Util.Random(0, 1) == 0 ? 1 : -1;
            v3s[0] = from + TransformUtil.RotatePointAroundPivot(new Vector3(dist * 0.5f, 0f), Vector3.zero, angle + 20 * rI);
            v3s[1] = to;
            e.transform.DOLocalPath(v3s, 1.2f, PathType.CatmullRom, PathMode.TopDown2D)
                .SetEase(Ease.InCubic).OnComplete(() => {
                if (b != null) {
                    Transform e2 = EffectPool.Instance.GetItem<Transform>("item_change", to, transform);
                    DOVirtual.DelayedCall(0.7f, () => {
                        _pageAnimating--;
                        EffectPool.Instance.ReleaseItem(e2);
                    }).SetTarget(transform);
                    // Covers are detached before RemoveSelf and passed to ReplaceBlock with their
                    // CreatedTime. ReplaceBlock reattaches them only if they are still the same
                    // live blocks.
                    Block over = b.Over;
                    Block under = b.Under;
                    b.Over = null;
                    b.Under = null;
                    p = b.Position;
                    b.RemoveSelf(this, true);
                    ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0: under.CreatedTime, p, block, false);
                } else {
                    _pageAnimating--;
                }
                EffectPool.Instance.ReleaseItem(e);
            });
        }, from, transform);
        
    }

    public void SpreadBlocks(Vector3 from, Config.GenItem block, int count) {
        for (int i = 0; i < count; i++) {
            SpreadBlock(from, block);
        }
    }

    /// <summary>
    /// Starts a turn on the active page: the jellrot manager and every block receive OnStartedTurn,
    /// the combo resets, and OnNextTurn is queued to run once the board settles.
    /// </summary>
    private void OnSwapBlock(object ep) {
        if (!ActivePage) {
            return;
        }
        if (_jellrotManager.Count > 0) {
            _jellrotManager.OnStartedTurn(this);
        }

        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                Block b = GetBlock(p);
                if (b != null) {
                    b.OnStartedTurn(this);
                }
                p.row++;
            }
            p.col++;
        }

        combo = 0;

        WaitTurn(OnNextTurn);
    }

    /// <summary>
    /// Ends the turn in the same order the turn was started: jellrots first, then each block in the
    /// playable area.
    /// </summary>
    private void OnNextTurn() {
        if (_jellrotManager.Count > 0) {
            _jellrotManager.OnEndedTurn(this);
        }

        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                Block b = GetBlock(p);
                if (b != null) {
                    b.OnEndedTurn(this);
                }
                p.row++;
            }
            p.col++;
        }
    }

    /// <summary>
    /// Matching and gestures run only on the active page outside the no-moves sequence, while
    /// dropping and block making run on every started page.
    /// </summary>
    private void Update() {
        if (!_inited || _released || Paused || GameManager == null || !GameManager.StartedGame) {
            return;
        }
        _blockDropper.DropBlocks();
        MakeBlocks();
        if (ActivePage && !_showingNomoves) {
            if (_matchTimer >= 0.15f) {
                TryMatchAll();
                _matchTimer = 0f;
            }
            _matchTimer += Time.deltaTime;
            CheckGesture();
        }

        if (_nomoveDelay > 0f) {
            _nomoveDelay -= Time.deltaTime;
        }

        // The flow guide first plays 0.01 seconds after the page becomes active, then repeats
        // every 10 seconds until the game ends.
        if (ActivePage && !EndedGame && _showGuideDelay > 0f) {
            _showGuideDelay -= Time.deltaTime;
            if (_showGuideDelay <= 0f) {
                ShowFlowGuide();
                _showGuideDelay = 10f;
            }
        }

        // The hint appears when its delay runs out; ShowHint then checks that a hint exists.
        if (ActivePage && !EndedGame && _showHintDelay > 0f) {
            _showHintDelay -= Time.deltaTime;
            if (_showHintDelay <= 0f) {
                ShowHint();
            }
        }

        // The turn check is polled every 0.1 seconds while callbacks are waiting, or while the
        // active page has no hint and nothing holds the search back, so a missing hint gets looked
        // for.
        if (_waitTurnCbs.Count > 0 || (!HintExists && ActivePage && !_showingNomoves && !EndedGame && _nomoveDelay <= 0f)) {
            _checkTurnTimer += Time.deltaTime;
            if (_checkTurnTimer > Z_EFFECT) {
                CheckTurn();
            }
        }

        // Unlock callbacks wait until no turn callbacks remain and are polled every 0.07 seconds.
        if (_waitTurnCbs.Count == 0 && _waitUnlockContainerCbs.Count > 0) {
            _checkLockContainerTimer += Time.deltaTime;
            if (_checkLockContainerTimer > 0.07f) {
                CheckUnlockContainers();
            }
        }
    }

    /// <summary>
    /// Runs the callbacks queued by WaitUnlockContainer once no effect is animating and no
    /// container in the playable area is locked empty. The list is copied and cleared before the
    /// callbacks run, so any they queue wait for a later check.
    /// </summary>
    private void CheckUnlockContainers() {
        _checkLockContainerTimer = 0f;

        if (_pageAnimating > 0) {
            return;
        }

        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                BlockContainer c = GetContainer(p);
                if (c == null) {
                    p.row++;
                    continue;
                }
                if (c.IsLockedEmpty()) {
                    return;
                }
                p.row++;
            }
            p.col++;
        }
        UnityAction[] cbs = _waitUnlockContainerCbs.ToArray();
        _waitUnlockContainerCbs.Clear();
        for (int i = 0; i < cbs.Length; i++) {
            cbs[i]();
        }
    }

    /// <summary>
    /// Reports whether any cell already forms a match, returning each MatchInfo to the pool.
    /// CheckTurn uses it to reject shuffles that would match on their own.
    /// </summary>
    private bool IsExistsMatched() {
        BlockMatcher.PrepareMatchFlags(this);

        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                MatchInfo info = BlockMatcher.CheckMatch(this, p, false);
                if (info.IsMatched()) {
                    BlockMatcher.ReleaseMatchInfo(info);
                    return true;
                }
                BlockMatcher.ReleaseMatchInfo(info);
                p.row++;
            }
            p.col++;
        }
        return false;
    }

    /// <summary>
    /// Takes a new snapshot only after the game has ended, and only when more than 0.1 seconds have
    /// passed since the previous call, but always moves the timestamp. _CheckTurn measures its
    /// 15-second quiet window from that timestamp, so any call restarts the window.
    /// </summary>
    public void SetBlockIds() {
        Position p = Position.Create();
        if (EndedGame && Time.time - _blockIdSetTime > Z_EFFECT) {
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    Block b = GetBlock(p);
                    if (b == null) {
                        _blockIds[p.col, p.row] = null;
                    } else {
                        _blockIds[p.col, p.row] = b.TypeID;
                    }
                    p.row++;
                }
                p.col++;
            }
        }
        _blockIdSetTime = Time.time;
    }

    /// <summary>
    /// Tells whether the board has settled. After the game ends and 15 seconds have passed since
    /// the last SetBlockIds, the board counts as settled if every cell still holds the snapshot's
    /// type; any difference takes a new snapshot and returns false. Otherwise the board is settled
    /// when no container is locked empty and every top block is in exactly the Block state.
    /// </summary>
    private bool _CheckTurn() {
        Position p = Position.Create();
        if (EndedGame && Time.time - _blockIdSetTime > 15f) {
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                     
                    Block b = GetBlock(p);
                    if ((b != null && b.TypeID != _blockIds[p.col, p.row]) || 
                        (b == null && !string.IsNullOrEmpty(_blockIds[p.col, p.row]))) {
                        SetBlockIds();
                        return false;
                    }

                    p.row++;
                }
                p.col++;
            }
            return true;
        }

        p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                BlockContainer c = GetContainer(p);

                if (c == null) {
                    p.row++;
                    continue;
                }
                if (c.IsLockedEmpty()) {
                    return false;
                }

                Block b = GetBlock(p);
                if (b != null && b.TopBlock.State != Block.States.Block) {
                    return false;
                }
                p.row++;
            }
            p.col++;
        }
        return true;
    }

    /// <summary>
    /// Runs the queued turn callbacks once _CheckTurn has passed on two polls in a row with no
    /// effect animating; the first passing poll only counts. After each callback the board is
    /// checked again. If it has become unsettled, the remaining callbacks are queued again, in
    /// order, for a later poll. Then, on the active page with no hint, no popup and moves left, it
    /// searches for a hint.
    /// </summary>
    private void CheckTurn() {
        _checkTurnTimer = 0f;
        if (_pageAnimating > 0 || !_CheckTurn()) {
            return;
        }

        if (_waitCount < 1) {
            _waitCount++;
            return;
        }

        _waitCount = 0;
        
        UnityAction[] cbs = _waitTurnCbs.ToArray();
        _waitTurnCbs.Clear();
        
        for (int i = 0; i < cbs.Length; i++) {
            cbs[i]();
            if (i + 1 < cbs.Length) {
                if (!_CheckTurn()) {
                    _waitCount = 0;
                    UnityAction[] exceptedCbs = new UnityAction[cbs.Length - i - 1];
                    Array.Copy(cbs, i + 1, exceptedCbs, 0, exceptedCbs.Length);
                    _waitTurnCbs.AddRange(exceptedCbs);
                    return;
                }
            }
        }
        // The search order is: a swap that makes a match, then a ray gun next to a movable normal
        // or special block, then any movable special on its own. If none of these exists, the
        // board is shuffled and the no-moves popup is shown.
        if (ActivePage && !HintExists && !EndedGame && !_showingNomoves && PopupManager.Instance.GetPopupCount() == 0 && _CheckTurn()) {
            if (GameManager.Moves == 0) {
                return;
            }
            CheckHints();
            if (!HintExists) {
                Position p = Position.Create();
                Block b;
                bool found = false;
                while (p.col < 11)
                {
                    p.row = 11;
                    while (p.row >= 1)
                    {
                        b = GetBlock(p);
                        if (b is RayGunBlock && b.CanMove() && !b.IsHiddenBlock()) {
                            for (int i = 0; i < Position.Near.Length; i++) {
                                b = GetBlock(p + Position.Near[i]);
                                if (b is NormalBlock || b is SpecialBlock) {
                                    if (b.CanMove()) {
                                        if (Wall.CanThrough(this, this, p, b.Position)) {
                                            HintExists = true;
                                            _hintPosition[0] = p;
                                            _hintPosition[1] = p + Position.Near[i];
                                            found = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        } else if (b is SpecialBlock && b.CanMove() && !b.IsHiddenBlock()) {
                            HintExists = true;
                            _hintPosition[0] = p;
                            // A second column of -1 makes ShowHint mark this cell alone.
                            _hintPosition[1].Reset(-1, -1);
                            found = true;
                            break;
                        }
                        if (found) {
                            break;
                        }
                        p.row--;
                    }
                    if (found) {
                        break;
                    }
                    p.col++;
                }
                if (found) {
                    return;
                }

                _nomoveDelay = 0f;

                _prevPositions.Clear();
                p = Position.Create();
                while (p.col < 11)
                {
                    p.row = 1;
                    while (p.row < 12)
                    {
                        b = GetBlock(p);
                        if (b is NormalBlock && b.CanMove()) {
                            _prevPositions.Add(b, b.Position);
                        }
                        p.row++;
                    }
                    p.col++;
                }
                // Up to 80 shuffles are tried. The first 40 are rejected whenever the board
                // already contains a match; after that, only a hint is required. Nomoves runs
                // whether or not a hint was found.
                for (int i = 0; i < 80; i++) {
                    Shuffle();
                    if (i < 40 && IsExistsMatched()) {
                        continue;
                    }
                    HintExists = false;
                    CheckHints();
                    if (HintExists) {
                        break;
                    }
                }
                Nomoves();
            }
        }
    }

    private void MakeBlocks() {
        for (int i = 0; i < _blockMakers.Count; i++) {
            _blockMakers[i].Make(this);
        }
    }

    /// <summary>
    /// Checks every playable cell for a match using freshly prepared match flags. On turn levels
    /// before the game ends, any block in ObstacleProgress or MergeSpecial postpones the whole pass
    /// to a later tick.
    /// </summary>
    private void TryMatchAll() {
        Position p;
        if (!EndedGame && Session.Instance.levelType == Session.LevelType.Turn) {
            p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    Block b = GetBlock(p);
                    if (b != null) {
                        if (b.IsOnState(Block.States.ObstacleProgress) || b.IsOnState(Block.States.MergeSpecial)) {
                            return;
                        }
                    }
                    p.row++;
                }
                p.col++;
            }
        }

        BlockMatcher.PrepareMatchFlags(this);

        p = Position.Create();
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                TryMatch(p);
                p.row++;
            }
            p.col++;
        }
    }

    /// <summary>
    /// Wraps typeid in a one-off generation entry and passes it to the overload below.
    /// </summary>
    public void ReplaceBlock(Block over, int overCreatedTime, Block under, int underCreatedTime, Position p, string typeid, bool IsUserMade = false) {
        Config.GenItem c = new Config.GenItem();
        c.id = typeid;
        ReplaceBlock(over, overCreatedTime, under, underCreatedTime, p, c, IsUserMade);
    }

    /// <summary>
    /// Places a new block made from config at p and keeps the container locked empty until the
    /// block's intro animation ends. The old block is removed here only when a cover is passed and
    /// the old block is in Block state. After the animation, the cover and base are relinked only
    /// if they are still alive with the captured CreatedTime. The block then enters Block state,
    /// specials receive the current move count, and the hint is cleared because the board changed.
    /// </summary>
    public void ReplaceBlock(Block over, int overCreatedTime, Block under, int underCreatedTime, Position p, Config.GenItem config, bool IsUserMade) {
        BlockContainer c = GetContainer(p);
        c.LockEmpty();
        Block b = GetBlock(p);
        if (over != null && b.IsOnState(Block.States.Block)) {
            b.RemoveSelf(this, true, false, false, true);
        }
        b = MakeBlock(config);
        InitBlock(b, p);
        b.OnStarted(() => {
            b.PlayInitAni(() => {
                EventManager.TriggerEvent(EventName.Game_AddedBlock, b);

                if (over != null && over.State != Block.States.None && over.CreatedTime == overCreatedTime) {
                    b.Over = over;
                    over.Under = b;
                }
                if (under != null && under.State != Block.States.None && under.CreatedTime == underCreatedTime) {
                    b.Under = under;
                    under.Over = b;
                }

                b.OnState(Block.States.Block);

                c.UnlockEmpty();

                SpecialBlock sb = b as SpecialBlock;
                if (sb != null) {
                    sb.MadeByUser(GameManager.Moves);
                }

                HintExists = false;
            });
        });
    }

    /// <summary>
    /// Applies a match. Every matched block is attacked along with its container and neighbours,
    /// and stardust spreads if any matched cell carries some. For a match type above plain Matched,
    /// a special block is built at the centre after the blocks slide together. Blocks of
    /// raygunTypeId are spared from the attacks and only flagged AnimatingCount; in that case the
    /// special is reserved on the centre block instead of being created.
    /// </summary>
    private void OnMatched(MatchInfo info, string raygunTypeId = null) {
        _matchCount++;

        // score board event
        if (Session.IsWeeklyTourMode()) {
            Vector3 p = GetLocalPosition(info.center);
            // The score popup sits 0.4 block widths right of the match centre, except in column
            // 10.
            if (info.center.col != 10) {
                p.x += Block.Size.x * 0.4f;
            }
            p = transform.TransformPoint (p);
            Game_GetScore eventinfo = new Game_GetScore();
            eventinfo.color = info.color;
            // Score is defaultScore (10) per matched block; a four-block match gives 40.
            eventinfo.score = (int)(defaultScore.Get () * info.matched.Count);
            eventinfo.position = p;
            EventManager.TriggerEvent(EventName.Game_GetScore, eventinfo);
        }

        Block b;
        bool stardustCheckMode = Goal.HasGoal("stardust");
        bool stardustSpreaded = false;

        Block[] matchedBlock = new Block[info.matched.Count];
        float[] blockCreatedTime = new float[info.matched.Count];

        for (int i = 0; i < info.matched.Count; i++) {
            b = GetBlock(info.matched[i]);
            matchedBlock[i] = b;
            // CreatedTime is recorded so the delayed callback can tell whether a pooled block was
            // reused in the meantime.
            blockCreatedTime[i] = b.CreatedTime;

            if (info.type > MatchInfo.Type.Matched) {
                b.OnState(Block.States.WillReplace);
            }
            if (raygunTypeId != b.TypeID) {
                AttackContainer(info.matched[i], Time.frameCount, 0);
                SideAttack(info.matched[i], Time.frameCount, b.TypeID);
                b.OnAttacked(this, Time.frameCount, 0);

                if (stardustCheckMode && !stardustSpreaded && _stardustManager.IsExists(info.matched[i])) {
                    stardustSpreaded = true;
                }
            } else {
                b.OnState(Block.States.AnimatingCount);
            }
        }

        // Once any matched cell held stardust, stardust spreads to every matched cell that accepts
        // it.
        if (stardustSpreaded) {
            for (int i = 0; i < info.matched.Count; i++) {
                if (_stardustManager.CanSpreadStardust(this, info.matched[i], false)) {
                    _stardustManager.Spread(this, info.matched[i]);
                }
            }
        }

        if (info.type > MatchInfo.Type.Matched) {
            MatchInfo newInfo = BlockMatcher.GetMatchInfo();
            newInfo.Copy(info);
            b = GetBlock(newInfo.center);
            // The special must land on an uncovered normal block. If the centre is not one, the
            // matched cell with the smallest distance value that qualifies becomes the centre.
            if (!(b is NormalBlock) || b.Over != null) {
                int[] distance = new int[newInfo.matched.Count];
                for (int i = 0; i < newInfo.matched.Count; i++) {
                    distance[i] = Math.Abs(newInfo.center.col - newInfo.matched[i].col);
                    distance[i] = Math.Abs(newInfo.center.row - newInfo.matched[i].row);
                }
                int minDist = 999;
                int minTargetIdx = -1;
                for (int i = 0; i < newInfo.matched.Count; i++) {
                    if (newInfo.center == newInfo.matched[i]) {
                        continue;
                    }
                    b = GetBlock(newInfo.matched[i]);
                    if (b is NormalBlock && b.Over == null && distance[i] < minDist) {
                        minDist = distance[i];
                        minTargetIdx = i;
                    }
                }
                if (minTargetIdx > -1) {
                    newInfo.center = newInfo.matched[minTargetIdx];
                    b = GetBlock(newInfo.center);
                }
            }

            if (raygunTypeId != null) {
                if (b != null && b is NormalBlock && b.Over == null) {
                    ((NormalBlock)b).ReservedItem = newInfo.SpecialBlockID();
                }

                for (int i = 0; i < matchedBlock.Length; i++) {
                    matchedBlock[i].OffState(Block.States.WillReplace);
                }
                BlockMatcher.ReleaseMatchInfo(newInfo);
                return;
            }

            // The centre's covers are lifted off now and passed to ReplaceBlock, which puts them
            // back on the new special.
            Block over = b.Over;
            Block under = b.Under;
            b.Over = null;
            b.Under = null;

            // The matched containers stay locked empty for the 0.3-second merge, so IsEmpty
            // reports them as busy.
            for (int i = 0; i < newInfo.matched.Count; i++) {
                GetContainer(newInfo.matched[i]).LockEmpty();
            }

            TweenCallback cb = () => {
                for (int i = 0; i < matchedBlock.Length; i++) {
                    // Only blocks still in Block state with the same CreatedTime lose WillReplace;
                    // a block removed and reused in the meantime is left alone.
                    if (matchedBlock[i].IsOnState(Block.States.WillReplace | Block.States.Block) && matchedBlock[i].CreatedTime == blockCreatedTime[i]) {
                        matchedBlock[i].OffState(Block.States.WillReplace);
                    }
                    GetContainer(newInfo.matched[i]).UnlockEmpty();
                }
                ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0 : under.CreatedTime, newInfo.center, newInfo.SpecialBlockID(), true);

                BlockMatcher.ReleaseMatchInfo(newInfo);
            };

            // Blocks slide toward the centre only when the centre has no cover, and fixed or
            // covered blocks stay where they are.
            if (over == null) {
                Vector3 targetPosition = GetBlock(newInfo.center).transform.localPosition;
                for (int i = 0; i < newInfo.matched.Count; i++) {
                    b = GetBlock(newInfo.matched[i]);

                    if (!b.IsFixed() && b.Over == null) {
                        b.transform.DOLocalMove(targetPosition, 0.3f)
                            .SetEase(Ease.OutQuad);
                    }
                }
            }
            DOVirtual.DelayedCall(0.3f, cb).SetTarget(transform);
        }

    }

    /// <summary>
    /// Hits the neighbours of p, one for each offset in Position.Near, that are on the board, not
    /// behind a wall and attackable. Only a normal or special top block at p deals side attacks.
    /// The 'with' argument carries the type that caused the attack.
    /// </summary>
    public void SideAttack(Position p, int attackTime, string with = null) {
        Block b = GetBlock(p);
        if (!CanSideAttack(b)) {
            return;
        }
        for (int i = 0; i < Position.Near.Length; i++) {
            _SideAttackPosition = p + Position.Near[i];
            if (!IsInBoard(_SideAttackPosition) || !Wall.CanThrough(this, this, p, _SideAttackPosition)) {
                continue;
            }

            _SideAttackBlock = GetBlock(_SideAttackPosition);
            if (_SideAttackBlock != null && _SideAttackBlock.CanAttack()) {
                _SideAttackBlock.OnSideAttacked(this, attackTime, with);
            }
        }
    }

    /// <summary>
    /// Same neighbour walk as SideAttack, but it uses the special side-attack checks and handlers,
    /// as the hammer and rockets do.
    /// </summary>
    public void SpecialAllSideAttack(Position p, int attackTime) {
        Block b = GetBlock(p);
        if (!CanSpecialSideAttack(b)) {
            return;
        }
        for (int i = 0; i < Position.Near.Length; i++) {
            _SpecialAllSideAttackPosition = p + Position.Near[i];
            if (!IsInBoard(_SpecialAllSideAttackPosition) || !Wall.CanThrough(this, this, p, _SpecialAllSideAttackPosition)) {
                continue;
            }

            _SpecialAllSideAttackBlock = GetBlock(_SpecialAllSideAttackPosition);
            if (_SpecialAllSideAttackBlock != null && _SpecialAllSideAttackBlock.AllowedSpecialSideAttack()) {
                _SpecialAllSideAttackBlock.OnSpecialSideAttacked(this, attackTime);
            }
        }
    }

    /// <summary>
    /// Delivers a special side attack to p itself, if its block allows one.
    /// </summary>
    public void SpecialSideAttack(Position p, int attackTime) {
        Block b = GetBlock(p);
        if (b != null && b.AllowedSpecialSideAttack()) {
            b.OnSpecialSideAttacked(this, attackTime);
        }
    }

    /// <summary>
    /// Direction is a bit set: 8 strikes the wall of the right neighbour's container with argument
    /// 2, and 4 strikes the upper neighbour's wall with argument 1. The values 15, 10 and 5 are
    /// handled first; 15 also strikes p's own wall with both arguments. For example, 12 reaches the
    /// last branch and hits both right and up, while 0 hits no walls. Then the lower blocks under p
    /// are attacked, unless p holds a block that is neither normal nor special or that has a cover.
    /// </summary>
    public void AttackContainer(Position p, int attackTime, int direction, string with = null) {
        if (!IsInBoard(p)) {
            return;
        }
        BlockContainer c;

        if (direction == 15) {
            if (IsInBoard(p + Position.Up)) {
                c = GetContainer(p + Position.Up);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 1);
                }
            }
            if (IsInBoard(p + Position.Right)) {
                c = GetContainer(p + Position.Right);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 2);
                }
            }
            c = GetContainer(p);
            if (c != null && c.HasWall(false)) {
                c.Wall.OnAttacked(this, Time.frameCount, 1);
                c.Wall.OnAttacked(this, Time.frameCount, 2);
            }
        } else if (direction == 10) {
            if (IsInBoard(p + Position.Right)) {
                c = GetContainer(p + Position.Right);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 2);
                }
            }
        } else if (direction == 5) {
            if (IsInBoard(p + Position.Up)) {
                c = GetContainer(p + Position.Up);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 1);
                }
            }
        } else {
            if (Util.FlagOn(direction, 8) && IsInBoard(p + Position.Right)) {
                c = GetContainer(p + Position.Right);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 2);
                }
            }
            if (Util.FlagOn(direction, 4) && IsInBoard(p + Position.Up)) {
                c = GetContainer(p + Position.Up);
                if (c != null && c.HasWall(false)) {
                    c.Wall.OnAttacked(this, Time.frameCount, 1);
                }
            }
        }

        Block b = GetBlock(p);
        if (b != null) {
            if (!(b is NormalBlock) && !(b is SpecialBlock)) {
                return;
            }
            if (b.Over != null) {
                return;
            }
        }

        c = GetContainer(p);
        if (c != null) {
            for (int i = 0; i < c.LowerBlocks.Count; i++) {
                c.LowerBlocks[i].OnAttacked(this, attackTime, direction, with);
            }
        }
    }

    /// <summary>
    /// Hit test for a screen point: the main camera converts it to world space, then it is brought
    /// into page space.
    /// </summary>
    public Block BlockHitTestByScreenPoint(Vector2 screenPoint, bool onlyCanMove = true) {
        return BlockHitTest(transform.InverseTransformPoint(Camera.main.ScreenToWorldPoint(screenPoint)), onlyCanMove);
    }

    /// <summary>
    /// Returns the first board block, scanning column by column, whose block-sized rectangle
    /// centred on its transform contains vp. Blocks in motion are found where they are drawn, not
    /// where the grid places them. With onlyCanMove set, immovable blocks are skipped.
    /// </summary>
    private Block BlockHitTest(Vector3 vp, bool onlyCanMove = true) {
        Position p = Position.Create();
        Rect r = new Rect();
        Block b = null;
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);

                if (b == null || onlyCanMove && !b.CanMove() || !b.IsBoardBlock()) {
                    p.row++;
                    continue;
                }
                r.position = b.transform.localPosition;
                r.size = Block.Size;
                r.x -= r.size.x * 0.5f;
                r.y -= r.size.y * 0.5f;
                if (r.Contains(vp)) {
                    return b;
                }

                p.row++;
            }
            p.col++;
        }

        return null;
    }

    /// <summary>
    /// Serialises the page: blocks and lower blocks keyed as 'col,row', stardust state when the
    /// manager is active, and a copy of the goal counts. Cells holding a block maker store no lower
    /// blocks.
    /// </summary>
    public Dictionary<string, object> JsonData() {
        Dictionary<string, object> r = new Dictionary<string, object>();

        Dictionary<string, object> d = new Dictionary<string, object>();
        r.Add("blocks", d);
        Dictionary<string, object> d2 = new Dictionary<string, object>();
        r.Add("lowerBlocks", d2);

        Position p;
        p = new Position();

        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                string k = p.col + "," + p.row;
                Block b = GetBlock(p);
                if (b != null) {
                    d.Add(k, b.JsonData());
                }
                if (b != null && b.TypeID == "blockMaker") {
                    p.row++;
                    continue;
                }

                BlockContainer c = GetContainer(p);
                if (c != null && c.LowerBlocks != null) {
                    List<Dictionary<string, object>> ls = new List<Dictionary<string, object>>();
                    d2.Add(k, ls);
                    for (int i = 0; i < c.LowerBlocks.Count; i++) {
                        ls.Add(c.LowerBlocks[i].JsonData());
                    }
                }

                p.row++;
            }
            p.col++;
        }

        if (_stardustManager.gameObject.activeSelf) {
            r.Add("stardusts", _stardustManager.JsonData());
        }
        Dictionary<string, int> gd = new Dictionary<string, int>();
        Util.CopyDictionary(Goal.Data, gd);
        r.Add("goal", gd);

        return r;
    }

    /// <summary>
    /// Restores the state written by JsonData onto a page whose containers and makers already
    /// exist. Makers load their data in place. Other cells reuse a block already present or create
    /// one from the saved id, and covers are rebuilt from nested 'over' entries. A second pass
    /// connects each link block to the block at its saved link_col and link_row, which must exist
    /// by then. The goal is replaced when one was saved.
    /// </summary>
    public void FromJsonData(IDictionary data) {
        Position p = new Position();
        Block b;

        IDictionary bd = data["blocks"] as IDictionary;
        IDictionary lbd = data["lowerBlocks"] as IDictionary;

        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                string k = p.col + "," + p.row;
                if (bd.Contains(k)) {
                    IDictionary v = bd[k] as IDictionary;
                    if (v != null) {
                        b = GetBlock(p);
                        if (b != null && b.TypeID == "blockMaker") {
                            b.FromJsonData(v);
                            p.row++;
                            continue;
                        }
                        InitBlockWithJsonData(p, v);
                    }
                }

                if (lbd.Contains(k)) {
                    IList lv = lbd[k] as IList;
                    InitLowerBlocksWithJsonData(p, lv, GetContainer(p));
                }

                p.row++;
            }
            p.col++;
        }

        if (GameManager.IsCompletedSoltelioMode()) {
            HideSoltelioBallMakers();
        }

        if (_stardustManager.gameObject.activeSelf) {
            _stardustManager.FromJsonData(data["stardusts"] as IDictionary);
        }

        p = Position.Create();
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b == null) {
                    p.row++;
                    continue;
                }
                string k = p.col + "," + p.row;
                if (b.TypeID == "linkBlock") {
                    if (!bd.Contains(k)) {
                        p.row++;
                        continue;
                    }
                    IDictionary v = bd[k] as IDictionary;
                    LinkBlock l = (LinkBlock)b;
                    Position linkp = new Position(JsonUtil.GetInt(v, "link_col", 0), JsonUtil.GetInt(v, "link_row", 0));
                    b = GetBlock(linkp);
                    l.Link = b;
                    if (b.Links == null) {
                        b.Links = new List<LinkBlock>();
                    }
                    b.Links.Add(l);
                }
                p.row++;
            }
            p.col++;
        }

        if (data.Contains("goal")) {
            _goal = new Config.Goal(data["goal"] as IDictionary);
            _goal.eventEnabled = true;
        }

        _jellrotManager.Refresh();
    }

    /// <summary>
    /// Queues a callback for the next settled board. Resetting _waitCount and the timer makes the
    /// two-poll settle count start over.
    /// </summary>
    public void WaitTurn(UnityAction callback) {
        _waitCount = 0;
        _checkTurnTimer = 0f;
        _waitTurnCbs.Add(callback);
    }

    /// <summary>
    /// Queues a callback for when no container is locked; see CheckUnlockContainers.
    /// </summary>
    public void WaitUnlockContainer(UnityAction callback) {
        _checkLockContainerTimer = 0f;
        _waitUnlockContainerCbs.Add(callback);
    }

    public void DestroyAllObstacle() {
    }

    /// <summary>
    /// Raises the shared sprite and particle materials from render queue 3000 to 3001 while masking
    /// is on. Each block, inactive ones included, receives the flag once it has started.
    /// </summary>
    public void SetGlobalMasking(bool v) {
        GameManager.Sprite3dMaterial.renderQueue = v ? 3001 : 3000;
        GameManager.ParticleMaterial.renderQueue = v ? 3001 : 3000;
        Block[] blocks = GetComponentsInChildren<Block>(true);
        for (int i = 0; i < blocks.Length; i++) {
            blocks[i].OnStarted((target) => {
                ((Block)target).SetGlobalMasking(v);
            });
        }
    }

    /// <summary>
    /// Applies a booster to the block named in the event. The hammer plays its animation, attacks
    /// on the 'hit' event and releases the effect on the next event. Any other item is a rocket:
    /// horizontal for 'gameitem_rocket_h', vertical otherwise. The block and its surroundings are
    /// hit at once, and the rocket's path is locked until the rocket effect finishes.
    /// </summary>
    public void OnUseItem(object p) {
        Game_UseItem info = (Game_UseItem)p;
        if (info.item == "gameitem_hammer") {
            if (info.block.CanAttack()) {
                info.block.OnState(Block.States.Progress);
                EffectPool.Instance.GetItemAsync<MonoBehaviourEx>("gameitem_fire_hammer", (e) => {
                    e.AniHelper.Play("gameitem_fire_hammer");
                    e.AnimationListener.SetListener ((ev) => {
                        if (ev.stringParameter == "hit") {
                            SoundManager.Instance.PlayEffect("item_fire_hammer");
                            AttackContainer(info.block.Position, Time.frameCount, 0);
                            info.block.OffState(Block.States.Progress);
                            info.block.OnAttacked(this, Time.frameCount, 0);
                            SpecialAllSideAttack(info.block.Position, Time.frameCount);
                        } else {
                            e.AnimationListener.ClearListener();
                            EffectPool.Instance.ReleaseItem(e);
                        }
                    });
                }, Util.Vec3(info.block.transform.localPosition, Z_EFFECT), _blockParent);
            }
        } else {
            RocketBlock.DirectionType d = RocketBlock.DirectionType.Horizontal;
            string effectId = "gameitem_fire_rocket_h";
            if (info.item != "gameitem_rocket_h") {
                d = RocketBlock.DirectionType.Vertical;
                effectId = "gameitem_fire_rocket_v";
            }
            Position pos = info.block.Position;
            Vector3 p2 = info.block.transform.localPosition;
            int attackTime = Time.frameCount;
            SpecialAllSideAttack(info.block.Position, Time.frameCount);
            if (info.block.CanAttack()) {
                info.block.OnAttacked(this, Time.frameCount, 0);
            }
            AttackContainer(info.block.Position, Time.frameCount, 0);
            RocketBlock.LockPath(this, pos, d);
            RocketBlock.ShowReadyAni(BlockParent, d, Util.Vec3(p2, Z_EFFECT), Vector3.one, () => {
                RocketBlock.EffectParams ep = RocketBlock.EffectParams.Create(this, pos, d, () => {
                    RocketBlock.UnlockPath(this, pos, d);
                });
                ep.side1 = true;
                ep.side2 = true;
                ep.effectId = effectId;
                ep.stardust = StardustManager.CanGet(this, pos);
                RocketBlock.Effect(ep);
            });
        }
    }

    /// <summary>
    /// After delay seconds, turns target into the start item sid in its own cell and keeps its
    /// covers.
    /// </summary>
    private void MakeStartItem(Block target, string sid, float delay) {
        DOVirtual.DelayedCall(delay, () => {
            Block over = target.Over;
            Block under = target.Under;
            target.Over = null;
            target.Under = null;
            target.RemoveSelf(this, true);
            ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0 : under.CreatedTime, target.Position, sid, false);
        }).SetTarget(transform);
    }

    /// <summary>
    /// Converts random uncovered, matchable normal blocks into boosters at the start of the page,
    /// one every 0.4 seconds, with gestures off and the screen dimmed. A rocket entry makes one
    /// horizontal and one vertical rocket, a bomb entry makes two bombs, and any other entry makes
    /// a ray gun; entries without enough blocks left are skipped. For example, a rocket and a bomb
    /// schedule conversions at 0.4, 0.8, 1.2 and 1.6 seconds and finish at 1.8, when gestures
    /// return and cb runs.
    /// </summary>
    public void AddStartItem(string[] startitems, UnityAction cb = null) {
        AllowGesture = false;
        List<Block> bs = new List<Block>();
        Position p = Position.Create();
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                // The Soltelio tutorial keeps start items out of columns 5–7 and rows 7–9.
                if (GameManager.IsSoltelioTutorial() && ((p.col >= 5 && p.col <= 7) || (p.row >= 7 && p.row <= 9))) {
                    p.row++;
                    continue;
                }
                Block b = GetBlock(p);
                if (b is NormalBlock && b.Over == null && b.IsMatchableBlock) {
                    bs.Add(b);
                }
                p.row++;
            }
            p.col++;
        }
        
        GameManager.ShowDimmed(0.111f, 0.4f, 0.5f);
        float delay = 0f;
        for (int i = 0; i < startitems.Length; i++) {
            if (startitems[i] == "startitem_rocket") {
                if (bs.Count < 2) {
                    continue;
                }
                int randomIdx = Util.Random(0, bs.Count - 1);
                MakeStartItem(bs[randomIdx], "rocket_h", delay += 0.4f);
                bs.RemoveAt(randomIdx);

                randomIdx = Util.Random(0, bs.Count - 1);
                MakeStartItem(bs[randomIdx], "rocket_v", delay += 0.4f);
                bs.RemoveAt(randomIdx);
            } else if (startitems[i] == "startitem_bomb") {
                if (bs.Count < 2) {
                    continue;
                }
                int randomIdx = Util.Random(0, bs.Count - 1);
                MakeStartItem(bs[randomIdx], "bomb", delay += 0.4f);
                bs.RemoveAt(randomIdx);

                randomIdx = Util.Random(0, bs.Count - 1);
                MakeStartItem(bs[randomIdx], "bomb", delay += 0.4f);
                bs.RemoveAt(randomIdx);
            } else {
                if (bs.Count < 1) {
                    continue;
                }
                int randomIdx = Util.Random(0, bs.Count - 1);
                MakeStartItem(bs[randomIdx], "raygun", delay += 0.4f);
                bs.RemoveAt(randomIdx);
            }
        }
        DOVirtual.DelayedCall(delay + 0.2f, () => {
            AllowGesture = true;
            GameManager.HideDimmed (0.2f);
            if (cb != null) {
                cb ();
            }
        }).SetTarget(transform);
    }

    /// <summary>
    /// Flies a question-mark effect, or an obstacle-mark effect when chance is false, to a random
    /// uncovered, matchable normal block and replaces that block with 'block'. If no such block
    /// exists, any container cell becomes the target, and the effect only lands there without
    /// replacing anything.
    /// </summary>
    public void SoltelioChance(Vector3 from, Config.GenItem block, bool chance) {
        List<BlockContainer> cs = new List<BlockContainer>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null && (b is NormalBlock) && b.IsMatchableBlock && b.Over == null) {
                    cs.Add(GetContainer(p));
                }
                p.row++;
            }
            p.col++;
        }
        if (cs.Count == 0) {
            p = Position.Create();
            b = null;
            while (p.col < 11) {
                p.row = 1;
                while (p.row < 12) {
                    if (GetContainer(p) != null) {
                        cs.Add(GetContainer(p));
                    }
                    p.row++;
                }
                p.col++;
            }
            p = cs[Util.Random(0, cs.Count - 1)].Position;
        } else {
            p = cs[Util.Random(0, cs.Count - 1)].Position;
            b = GetBlock(p);
        }
        cs = null;

        from = Util.Vec3(transform.InverseTransformPoint(from), Z_EFFECT);
        Vector3 to = GetLocalPosition(p, Z_EFFECT);

        if (b != null) {
            b.OnState(Block.States.Progress);
        }

        _pageAnimating++;
        EffectPool.Instance.GetItemAsync<Transform>(chance ? "oddrymode_questionmark" : "oddrymode_obstaclemark", (e) => {
            Vector3[] v3s = new Vector3[2];

            float dist = Vector3.Distance(from, to);
            float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(
                    new Vector2(from.x, from.y),
                    new Vector2(to.x, to.y)
            )) ;

            
            float rI = Util.Random(0, 1) == 0 ? 1 : -1;
            v3s[0] = from + TransformUtil.RotatePointAroundPivot(new Vector3(dist * 0.5f, 0f), Vector3.zero, angle + 20 * rI);
            v3s[1] = to;
            e.transform.DOLocalPath(v3s, 1.2f, PathType.CatmullRom, PathMode.TopDown2D)
                .SetEase(Ease.InCubic).OnComplete(() => {
                if (b != null) {
                    Transform e2 = EffectPool.Instance.GetItem<Transform>("item_change", to, transform);
                    DOVirtual.DelayedCall(0.7f, () => {
                        _pageAnimating--;
                        EffectPool.Instance.ReleaseItem(e2);
                    }).SetTarget(transform);
                    Block over = b.Over;
                    Block under = b.Under;
                    b.Over = null;
                    b.Under = null;
                    p = b.Position;
                    b.RemoveSelf(this, true);
                    ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0: under.CreatedTime, p, block, false);
                } else {
                    _pageAnimating--;
                }
                EffectPool.Instance.ReleaseItem(e);
            });
        }, from, transform);
    }

    /// <summary>
    /// Picks a random block whose top is a normal block that can match, flags it Ending and flies a
    /// move-bonus effect to it. On arrival the block becomes a coin that is handed to cb 0.4
    /// seconds later, and the cell stays locked for another 0.4 seconds. Returns true as soon as
    /// the flight starts, or false when no block qualifies.
    /// </summary>
    public bool ChangeBonusCoin(Vector3 from, UnityAction<Transform> cb) {
        List<BlockContainer> targets = new List<BlockContainer>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null && b.TopBlock is NormalBlock && ((IMatchableBlock)b).CanMatch()) {
                    targets.Add(GetContainer(p));
                }
                
                p.row++;
            }
            p.col++;
        }
        if (targets.Count == 0) {
            return false;
        }

        p = targets[Util.Random(0, targets.Count - 1)].Position;
        targets = null;

        b = GetBlock(p);
        b.OnState(Block.States.Ending);

        from = Util.Vec3(transform.InverseTransformPoint(from), Z_EFFECT);
        Vector3 to = GetLocalPosition(p, Z_EFFECT);
        
        EffectPool.Instance.GetItemAsync<Transform>("move_bonus", (e) => {
            Vector3[] v3s = new Vector3[2];

            float dist = Vector3.Distance(from, to);
            float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(
                    new Vector2(from.x, from.y),
                    new Vector2(to.x, to.y)
            )) ;

            
            float rI = Util.Random(0, 1) == 0 ? 1 : -1;
            v3s[0] = from + TransformUtil.RotatePointAroundPivot(new Vector3(dist * 0.5f, 0f), Vector3.zero, angle + 20 * rI);
            v3s[1] = to;
            SoundManager.Instance.PlayEffect("ending_movebonus");
            e.transform.DOLocalPath(v3s, 1f, PathType.CatmullRom, PathMode.TopDown2D)
                .SetEase(Ease.InCubic).OnComplete(() => {
                if (b != null) {
                    p = b.Position;
                    targets = null;
                    b.RemoveSelf(this, true);
                    GetContainer(p).LockEmpty();
                    
                    Transform coin = UIEffectPool.Instance.GetItem<Transform>("coin", GetLocalPosition(p, BLOCK_MARGIN), transform);
                    UIEffectPool.ResetCoin(coin);
                    SoundManager.Instance.PlayEffect("ending_bonuscoin");
                    Transform e2 = EffectPool.Instance.GetItem<Transform>("effect_item_create", Util.Vec3(coin.localPosition, -0.01f), transform);
                    DOVirtual.DelayedCall(0.4f, () => {
                        EffectPool.Instance.ReleaseItem(e2);
                        cb(coin);
                        DOVirtual.DelayedCall(0.4f, () => {
                            GetContainer(p).UnlockEmpty();
                        }).SetTarget(transform);
                    }).SetTarget(transform);
                }

                EffectPool.Instance.ReleaseItem(e);
            });
        }, from, transform);
        return true;
    }

    /// <summary>
    /// True if any movable block has a special on top, or also a moves block on top when withMove
    /// is set.
    /// </summary>
    public bool IsExistsItem(bool withMove = false) {
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null) {
                    if (b.TopBlock is SpecialBlock || (withMove && b.TopBlock is MovesBlock)) {
                        if (b.CanMove()) {
                            return true;
                        }
                    }
                }
                p.row++;
            }
            p.col++;
        }
        return false;
    }

    /// <summary>
    /// Removes one random movable special at once and shows a coin in its place, passing the coin
    /// to cb after 0.4 seconds; the cell stays locked until 0.2 seconds after that. SetBlockIds
    /// restarts the 15-second quiet window of _CheckTurn.
    /// </summary>
    public bool ItemToCoin(UnityAction<Transform> cb) {
        List<Block> targets = new List<Block>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null && b.TopBlock is SpecialBlock && b.CanMove()) {
                    targets.Add(b);
                }
                p.row++;
            }
            p.col++;
        }

        if (targets.Count == 0) {
            return false;
        }
        
        b = targets[Util.Random(0, targets.Count - 1)];
        p = b.Position;
        targets = null;
        b.RemoveSelf(this, true);
        GetContainer(p).LockEmpty();
        SetBlockIds();

        Transform coin = UIEffectPool.Instance.GetItem<Transform>("coin", GetLocalPosition(p, BLOCK_MARGIN), transform);
        UIEffectPool.ResetCoin(coin);
        SoundManager.Instance.PlayEffect("ending_bonuscoin");
        Transform e2 = EffectPool.Instance.GetItem<Transform>("effect_item_create", Util.Vec3(coin.localPosition, -0.01f), transform);
        DOVirtual.DelayedCall(0.4f, () => {
            EffectPool.Instance.ReleaseItem(e2);
            cb(coin);
            DOVirtual.DelayedCall(0.2f, () => {
                GetContainer(p).UnlockEmpty();
            }).SetTarget(transform);
        }).SetTarget(transform);

        return true;
    }

    /// <summary>
    /// Triggers one random attackable special by attacking it, and returns false when there is
    /// none.
    /// </summary>
    public bool ItemRandomUse() {
        List<Block> targets = new List<Block>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null && b.TopBlock is SpecialBlock && b.CanAttack()) {
                    targets.Add(b);
                }
                p.row++;
            }
            p.col++;
        }
        
        if (targets.Count == 0) {
            return false;
        }
        
        SpecialBlock s = (SpecialBlock)targets[Util.Random(0, targets.Count - 1)];
        s.OnAttacked(this, Time.frameCount, 0);

        SetBlockIds();

        return true;
    }

    /// <summary>
    /// Cashes in one random movable special, or also a moves block when withMove is set. A moves
    /// block is simply attacked. A special is removed, its Score is fired as a score event at its
    /// cell, and the cell stays locked under an effect for 0.4 seconds.
    /// </summary>
    public bool ItemToScore(bool withMove = false) {
        List<Block> targets = new List<Block>();
        Position p = Position.Create();
        Block b = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                b = GetBlock(p);
                if (b != null) {
                    if (b.TopBlock is SpecialBlock || (withMove && b.TopBlock is MovesBlock)) {
                        if (b.CanMove()) {
                            targets.Add(b);
                        }
                    }
                }
                p.row++;
            }
            p.col++;
        }

        if (targets.Count == 0) {
            return false;
        }

        b = targets[Util.Random(0, targets.Count - 1)];
        if (b.TopBlock is MovesBlock) {
            b.OnAttacked(this, Time.frameCount, 0);
            return true;
        }
        p = b.Position;
        Vector3 exceptedDirectionPosition = b.transform.localPosition;
        int changedScore = b.Score;
        targets = null;
        b.RemoveSelf(this, true, true);
        SetBlockIds();
        Block.FireScoreEvent(this, p, changedScore);
        GetContainer(p).LockEmpty();
        SoundManager.Instance.PlayEffect("ending_bonuscoin");
        Transform e2 = EffectPool.Instance.GetItem<Transform>("effect_item_create", Util.Vec3(exceptedDirectionPosition, Z_EFFECT), transform);
        DOVirtual.DelayedCall(0.4f, () => {
            EffectPool.Instance.ReleaseItem(e2);
            GetContainer(p).UnlockEmpty();
        }).SetTarget(transform);
        return true;
    }

    /// <summary>
    /// Ends the _pageAnimating hold opened by OnRemovedMovesBlock once this page's moves have been
    /// applied.
    /// </summary>
    private void OnAppliedMovesBlock(object p) {
        Page page = (Page)p;
        if (page != this) {
            return;
        }
        _pageAnimating--;
    }

    /// <summary>
    /// Holds turn checks until Game_AppliedMovesBlock comes back for this page.
    /// </summary>
    public void OnRemovedMovesBlock(Vector3 from, int moves) {
        _pageAnimating++;
        Game_RemovedMovesBlock info = new Game_RemovedMovesBlock(this, from, moves);
        EventManager.TriggerEvent(EventName.Game_RemovedMovesBlock, info);
    }

    /// <summary>
    /// Places a moves block on a random unlocked cell that is empty or holds a movable normal
    /// block. A question-mark effect flies there from 'from', given in page space, for 0.4 seconds,
    /// and the cell becomes 'moves2' when moves is 2 and 'moves5' otherwise. When no cell
    /// qualifies, the moves go straight to OnRemovedMovesBlock.
    /// </summary>
    public void AddMovesBlock(Vector3 from, int moves, float delay) {
        List<Position> targets = new List<Position>();
        
        Position p = Position.Create();
        Block b = null;
        BlockContainer c = null;
        while (p.col < 11) {
            p.row = 1;
            while (p.row < 12) {
                c = GetContainer(p);
                if (c == null || c.IsLockedEmpty()) {
                    p.row++;
                    continue;
                }
                b = GetBlock(p);
                if (b != null && b.TopBlock is NormalBlock && b.CanMove()) {
                    targets.Add(p);
                } else if (b == null) {
                    targets.Add(p);
                }
                p.row++;
            }
            p.col++;
        }
        if (targets.Count == 0) {
            OnRemovedMovesBlock(transform.TransformPoint(from), moves);
            return;
        }

        p = targets[Util.Random(0, targets.Count - 1)];
        targets = null;
        c = GetContainer(p);
        b = GetBlock(p);
        c.LockEmpty();
        if (b != null) {
            b.OnState(Block.States.Progress);
        }

        Vector3 to = GetLocalPosition(p, Z_EFFECT);

        // _pageAnimating is released 0.7 seconds after the effect lands.
        _pageAnimating++;
        EffectPool.Instance.GetItemAsync<Transform>("oddrymode_questionmark", (e) => {
            Vector3[] v3s = new Vector3[2];

            float dist = Vector3.Distance(from, to);
            float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(
                    new Vector2(from.x, from.y),
                    new Vector2(to.x, to.y)
            )) ;

            
            float rI = Util.Random(0, 1) == 0 ? 1 : -1;
            v3s[0] = from + TransformUtil.RotatePointAroundPivot(new Vector3(dist * 0.5f, 0f), Vector3.zero, angle + 20 * rI);
            v3s[1] = to;
            SoundManager.Instance.PlayEffect("ending_movebonus");
            e.transform.DOLocalPath(v3s, 0.4f, PathType.CatmullRom, PathMode.TopDown2D)
                .SetEase(Ease.InCubic).OnComplete(() => {
                c.UnlockEmpty();
                Transform e2 = EffectPool.Instance.GetItem<Transform>("item_change", to, transform);
                DOVirtual.DelayedCall(0.7f, () => {
                    _pageAnimating--;
                    EffectPool.Instance.ReleaseItem(e2);
                }).SetTarget(transform);
                if (b != null) {
                    Block over = b.Over;
                    Block under = b.Under;
                    b.Over = null;
                    b.Under = null;
                    b.RemoveSelf(this, true);
                    ReplaceBlock(over, over == null ? 0 : over.CreatedTime, under, under == null ? 0: under.CreatedTime, p, moves == 2 ? "moves2" : "moves5", false);
                } else {
                    ReplaceBlock(null, 0, null, 0, p, moves == 2 ? "moves2" : "moves5", false);
                }

                SetBlockIds();

                EffectPool.Instance.ReleaseItem(e);
            });
        }, from, transform);
    }

    private void OnStartPage(object p) {
        ShowFlowGuide();
    }

    /// <summary>
    /// Pulses a block to 110% and back, 0.35 seconds each way, after the given delay.
    /// </summary>
    private void ScaleGuideBlock(Block b, float delay) {
        b.transform.DOScale(new Vector3(1.1f, 1.1f, 1f), 0.35f).SetEase(Ease.Linear).SetDelay(delay).OnComplete(() => {
            b.transform.DOScale(new Vector3(1f, 1f, 1f), 0.35f).SetEase(Ease.Linear);
        });
    }

    /// <summary>
    /// Moves a particle trail along path i, one straight segment per point, at 0.1 seconds per unit
    /// of Position.Distance, and pulses each movable normal block it crosses. Segment tweens are
    /// chained through accumulated delays. After the last segment, emission stops, the effect is
    /// released 0.7 seconds later and cb runs.
    /// </summary>
    private void ShowFlowGuide(List<List<Position>> paths, int i, TweenCallback cb) {
        _flowAniCount++;
        List<Position> path = paths[i];
        Position from = path[0];
        Vector3 ap = GetLocalPosition(from,  0.2f);
        Transform f = EffectPool.Instance.GetItem<Transform>("flow_guide", ap, transform);
        ParticleSystem[] ps = f.GetComponentsInChildren<ParticleSystem>();
        for (int i2 = 0; i2 < ps.Length; i2++) {
            ParticleSystem.EmissionModule em = ps[i2].emission;
            em.enabled = true;
        }
        float delay = 0f;
        for (int j = 1; j < path.Count; j++) {
            int dist = Position.Distance(from, path[j]);
            
            // The segment is walked one cell at a time, with the direction clamped to -1, 0 or 1
            // on each axis. From (2,3) to (2,7) the step is (0,1), and cells (2,4) to (2,7) pulse
            // 0, 0.2, 0.4 and 0.6 seconds after the segment's delay. The walk stops after 100
            // steps.
            Position d = path[j] - from;
            if (d.col < 0) {
                d.col = -1;
            } else if (d.col > 0) {
                d.col = 1;
            }
            if (d.row < 0) {
                d.row = -1;
            } else if (d.row > 0) {
                d.row = 1;
            }
            int x = 0;
            Position p = from;
            while (x < 100) {
                p += d;
                if (IsInBoard(p)) {
                    Block b = GetBlock(p);
                    if (b is NormalBlock && b.CanMove()) {
                        ScaleGuideBlock(b, x * 0.2f + delay);
                    }
                }
                x++;
                if (p == path[j]) {
                    break;
                }
            }

            from = path[j];
            ap = GetLocalPosition(path[j],  0.2f);
            if (j == path.Count - 1) {
                f.DOLocalMove(ap, dist * Z_EFFECT).SetEase(Ease.Linear).SetDelay(delay).OnComplete(() => {
                    for (int i2 = 0; i2 < ps.Length; i2++) {
                        ParticleSystem.EmissionModule em = ps[i2].emission;
                        em.enabled = false;
                    }
                    DOVirtual.DelayedCall(0.7f, () => {
                        EffectPool.Instance.ReleaseItem(f);
                        _flowAniCount--;
                        cb();
                    }).SetTarget(transform);
                });
            } else {
                f.DOLocalMove(ap, dist * Z_EFFECT).SetEase(Ease.Linear).SetDelay(delay);
            }
            delay += dist * Z_EFFECT;
        }
    }

    /// <summary>
    /// Plays the paths of one group one after another, each started from the callback of the
    /// previous one.
    /// </summary>
    private void ShowFlowGuide(List<List<Position>> paths) {
        int i = -1;
        TweenCallback cb = null;
        cb = () => {
            i++;
            if (i >= paths.Count) {
                DOVirtual.DelayedCall(2.5f, () => {
                    cb = null;
                }).SetTarget(transform);
                return;
            }
            
            ShowFlowGuide(paths, i, cb);
                
        };
        cb();
    }

    /// <summary>
    /// Plays every group of flow paths at the same time. Nothing happens when the page config turns
    /// the guide off or a guide is still running.
    /// </summary>
    private void ShowFlowGuide() {
        if (_pageConfig.flowGuide == false || FlowAnimating) {
            return;
        }
        for (int i = 0; i < _pageConfig.flowPaths.Count; i++) {
            ShowFlowGuide(_pageConfig.flowPaths[i]);
        }
    }

    private void RemoveSoltelioBallMaker(SoltelioBallMaker maker)
    {
        if (maker.IsOnState(Block.States.Block))
        {
            maker.DestroyObstacle(this, true, () => {
                Util.Log("callback");
            });
        }
    }

    /// <summary>
    /// Removes every Soltelio ball maker from the maker list, walking backwards so RemoveAt does
    /// not skip entries. Makers still in Block state destroy themselves as obstacles.
    /// </summary>
    public void HideSoltelioBallMakers()
    {
        for (int i = _blockMakers.Count - 1; i >= 0; i--)
        {
            if (_blockMakers[i] is SoltelioBallMaker)
            {
                RemoveSoltelioBallMaker((SoltelioBallMaker)_blockMakers[i]);
                _blockMakers.RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Only a normal or special block on top can deal special side attacks.
    /// </summary>
    public virtual bool CanSpecialSideAttack(Block b) {
        if (b == null) {
            return false;
        }
        return b.TopBlock is NormalBlock || b.TopBlock is SpecialBlock;
    }

    public bool CanSideAttack(Block b) {
        if (b == null) {
            return false;
        }
        return b.TopBlock is NormalBlock || b.TopBlock is SpecialBlock;
    }

    private bool _released = false;
    private bool _inited = false;

    /// <summary>
    /// Marks the page released, which stops Update, then releases each container, clears board
    /// blocks and releases the jellrot and stardust managers.
    /// </summary>
    public void ReleasePage() {
        _released = true;
        Position p = Position.Create();
        while (p.col < 11) {
            // Soltelio ball makers stay on the page; every other board block is removed along with
            // its links.
            p.row = 11;
            while (p.row >= 1) {
                BlockContainer c = GetContainer(p);
                if (c != null) {
                    c.Release(this);
                }
                Block b = GetBlock(p);
                if (b != null && b.IsBoardBlock()) {
                    if (b is SoltelioBallMaker) {
                        p.row--;
                        continue;
                    }
                    b.Links = null;
                    b.RemoveSelf(this, true, true, true, true);
                }

                p.row--;
            }
            p.col++;
        }
        _jellrotManager.ReleaseManager();
        _stardustManager.ReleaseManager();
    }

    /// <summary>
    /// Collects the normal colors the makers on this page can produce. Each maker cell in the
    /// config grid contributes every generated color id with a positive rate, until the list holds
    /// as many colors as NormalBlock.ColorIDs.
    /// </summary>
    public void InitColorList(Config.Page pageConfig) {
        ColorList.Clear();
        Position p;
        p = new Position();
        while (p.col < 12){
            p.row = 0;
            while (p.row < 13) {
                Config.Block c = pageConfig.blocks[p.col, p.row];
                if (c.blockType == Config.BlockType.Maker && ColorList.Count < NormalBlock.ColorIDs.Count) {
                    if (c.genItems != null) {
                        for (int i = 0; i < c.genItems.Length; i++) {
                            if (c.genItems[i].genRate > 0f && NormalBlock.ColorIDs.IndexOf(c.genItems[i].id) > -1) {
                                AddAvailableColor(NormalBlock.ToColor(c.genItems[i].id));
                            }
                        }
                    }
                }
                p.row++;
            }
            p.col++;
        }
    }

    /// <summary>
    /// Builds the board once. Step 1 creates handle pipes, makers and containers from the config
    /// grid. With AutoInitBlock set, cells with a single generated item get that item as-is, the
    /// remaining empty cells get random blocks that avoid matches, and fixed lower and layer blocks
    /// are added. The board is then checked for a hint, then for usable specials, and shuffled
    /// until a hint exists with no ready-made match. The closing loop refreshes jellrots and snaps
    /// block transforms to their cells.
    /// </summary>
    private void Init() {
        if (_inited) {
            return;
        }
        _inited = true;

        _stardustManager.gameObject.SetActive(Goal.HasGoal("stardust"));

        Common.StartDuration();

        #region step 1

        InitHandlePipes();

        Config.Block c;
        Position p;
        p = new Position();
        while (p.col < 12){
            p.row = 0;
            while (p.row < 13) {
                c = _pageConfig.blocks[p.col, p.row];
                switch (c.blockType) {
                    case Config.BlockType.Maker:
                        InitBlockMaker(c, p);
                        break;
                    case Config.BlockType.SoltelioBallMaker:
                        InitSoltelioBallMaker(c, p);
                        break;
                    case Config.BlockType.Block:
                        InitBlockContainer(c, p);
                        break;
                }
                p.row++;
            }
            p.col++;
        }

        #endregion

        Common.EndDuration("page inited1");

        Common.StartDuration();
        
        #region step 3
        if (AutoInitBlock) {
            p = Position.Create();
            while (p.col < 11){
                p.row = 1;
                while (p.row < 12) {
                    // Single-option cells are filled first, ignoring matches, so the random fill
                    // below is checked against them.
                    if (IsEmpty(p) && _pageConfig.blocks[p.col, p.row].genItems != null && _pageConfig.blocks[p.col, p.row].genItems.Length == 1) {
                        InitBlock(p, _pageConfig.blocks[p.col, p.row], true);
                    }
                    p.row++;
                }
                p.col++;
            }

            p = Position.Create();
            while (p.col < 11){
                p.row = 1;
                while (p.row < 12) {
                    if (IsEmpty(p)) {
                        InitBlock(p);
                    }
                    p.row++;
                }
                p.col++;
            }

            Common.EndDuration("page inited3");

            Common.StartDuration();


            #endregion

            #region step 4
            p.Reset(0, 0);
            while (p.col < 12){
                p.row = 0;
                while (p.row < 13) {
                    c = _pageConfig.blocks[p.col, p.row];
                    if (c.fixedItems != null) {
                        InitFixedBlocks(c, p);
                    }
                    p.row++;
                }
                p.col++;
            }

            CheckHints();

            Common.EndDuration("page inited4");

            Common.StartDuration();

            #endregion
            #region step 5
            if (!HintExists) {
                p.Reset(1, 1);
                Block b;
                while (p.col < 11)
                {
                    p.row = 11;
                    while (p.row >= 1)
                    {
                        b = GetBlock(p);
                        if (b is RayGunBlock && b.CanMove() && !b.IsHiddenBlock()) {
                            for (int i = 0; i < Position.Near.Length; i++) {
                                b = GetBlock(p + Position.Near[i]);
                                if (b is NormalBlock) {
                                    if (b.CanMove()) {
                                        HintExists = true;
                                        _hintPosition[0] = p;
                                        _hintPosition[1].Reset(-1, -1);
                                        return;
                                    }
                                }
                            }    
                        } else if (b is SpecialBlock && b.CanMove() && !b.IsHiddenBlock()) {
                            HintExists = true;
                            _hintPosition[0] = p;
                            _hintPosition[1].Reset(-1, -1);
                            return;
                        }
                        p.row--;
                    }
                    p.col++;
                }
            }
            if (!HintExists) {
                // Up to 200 shuffles are tried; a shuffle is kept once it yields a hint and no
                // cell already matches.
                for (int i = 0; i < 200; i++) {
                    Shuffle();
                    HintExists = false;
                    CheckHints();
                    if (HintExists) {

                        BlockMatcher.PrepareMatchFlags(this);
                        p = Position.Create();
                        bool found = false;
                        while (p.col < 11)
                        {
                            p.row = 0;
                            while (p.row < 12)
                            {
                                MatchInfo info = BlockMatcher.CheckMatch(this, p, true);
                                found = info.IsMatched();
                                BlockMatcher.ReleaseMatchInfo(info);
                                if (found) {
                                    break;
                                }
                                p.row++;
                            }
                            if (found) {
                                break;
                            }
                            p.col++;
                        }

                        if (!found) {
                            break;
                        }
                    }
                }
            }

            #endregion
        }
        _jellrotManager.Refresh();
        
        p.Reset(0, 0);
        while (p.col < 12){
            p.row = 0;
            while (p.row < 13) {
                Block b = GetBlock(p);
                if (b != null) {
                    b.transform.localPosition = GetLocalPosition(b);
                }
                p.row++;
            }
            p.col++;
        }

        Common.EndDuration("page inited2");
    }


    /// <summary>
    /// Fills p from the cell config. With ignoreMatch, the first generated item is used. Otherwise
    /// a weighted random pick is made, and a pick that forms a match is discarded together with its
    /// option, until a pick does not match or only one option remains. Blocks larger than one cell
    /// get link blocks on their other cells.
    /// </summary>
    private void InitBlock(Position p, Config.Block b, bool ignoreMatch = false) {
        if (b.genItems == null || b.genItems.Length == 0) {
            return;
        }
        Block initBlock;
        if (ignoreMatch) {
            initBlock = InitBlock(b.genItems[0], p);
            initBlock.OnState(Block.States.Block);

            // A block of size 2 by 2 at (3,4) gets link blocks at (3,5), (4,4) and (4,5), each
            // pointing back to it and listed in its Links.
            if (initBlock.BlockSize.col != 1 || initBlock.BlockSize.row != 1) {
                Position ebp;
                ebp = new Position();
                while (ebp.col < initBlock.BlockSize.col)
                {
                    ebp.row = 0;
                    while (ebp.row < initBlock.BlockSize.row) {
                        if (ebp.col == 0 && ebp.row == 0) {
                        } else {
                            LinkBlock lb = BlockPool.Instance.GetItem<LinkBlock>("linkBlock", BlockParent);
                            if (initBlock.Links == null) {
                                initBlock.Links = new List<LinkBlock>();
                            }
                            initBlock.Links.Add(lb);
                            lb.Link = initBlock;
                            lb.FixedZ = initBlock.FixedZ;
                            SetBlock(initBlock.Position + ebp, lb);
                            lb.transform.localPosition = GetLocalPosition(lb);
                        }
                        ebp.row++;
                    }
                    ebp.col++;
                }
            }
        } else {
            List<Config.GenItem> cs = new List<Config.GenItem>(b.genItems);
            float genTotal = b.totalGenRate;
            bool start = true;
            while (start) {
                float checker = 0f;
                // rand is drawn up to the remaining total, and rates are summed from the last
                // option backwards; the first running sum not below rand wins. With rates A 0.5, B
                // 0.3, C 0.2 and rand 0.6, C gives 0.2 and B gives 0.5, both below rand, and A
                // reaches 1.0 and is chosen.
                float rand = Util.Random(0f, genTotal);
                Config.GenItem checkNext;
                for (int index = cs.Count - 1; index >= 0; index--) {
                    checker += cs[index].genRate;
                    if (rand > checker) {
                        continue;
                    }

                    checkNext = cs[index];
                    initBlock = InitBlock(checkNext, p);
                    initBlock.OnState(Block.States.Block);
                    BlockMatcher.PrepareMatchFlags(this);
                    MatchInfo info = BlockMatcher.CheckMatch(this, p, true);
                    // A rejected pick is removed again, its rate is taken off the total, and the
                    // draw restarts with the options that remain.
                    if (cs.Count > 1 && info.IsMatched()) {
                        initBlock.RemoveSelf(this, true, true);
                        genTotal -= checkNext.genRate;
                        cs.RemoveAt(index);
                        BlockMatcher.ReleaseMatchInfo(info);
                        break;
                    }
                    start = false;
                    if (initBlock.BlockSize.col != 1 || initBlock.BlockSize.row != 1) {
                        Position ebp;
                        ebp = new Position();
                        while (ebp.col < initBlock.BlockSize.col)
                        {
                            ebp.row = 0;
                            while (ebp.row < initBlock.BlockSize.row) {
                                if (ebp.col == 0 && ebp.row == 0) {
                                } else {
                                    LinkBlock lb = BlockPool.Instance.GetItem<LinkBlock>("linkBlock", BlockParent);
                                    if (initBlock.Links == null) {
                                        initBlock.Links = new List<LinkBlock>();
                                    }
                                    initBlock.Links.Add(lb);
                                    lb.Link = initBlock;
                                    lb.FixedZ = initBlock.FixedZ;
                                    SetBlock(initBlock.Position + ebp, lb);
                                    lb.transform.localPosition = GetLocalPosition(lb);
                                }
                                ebp.row++;
                            }
                            ebp.col++;
                        }
                    }

                    BlockMatcher.ReleaseMatchInfo(info);
                    break;
                }
            }
        }
    }

    private void InitBlock(Position p) {
        InitBlock(p, _pageConfig.blocks[p.col, p.row]);
    }

    private void InitBlockContainer(Config.Block config, Position p) {
        BlockContainer c = new BlockContainer(config, p, ContinuousPage);
        SetContainer(p, c);
    }

    /// <summary>
    /// Creates a lower block at p from a fixed item and adds it to the container's list; stardust
    /// goes to the stardust manager instead. A lower block larger than one cell puts link blocks
    /// into the containers of its other cells, which must exist.
    /// </summary>
    private Block InitLowerBlock(Config.FixedItem config, BlockContainer c, Position p) {
        if (config.id == "stardust") {
            return _stardustManager.New(p);
        }
        Block lower = BlockPool.Instance.GetItem<Block>(config.id, _lowerBlockParent);
        lower.Position = p;
        lower.ApplyPropertiesBeforeStart(config.properties);
        lower.transform.localPosition = GetLocalPosition(lower);
        if (config.id != "stardust") {
            lower.Container = c;
            c.LowerBlocks.Add(lower);
        }
        lower.OnState(Block.States.Block);

        lower.OnStarted((thisObj) => {
            lower.ApplyProperties(config.properties);
            lower.OnState(Block.States.Block);
        });

        if (lower.BlockSize.col != 1 || lower.BlockSize.row != 1) {
            Position ebp;
            ebp = new Position();
            while (ebp.col < lower.BlockSize.col)
            {
                ebp.row = 0;
                while (ebp.row < lower.BlockSize.row) {
                    if (ebp.col == 0 && ebp.row == 0) {
                    } else {
                        LinkBlock lb = BlockPool.Instance.GetItem<LinkBlock>("linkBlock", lower.transform.parent);
                        lb.Link = lower;
                        lb.Position = lower.Position + ebp;
                        lb.FixedZ = lower.FixedZ;
                        BlockContainer lc = GetContainer(lb.Position);
                        lc.LowerBlocks.Add(lb);
                        lb.Container = lc;
                        if (lower.Links == null) {
                            lower.Links = new List<LinkBlock>();
                        }
                        lower.Links.Add(lb);
                    }
                    ebp.row++;
                }
                ebp.col++;
            }
        }
        return lower;
    }

    /// <summary>
    /// Adds the fixed items listed as lower types to the container and keeps its list sorted by
    /// ascending FixedZ.
    /// </summary>
    private void InitLowerBlocks(Config.Block config, Position p) {
        BlockContainer c = GetContainer(p);
        if (c == null) {
            return;
        }
        for (int i = 0; i < config.fixedItems.Length; i++) {
            if (!Config.Block.LowerBlocks.Contains(config.fixedItems[i].id)) {
                continue;
            }
            InitLowerBlock(config.fixedItems[i], c, p);
        }
        c.LowerBlocks.Sort((x, y) => {
            if (x.FixedZ < y.FixedZ) {
                return -1;
            } else if (x.FixedZ > y.FixedZ) {
                return 1;
            }
            return 0;
        });
    }

    public Block InitLayerBlock(Config.GenItem config, Position p) {
        Config.FixedItem c = new Config.FixedItem();
        c.id = config.id;
        c.properties = config.properties;
        return InitLayerBlock(c, p);
    }

    /// <summary>
    /// Creates a layer block at p. Ids 'jellrot' and 'jellro' are placed by the jellrot manager;
    /// others go under the layer parent.
    /// </summary>
    public Block InitLayerBlock(Config.FixedItem config, Position p) {
        Block layer;
        if (config.id == "jellrot" || config.id == "jellro") {
            layer = BlockPool.Instance.GetItem<Block>(config.id, _jellrotManager.transform);
            _jellrotManager.Set((Jellrot)layer, p);
        } else {
            layer = BlockPool.Instance.GetItem<Block>(config.id, _layerBlockParent);
            layer.Position = p;
        }

        layer.transform.localPosition = GetLocalPosition(layer);
        layer.ApplyPropertiesBeforeStart(config.properties);
        layer.OnState(Block.States.Block);
        layer.OnStarted((thisObj) => {
            layer.ApplyProperties(config.properties);
            layer.OnState(Block.States.Block);
        });

        return layer;
    }

    /// <summary>
    /// Stacks the non-lower fixed items on the block at p as covers, sorted by descending FixedZ.
    /// The highest FixedZ sits directly on the block, and each following one covers the previous.
    /// The cell must already hold a block whenever layers exist.
    /// </summary>
    private void InitLayerBlocks(Config.Block config, Position p) {
        List<Block> blocks = new List<Block>();
        for (int i = 0; i < config.fixedItems.Length; i++) {
            if (Config.Block.LowerBlocks.IndexOf(config.fixedItems[i].id) > -1) {
                continue;
            }
            blocks.Add(InitLayerBlock(config.fixedItems[i], p));
        }
        if (blocks.Count == 0) {
            return;
        }
        blocks.Sort((b1, b2) => {
            if (b1.FixedZ > b2.FixedZ) {
                return -1;
            } else if (b1.FixedZ < b2.FixedZ) {
                return 1;
            }
            return 0;
        });
        Block over = GetBlock(p);
        for (int i = 0; i < blocks.Count; i++) {
            over.Over = blocks[i];
            blocks[i].Under = over;
            over = blocks[i];
        }
    }

    private void InitFixedBlocks(Config.Block config, Position p) {
        InitLowerBlocks(config, p);
        InitLayerBlocks(config, p);
    }

    public Block InitBlock(Config.GenItem config, Position p) {
        Block b = MakeBlock(config);
        InitBlock(b, p);
        return b;
    }

    /// <summary>
    /// Registers b at p and snaps its transform to the cell at b's FixedZ depth.
    /// </summary>
    public Block InitBlock(Block b, Position p) {
        SetBlock(p, b);
        b.transform.localPosition = GetLocalPosition(p, b.FixedZ);
        return b;
    }

    /// <summary>
    /// Creates the container and a Soltelio ball maker at p, which makes its first ball at once. In
    /// the Soltelio tutorial, the makers at (5,6) and (6,6) are attacked as soon as their ball has
    /// started.
    /// </summary>
    private void InitSoltelioBallMaker(Config.Block config, Position p)
    {
        BlockContainer c = new BlockContainer(config, p, ContinuousPage);
        SetContainer(p, c);

        SoltelioBallMaker maker = BlockPool.Instance.GetItem<SoltelioBallMaker>("oddrygen", transform);
        SetBlock(p, maker);
        maker.transform.localPosition = GetLocalPosition(maker);
        maker.Config = config;
        maker.OnState(Block.States.Block);
        maker.RefreshRenderer(c);
        maker.Make(this, true);
        _blockMakers.Add(maker);

        if (AutoInitBlock && GameManager.IsSoltelioTutorial())
        {
            if (p == new Position(5, 6) || p == new Position(6, 6)) {
                maker.CurrentSoltelioBall.OnStarted(() => {
                    maker.OnAttacked(this, Time.frameCount, 0);
                });
            }
        }
    }

    /// <summary>
    /// Creates the container and a block maker at p; Update calls Make on every maker in the list
    /// each frame.
    /// </summary>
    private void InitBlockMaker(Config.Block config, Position p) {
        BlockContainer c = new BlockContainer(config, p, ContinuousPage);
        SetContainer(p, c);

        BlockMaker maker = BlockPool.Instance.GetItem<BlockMaker>("blockMaker", transform);
        SetBlock(p, maker);
        maker.transform.localPosition = GetLocalPosition(maker);
        maker.Config = config;
        maker.OnState(Block.States.Block);
        maker.RefreshRenderer(c);
        _blockMakers.Add(maker);
    }

    /// <summary>
    /// Rebuilds a chain of covers from nested 'over' entries, each lying on the previous one, and
    /// loads each cover's data once it has started.
    /// </summary>
    private void InitOverBlockWithJsonData(Block under, IDictionary od, Position p) {
        Block ob;
        Config.GenItem o = new Config.GenItem();
        o.id = JsonUtil.GetString(od, "id");
        if (o.id == "jellrot") {
            ob = BlockPool.Instance.GetItem<Block>(o.id, _jellrotManager.transform);
            _jellrotManager.Set((Jellrot)ob, p);
        } else {
            ob = BlockPool.Instance.GetItem<Block>(o.id, _layerBlockParent);
            ob.Position = p;
        }
        ob.transform.localPosition = GetLocalPosition(ob);
        ob.OnState(Block.States.Block);

        ob.OnStarted((thisObj) => {
            ob.OnState(Block.States.Block);
            ob.FromJsonData(od);
        });

        under.Over = ob;
        ob.Under = under;

        IDictionary n = JsonUtil.Get<IDictionary>(od, "over");
        if (n == null) {
            return;
        }
        InitOverBlockWithJsonData(ob, n, p);
    }

    /// <summary>
    /// Reuses the block already at p, such as a maker-placed or link block, or creates one from the
    /// saved id, then loads its data once it has started. Link blocks keep their own state.
    /// </summary>
    private void InitBlockWithJsonData(Position p, IDictionary d) {
        Block b = GetBlock(p);
        if (b == null) {
            Config.GenItem c = new Config.GenItem();
            c.id = JsonUtil.GetString(d, "id");
            b = InitBlock(c, p);
        }
        b.OnState(Block.States.Block);
        b.OnStarted(() => {
            if (!(b is LinkBlock)) {
                b.OnState(Block.States.Block);
            }
            b.FromJsonData(d);
        });

        IDictionary n = JsonUtil.Get<IDictionary>(d, "over");
        if (n == null) {
            return;
        }
        InitOverBlockWithJsonData(b, n, p);
    }

    /// <summary>
    /// Saved link blocks are skipped because InitLowerBlock creates them together with their owner.
    /// </summary>
    private void InitLowerBlockWithJsonData(Position p, IDictionary d, BlockContainer c) {
        string id = JsonUtil.GetString(d, "id");
        if (id == "linkBlock") {
            return;
        }
        Config.FixedItem f = new Config.FixedItem();
        f.id = id;
        Block b = InitLowerBlock(f, c, p);
        b.OnStarted(() => {
            b.FromJsonData(d);
        });
    }

    private void InitLowerBlocksWithJsonData(Position p, IList d, BlockContainer c) {
        for (int i = 0; i < d.Count; i++) {
            InitLowerBlockWithJsonData(p, d[i] as IDictionary, c);
        }
    }

    /// <summary>
    /// Creates one pipe per handle group and stores it at the index given by the group's id,
    /// filling gaps with null. For ids 2 and then 0, the list becomes [null, null, pipe2] and then
    /// [pipe0, null, pipe2].
    /// </summary>
    private void InitHandlePipes() {
        if (_pageConfig.handleGroups == null || _pageConfig.handleGroups.Length == 0) {
            return;
        }
        for (int i = 0; i < _pageConfig.handleGroups.Length; i++) {
            HandlePipe p = BlockPool.Instance.GetItem<HandlePipe>("h_pipe", BlockParent);
            int pid = _pageConfig.handleGroups[i].id;
            if (pid < _handlePipes.Count) {
                _handlePipes[pid] = p;
            } else if (pid >= _handlePipes.Count) {
                for (int j = _handlePipes.Count; j <= pid; j++) {
                    if (pid == j) {
                        _handlePipes.Add(p);
                    } else {
                        _handlePipes.Add(null);
                    }
                }
            }
            p.Init(_pageConfig.handleGroups[i], this, OnRemovedHandlePipe);
        }
    }

    /// <summary>
    /// Returns a removed pipe to the pool and takes it out of the list.
    /// </summary>
    private void OnRemovedHandlePipe(HandlePipe pipe) {
        BlockPool.Instance.ReleaseItem(pipe);
        int idx = _handlePipes.IndexOf(pipe);
        if (idx > -1) {
            _handlePipes.RemoveAt(idx);
        }
    }
}
