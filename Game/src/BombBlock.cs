/*
 * Clears areas for the bomb block: a diamond blast around the bomb's cell, a square blast, and a
 * board-wide sweep that grows ring by ring, plus helpers that lock and unlock empty containers on
 * the same shapes. Use is the entry point for a bomb triggered on the board: it locks the diamond,
 * starts Effect, removes itself at once, and lets Effect's callback fire the score, raise
 * Game_UsedBomb and unlock the same diamond. Each blast sends every cell through Attack, which
 * hits the container and its block, spreads stardust, and returns the top block so that edge cells
 * can side-attack past the shape when Wall.CanThrough allows it. Timing comes from pooled effects,
 * animation events and DOTween delayed calls targeted at page.transform.
 */
using UnityEngine;
using UnityEngine.Events;
using DG.Tweening;


public class BombBlock : SpecialBlock, IRaygunAttackable
{
    public const string ID = "bomb";
    public const float DURATION = 0.2f;
    public const int RADIUS = 2;
    /// <summary>
    /// Sentinel radius: LockPath and UnlockPath treat -1 as the whole board rather than a diamond.
    /// </summary>
    public const int MAX_RADIUS = -1;
    /// <summary>
    /// Shared 150-point value; Score reads it through Get() on every access, so every bomb scores
    /// the same.
    /// </summary>
    private static CryptInt _score = new CryptInt(150);

    public override int Score { get { return _score.Get(); } }

    /// <summary>
    /// Locks the empty containers on a diamond: the centre plus every cell at Manhattan distance 1
    /// to radius - 1, because the loop stops before radius. For radius 2 that is the centre and its
    /// four neighbours, 5 cells; radius 3 adds the 8 cells at distance 2, for 13. Null containers
    /// from GetContainer are skipped. UnlockPath walks the identical cells, so a lock and its
    /// unlock must use the same from and radius.
    /// </summary>
    public static void LockPath(Page page, Position from, int radius)
    {
        BlockContainer container;

        // Board-wide case: every column below 11, rows 1 through 11. The inner loop resets row, so
        // only the starting column comes from Position.Create().
        if (radius == MAX_RADIUS)
        {

            for (Position p = Position.Create(); p.col < 11; ++p.col)
                for (p.row = 1; p.row < 12; ++p.row)
                {
                    container = page.GetContainer(p);
                    if (container != null)
                        container.LockEmpty();
                }
        }
        else
        {
            Position p;
            p = from;
            container = page.GetContainer(p);
            if (container != null)
                container.LockEmpty();

            // Each pass covers the ring at distance r, which holds 4r cells: four tips plus r - 1
            // pairs on each side.
            for (int r = 1; r < radius; ++r)
            {
                p = from + Position.Up * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.LockEmpty();

                p = from + Position.Down * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.LockEmpty();

                p = from + Position.Left * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.LockEmpty();

                // Left is the negative column direction (EffectCube pairs col == -radius with
                // Position.Left), so each p.col++ walks back toward from while the up/down offset
                // c grows, keeping the column step plus c equal to r. For r = 3 this visits (-2,
                // ±1) and then (-1, ±2) relative to from.
                for (int c = 1; c < r; ++c)
                {
                    p.col++;
                    container = page.GetContainer(p + Position.Up * c);
                    if (container != null)
                        container.LockEmpty();

                    container = page.GetContainer(p + Position.Down * c);
                    if (container != null)
                        container.LockEmpty();
                }

                p = from + Position.Right * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.LockEmpty();

                // Mirror of the left half: p starts at the right tip, and p.col-- steps back
                // toward from.
                for (int c = 1; c < r; ++c)
                {
                    p.col--;
                    container = page.GetContainer(p + Position.Up * c);
                    if (container != null)
                        container.LockEmpty();

                    container = page.GetContainer(p + Position.Down * c);
                    if (container != null)
                        container.LockEmpty();
                }
            }
        }
    }

    /// <summary>
    /// Reverses LockPath cell for cell, calling UnlockEmpty on the same shape. Keep the two walks
    /// identical, or containers stay locked.
    /// </summary>
    public static void UnlockPath(Page page, Position from, int radius)
    {
        BlockContainer container;

        if (radius == MAX_RADIUS)
        {

            for (Position p = Position.Create(); p.col < 11; ++p.col)
                for (p.row = 1; p.row < 12; ++p.row)
                {
                    container = page.GetContainer(p);
                    if (container != null)
                        container.UnlockEmpty();
                }
        }
        else
        {
            Position p;
            p = from;
            container = page.GetContainer(p);
            if (container != null)
                container.UnlockEmpty();

            for (int r = 1; r < radius; ++r)
            {
                p = from + Position.Up * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.UnlockEmpty();

                p = from + Position.Down * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.UnlockEmpty();

                p = from + Position.Left * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.UnlockEmpty();

                for (int c = 1; c < r; ++c)
                {
                    p.col++;
                    container = page.GetContainer(p + Position.Up * c);
                    if (container != null)
                        container.UnlockEmpty();

                    container = page.GetContainer(p + Position.Down * c);
                    if (container != null)
                        container.UnlockEmpty();
                }

                p = from + Position.Right * r;
                container = page.GetContainer(p);
                if (container != null)
                    container.UnlockEmpty();

                for (int c = 1; c < r; ++c)
                {
                    p.col--;
                    container = page.GetContainer(p + Position.Up * c);
                    if (container != null)
                        container.UnlockEmpty();

                    container = page.GetContainer(p + Position.Down * c);
                    if (container != null)
                        container.UnlockEmpty();
                }
            }
        }
    }

    /// <summary>
    /// Locks a square (2 * radius + 1) cells wide around from: 9 cells at the default radius 1.
    /// Null containers are skipped.
    /// </summary>
    public static void LockPathCube(Page page, Position from, int radius = 1)
    {
        BlockContainer container;
        var move = new Position();

        for (move.col = -radius; move.col <= radius; ++move.col)
            for (move.row = -radius; move.row <= radius; ++move.row)
            {
                container = page.GetContainer(from + move);
                if (container != null)
                    container.LockEmpty();
            }
    }

    /// <summary>
    /// Unlock counterpart of LockPathCube over the same square.
    /// </summary>
    public static void UnlockPathCube(Page page, Position from, int radius = 1)
    {
        BlockContainer container;
        var move = new Position();

        for (move.col = -radius; move.col <= radius; ++move.col)
            for (move.row = -radius; move.row <= radius; ++move.row)
            {
                container = page.GetContainer(from + move);
                if (container != null)
                    container.UnlockEmpty();
            }
    }

    /// <summary>
    /// Hits one cell and returns the block to use for edge side-attacks, or null when p is off the
    /// board or the block cannot be attacked. The container receives the caller's direction mask,
    /// while the block always gets 0xf. As the call sites use the mask, bit 1 is Up, 2 Right, 4
    /// Down and 8 Left.
    /// </summary>
    private static Block Attack(Page page, Position from, Position p, string with, int useTime, Vector3 fp, bool stardust, int direction = 0xf)
    {
        if (Page.IsInBoard(p))
        {
            page.AttackContainer(p, useTime, direction, with);
            var block = page.GetBlock(p);
            if (block != null && block.CanAttack(-1))
            {
                // Stardust is checked both before and after OnAttacked (the second check passes
                // true), so a cell can receive a spread from either state.
                if (stardust &&
                    page.StardustManager.CanSpreadStardust(page, p))
                    page.StardustManager.Spread(page, p);

                block.OnAttacked(page, useTime, 0xf, with);
                if (stardust &&
                    page.StardustManager.CanSpreadStardust(page, p, true))
                    page.StardustManager.Spread(page, p);

                // TopBlock is returned rather than the block itself, and callers ask it about
                // CanSpecialSideAttack.
                return block.TopBlock;
            }

            // Cells with no attackable block can still spread stardust.
            if (stardust &&
                page.StardustManager.CanSpreadStardust(page, p))
                page.StardustManager.Spread(page, p);
        }

        return null	;
    }

    /// <summary>
    /// Sweeps the whole board outward from from with expanding diamond rings, one ring every 0.075
    /// s. Before starting, it raises Game_UsedBomb with 2 and slows Time.timeScale to 0.65. cb runs
    /// 0.1 s after the last ring, once timeScale is back to 1.
    /// </summary>
    public static void EffectAll(Page page, Position from, bool stardust, UnityEngine.Events.UnityAction cb)
    {
        EventManager.TriggerEvent(EventName.Game_UsedBomb, 2);
        Time.timeScale = 0.65f;
        var e = EffectPool.Instance.GetItem<MonoBehaviourEx>("fire_raygun_raygun", Util.Vec3(Page.GetLocalPosition(from, 0f), 0.11f), page.BlockParent);
        e.transform.localScale = Vector3.one * 1.2f;
        int radius = 1;
        // Ring count is twice the largest distance from from to a board edge, so the diamond
        // reaches even the far corners, whose Manhattan distance is at most the row span plus the
        // column span. From row 5, col 3: max(7, 5) and max(8, 3) give 8, so diff = 16 rings.
        var diff = Mathf.Max(Mathf.Max(12 - from.row, from.row), Mathf.Max(11 - from.col, from.col)) * 2;

        e.OnStarted(() =>
        {
            SoundManager.Instance.PlayEffect("item_fire_raygunraygun1");
            SoundManager.Instance.PlayEffect("item_fire_raygunraygun");

            TweenCallback addRadius = null;
            // Captured once, so every ring passes the same useTime even though later rings run on
            // later frames.
            var useTime = Time.frameCount;
            var fp = Page.GetLocalPosition(from, 0f);
            var with = "raygunraygun";

            // Attacks the 4 * radius cells of one ring with the default 0xf mask, then reschedules
            // itself until radius reaches diff. The delayed calls target page.transform, so
            // killing that target's tweens stops the chain, and cb never runs.
            addRadius = () =>
            {
                var p = from + Position.Up * radius;
                Attack(page, from, p, with, useTime, fp, stardust);

                p = from + Position.Down * radius;
                Attack(page, from, p, with, useTime, fp, stardust);

                p = from + Position.Left * radius;
                Attack(page, from, p, with, useTime, fp, stardust);
                for (int c = 1; c < radius; ++c)
                {
                    p.col++;
                    Attack(page, from, p + Position.Up * c, with, useTime, fp, stardust);
                    Attack(page, from, p + Position.Down * c, with, useTime, fp, stardust);
                }

                p = from + Position.Right * radius;
                Attack(page, from, p, with, useTime, fp, stardust);
                for (int c = 1; c < radius; ++c)
                {
                    p.col--;
                    Attack(page, from, p + Position.Up * c, with, useTime, fp, stardust);
                    Attack(page, from, p + Position.Down * c, with, useTime, fp, stardust);
                }

                // With diff 16, this produces rings 1 to 16 and 15 delays of 0.075 s.
                if (radius < diff)
                {
                    radius++;
                    DOVirtual.DelayedCall(0.075f, addRadius).SetTarget(page.transform);
                }
                else
                {
                    Time.timeScale = 1f;
                    DOVirtual.DelayedCall(0.1f, () =>
                        {
                            cb();
                        }).SetTarget(page.transform);
                }

            };

            // The centre is hit once here, before ring 1.
            Attack(page, from, from, with, useTime, fp, stardust);

            addRadius();
        });
    }

    /// <summary>
    /// Attacks the (2 * radius + 1) square around from synchronously and calls cb right away, with
    /// no effect animation to wait for.
    /// </summary>
    public static void EffectCube(Page page, Position from, int radius, bool stardust, UnityAction cb)
    {
        SoundManager.Instance.PlayEffect("item_fire_bomb");
        var move = new Position();
        Position p;
        var fp = Page.GetLocalPosition(from, 0f);
        var with = ID;

        for (move.col = -radius; move.col <= radius; ++move.col)
            for (move.row = -radius; move.row <= radius; ++move.row)
            {
                p = from + move;
                // Edge mask: the top row (row == radius) gets 1, the bottom 4, the right column 2,
                // the left 8, and interior cells 0xf. With radius 1, the top-right corner gets 3,
                // the top middle 1 and the centre 0xf. With radius 0, the single cell matches the
                // -radius tests first and gets 12.
                int d = 0;
                if (move.row == -radius)
                    d |= 4;
                else if (move.row == radius)
                    d |= 1;

                if (move.col == -radius)
                    d |= 8;
                else if (move.col == radius)
                    d |= 2;

                if (d == 0)
                    d = 0xf;

                var block = Attack(page, from, p, with, Time.frameCount, fp, stardust, d);
                // Only border cells side-attack: they hit the neighbour just outside the square
                // when the wall lets it through, and corners try one horizontal and one vertical
                // neighbour. Each else-if tries the opposite side only when the first test fails,
                // which can happen only when radius is 0.
                if (block != null && block.CanSpecialSideAttack())
                {
                    if (move.col == radius && Wall.CanThrough(page, page, p, p + Position.Right))
                        page.SpecialSideAttack(p + Position.Right, Time.frameCount);
                    else if (move.col == -radius && Wall.CanThrough(page, page, p, p + Position.Left))
                        page.SpecialSideAttack(p + Position.Left, Time.frameCount);
                    if (move.row == radius && Wall.CanThrough(page, page, p, p + Position.Up))
                        page.SpecialSideAttack(p + Position.Up, Time.frameCount);
                    else if (move.row == -radius && Wall.CanThrough(page, page, p, p + Position.Down))
                        page.SpecialSideAttack(p + Position.Down, Time.frameCount);
                }
            }

        cb();
    }

    /// <summary>
    /// Diamond blast of the given radius, driven by a pooled effect. A ready sound starts and the
    /// explode animation plays; the first animation event then performs every attack, calls cb, and
    /// releases the effect 0.5 s later. Radius 2 uses the fire_bomb prefab and sound; any other
    /// radius uses the fire_bomb_bomb ones. Every cell within distance radius is hit: 13 for radius
    /// 2 (1 + 4 + 8).
    /// </summary>
    public static void Effect(Page page, Position from, int radius, bool stardust, UnityAction cb, string with)
    {
        AudioSource src = null;
        // The source is kept so the ready sound can be stopped when the explosion sound starts.
        SoundManager.Instance.PlayEffect("item_ready_bomb", -1, (s) =>
        {
            src = s;
        });
        
        AnimationEventListener e;
        if (radius != 2)
            e = EffectPool.Instance.GetItem<AnimationEventListener>("fire_bomb_bomb", Util.Vec3(Page.GetLocalPosition(from, 0f), 0.1f), page.BlockParent);
        else
            e = EffectPool.Instance.GetItem<AnimationEventListener>("fire_bomb", Util.Vec3(Page.GetLocalPosition(from, 0f), 0.1f), page.BlockParent);
        e.transform.localScale = Vector3.one;
        e.OnStarted(() =>
        {
            e.GetComponent<Animator>().Play("fire_bomb");
            DOVirtual.DelayedCall(0.35f, () =>
                {
                    // Stops the source only if it still holds the ready clip, so a source that now
                    // holds another clip is left alone.
                    if (src != null &&
                        src.clip.name == "item_ready_bomb")
                        src.Stop();
                    
                    if (radius != 2)
                        SoundManager.Instance.PlayEffect("item_fire_bombbomb");
                    else
                        SoundManager.Instance.PlayEffect("item_fire_bomb");
                }).SetTarget(page.transform);
            
            e.SetListener((ev) =>
                {
                    // Cleared first, so the attacks run for one event only.
                    e.ClearListener();

                    int useTime = Time.frameCount;
                    var fp = Page.GetLocalPosition(from, 0f);

                    Attack(page, from, from, with, useTime, fp, stardust);

                    Position p;
                    Block block;
                    for (int c = 1; c <= radius; ++c)
                    {
                        // Only the outer ring passes edge masks and side-attacks past the diamond;
                        // inner rings use 0xf. Time.frameCount equals useTime throughout, because
                        // the loop runs within one frame.
                        bool isEnd = c == radius;

                        p = from + Position.Up * c;
                        block = Attack(page, from, p, with, Time.frameCount, fp, stardust, isEnd ? 1 : 0xf);
                        // Up tip: side-attacks the cells above, left and right of it when the
                        // walls allow.
                        if (isEnd && block != null && block.CanSpecialSideAttack())
                        {
                            if (Wall.CanThrough(page, page, p, p + Position.Up))
                                page.SpecialSideAttack(p + Position.Up, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Left))
                                page.SpecialSideAttack(p + Position.Left, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Right))
                                page.SpecialSideAttack(p + Position.Right, Time.frameCount);
                        }
                        
                        p = from + Position.Down * c;
                        block = Attack(page, from, p, with, Time.frameCount, fp, stardust, isEnd ? 4 : 0xf);
                        if (isEnd && block != null && block.CanSpecialSideAttack())
                        {
                            if (Wall.CanThrough(page, page, p, p + Position.Down))
                                page.SpecialSideAttack(p + Position.Down, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Left))
                                page.SpecialSideAttack(p + Position.Left, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Right))
                                page.SpecialSideAttack(p + Position.Right, Time.frameCount);
                        }
                        
                        p = from + Position.Left * c;
                        block = Attack(page, from, p, with, Time.frameCount, fp, stardust, isEnd ? 8 : 0xf);
                        if (isEnd && block != null && block.CanSpecialSideAttack())
                        {
                            if (Wall.CanThrough(page, page, p, p + Position.Left))
                                page.SpecialSideAttack(p + Position.Left, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Up))
                                page.SpecialSideAttack(p + Position.Up, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Down))
                                page.SpecialSideAttack(p + Position.Down, Time.frameCount);
                        }

                        // Left-side diagonal cells, walked as in LockPath. On the outer ring the
                        // upper ones get 9 (Up + Left) and the lower ones 12 (Down + Left). Each
                        // side-attacks the cell beyond it vertically and the cell to its left,
                        // with the wall test starting from the returned block's Position.
                        for (int pp = 1; pp < c; ++pp)
                        {
                            p.col++;
                            block = Attack(page, from, p + Position.Up * pp, with, useTime, fp, stardust, isEnd ? 9 : 0xf);
                            if (isEnd && block != null && block.CanSpecialSideAttack())
                            {
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Up * (pp + 1)))
                                    page.SpecialSideAttack(p + Position.Up * (pp + 1), Time.frameCount);
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Up * pp + Position.Left))
                                    page.SpecialSideAttack(p + Position.Up * pp + Position.Left, Time.frameCount);
                            }

                            block = Attack(page, from, p + Position.Down * pp, with, useTime, fp, stardust, isEnd ? 12 : 0xf);
                            if (isEnd && block != null && block.CanSpecialSideAttack())
                            {
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Down * (pp + 1)))
                                    page.SpecialSideAttack(p + Position.Down * (pp + 1), Time.frameCount);
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Down * pp + Position.Left))
                                    page.SpecialSideAttack(p + Position.Down * pp + Position.Left, Time.frameCount);
                            }
                        }

                        p = from + Position.Right * c;
                        block = Attack(page, from, p, with, useTime, fp, stardust, isEnd ? 2 : 0xf);
                        if (isEnd && block != null && block.CanSpecialSideAttack())
                        {
                            if (Wall.CanThrough(page, page, p, p + Position.Right))
                                page.SpecialSideAttack(p + Position.Right, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Up))
                                page.SpecialSideAttack(p + Position.Up, Time.frameCount);
                            if (Wall.CanThrough(page, page, p, p + Position.Down))
                                page.SpecialSideAttack(p + Position.Down, Time.frameCount);
                        }

                        // Right-side diagonals mirror the left ones, with masks 3 (Up + Right) and
                        // 6 (Down + Right).
                        for (int pp = 1; pp < c; ++pp)
                        {
                            p.col--;

                            block = Attack(page, from, p + Position.Up * pp, with, useTime, fp, stardust, isEnd ? 3 : 0xf);
                            if (isEnd && block != null && block.CanSpecialSideAttack())
                            {
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Up * (pp + 1)))
                                    page.SpecialSideAttack(p + Position.Up * (pp + 1), Time.frameCount);
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Up * pp + Position.Right))
                                    page.SpecialSideAttack(p + Position.Up * pp + Position.Right, Time.frameCount);
                            }

                            block = Attack(page, from, p + Position.Down * pp, with, useTime, fp, stardust, isEnd ? 6 : 0xf);
                            if (isEnd && block != null && block.CanSpecialSideAttack())
                            {
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Down * (pp + 1)))
                                    page.SpecialSideAttack(p + Position.Down * (pp + 1), Time.frameCount);
                                if (Wall.CanThrough(page, page, block.Position, p + Position.Down * pp + Position.Right))
                                    page.SpecialSideAttack(p + Position.Down * pp + Position.Right, Time.frameCount);
                            }
                        }
                    }
                    
                    DOVirtual.DelayedCall(0.5f, () =>
                        {
                            EffectPool.Instance.ReleaseItem(e);
                        }).SetTarget(page.transform);
                    // cb runs at once, before the effect is released.
                    cb();
                });
        });
    }

    /// <summary>
    /// Returns immediately when Used is already true; otherwise it takes one of two paths depending
    /// on with.
    /// </summary>
    public override void Use(Page page, string with = null)
    {
        if (Used)
            return;
        
        base.Use(page, with);
        OnState(12);

        // Triggered by raygun-raygun: only the explode animation plays. On its first event the
        // bomb fires its score and removes itself; no attack is made here.
        if (SpecialBlock.IsRaygunRaygun(with))
        {
            var e = EffectPool.Instance.GetItem<AnimationEventListener>("fire_bomb", Util.Vec3(transform.localPosition, 0.1f), page.BlockParent);
            e.transform.localScale = Vector3.one;
            e.OnStarted(() =>
            {
                e.GetComponent<Animator>().Play("fire_bomb");
                e.SetListener((ev) =>
                    {
                        Block.FireScoreEvent(page, this.Position, this.Score);
                        e.ClearListener();
                        EffectPool.Instance.ReleaseItem(e);
                            RemoveSelf(page, true, false, false, true);
                    });
            });
        }
        else
        {
            // Position and Score are copied into locals because RemoveSelf runs right after Effect
            // returns, while the callback fires later on the animation event.
            var p = this.Position;
            var score = this.Score;
            // The path is locked before the blast and unlocked in the callback with the same p and
            // RADIUS. The stardust flag is decided now, at trigger time.
            LockPath(page, p, RADIUS);
            Effect(page, p, RADIUS, page.StardustManager.CanGet(page, p), () =>
                {
                    Block.FireScoreEvent(page, p, score);
                    EventManager.TriggerEvent(EventName.Game_UsedBomb, 0);
                    UnlockPath(page, p, RADIUS);
                }, TypeID);
            RemoveSelf(page, true, false, false, true);
        }
    }

    /// <summary>
    /// Shakes the bomb while a raygun is aimed at it; OnRaygunAttackReleased stops the shake.
    /// </summary>
    public void OnRaygunAttacked()
    {
        PlayRaycastAni("shake_bomb");
    }

    public void OnRaygunAttackReleased()
    {
        StopRaycastAni();
    }
}
