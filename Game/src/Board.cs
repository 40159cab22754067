/*
 * Builds the board background for one page from pooled sprites, and tracks them so they can be
 * released later. InitWithPage visits each filled cell of the page. For each one it adds portal
 * and drop markers, a checkerboard tile, seam tiles at the page border, and outline side and
 * corner pieces. IsEmpty decides whether a neighbouring cell counts as filled; in continuous mode
 * it may look into the previous or next page. CheckSide records which directions of a cell have
 * already been handled. Every BlockPool item goes into _blockPoolItems, so ReleaseBoard can return
 * the whole board.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;

public class Board : MonoBehaviourEx
{
    /// <summary>
    /// Depth layers: checker tiles sit at z 20, side and edge-side pieces at 19, and corner pieces
    /// at 18.998, so the outline never shares a depth with the tiles beneath it.
    /// </summary>
    private const float BACK_Z = 20f;
    private const float Z = 19f;
    private const float MZ = 0.001f;
    /// <summary>
    /// SIDE_POS is the distance from a cell centre to a side piece. EDGE_POS is the per-axis offset
    /// of an outer corner. EDGE_SIDE_POS is the offset along the open side for an edge-side piece.
    /// </summary>
    private const float SIDE_POS = 0.405f;
    private const float EDGE_POS = 0.375f;
    private const float EDGE2_MARGIN_X = 0.06f;
    private const float EDGE2_MARGIN_Y = 0.08f;
    private const float EDGE2_MARGIN_X2 = 0.08f;
    private const float EDGE2_MARGIN_Y2 = 0.06f;
    private const float EDGE_SIDE_POS = 0.37f;

    /// <summary>
    /// _page, _pages, _pageIdx and _continuousPage are read only by IsEmpty while InitWithPage
    /// runs.
    /// </summary>
    private Page _page;
    private List<Page> _pages;
    private int _pageIdx;
    private bool _continuousPage;
    private string[] _templates;
    /// <summary>
    /// Parent of every pooled tile and portal marker; SetGlobalMasking works on this subtree only.
    /// </summary>
    private Transform _front;

    /// <summary>
    /// One bit per direction in a cell's _flags entry, so CheckSide lets each direction of a cell
    /// emit outline pieces at most once.
    /// </summary>
    private const int FLAG_TOP          = 0x0001;
    private const int FLAG_TOP_RIGHT    = 0x0002;
    private const int FLAG_RIGHT        = 0x0004;
    private const int FLAG_BOTTOM_RIGHT = 0x0008;
    private const int FLAG_BOTTOM       = 0x0010;
    private const int FLAG_BOTTOM_LEFT  = 0x0020;
    private const int FLAG_LEFT         = 0x0040;
    private const int FLAG_TOP_LEFT     = 0x0080;

    /// <summary>
    /// Per-cell bitmask of handled directions, indexed [col, row].
    /// </summary>
    private int[,] _flags = new int[Page.COL_COUNT, Page.ROW_COUNT];
    /// <summary>
    /// Every item taken from BlockPool is recorded here so ReleaseBoard can return it; drop marks
    /// come from EffectPool and are not included.
    /// </summary>
    private List<Transform> _blockPoolItems = new List<Transform>();

    /// <summary>
    /// Drops references only; pooled items go back to the pool only through ReleaseBoard.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        _flags = null;
        _page = null;
        _templates = null;
        _front = null;
    }

    /// <summary>
    /// Draws pages[pageIdx]. When continuousPage is true, cells of the neighbouring pages can count
    /// as filled at this page's border, which adds seam tiles and suppresses outline there.
    /// </summary>
    public void InitWithPage(List<Page> pages, int pageIdx, bool continuousPage)
    {
        _front = this.transform.Find("front");

        _pages = pages;
        _pageIdx = pageIdx;
        _continuousPage = continuousPage;

        // Sums the sizes of all earlier pages so checker parity continues across pages. Example:
        // earlier pages sized (9,10) and (8,8) give cGrid (17,18) for pageIdx 2.
        Position cGrid = new Position(0, 0);

        for (int i = pageIdx-1; i >= 0; --i)
        {
            cGrid.col += pages[i].Size.col;
            cGrid.row += pages[i].Size.row;
        }

        _page = pages[pageIdx];
        
        // Add selects a sprite by index: 0 and 1 are the two checker tiles, 2 an outer corner, 3
        // an edge-side piece, 4 a side, and 5 and 6 the inner-corner pair matching the two checker
        // colours.
        _templates = new string[7];
        _templates[0] = "boardCenter0";
        _templates[1] = "boardCenter1";
        _templates[2] = "boardEdge";
        _templates[3] = "boardEdgeSide";
        _templates[4] = "boardSide";
        _templates[5] = "boardEdge2";
        _templates[6] = "boardEdge3";

        Position p = Position.Create();

        for (; p.col < Page.COL_COUNT; ++p.col)
        {
            // Rows start at 1, so row 0 is never drawn.
            for (p.row = 1; p.row < Page.ROW_COUNT; ++p.row)
            {
                // With a zero offset, IsEmpty tests only this page: a cell outside Min..Max, or
                // one holding a Maker or Empty block, gets nothing.
                if (IsEmpty(p, Position.Zero))
                {
                    continue;
                }

                Vector3 pos = Page.GetLocalPosition(p, 0);
                BlockContainer c = _page.GetContainer(p);
                AddExtra(pos, c);

                int type;
                int type2;

                // Type 0 is used when the global col+row is even, and type 1 otherwise. Example:
                // cGrid (0,0) and p (3,5) give an odd column and an odd row, so type 0; p (2,5)
                // gives type 1.
                bool isEvenCol = (cGrid.col + p.col) % 2 == 0;

                if (isEvenCol)
                {
                    type = (cGrid.row + p.row) % 2 == 0 ? 0 : 1;
                }
                else
                {
                    type = (cGrid.row + p.row) % 2 == 1 ? 0 : 1;
                }

                Add(type, pos, 0, 0, 0, BACK_Z);

                // At a page border, a filled neighbour beyond it (possible only when IsEmpty looks
                // into another page) gets a copy of the tile shifted 0.05 toward it to bridge the
                // seam. The else-if allows at most one horizontal and one vertical copy.
                if (p.col == _page.Min.col && !IsEmpty(p, Position.Left))
                {
                    Add(type, pos, 0, -0.05f, 0, BACK_Z);
                }
                else if (p.col == _page.Max.col && !IsEmpty(p, Position.Right))
                {
                    Add(type, pos, 0, 0.05f, 0, BACK_Z);
                }

                if (p.row == _page.Min.row && !IsEmpty(p, Position.Down))
                {
                    Add(type, pos, 0, 0, -0.05f, BACK_Z);
                }
                else if (p.row == _page.Max.row && !IsEmpty(p, Position.Up))
                {
                    Add(type, pos, 0, 0, 0.05f, BACK_Z);
                }

                // An open side gets a boardSide piece turned to face outward: top -270, right 0,
                // bottom -90, left -180 degrees.
                if (CheckSide(p, FLAG_TOP) && IsEmpty(p, Position.Up))
                {
                    Add(4, pos, -270, 0, SIDE_POS, Z);
                }

                // The corner has four cases, tested in order. If Up is open but UpRight is filled,
                // an inner corner is used. If Up and Right are both open, an outer corner is used.
                // If only one side is open and the diagonal is also open, an edge-side piece is
                // used. Any other mix adds nothing.
                if (CheckSide(p, FLAG_TOP_RIGHT))
                {
                    if (IsEmpty(p, Position.Up) && !IsEmpty(p, Position.UpRight))
                    {
                        // The inner corner takes the checker colour of the cell above: 5 pairs
                        // with a type-0 parity and 6 with type 1. Example: global col 4 and row+1
                        // = 6 give 5.
                        if (isEvenCol)
                        {
                            type2 = ((cGrid.row + p.row + 1) % 2 == 0) ? 5 : 6;
                        }
                        else
                        {
                            type2 = ((cGrid.row + p.row + 1) % 2 == 1) ? 5 : 6;
                        }

                        // Sits 0.295 right and 0.435 up from the centre, rotated -90.
                        Add(type2, pos, -90, 0.295f, 0.435f, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Up) && IsEmpty(p, Position.Right))
                    {
                        Add(2, pos, 0, EDGE_POS, EDGE_POS, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Right) && !IsEmpty(p, Position.Up) && IsEmpty(p, Position.UpRight))
                    {
                        Add(3, pos, 0, SIDE_POS, EDGE_SIDE_POS, Z);
                    }
                    else if (!IsEmpty(p, Position.Right) && IsEmpty(p, Position.Up) && IsEmpty(p, Position.UpRight))
                    {
                        Add(3, pos, -270, EDGE_SIDE_POS, SIDE_POS, Z);
                    }
                }

                if (CheckSide(p, FLAG_RIGHT) && IsEmpty(p, Position.Right))
                {
                    Add(4, pos, 0, SIDE_POS, 0, Z);
                }

                // Mirrors the top-right case. The inner-corner test is Right open with DownRight
                // filled, and parity comes from row-1.
                if (CheckSide(p, FLAG_BOTTOM_RIGHT))
                {
                    if (IsEmpty(p, Position.Right) && !IsEmpty(p, Position.DownRight))
                    {
                        if (isEvenCol)
                        {
                            type2 = ((cGrid.row + p.row - 1) % 2 == 0) ? 5 : 6;
                        }
                        else
                        {
                            type2 = ((cGrid.row + p.row - 1) % 2 == 1) ? 5 : 6;
                        }

                        Add(type2, pos, -180, 0.435f, -0.295f, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Down) && IsEmpty(p, Position.Right))
                    {
                        Add(2, pos, -90, EDGE_POS, -EDGE_POS, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Down) && !IsEmpty(p, Position.Right) && IsEmpty(p, Position.DownRight))
                    {
                        Add(3, pos, -90, EDGE_SIDE_POS, -SIDE_POS, Z);
                    }
                    else if (!IsEmpty(p, Position.Down) && IsEmpty(p, Position.Right) && IsEmpty(p, Position.DownRight))
                    {
                        Add(3, pos, 0, SIDE_POS, -EDGE_SIDE_POS, Z);
                    }
                }

                if (CheckSide(p, FLAG_BOTTOM) && IsEmpty(p, Position.Down))
                {
                    Add(4, pos, -90, 0, -SIDE_POS, Z);
                }

                // The inner-corner test here is Down open with DownLeft filled; parity again uses
                // row-1.
                if (CheckSide(p, FLAG_BOTTOM_LEFT))
                {
                    if (IsEmpty(p, Position.Down) && !IsEmpty(p, Position.DownLeft))
                    {
                        if (isEvenCol)
                        {
                            type2 = ((cGrid.row + p.row - 1) % 2 == 0) ? 5 : 6;
                        }
                        else
                        {
                            type2 = ((cGrid.row + p.row - 1) % 2 == 1) ? 5 : 6;
                        }

                        Add(type2, pos, -270, -0.295f, -0.435f, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Down) && IsEmpty(p, Position.Left))
                    {
                        Add(2, pos, -180, -EDGE_POS, -EDGE_POS, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Down) && !IsEmpty(p, Position.Left) && IsEmpty(p, Position.DownLeft))
                    {
                        Add(3, pos, -90, -EDGE_SIDE_POS, -SIDE_POS, Z);
                    }
                    else if (!IsEmpty(p, Position.Down) && IsEmpty(p, Position.Left) && IsEmpty(p, Position.DownLeft))
                    {
                        Add(3, pos, -180, -SIDE_POS, -EDGE_SIDE_POS, Z);
                    }
                }

                if (CheckSide(p, FLAG_LEFT) && IsEmpty(p, Position.Left))
                {
                    Add(4, pos, -180, -SIDE_POS, 0, Z);
                }

                // The inner-corner test here is Left open with UpLeft filled; parity uses row+1,
                // as for top-right.
                if (CheckSide(p, FLAG_TOP_LEFT))
                {
                    if (IsEmpty(p, Position.Left) && !IsEmpty(p, Position.UpLeft))
                    {
                        if (isEvenCol)
                        {
                            type2 = ((cGrid.row + p.row + 1) % 2 == 0) ? 5 : 6;
                        }
                        else
                        {
                            type2 = ((cGrid.row + p.row + 1) % 2 == 1) ? 5 : 6;
                        }

                        Add(type2, pos, 0, -0.435f, 0.295f, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Up) && IsEmpty(p, Position.Left))
                    {
                        Add(2, pos, -270, -EDGE_POS, EDGE_POS, 18.998f);
                    }
                    else if (IsEmpty(p, Position.Left) && !IsEmpty(p, Position.Up) && IsEmpty(p, Position.UpLeft))
                    {
                        Add(3, pos, -180, -SIDE_POS, EDGE_SIDE_POS, Z);
                    }
                    else if (!IsEmpty(p, Position.Left) && IsEmpty(p, Position.Up) && IsEmpty(p, Position.UpLeft))
                    {
                        Add(3, pos, -270, -EDGE_SIDE_POS, SIDE_POS, Z);
                    }
                }
            }
        }

        for (p.col = 0; p.col < Page.COL_COUNT; ++p.col)
        {
            for (p.row = 1; p.row < Page.ROW_COUNT; ++p.row)
            {
                _flags[p.col, p.row] = 0;
            }
        }

        // From here on _flags, _page and _templates are null. CheckSide, Add and IsEmpty depend on
        // them, so they work only inside InitWithPage.
        _flags = null;
        _page = null;
        _templates = null;
    }

    /// <summary>
    /// Maker and Empty are the only block types that leave a cell without a board tile.
    /// </summary>
    public static bool IsBlockType(Config.BlockType type)
    {
        return type != Config.BlockType.Maker && type != Config.BlockType.Empty;
    }

    /// <summary>
    /// The three flags are checked independently, so one cell can get a drop mark and both portal
    /// markers.
    /// </summary>
    private void AddExtra(Vector3 pos, BlockContainer c)
    {
        if (c.CarrotExit)
        {
            AddCarrotExit(pos, c);
        }

        if (c.PortalIn)
        {
            AddPortalIn(pos, c);
        }

        if (c.PortalOut)
        {
            AddPortalOut(pos, c);
        }
    }

    /// <summary>
    /// The marker goes 0.02 inside the cell edge that the flow points toward, at z 18.2. Flow
    /// precedence is Left, Right, Up; anything else is treated as down, which gives the bottom edge
    /// and no rotation. Example: FlowLeft gives x = pos.x - Size.x/2 + 0.02, rotated 270.
    /// </summary>
    private void AddPortalIn(Vector3 pos, BlockContainer c)
    {
        Vector3 payPos;
        Quaternion payRot;

        if (c.FlowLeft)
        {
            payRot = Quaternion.Euler(0, 0, 270f);

            payPos = new Vector3(
                    pos.x - Block.Size.x * 0.5f + 0.02f,
                    pos.y,
                    18.2f);
        }
        else if (c.FlowRight)
        {
            payRot = Quaternion.Euler(0, 0, 90f);

            payPos = new Vector3(
                    pos.x + Block.Size.x * 0.5f - 0.02f,
                    pos.y,
                    18.2f);
        }
        else if (c.FlowUp)
        {
            payRot = Quaternion.Euler(0, 0, 180f);

            payPos = new Vector3(
                    pos.x,
                    pos.y + Block.Size.y * 0.5f - 0.02f,
                    18.2f);
        }
        else
        {
            payRot = Quaternion.Euler(0, 0, 0);
            
            payPos = new Vector3(
                    pos.x,
                    pos.y - Block.Size.y * 0.5f + 0.02f,
                    18.2f);
        }

        _blockPoolItems.Add(BlockPool.Instance.GetItem<Transform>("portalIn", payPos, payRot, _front));
    }

    /// <summary>
    /// Uses the edge opposite the flow direction, with the rotation AddPortalIn uses for that edge.
    /// Example: FlowLeft gives the right edge at 90 degrees.
    /// </summary>
    private void AddPortalOut(Vector3 pos, BlockContainer c)
    {
        Vector3 payPos;
        Quaternion payRot;

        if (c.FlowLeft)
        {
            payRot = Quaternion.Euler(0, 0, 90f);
            
            payPos = new Vector3(
                    pos.x + Block.Size.x * 0.5f - 0.02f,
                    pos.y,
                    18.2f);
        }
        else if (c.FlowRight)
        {
            payRot = Quaternion.Euler(0, 0, 270f);
            
            payPos = new Vector3(
                    pos.x - Block.Size.x * 0.5f + 0.02f,
                    pos.y,
                    18.2f);
        }
        else if (c.FlowUp)
        {
            payRot = Quaternion.Euler(0, 0, 0);
            
            payPos = new Vector3(
                    pos.x,
                    pos.y - Block.Size.y * 0.5f + 0.02f,
                    18.2f);
        }
        else
        {
            payRot = Quaternion.Euler(0, 0, 180f);
            
            payPos = new Vector3(
                    pos.x,
                    pos.y + Block.Size.y * 0.5f - 0.02f,
                    18.2f);
        }

        _blockPoolItems.Add(BlockPool.Instance.GetItem<Transform>("portalOut", payPos, payRot, _front));
    }

    /// <summary>
    /// Places a mark 0.05 outside the cell edge in the flow direction, at z 0.029. The downward
    /// default keeps the identity rotation.
    /// </summary>
    private void AddCarrotExit(Vector3 pos, BlockContainer c)
    {
        Quaternion dropMarkRot = Quaternion.identity;
        Vector3 dropMarkPos;

        if (c.FlowLeft)
        {
            dropMarkRot = Quaternion.Euler(0, 0, 270);

            dropMarkPos = new Vector3(
                    pos.x - Block.Size.x * 0.5f - 0.05f,
                    pos.y,
                    0.029f);
        }
        else if (c.FlowRight)
        {
            dropMarkRot = Quaternion.Euler(0, 0, 90f);

            dropMarkPos = new Vector3(
                    pos.x + Block.Size.x * 0.5f + 0.05f,
                    pos.y,
                    0.029f);
        }
        else if (c.FlowUp)
        {
            dropMarkRot = Quaternion.Euler(0, 0, 180f);
            
            dropMarkPos = new Vector3(
                    pos.x,
                    pos.y + Block.Size.y * 0.5f + 0.05f,
                    0.029f);
        }
        else
        {
            dropMarkPos = new Vector3(
                    pos.x,
                    pos.y - Block.Size.y * 0.5f - 0.05f,
                    0.029f);
        }
        
        // Parented to the board itself rather than _front and not recorded, so neither
        // ReleaseBoard nor SetGlobalMasking affects it.
        EffectPool.Instance.GetItem<Transform>("drop_mark", dropMarkPos, dropMarkRot, this.transform);
    }
    
    /// <summary>
    /// z replaces the centre's depth rather than offsetting it. Example: Add(4, pos, 0, SIDE_POS,
    /// 0, Z) puts a side piece 0.405 right of the cell centre at z 19.
    /// </summary>
    private void Add(int idx, Vector3 centerPos, float degree, float dx, float dy, float z = 19f)
    {
        centerPos.x += dx;
        centerPos.y += dy;
        centerPos.z = z;

        Quaternion rot = Quaternion.Euler(0f, 0f, degree);
        _blockPoolItems.Add(BlockPool.Instance.GetItem<Transform>(_templates[idx], centerPos, rot, _front));
    }

    /// <summary>
    /// Runs once the component has started. It gives every sprite under _front the Sprite3dMaterial
    /// and shows them only inside a mask when v is true.
    /// </summary>
    public void SetGlobalMasking(bool v)
    {
        OnStarted(delegate
        {
            SpriteRenderer[] rendererList = _front.GetComponentsInChildren<SpriteRenderer>();

            for (int i = 0; i < rendererList.Length; i++)
            {
                // The assignment is skipped when the material already matches.
                if (rendererList[i].sharedMaterial != GameManager.Sprite3dMaterial)
                {
                    rendererList[i].sharedMaterial = GameManager.Sprite3dMaterial;
                }

                rendererList[i].maskInteraction = v ? SpriteMaskInteraction.VisibleInsideMask : SpriteMaskInteraction.None;
            }
        });
    }

    /// <summary>
    /// Test-and-set: returns true the first time a flag is set for the cell and false after that.
    /// </summary>
    private bool CheckSide(Position p, int flag)
    {
        if (Util.FlagOn(_flags[p.col, p.row], flag))
        {
            return false;
        }
        
        _flags[p.col, p.row] |= flag;

        return true;
    }

    /// <summary>
    /// Min and Max are both inclusive.
    /// </summary>
    private bool IsValidPosition(Position p, Page page)
    {
        if (p.col < page.Min.col || p.col > page.Max.col || p.row < page.Min.row || p.row > page.Max.row)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Scans config blocks from the top row down to 1 and returns the highest row holding a block
    /// type. Returns -1 when col is outside 1..COL_COUNT-1 or the column has no block.
    /// </summary>
    private int LastRow(Config.Page page, int col)
    {
        if (col < 1 || col >= Page.COL_COUNT)
        {
            return -1;
        }

        for (int r = Page.ROW_COUNT-1; r >= 1; --r)
        {
            if (IsBlockType(page.blocks[col, r].blockType))
            {
                return r;
            }
        }
        
        return -1;
    }

    /// <summary>
    /// Same scan as LastRow but upward, returning the lowest filled row.
    /// </summary>
    private int FirstRow(Config.Page page, int col)
    {
        if (col < 1 || col >= Page.COL_COUNT)
        {
            return -1;
        }

        for (int r = 1; r < Page.ROW_COUNT; ++r)
        {
            if (IsBlockType(page.blocks[col, r].blockType))
            {
                return r;
            }
        }

        return -1;
    }

    /// <summary>
    /// Scans a row from the right and returns the right-most filled column, or -1.
    /// </summary>
    private int LastCol(Config.Page page, int row)
    {
        if (row < 1 || row >= Page.ROW_COUNT)
        {
            return -1;
        }

        for (int c = Page.COL_COUNT-1; c >= 1; --c)
        {
            if (IsBlockType(page.blocks[c, row].blockType))
            {
                return c;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns the left-most filled column of a row, or -1.
    /// </summary>
    private int FirstCol(Config.Page page, int row)
    {
        if (row < 1 || row >= Page.ROW_COUNT)
        {
            return -1;
        }

        for (int c = 1; c < Page.COL_COUNT; ++c)
        {
            if (IsBlockType(page.blocks[c, row].blockType))
            {
                return c;
            }
        }

        return -1;
    }

    /// <summary>
    /// Returns whether p+add lacks a board tile. In continuous mode, an overflow past this page's
    /// border is first remapped onto the previous or next page. A filled cell there makes the
    /// neighbour count as filled; otherwise the answer falls back to this page, where out of bounds
    /// means empty.
    /// </summary>
    private bool IsEmpty(Position p, Position add)
    {
        Position gridPos = p;
        
        p += add;

        if (add == Position.Zero || !_continuousPage)
        {
            if (!IsValidPosition(p, _page) || !IsBlockType(_page.PageConfig.blocks[p.col, p.row].blockType))
            {
                return true;
            }
        }
        else
        {
            // A positive position.col sends a left overflow to the previous page's Max.col, and a
            // negative one sends a right overflow to its Min.col; rows work the same way. The
            // other coordinate is kept. Example: position.col 1, p at Min.col, add Left, then
            // p.col becomes the previous page's Max.col with the same row.
            if (_pageIdx > 0 && _page.PageConfig.position != Position.Zero)
            {
                bool b = false;

                if (_page.PageConfig.position.col > 0 && p.col < _page.Min.col)
                {
                    b = true;

                    p.col = _pages[_pageIdx-1].Max.col;
                }
                else if (_page.PageConfig.position.col < 0 && p.col > _page.Max.col)
                {
                    b = true;

                    p.col = _pages[_pageIdx-1].Min.col;
                }

                if (_page.PageConfig.position.row > 0 && p.row < _page.Min.row)
                {
                    b = true;

                    p.row = _pages[_pageIdx-1].Max.row;
                }
                else if (_page.PageConfig.position.row < 0 && p.row > _page.Max.row)
                {
                    b = true;

                    p.row = _pages[_pageIdx-1].Min.row;
                }

                // Only a filled remapped cell returns early. An empty or out-of-range one falls
                // through to the next-page check.
                if (b)
                {
                    if (IsValidPosition(p, _pages[_pageIdx-1]) && IsBlockType(_pages[_pageIdx-1].PageConfig.blocks[p.col, p.row].blockType))
                    {
                        return false;
                    }
                }
            }

            // For the next page, a positive sp.col sends a right overflow to its Min.col, and a
            // negative one sends a left overflow to its Max.col.
            if (_pageIdx+1 < _pages.Count && _pages[_pageIdx+1].PageConfig.position != Position.Zero)
            {
                Position sp = _pages[_pageIdx+1].PageConfig.position;
                bool b = false;

                if (sp.col < 0 && p.col < _page.Min.col)
                {
                    b = true;

                    p.col = _pages[_pageIdx+1].Max.col;
                }
                else if (sp.col > 0 && p.col > _page.Max.col)
                {
                    b = true;

                    p.col = _pages[_pageIdx+1].Min.col;
                }

                if (sp.row < 0 && p.row < _page.Min.row)
                {
                    b = true;

                    p.row = _pages[_pageIdx+1].Max.row;
                }
                else if (sp.row > 0 && p.row > _page.Max.row)
                {
                    b = true;

                    p.row = _pages[_pageIdx+1].Min.row;
                }

                if (b)
                {
                    if (IsValidPosition(p, _pages[_pageIdx+1]) && IsBlockType(_pages[_pageIdx+1].PageConfig.blocks[p.col, p.row].blockType))
                    {
                        return false;
                    }
                }
            }

            // Rebuilt from gridPos because the remapping above may have changed p.
            p = gridPos + add;

            if (!IsValidPosition(p, _page) || !IsBlockType(_page.PageConfig.blocks[p.col, p.row].blockType))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns every tile and portal marker to BlockPool and empties the list, so a repeated call
    /// releases nothing twice.
    /// </summary>
    public void ReleaseBoard()
    {
        for (int i = 0; i < _blockPoolItems.Count; ++i)
        {
            BlockPool.Instance.ReleaseItem(_blockPoolItems[i]);
        }

        _blockPoolItems.Clear();
    }
}
