/*
 * Builds and animates a track of board cells around the edge of the grid, and a walker of type
 * Soltelio that follows energy along it. InitBoard lays the track in path order through AddBoard,
 * so a cell's list index is also its step order. _currentIdx marks how far the cells are lit, and
 * _soltelioIdx marks where the walker stands, which can lag behind. AddEnergy moves _currentIdx at
 * once, then flies an effect to each new cell; each arrival lights the cell, queues one signed
 * walker step and calls MoveSoltelio, which walks one cell per tween until it reaches _currentIdx.
 * Landing there fires the cell's one-shot chance event or move arrow, and an arrow feeds back into
 * AddEnergy, while JsonData and FromJsonData save and restore the frontier and the spent flags.
 */
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;
using System.Collections;

public class SoltelioBoard : MonoBehaviourEx
{
    /// <summary>
    /// Per-cell state: the renderers AddBoard creates, the one-shot flags spent by InvokeChance and
    /// InvokeMove, the cell's config, and the facing directions MoveSoltelio uses when stepping
    /// onto this cell forward or backward. chanceRender holds either the question mark or the
    /// obstacle mark and moveRender holds the arrow; AddBoard never fills both on one cell.
    /// </summary>
    class Cell
    {
        public SpriteRenderer offRender;
        public Animator onRender;
        public Animator chanceRender;
        public Animator moveRender;
        public bool disabledChance;
        public bool disabledMove;
        public bool questionChance;
        public Config.SoltelioBoardCell config;
        public Position soltelioFromDirection;
        public Position soltelioToDirection;
        public Position soltelioBackFromDirection;
        public Position soltelioBackToDirection;
        /// <summary>
        /// Signed step count taken from _soltelioMoveBonus, e.g. -2 for an oddryback2 arrow; 0 when
        /// the cell has no arrow.
        /// </summary>
        public int moveBonus;
    }

    /// <summary>
    /// A pending delayed call for one cell and the callback owed to its caller. When a newer call
    /// replaces it, the old tween is killed and this callback is invoked at once, so counters that
    /// wait on it still reach zero.
    /// </summary>
    class CellTween
    {
        public Tween tween;
        public UnityEngine.Events.UnityAction cb;
    }

    /// <summary>
    /// Lifts the walker 0.2 units in y above a cell's sprite position wherever it is placed on a
    /// cell.
    /// </summary>
    private static Vector3 SoltelioMargin = new Vector3(0, 0.2f, 0);

    /// <summary>
    /// Sprite kinds for a cell, used as indices into _offRenderers and _onRenderers and mapped to
    /// scene child names in AddBoard; the arrays of 8 cover the values 0 to 7.
    /// </summary>
    const int TopLeft = 0;
    const int TopRight = 1;
    const int SideRB01 = 2;
    const int SideRB02 = 3;
    const int BottomRight = 4;
    const int BottomLeft = 5;
    const int SideTL01 = 6;
    const int SideTL02 = 7;

    /// <summary>
    /// Forward and back arrow ids reuse the same three arrow prefabs; AddBoard rotates the arrow by
    /// the sign of the bonus to tell them apart.
    /// </summary>
    static Dictionary<string, string> _soltelioMovePrefabs = new Dictionary<string, string>();
    /// <summary>
    /// Signed step counts per arrow id. An id that has one of the arrow prefixes but is absent here
    /// never produces an arrow.
    /// </summary>
    static Dictionary<string, int> _soltelioMoveBonus = new Dictionary<string, int>();
    static SoltelioBoard()
    {
        _soltelioMovePrefabs.Add("oddrymove1", "oddryboard_arrow01");
        _soltelioMovePrefabs.Add("oddrymove2", "oddryboard_arrow02");
        _soltelioMovePrefabs.Add("oddrymove3", "oddryboard_arrow03");

        _soltelioMovePrefabs.Add("oddryback1", "oddryboard_arrow01");
        _soltelioMovePrefabs.Add("oddryback2", "oddryboard_arrow02");
        _soltelioMovePrefabs.Add("oddryback3", "oddryboard_arrow03");

        _soltelioMoveBonus.Add("oddrymove1", 1);
        _soltelioMoveBonus.Add("oddrymove2", 2);
        _soltelioMoveBonus.Add("oddrymove3", 3);

        _soltelioMoveBonus.Add("oddryback1", -1);
        _soltelioMoveBonus.Add("oddryback2", -2);
        _soltelioMoveBonus.Add("oddryback3", -3);
    }

    private Soltelio _soltelio;
    private Transform _portal;

    private Config.SoltelioBoard _config;
    private int _count;
    /// <summary>
    /// Index of the furthest lit cell. AddEnergy moves it at once, before any animation plays.
    /// </summary>
    private int _currentIdx;
    /// <summary>
    /// Cell the walker stands on; it trails _currentIdx while steps are still playing.
    /// </summary>
    private int _soltelioIdx;
    /// <summary>
    /// Backing field for the signed count of walker steps not yet played: positive means forward,
    /// negative means back.
    /// </summary>
    private int __soltelioMoveCount;
    /// <summary>
    /// True while one walker step tween is running, so MoveSoltelio never starts a second step on
    /// top of it.
    /// </summary>
    private bool _soltelioAnimating;

    /// <summary>
    /// Templates for each sprite kind: filled from scene children on first use in AddBoard, cloned
    /// for later cells, and dropped at the end of InitBoard.
    /// </summary>
    [SerializeField]
    private SpriteRenderer[] _offRenderers = new SpriteRenderer[8];

    [SerializeField]
    private Animator[] _onRenderers = new Animator[8];

    /// <summary>
    /// Pending delayed call per cell index; ShowBoardCell, OnCell and OffCell replace an entry
    /// instead of stacking a second one.
    /// </summary>
    private Dictionary<int, CellTween> _cellTweens = new Dictionary<int, CellTween>();

    /// <summary>
    /// Cells in path order: index 0 is where the walker starts and the last index is the goal.
    /// </summary>
    private List<Cell> _cells = new List<Cell>();

    private int _soltelioMoveCount
    {
        get
        {
            return __soltelioMoveCount;
        }
        set
        {
            __soltelioMoveCount = value;
        }
    }

    public bool IsCompleted
    {
        get
        {
            // True once the lit frontier reaches the last cell, which can happen before the walker
            // gets there.
            return _currentIdx == _count - 1;
        }
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        _cells = null;
        _soltelio = null;
        _portal = null;
        _config = null;
        _offRenderers = null;
        _onRenderers = null;
    }

    /// <summary>
    /// Creates the walker and the portal hidden. InitBoard needs both the config and _portal, so it
    /// runs here if SetConfig came first, or from SetConfig if the component had already started.
    /// </summary>
    protected override void Started()
    {
        base.Started();

        _soltelio = Common.Instance.InstantiateResource<Soltelio>("prefabs/ingame/object/mode/oddrymode_soltelio", transform);
        _soltelio.gameObject.SetActive(false);

        _portal = Common.Instance.InstantiateResource<Transform>("prefabs/ingame/object/mode/oddrymode_portal", transform).transform;
        _portal.gameObject.SetActive(false);

        if (_config != null)
        {
            InitBoard();
        }
    }

    public void SetConfig(Config.SoltelioBoard config)
    {
        _config = config;
        if (IsStarted)
        {
            InitBoard();
        }
    }

    /// <summary>
    /// Walks the grid edge in four legs and adds one cell per position: row 1 from col 9 down to 1,
    /// col 1 from row 2 up to 11, row 11 from col 2 to 10, then col 10 from row 10 down to 1. That
    /// gives 9 + 10 + 9 + 10 = 38 cells. Each leg ends on a corner kind, and the straight cells
    /// alternate between two side sprites by _count parity.
    /// </summary>
    private void InitBoard()
    {
        Position pos = Position.Create();

        pos.row = 1;
        pos.col = 9;
        while (pos.col >= 1)
        {
            if (pos.col == 1)
            {
                AddBoard(BottomLeft, pos, Position.DownLeft,
                        Position.Left, Position.Up,
                        Position.Down, Position.Up);
            }
            else
            {
                // _count is the number of cells added so far, so neighbours alternate: col 9
                // (_count 0) gets SideRB01 and col 8 (_count 1) gets SideRB02.
                AddBoard(_count % 2 == 1 ? SideRB02 : SideRB01, pos, Position.Down,
                        Position.Left, Position.Right);
            }
            pos.col--;
        }

        pos.col = 1;
        pos.row = 2;
        while (pos.row < 12)
        {
            if (pos.row == 11)
            {
                AddBoard(TopLeft, pos, Position.UpLeft,
                        Position.Up, Position.Right,
                        Position.Left, Position.Right);
            }
            else
            {
                AddBoard(_count % 2 == 1 ? SideTL01 : SideTL02, pos, Position.Left,
                        Position.Up, Position.Down);
            }
            pos.row++;
        }

        pos.row = 11;
        pos.col = 2;
        while (pos.col < 11)
        {
            if (pos.col == 10)
            {
                AddBoard(TopRight, pos, Position.UpRight,
                        Position.Right, Position.Down,
                        Position.Up, Position.Down);
            }
            else
            {
                AddBoard(_count % 2 == 1 ? SideTL01 : SideTL02, pos, Position.Up,
                        Position.Right, Position.Left);
            }
            pos.col++;
        }

        pos.col = 10;
        pos.row = 10;
        while (pos.row >= 1)
        {
            if (pos.row == 1)
            {
                AddBoard(BottomRight, pos, Position.DownRight,
                        Position.Down, Position.Up);
            }
            else
            {
                AddBoard(_count % 2 == 1 ? SideRB02 : SideRB01, pos, Position.Right,
                        Position.Down, Position.Up);
            }
            pos.row--;
        }

        // Every cell now holds its own renderers, so the templates are released.
        _offRenderers = null;
        _onRenderers = null;

        Vector3 portalPos = Util.Vec3(Page.GetLocalPosition(new Position(10, 1), 0), 0.287f);
        portalPos.y += 0.04f;
        _portal.transform.localPosition = portalPos;
    }

    /// <summary>
    /// Straight-cell form: the walker faces soltelioFromDirection both when entering and when
    /// leaving forward, and soltelioFromDirection is also passed as the back-to direction.
    /// </summary>
    private void AddBoard(int type, Position p, Position d, Position soltelioFromDirection, Position soltelioBackFromDirection)
    {
        AddBoard(type, p, d, soltelioFromDirection, soltelioFromDirection, soltelioBackFromDirection, soltelioFromDirection);
    }

    /// <summary>
    /// Builds one cell at grid position p. It rolls an arrow or a marker from the config, reuses or
    /// clones the sprite pair for the kind, offsets it toward d, hides everything and appends the
    /// cell with _count as its index. The config is indexed [col, row].
    /// </summary>
    private void AddBoard(int type, Position p, Position d, Position soltelioFromDirection, Position soltelioToDirection, Position soltelioBackFromDirection, Position soltelioBackToDirection)
    {
        Config.SoltelioBoardCell cell = _config.cells[p.col, p.row];

        Animator chanceRender = null;
        Animator moveRender = null;
        Animator moveIndicateRender = null;
        int moveBonus = 0;
        bool questionChance = false;

        if (cell.genItems != null && cell.genItems.Length > 0)
        {
            // Scans items up to the first arrow id; questionChance records a special block or
            // paint seen before that point.
            bool existMove = false;            
            for (int i = 0; i < cell.genItems.Length; i++)
            {
                if (cell.genItems[i].id.IndexOf("oddrymove") == 0 || cell.genItems[i].id.IndexOf("oddryback") == 0)
                {
                    existMove = true;
                    break;
                }
                else if (!questionChance)
                {
                    if (SpecialBlock.IsSpecial(cell.genItems[i].id) || cell.genItems[i].id == "paint")
                    {
                        questionChance = true;
                    }
                }
            }
            if (existMove)
            {
                // Weighted pick of the first arrow item whose running rate total reaches the roll.
                // A roll that lands on a non-arrow item carries on to the next arrow after it:
                // with item A at rate 2, oddrymove2 at rate 1, total 3 and roll 1.5, A is skipped
                // and moveBonus becomes 2. If no arrow follows the roll, the cell gets no arrow.
                float rate = Util.Random(0, cell.totalGenRate);
                float totalRate = 0;
                for (int i = 0; i < cell.genItems.Length; i++)
                {
                    totalRate += cell.genItems[i].genRate;
                    if (rate <= totalRate && _soltelioMovePrefabs.ContainsKey(cell.genItems[i].id))
                    {
                        moveBonus = _soltelioMoveBonus[cell.genItems[i].id];
                        moveIndicateRender = Common.Instance.InstantiateResource<Animator>("prefabs/ingame/object/mode/" + _soltelioMovePrefabs[cell.genItems[i].id], transform);
                        break;
                    }
                }
            }
            else 
            {
                // A cell without arrows gets a question mark when a special block or paint was
                // found, otherwise an obstacle mark; both end up in Cell.chanceRender.
                if (questionChance)
                {
                    chanceRender = Common.Instance.InstantiateResource<Animator>("prefabs/ingame/object/mode/oddryboard_questionmark", transform);
                }
                else
                {
                    moveRender = Common.Instance.InstantiateResource<Animator>("prefabs/ingame/object/mode/oddryboard_obstaclemark", transform);
                }
            }
        }

        SpriteRenderer off;
        Animator on;
        // The first cell of each kind takes the scene child as it is and caches it; later cells of
        // that kind clone it and reset the clone's rotation.
        if (_offRenderers[type] == null)
        {
            string name;
            switch (type)
            {
                case TopLeft:
                    name = "top_left";
                    break;
                case TopRight:
                    name = "top_right";
                    break;
                case SideRB01:
                    name = "side_rb_01";
                    break;
                case SideRB02:
                    name = "side_rb_02";
                    break;
                case BottomRight:
                    name = "bottom_right";
                    break;
                case BottomLeft:
                    name = "bottom_left";
                    break;
                case SideTL01:
                    name = "side_tl_01";
                    break;
                default:
                    name = "side_tl_02";
                    break;
            }
            off = _offRenderers[type] = transform.Find(name).GetComponent<SpriteRenderer>();
            on = _onRenderers[type] = transform.Find(name + "_on").GetComponent<Animator>();
        }
        else
        {
            off = Instantiate(_offRenderers[type], transform);
            off.transform.localRotation = Quaternion.Euler(0, 0, 0);
            on = Instantiate(_onRenderers[type], transform);
            on.transform.localRotation = Quaternion.Euler(0, 0, 0);
        }

        // Pushes the sprites 0.05 units toward d on each axis that d has a component in.
        Vector3 offset = Vector3.zero;
        if (d.col < 0)
        {
            offset.x -= 0.05f;
        }
        else if (d.col > 0)
        {
            offset.x += 0.05f;
        }
        if (d.row < 0)
        {
            offset.y -= 0.05f;
        }
        else if (d.row > 0)
        {
            offset.y += 0.05f;
        }
        // Side sprites whose d has a column part are turned 90 degrees; corner sprites keep their
        // rotation and get only a fifth of the offset, 0.01 units.
        if (type == SideRB01 || type == SideRB02 || type == SideTL01 || type == SideTL02)
        {
            if (d.col < 0)
            {
                off.transform.localRotation = Quaternion.Euler(0, 0, 90);
                on.transform.localRotation = Quaternion.Euler(0, 0, 90);
            }
            else if (d.col > 0)
            {
                off.transform.localRotation = Quaternion.Euler(0, 0, 90);
                on.transform.localRotation = Quaternion.Euler(0, 0, 90);
            }
        }
        else
        {
            offset *= 0.2f;
        }

        // Depth drops by 0.00001 per cell index, and the off, on and marker layers start at 0.29,
        // 0.289 and 0.288, so no two sprites share a depth; e.g. cell 10's on sprite sits at
        // 0.2889.
        off.transform.localPosition = Util.Vec3(Page.GetLocalPosition(p, 0), 0.29f - _count * 0.00001f) + offset;
        on.transform.localPosition = Util.Vec3(Page.GetLocalPosition(p, 0), 0.289f - _count * 0.00001f) + offset;

        if (chanceRender != null)
        {
            chanceRender.transform.localPosition = Util.Vec3(Page.GetLocalPosition(p, 0), 0.288f - _count * 0.00001f) + offset;
            chanceRender.gameObject.SetActive(false);
        }

        if (moveRender != null)
        {
            moveRender.transform.localPosition = Util.Vec3(Page.GetLocalPosition(p, 0), 0.288f - _count * 0.00001f) + offset;
            moveRender.gameObject.SetActive(false);
        }        

        if (moveIndicateRender != null)
        {
            moveIndicateRender.transform.localPosition = Util.Vec3(Page.GetLocalPosition(p, 0), 0.288f - _count * 0.00001f) + offset;
            moveIndicateRender.gameObject.SetActive(false);

            // Arrows follow the walker's forward leaving direction and are flipped for back
            // arrows: col < 0 gives 90 forward or -90 back, col > 0 gives -90 or 90, row < 0 gives
            // 180 only forward, and row > 0 gives 180 only back. The remaining vertical cases keep
            // the prefab's rotation.
            int rotateDir = moveBonus > 0 ? 1 : -1;

            if (soltelioToDirection.col < 0)
            {
                moveIndicateRender.transform.localRotation = Quaternion.Euler(0, 0, 90 * rotateDir);                
            }
            else if (soltelioToDirection.col > 0)
            {
                moveIndicateRender.transform.localRotation = Quaternion.Euler(0, 0, -90 * rotateDir);
            }
            else if (soltelioToDirection.row < 0 && rotateDir > 0)
            {
                moveIndicateRender.transform.localRotation = Quaternion.Euler(0, 0, 180 * rotateDir);
            }
            else if(soltelioToDirection.row > 0 && rotateDir < 0)
            {
                moveIndicateRender.transform.localRotation = Quaternion.Euler(0, 0, 180);                
            }
        }

        Cell item = new Cell();
        item.offRender = off;
        item.onRender = on;
        item.chanceRender = chanceRender != null ? chanceRender : moveRender;
        item.moveRender = moveIndicateRender;
        item.moveBonus = moveBonus;
        item.soltelioFromDirection = soltelioFromDirection;
        item.soltelioToDirection = soltelioToDirection;
        item.soltelioBackFromDirection = soltelioBackFromDirection;
        item.soltelioBackToDirection = soltelioBackToDirection;
        item.config = cell;
        item.questionChance = questionChance;

        // Cells start hidden; ShowBoard reveals them.
        off.gameObject.SetActive(false);
        on.gameObject.SetActive(false);

        _cells.Add(item);
        _count++;
    }

    /// <summary>
    /// Fades the cell's off sprite in from transparent over 0.5 s while it shrinks from 1.06 to 1,
    /// and treats the img child of the cell's marker and arrow the same way.
    /// </summary>
    private void ShowBoard(int i)
    {
        var off = _cells[i].offRender;
        off.gameObject.SetActive(true);
        off.color = new Color(1, 1, 1, 0);
        off.DOFade(1, 0.5f);
        off.transform.localScale = new Vector3(1.06f, 1.06f, 1);
        off.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.InBack);

        if (_cells[i].chanceRender != null)
        {
            Animator chance = _cells[i].chanceRender;
            chance.gameObject.SetActive(true);
            off = TransformUtil.FindComponent<SpriteRenderer>(chance.transform, "img");
            off.color = new Color(1, 1, 1, 0);
            off.DOFade(1, 0.5f);
            off.transform.localScale = new Vector3(1.06f, 1.06f, 1);
            off.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.InBack);
        }

        if (_cells[i].moveRender != null)
        {
            Animator move = _cells[i].moveRender;
            move.gameObject.SetActive(true);
            off = TransformUtil.FindComponent<SpriteRenderer>(move.transform, "img");
            off.color = new Color(1, 1, 1, 0);
            off.DOFade(1, 0.5f);
            off.transform.localScale = new Vector3(1.06f, 1.06f, 1);
            off.transform.DOScale(Vector3.one, 0.5f).SetEase(Ease.InBack);
        }
    }

    /// <summary>
    /// Intro sequence: reveals all cells over 2 s, shows the portal and lights cell 0 at 2.3 s,
    /// drops the walker onto cell 0 from 2.5 s, and calls callback when the drop ends at about 3 s.
    /// </summary>
    public void ShowBoard(UnityEngine.Events.UnityAction callback)
    {
        int index = 0;
        // The setter reveals every index between the last value and v, so a frame that jumps
        // several steps skips no cell. Step 0 reveals the last cell and step k reveals cell k - 1,
        // so for 38 cells the order is 37, 0, 1, ... 36.
        DOTween.To(() => index, delegate (int v)
        {
            while (index < v)
            {
                if (index == 0)
                {
                    ShowBoard(_cells.Count - 1);
                }
                else
                {
                    ShowBoard(index - 1);
                }
                index++;
            }
            index = v;
        }, _cells.Count, 2.0f).SetEase(Ease.InOutQuad).SetTarget(transform);

        DOVirtual.DelayedCall(2.3f, delegate ()
        {
            _portal.gameObject.SetActive(true);
            _portal.transform.DOPunchScale(new Vector3(0.15f, 0.15f, 0), 0.3f, 10, 1);

            _cells[0].onRender.gameObject.SetActive(true);
            _cells[0].onRender.Play("oddrymode_board_colorchange");

            DOVirtual.DelayedCall(0.5f, delegate ()
            {
                // Once cell 0's color change has played, its off sprite is hidden and only the lit
                // sprite remains.
                _cells[0].offRender.gameObject.SetActive(false);
            }, false).SetTarget(transform);
        }).SetTarget(transform);

        DOVirtual.DelayedCall(2.5f, delegate()
        {
            _soltelio.gameObject.SetActive(true);
            _soltelio.OnStarted(delegate ()
            {
                _soltelio.AniHelper.Play("oddrymode_side_reset");
            });

            // Fades every sprite of the walker in over 0.4 s.
            var renderes = _soltelio.GetComponentsInChildren<SpriteRenderer>();
            for (int i = 0; i < renderes.Length; i++)
            {
                renderes[i].color = new Color(1, 1, 1, 0);
                renderes[i].DOFade(1, 0.4f);
            }

            Vector3 pos = Util.Vec3(_cells[0].offRender.transform.localPosition, 0.286f) + SoltelioMargin;
            // The walker starts 1 unit above its spot and falls onto it in 0.5 s.
            _soltelio.transform.localPosition = pos + new Vector3(0f, 1f, 0f);
            _soltelio.transform.DOLocalMoveY(pos.y, 0.5f, false).SetEase(Ease.InQuad).OnComplete(delegate ()
            {
                callback();
            });
        }, false).SetTarget(transform);
    }

    /// <summary>
    /// Schedules cell cellIdx to change after delay. Any pending call for the cell is killed and
    /// its callback fired first. When the delay ends, the choice is made from _currentIdx at that
    /// moment, not at scheduling: OnCell if cellIdx &lt;= _currentIdx, otherwise OffCell, and that
    /// call then owns endcb.
    /// </summary>
    private void ShowBoardCell(int cellIdx, bool on, float delay, UnityEngine.Events.UnityAction endcb)
    {
        if (_cellTweens.ContainsKey(cellIdx))
        {
            _cellTweens[cellIdx].tween.Kill(false);
            UnityEngine.Events.UnityAction cb = _cellTweens[cellIdx].cb;
            _cellTweens.Remove(cellIdx);
            if (cb != null)
            {
                cb();
            }
        }

        CellTween add = new CellTween();
        add.cb = endcb;
        add.tween = DOVirtual.DelayedCall(delay, delegate ()
        {
            // Acts only if this call still owns the cell's entry; otherwise it just passes endcb
            // on, so the caller is not left waiting.
            if (_cellTweens.ContainsKey(cellIdx) && add.cb == _cellTweens[cellIdx].cb)
            {
                _cellTweens.Remove(cellIdx);
                if (cellIdx <= _currentIdx)
                {
                    OnCell(cellIdx, endcb);
                }
                else
                {
                    OffCell(cellIdx, endcb);
                }
            }
            else if (endcb != null)
            {
                endcb();
            }
        }, false).SetTarget(transform);
        _cellTweens.Add(cellIdx, add);
    }

    /// <summary>
    /// Plays the lit color change with a sound. After 0.5 s, if this call still owns the cell's
    /// entry, it hides the off sprite when i &gt;= _currentIdx and calls cb. A replaced call's
    /// callback runs at once, so callers waiting on cb are answered even when a later call takes
    /// over the cell.
    /// </summary>
    private void OnCell(int i, UnityEngine.Events.UnityAction cb)
    {
        _cells[i].onRender.gameObject.SetActive(true);
        _cells[i].onRender.Play("oddrymode_board_colorchange");
        SoundManager.Instance.PlayEffect("soltelio_board_enable");

        if (_cellTweens.ContainsKey(i))
        {
            _cellTweens[i].tween.Kill(false);
            UnityEngine.Events.UnityAction checkCb = _cellTweens[i].cb;
            _cellTweens.Remove(i);
            if (checkCb != null)
            {
                checkCb();
            }
        }

        CellTween add = new CellTween();
        add.cb = cb;
        add.tween = DOVirtual.DelayedCall(0.5f, delegate()
        {
            if (_cellTweens.ContainsKey(i) && add.cb == _cellTweens[i].cb)
            {
                _cellTweens.Remove(i);
                if (i >= _currentIdx)
                {
                    _cells[i].offRender.gameObject.SetActive(false);
                }                
                if (cb != null)
                {
                    cb();
                }
            }            
            else if (cb != null)
            {
                cb();
            }
        }, false).SetTarget(transform);
        _cellTweens.Add(i, add);
    }

    /// <summary>
    /// Grays a cell: shows the off sprite and plays the gray change on the lit one, replacing any
    /// pending call the same way OnCell does. After 0.5 s the owning call hides the lit sprite for
    /// cells below _currentIdx and calls cb.
    /// </summary>
    private void OffCell(int i, UnityEngine.Events.UnityAction cb)
    {
        if (_cellTweens.ContainsKey(i))
        {
            _cellTweens[i].tween.Kill(false);
            UnityEngine.Events.UnityAction checkCb = _cellTweens[i].cb;
            _cellTweens.Remove(i);
            if (checkCb != null)
            {
                checkCb();
            }
        }

        _cells[i].offRender.gameObject.SetActive(true);
        _cells[i].onRender.gameObject.SetActive(true);
        _cells[i].onRender.Play("oddrymode_board_colorchange_gray");
        SoundManager.Instance.PlayEffect("soltelio_board_disable");

        CellTween add = new CellTween();
        add.cb = cb;
        add.tween = DOVirtual.DelayedCall(0.5f, delegate ()
        {
            if (_cellTweens.ContainsKey(i) && add.cb == _cellTweens[i].cb)
            {
                _cellTweens.Remove(i);
                if (i < _currentIdx)
                {
                    _cells[i].onRender.gameObject.SetActive(false);
                }                
                if (cb != null)
                {
                    cb();
                }
            }
            else if (cb != null)
            {
                cb();
            }
        }, false).SetTarget(transform);
        _cellTweens.Add(i, add);
    }

    /// <summary>
    /// Reconciles each cell with _currentIdx, from cellIdx to the end when direction &gt; 0 or down
    /// to 0 otherwise. Unlit cells at or below the frontier are lit, lit ones above it are grayed,
    /// and the rest are left alone. cb goes only to the starting cell and is called directly when
    /// that cell needs no change.
    /// </summary>
    private void CheckAllBoardCell(int cellIdx, int direction, UnityEngine.Events.UnityAction cb)
    {
        if (direction > 0)
        {
            for (int i = cellIdx; i < _cells.Count; i++)
            {
                if (_currentIdx >= i && !_cells[i].onRender.gameObject.activeSelf)
                {
                    OnCell(i, cellIdx == i ? cb : null);
                }
                else if (_currentIdx < i && _cells[i].onRender.gameObject.activeSelf)
                {
                    OffCell(i, cellIdx == i ? cb : null);
                }
                else if (cellIdx == i && cb != null)
                {
                    cb();
                }
            }
        }
        else
        {
            for (int i = cellIdx; i >= 0; i--)
            {
                if (_currentIdx >= i && !_cells[i].onRender.gameObject.activeSelf)
                {
                    OnCell(i, cellIdx == i ? cb : null);
                }
                else if (_currentIdx < i && _cells[i].onRender.gameObject.activeSelf)
                {
                    OffCell(i, cellIdx == i ? cb : null);
                }
                else if (cellIdx == i && cb != null)
                {
                    cb();
                }
            }
        }        
    }

    /// <summary>
    /// Flies an energy effect from the ball to the cell, then changes the cell through the other
    /// overload. endcb reaches the caller after the cell's change, or right on arrival if the cell
    /// already has a call pending.
    /// </summary>
    private void ShowBoardCell(int cellIdx, float delay, Vector3 ballPosition, UnityEngine.Events.UnityAction endcb)
    {
        // Converts the world ball position into board-local space, so the path and the cell share
        // coordinates.
        Vector3 from = Util.Vec3(transform.InverseTransformPoint(ballPosition), 0.1f);
        Vector3 to = Util.Vec3(_cells[cellIdx].onRender.transform.localPosition, 0.1f);
        Vector3[] wayPoints = new Vector3[2];

        float distance = Vector3.Distance(from, to);
        float angle = TransformUtil.NormalizeDegree(TransformUtil.GetZAngle(from, to));

        int direct = 1;
        if (Util.Random(0, 1) == 0)
        {
            direct = -1;
        }
                
        // One control point, 20% of the distance from the start and turned 290 or -290 degrees
        // from the start-to-cell angle, bends the Catmull-Rom path into an arc to one side.
        wayPoints[0] = from + TransformUtil.RotatePointAroundPivot(new Vector3(distance * 0.2f, 0, 0), Vector3.zero, angle + 290 * direct);
        wayPoints[1] = to;

        DOVirtual.DelayedCall(delay, delegate () {
            Transform efEnergy = EffectPool.Instance.GetItem<Transform>("oddryball_energy", from, transform);
            SoundManager.Instance.PlayEffect("soltelio_energy");
            efEnergy.DOLocalPath(wayPoints, 0.8f, PathType.CatmullRom, PathMode.TopDown2D, 10).SetEase(Ease.InCubic).OnComplete(delegate()
            {
                EffectPool.Instance.ReleaseItem(efEnergy);

                Transform efBoard = EffectPool.Instance.GetItem<Transform>("oddryball_board_change", to, transform);
                DOVirtual.DelayedCall(0.3f, delegate ()
                {
                    EffectPool.Instance.ReleaseItem(efBoard);
                }, false).SetTarget(transform);

                // With a call already pending, the cell is left to that call and endcb is answered
                // here, so the AddEnergy counter still advances.
                if (_cellTweens.ContainsKey(cellIdx))
                {
                    endcb();
                }
                else
                {
                    ShowBoardCell(cellIdx, true, 0, endcb);
                }
            });
        }, false).SetTarget(transform);
    }

    /// <summary>
    /// Lights the next energy cells from the ball and moves the walker after them. Energy is
    /// clamped so _currentIdx stops at the last cell: with 38 cells, _currentIdx 35 and energy 5,
    /// energy becomes 2. _currentIdx moves at once and the goal event fires here, before any
    /// animation runs. Each flight starts 0.3 s after the one before, and cb runs once the last
    /// arrival has been counted.
    /// </summary>
    public void AddEnergy(int energy, Vector3 ballPosition, UnityEngine.Events.UnityAction cb)
    {
        // With energy clamped to 0, count starts at 0 and checkCb never fires, so cb is called
        // directly. The early return keeps cb from being lost on a finished board.
        if (_currentIdx >= _count - 1)
        {
            cb();
            return;
        }

        if ((_currentIdx + energy) >= _count)
        {
            energy = _count - _currentIdx - 1;
        }        
        else if ((_currentIdx + energy) < 0)
        {
            energy = -_currentIdx;            
        }

        int count = Mathf.Abs(energy);
        if (count == 0)
        {
            cb();
            return;
        }
        // Runs once per cell arrival: it queues one step and nudges the walker. MoveSoltelio
        // ignores the nudge while a step is playing and picks up the queued step when that step
        // ends.
        UnityEngine.Events.UnityAction checkCb = delegate () {
            count--;
            // The walker step count is signed, so forward and back requests cancel each other
            // before MoveSoltelio uses them.
            _soltelioMoveCount += energy > 0 ? 1 : -1;
            MoveSoltelio();
            if (count == 0)
            {
                cb();
            }
        };

        for (int i = 0; i < Mathf.Abs(energy); i++)
        {
            _currentIdx++;
            ShowBoardCell(_currentIdx, i * 0.3f, ballPosition, checkCb);
        }

        if (_currentIdx == _count - 1)
        {
            EventManager.TriggerEvent(EventName.Game_CompletedSoltelioGoal);
        }
    }

    /// <summary>
    /// Arrow form used by InvokeMove, where energy may be negative. Forward cells are advanced and
    /// then lit. Back cells are scheduled at _currentIdx before it drops, so with _currentIdx 10
    /// and energy -2, cells 10 and 9 are grayed and the frontier ends at 8. A back request is
    /// clamped at cell 0, and nothing happens once the board is complete.
    /// </summary>
    private void AddEnergy(int energy, UnityEngine.Events.UnityAction cb)
    {
        if (_currentIdx >= _count - 1)
        {
            cb();
            return;
        }

        if ((_currentIdx + energy) >= _count)
        {
            energy = _count - _currentIdx - 1;
        }
        else if ((_currentIdx + energy) < 0)
        {
            energy = -_currentIdx;
        }        

        int count = Mathf.Abs(energy);
        if (count == 0)
        {
            cb();
            return;
        }
        UnityEngine.Events.UnityAction checkCb = delegate ()
        {
            count--;
            _soltelioMoveCount += energy > 0 ? 1 : -1;
            MoveSoltelio();
            if (count == 0)
            {
                cb();
            }
        };

        if (energy > 0)
        {
            for (int i = 0; i < Mathf.Abs(energy); i++)
            {
                _currentIdx++;
                ShowBoardCell(_currentIdx, true, i * 0.3f, checkCb);
            }
        }
        else
        {
            for (int i = 0; i < Mathf.Abs(energy); i++)
            {
                ShowBoardCell(_currentIdx, false, i * 0.3f, checkCb);
                _currentIdx--;
            }
        }

        if (_currentIdx == _count - 1)
        {
            EventManager.TriggerEvent(EventName.Game_CompletedSoltelioGoal);
        }
    }

    /// <summary>
    /// Plays one walker step in the queued direction. When the step ends, the walker either stops
    /// on the frontier and fires that cell's chance or arrow, or calls this method again for the
    /// next step. Forward steps use the target cell's forward direction pair and back steps use its
    /// back pair.
    /// </summary>
    private void MoveSoltelio()
    {
        if (_soltelioAnimating || _soltelioMoveCount == 0)
        {
            return;
        }

        _soltelioAnimating = true;

        int direction;
        string aniName;
        Position toPosition;
        Cell cell;
        Position fromPosition;

        if (_soltelioMoveCount > 0)
        {
            direction = 1;
            _soltelioMoveCount--;
            // This relies on _soltelioIdx + direction staying in range, which the clamping in
            // AddEnergy keeps.
            cell = _cells[_soltelioIdx + direction];
            fromPosition = cell.soltelioFromDirection;
            toPosition = cell.soltelioToDirection;
        }
        else 
        {
            direction = -1;
            _soltelioMoveCount++;
            cell = _cells[_soltelioIdx + direction];
            fromPosition = cell.soltelioBackFromDirection;
            toPosition = cell.soltelioBackToDirection;  
        }

        int rotate = 0;
        // The step pose follows the entry direction: a column part picks a side walk, mirrored by
        // a 180 degree y turn for positive columns; otherwise row < 0 gives the front walk and any
        // other row the back walk.
        if (fromPosition.col < 0)
        {
            aniName = "oddrymode_side";
        }
        else if (fromPosition.col > 0)
        {
            aniName = "oddrymode_side_r";
            rotate = 180;
        }
        else if (fromPosition.row < 0)
        {
            aniName = "oddrymode_front";
        }
        else
        {
            aniName = "oddrymode_back";
        }
        
        _soltelio.AniHelper.Play(aniName);
        SoundManager.Instance.PlayEffect("soltelio_step");
        _soltelio.transform.localRotation = Quaternion.Euler(0, rotate, 0);

        Cell nextCell = _cells[_soltelioIdx + direction];
        Vector3 pos = Util.Vec3(nextCell.offRender.transform.localPosition, 0.286f) + SoltelioMargin;
        _soltelio.transform.DOLocalMove(pos, 0.4f, false).SetEase(Ease.Linear).OnComplete(delegate ()
        {
            rotate = 0;
            _soltelioAnimating = false;
            // _soltelioIdx changes only when the step lands, so WaitAnimation and the frontier
            // check see the cell the walker is actually on.
            _soltelioIdx += direction;
            // The goal cell plays the complete animation whichever way the walker arrived.
            if (_soltelioIdx == _count - 1)
            {
                aniName = "oddrymode_complete";
                SoundManager.Instance.PlayEffect("soltelio_goal");
            }
            else if (toPosition.col < 0)
            {
                aniName = "oddrymode_side_reset";
            }
            else if (toPosition.col > 0)
            {
                aniName = "oddrymode_side_r_reset";
                rotate = 180;
            }
            else if (toPosition.row < 0)
            {
                aniName = "oddrymode_front_reset";
            }
            else
            {
                aniName = "oddrymode_back_reset";
            }
            
            _soltelio.AniHelper.Play(aniName);
            _soltelio.transform.localRotation = Quaternion.Euler(0, rotate, 0);

            // Only the frontier cell triggers effects; cells passed on the way are not invoked. A
            // cell has a marker or an arrow but not both, so at most one of these two calls acts.
            if (_currentIdx == _soltelioIdx)
            {
                InvokeChance(_soltelioIdx);
                InvokeMove(_soltelioIdx);
            }
            else
            {
                MoveSoltelio();
            }
        });
    }

    /// <summary>
    /// One-shot: marks the cell spent, plays its mark and picks an item by weighted roll over the
    /// cell's genItems. Obstacle cells also pass through here, because their mark is stored in
    /// chanceRender; questionChance in the event tells the two apart. No event is raised when the
    /// roll falls beyond the summed rates.
    /// </summary>
    private void InvokeChance(int cellIdx)
    {
        Cell cell = _cells[cellIdx];

        if (cell.disabledChance || cell.chanceRender == null)
        {
            return;
        }

        cell.disabledChance = true;
        cell.chanceRender.Play("oddryboard_questionmark");
        SoundManager.Instance.PlayEffect("soltelio_board_chance");

        Config.GenItem item = null;
        float rate = Util.Random(0f, cell.config.totalGenRate);
        float totalRate = 0;
        for (int i = 0; i < cell.config.genItems.Length; i++)
        {
            totalRate += cell.config.genItems[i].genRate;
            if (rate <= totalRate)
            {
                item = cell.config.genItems[i];
                break;
            }
        }

        if (item != null)
        {
            // The event carries the mark's position in world space.
            Vector3 pos = transform.TransformPoint(_cells[cellIdx].chanceRender.transform.localPosition);
            EventManager.TriggerEvent(EventName.Game_SoltelioChance, new Game_SoltelioChance(pos, item, cell.questionChance));
        }
    }

    /// <summary>
    /// One-shot: marks the arrow spent and feeds its signed bonus into the private AddEnergy. The
    /// arrow plays its finish animation once the extra cells are counted and hides 0.4 s later.
    /// This runs from MoveSoltelio's completion after _soltelioAnimating has been cleared, so the
    /// new steps start the walker again right away.
    /// </summary>
    private void InvokeMove(int cellIdx)
    {
        Cell cell = _cells[cellIdx];

        if (cell.disabledMove || cell.moveRender == null)
        {
            return;
        }

        cell.disabledMove = true;
        cell.moveRender.Play("oddryboard_arrow_invocation");
        AddEnergy(cell.moveBonus, delegate ()
        {
            cell.moveRender.Play("oddryboard_arrow_finish");
            DOVirtual.DelayedCall(0.4f, delegate () {
                cell.moveRender.gameObject.SetActive(false);
            }, false).SetTarget(transform);
        });
    }

    /// <summary>
    /// Polls every 0.2 s of scaled time until the walker is idle on the frontier with no queued
    /// steps, then calls callback. An arrow fired on landing keeps it waiting, because the arrow
    /// moves the frontier and queues more steps.
    /// </summary>
    public void WaitAnimation(UnityEngine.Events.UnityAction callback)
    {
        if (!_soltelioAnimating && _currentIdx == _soltelioIdx && _soltelioMoveCount == 0)
        {
            callback();
        }
        else
        {
            DOVirtual.DelayedCall(0.2f, delegate () {
                WaitAnimation(callback);
            }, false).SetTarget(transform);
        }
    }

    /// <summary>
    /// Saves the frontier and, for each cell in path order, whether its chance (dc) and its arrow
    /// (dm) are spent. Which arrow or marker a cell got is rolled in AddBoard and is not part of
    /// the data.
    /// </summary>
    public Dictionary<string, object> JsonData()
    {
        Dictionary<string, object> data = new Dictionary<string, object>();

        data.Add("currentIdx", _currentIdx);

        List<Dictionary<string, object>> cells = new List<Dictionary<string, object>>();
        for (int i = 0; i < _cells.Count; i++)
        {
            Dictionary<string, object> cellData = new Dictionary<string, object>();
            cellData.Add("dc", _cells[i].disabledChance);
            cellData.Add("dm", _cells[i].disabledMove);
            cells.Add(cellData);
        }
        data.Add("cells", cells);

        return data;
    }

    /// <summary>
    /// Restores a saved board onto cells already built by InitBoard. The walker is placed on the
    /// frontier with no step animation, spent marks are hidden, cells up to the frontier are shown
    /// lit and the rest unlit.
    /// </summary>
    public void FromJsonData(IDictionary data)
    {
        // The walker and the frontier share the saved index, so no steps are left to replay.
        _currentIdx = _soltelioIdx = JsonUtil.GetInt(data, "currentIdx");

        Cell cell;        
        IList cells = JsonUtil.Get<IList>(data, "cells");
        for (int i = 0; i < _cells.Count; i++)
        {
            cell = _cells[i];
            IDictionary cellData = JsonUtil.Get<IDictionary>(cells, i);

            cell.disabledChance = JsonUtil.GetBool(cellData, "dc");
            cell.disabledMove = JsonUtil.GetBool(cellData, "dm");

            if (cell.disabledChance && cell.chanceRender != null)
            {
                cell.chanceRender.gameObject.SetActive(false);
            }
            else if(cell.chanceRender != null)
            {
                cell.chanceRender.gameObject.SetActive(true);
            }

            if (cell.disabledMove && cell.moveRender != null)
            {
                cell.moveRender.gameObject.SetActive(false);
            }
            else if (cell.moveRender != null)
            {
                cell.moveRender.gameObject.SetActive(true);
            }

            if (i <= _currentIdx)
            {
                cell.onRender.gameObject.SetActive(true);
                cell.onRender.Play("oddrymode_board_colorchange");
                cell.offRender.gameObject.SetActive(false);
            }
            else
            {
                cell.offRender.gameObject.SetActive(true);
            }
        }

        _portal.gameObject.SetActive(true);
        
        // On a finished board the walker is neither shown nor posed here.
        if (IsCompleted)
        {
            return;
        }

        // The pose comes from the current cell's forward leaving direction, the same rule
        // MoveSoltelio applies after a forward step.
        string aniName;
        cell = _cells[_currentIdx];
        int rotate = 0;
        if (cell.soltelioToDirection.col < 0)
        {
            aniName = "oddrymode_side_reset";
        }
        else if (cell.soltelioToDirection.col > 0)
        {
            aniName = "oddrymode_side_r_reset";
            rotate = 180;
        }
        else if (cell.soltelioToDirection.row < 0)
        {
            aniName = "oddrymode_front_reset";
        }
        else
        {
            aniName = "oddrymode_back_reset";
        }

        _soltelio.gameObject.SetActive(true);
        // Pose and position are applied in the OnStarted callback, as in ShowBoard.
        _soltelio.OnStarted(delegate ()
        {
            _soltelio.AniHelper.Play(aniName);
            _soltelio.transform.localRotation = Quaternion.Euler(0, rotate, 0);
            Vector3 pos = Util.Vec3(cell.offRender.transform.localPosition, 0.286f) + SoltelioMargin;
            _soltelio.transform.localPosition = pos;
        });
    }
}
