/*
 * A block that carries up to two wall segments, one named bottom and one named left, each drawn by
 * the child object "b" or "l". An attack whose direction flags match a segment breaks that
 * segment, plays a pooled effect and hides its child. Once neither segment remains, the effect
 * callback removes the block. The flags are read from level properties under the keys "b" and "l",
 * and are saved and restored through JSON under "bottom" and "left". The static CanThrough decides
 * whether walls on the two cells of a move, and on the side cells of a diagonal, block movement
 * between cells on the same page.
 */
using DG.Tweening;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class Wall : Block {
    public const string ID = "wall";
    /// <summary>
    /// The score is a fixed 150 and is not scaled by life.
    /// </summary>
    private static CryptInt _score = new CryptInt(150);

    /// <summary>
    /// _bottom guards movement along the row axis and _left along the column axis, as
    /// CanThroughFrom and CanThroughTo read them.
    /// </summary>
    private bool _bottom = false;
    private bool _left = false;

    public Wall() {
    }

    public override int Score {
        get {
            return _score.Get();
        }
    }

    public bool Bottom { get { return _bottom; } }
    public bool Left { get { return _left; } }

    public override void OnReuse() {
        base.OnReuse();
        RefreshRenderers();
    }

    void RefreshRenderers()
    {
        // Both children are set inside OnStarted, so the drawn segments match the flags after
        // every reuse, property load or hit.
        OnStarted(() =>
        {
            transform.Find("b").gameObject.SetActive(_bottom);
            transform.Find("l").gameObject.SetActive(_left);
        });
    }

    /// <summary>
    /// position is in this wall's local space. For the score event it is converted to world space
    /// and then into the page's space, and that event fires only in weekly tour mode. After 0.6
    /// seconds the effect is released and cb is called with the page.
    /// </summary>
    void ShowRemoveEffect(Page page, Vector3 position, UnityAction<Page> cb) {
        SoundManager.Instance.PlayEffect("obstacle_pipe");
        if (Session.IsWeeklyTourMode()) {
            FireScoreEvent(page.transform.InverseTransformPoint(transform.TransformPoint(position)), Score);
        }
        Transform effect = EffectPool.Instance.GetItem<Transform>("pipe_remove", position, transform);
        DOVirtual.DelayedCall(0.6f, () => {
            EffectPool.Instance.ReleaseItem(effect);
            cb(page);
        }).SetTarget(transform);
    }

    void OnEndRemoveEffect(Page page) {
        // A wall that still keeps one segment stays on the board. Only when both flags are false
        // is the block removed.
        if (!_bottom && !_left) {
            RemoveSelf(page, false, true, false, true);
        }
    }

    /// <summary>
    /// Util.FlagOn with 1 selects the bottom segment and with 2 the left, so a single attack can
    /// break both. Each broken segment gets its own effect and removal check. Any live wall returns
    /// true, even when no segment matched.
    /// </summary>
    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null) {
        // A wall that is not alive takes no hit and reports false.
        if (!IsOnState(STATE_ALIVE)) return false;
        bool needUpdate = false;
        if (_bottom && Util.FlagOn(direction, 1)) {
            needUpdate = true;
            _bottom = false;
            ShowRemoveEffect(page, transform.Find("b").localPosition, OnEndRemoveEffect);
        }
        if (_left && Util.FlagOn(direction, 2)) {
            needUpdate = true;
            _left = false;
            ShowRemoveEffect(page, transform.Find("l").localPosition, OnEndRemoveEffect);
        }

        if (needUpdate) {
            RefreshRenderers();
        }

        return true;
    }

    public override void ApplyPropertiesBeforeStart(Dictionary<string, object> properties) {
        base.ApplyPropertiesBeforeStart(properties);
        // A null dictionary, or a missing key, leaves the flag false. These property keys are "b"
        // and "l", which differ from the JSON keys used below.
        _bottom = properties == null ? false : (properties.ContainsKey("b") ? JsonUtil.GetBool(properties, "b", false) : false);
        _left = properties == null ? false : (properties.ContainsKey("l") ? JsonUtil.GetBool(properties, "l", false) : false);
    }

    public override void ApplyProperties(Dictionary<string, object> properties) {
        base.ApplyProperties(properties);
        // Same parsing as above, but the children are refreshed afterwards so the drawing follows
        // the new flags.
        _bottom = properties == null ? false : (properties.ContainsKey("b") ? JsonUtil.GetBool(properties, "b", false) : false);
        _left = properties == null ? false : (properties.ContainsKey("l") ? JsonUtil.GetBool(properties, "l", false) : false);
        RefreshRenderers();
    }

    public override Dictionary<string, object> JsonData() {
        Dictionary<string, object> result = base.JsonData();
        // Saved under "bottom" and "left", which is what FromJsonData reads back.
        result.Add("bottom", _bottom);
        result.Add("left", _left);
        return result;
    }

    public override void FromJsonData(System.Collections.IDictionary data) {
        base.FromJsonData(data);
        // A missing key restores the flag as false.
        _bottom = JsonUtil.GetBool(data, "bottom", false);
        _left = JsonUtil.GetBool(data, "left", false);
        RefreshRenderers();
    }

    public bool CanThroughFrom(Position from)
    {
        // pos is this cell minus the source. When the bottom segment is present and the rows
        // differ, the row alone decides: entry is allowed only from a greater row. For example, a
        // wall at row 4 admits a move from row 5 but not from row 3. Otherwise the left segment
        // applies the same rule to columns, and a move that crosses no guarded axis passes.
        Position pos = this.Position - from;
        if (_bottom && pos.row != 0)
            return pos.row < 0;
        if (_left && pos.col != 0)
            return pos.col < 0;
        return true;
    }

    public bool CanThroughTo(Position to)
    {
        // Mirrors CanThroughFrom for the target. Leaving is allowed only toward a greater row or
        // column, so a bottom wall at row 4 lets a block move to row 5 but not to row 3.
        Position pos = this.Position - to;
        if (_bottom && pos.row != 0)
            return pos.row < 0;
        if (_left && pos.col != 0)
            return pos.col < 0;
        return true;
    }

    public static bool CanThrough(Page fromPage, Page toPage, Position from, Position to) {
        // A move between different pages is never blocked by walls. On one page, both cells need a
        // container, or the move is blocked.
        if (fromPage != toPage) {
            return true;
        }
        BlockContainer fromContainer = fromPage.GetContainer(from);
        BlockContainer toContainer = toPage.GetContainer(to);
        if (fromContainer == null || toContainer == null) {
            return false;
        }
        Position pos = to - from;
        // A straight move, or no move at all, checks the target's wall as an entry and the
        // source's wall as an exit.
        if (pos.col == 0 || pos.row == 0) {
            if (toContainer.HasWall(false) && !toContainer.Wall.CanThroughFrom(from)) return false;
            if (fromContainer.HasWall(false) && !fromContainer.Wall.CanThroughTo(to)) return false;
            return true;
        }
        // Diagonal toward a higher column and a lower row. a is the cell at (to.col, from.row) and
        // b is the cell at (from.col, to.row). Each rule blocks the move when two segments, or one
        // segment beside a missing side cell, close the corner. For example, a left wall on a
        // together with a bottom wall on the source returns false.
        if(pos.col > 0 && pos.row < 0) {
            BlockContainer a = toPage.GetContainer(new Position(to.col, from.row));
            BlockContainer b = toPage.GetContainer(new Position(from.col, to.row));
            if(a == null && fromContainer.HasWall(false) && fromContainer.Wall.Bottom) return false;
            if(a == null && toContainer.HasWall(false) && toContainer.Wall.Left)return false;
            if (b == null && a != null && a.HasWall(false) && a.Wall.Left) return false;
            if (a != null && a.HasWall(false) && a.Wall.Left && fromContainer.HasWall(false) && fromContainer.Wall.Bottom) return false;
            if (a != null && a.HasWall(false) && a.Wall.Bottom && toContainer.HasWall(false) && toContainer.Wall.Left) return false;
            if (a != null && a.HasWall(false) && a.Wall.Bottom && fromContainer.HasWall(false) && fromContainer.Wall.Bottom) return false;
            if (a != null && a.HasWall(false) && a.Wall.Left && toContainer.HasWall(false) && toContainer.Wall.Left) return false;
            return true;
        }
        if(pos.col < 0 && pos.row < 0) {
            // Diagonal toward a lower column and a lower row. A source that carries both segments
            // blocks the move outright.
            if (fromContainer.HasWall(false) && fromContainer.Wall.Bottom &&
                fromContainer.HasWall(false) && fromContainer.Wall.Left)
                return false;
            // Here a is (from.col, to.row) and b is (to.col, from.row). When a side cell has no
            // container, a single segment on the source is enough to close the corner.
            BlockContainer a = toPage.GetContainer(new Position(from.col, to.row));
            if (a == null && fromContainer.HasWall(false) && fromContainer.Wall.Left) return false;
            BlockContainer b = toPage.GetContainer(new Position(to.col, from.row));
            if (b == null && fromContainer.HasWall(false) && fromContainer.Wall.Bottom) return false;
            if (b == null && a != null && a.HasWall(false) && a.Wall.Left) return false;
            if (a != null && b != null &&b.HasWall(false) && b.Wall.Bottom && a.HasWall(false) && a.Wall.Left) return false;
            if (b != null && b.HasWall(false) && b.Wall.Bottom && fromContainer.HasWall(false) && fromContainer.Wall.Bottom) return false;

            // c is the cell one row below the source in the source column. For a one-step diagonal
            // it is the same cell as a.
            BlockContainer c = toPage.GetContainer(new Position(from.col, from.row - 1));
            if (c != null && c.HasWall(false) && c.Wall.Left && fromContainer.HasWall(false) && fromContainer.Wall.Left) return false;

            return true;
        }

        if(pos.col < 0 && pos.row > 0) {
            // Diagonal toward a lower column and a higher row, with a at (to.col, from.row) and b
            // at (from.col, to.row). After the two rules for missing cells, every rule pairs a
            // segment on b with one on the source or the target.
            BlockContainer a = toPage.GetContainer(new Position(to.col, from.row));
            BlockContainer b = toPage.GetContainer(new Position(from.col, to.row));
            if (a == null && b != null && b.HasWall(false) && b.Wall.Bottom) return false;
            if (b == null && fromContainer.HasWall(false) && fromContainer.Wall.Left) return false;

            if (b != null && b.HasWall(false) && b.Wall.Bottom &&
                fromContainer.HasWall(false) && fromContainer.Wall.Left)
                return false;

            if (b != null && b.HasWall(false) && b.Wall.Left &&
                toContainer.HasWall(false) && toContainer.Wall.Bottom)
                return false;

            if (b != null && b.HasWall(false) && b.Wall.Bottom &&
                toContainer.HasWall(false) && toContainer.Wall.Bottom)
                return false;

            if (b != null && b.HasWall(false) && b.Wall.Left &&
                fromContainer.HasWall(false) && fromContainer.Wall.Left)
                return false;

            return true;
        }

        if(pos.col > 0 && pos.row > 0) {
            // Diagonal toward a higher column and a higher row. A target that carries both
            // segments blocks the move outright.
            if (toContainer.HasWall(false) && toContainer.Wall.Bottom &&
                toContainer.HasWall(false) && toContainer.Wall.Left)
                return false;

            // a is (from.col, to.row) and b is (to.col, from.row). A missing side cell, or
            // matching segments on a, b and the target, closes the corner.
            BlockContainer a = toPage.GetContainer(new Position(from.col, to.row));
            BlockContainer b = toPage.GetContainer(new Position(to.col, from.row));

            if (b == null && a != null && a.HasWall(false) && a.Wall.Bottom) return false;
            if (a == null && b != null && b.HasWall(false) && b.Wall.Left) return false;

            if (a != null && b != null &&
                a.HasWall(false) && a.Wall.Bottom &&
                b.HasWall(false) && b.Wall.Left)
                return false;

            if (a != null && a.HasWall(false) && a.Wall.Bottom &&
                toContainer.HasWall(false) && toContainer.Wall.Bottom)
                return false;

            if (b != null && b.HasWall(false) && b.Wall.Left &&
                toContainer.HasWall(false) && toContainer.Wall.Left)
                return false;

            return true;
        }

        return true;
    }
}
