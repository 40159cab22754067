/*
 * Chooses one board cell for a star attack and returns its Position, with (-1,-1) meaning no
 * target; every caller and helper tests only `col != -1` to tell a hit from a miss. Get first
 * tries the goal-specific guide functions in a random order, then falls back through wider sweeps:
 * obstacles, special items, any attackable block, a normal-block colour goal, and finally any
 * board block. Each guide is gated on an incomplete goal id (or on soltelio mode), scans the grid
 * for matching cells, skips cells whose container reports IsLockedStarAttack, and picks at random
 * among the matches. The only shared state is two static position lists, which only the carrot
 * guide uses and which it clears before each use.
 */
using System.Collections.Generic;
using UnityEngine;

public class StarGuide
{
    /// <summary>
    /// Shared signature for all guides in the random pool; `from` is the star's starting cell, and
    /// among the guides shown only the stardust guide reads it.
    /// </summary>
    private delegate Position GuideFunc (Page page, Position from);
    /// <summary>
    /// The pool Get draws from at random. GuideFunc_Item is not in it: Get calls it only after the
    /// obstacle sweep. The NormalBlock entry binds to the (Page, Position) overload because that is
    /// the one matching the delegate.
    /// </summary>
    private static GuideFunc[] GuideFuncs1 = new GuideFunc[] {
        GuideFunc_Bulb, GuideFunc_Handle, GuideFunc_Fan,
        GuideFunc_Door, GuideFunc_Eggmonina, GuideFunc_REggmonina,
        GuideFunc_Soltelio, GuideFunc_Hotdig,
        GuideFunc_Jellrot, GuideFunc_Jellro, GuideFunc_Stardust,
        GuideFunc_Carrot, GuideFunc_CarrotSeed,
        GuideFunc_NormalBlock, GuideFunc_Gemstone
    };

    /// <summary>
    /// Used by the hotdig guide to prefer bubble cells whose top block can be crushed.
    /// </summary>
    public static bool IsCrushableObject(Block b)
    {
        // The Fan check runs before the CrushableObject test, so a Fan is rejected even if it is
        // also a CrushableObject.
        if (b is Fan) return false;
        return b is CrushableObject;
    }

    /// <summary>
    /// The result is a cell to attack, or (-1,-1) when even the last fallback finds no board block.
    /// </summary>
    public static Position Get(Page page, Position from)
    {
        Position p = Position.Create();
        // Works on a copy so the static pool is never changed; entries that miss are removed from
        // this copy only.
        List<GuideFunc> funcs = new List<GuideFunc>(GuideFuncs1);
        // `i` only counts the passes: the list loses one entry per miss, so the loop runs exactly
        // as many times as the pool has guides and tries each guide at most once. For example,
        // with 15 guides, a first draw of n=3 (Door) that misses leaves 14 guides for the next
        // pass.
        for (int i = funcs.Count - 1; i >= 0; i--)
        {
            int n = Util.Random(0, funcs.Count - 1);
            p = funcs[n](page, from);
            // The first guide that finds anything wins, so no goal takes priority over another
            // except by chance.
            if (p.col != -1)
            return p;
            funcs.RemoveAt(n);
        }

        Block block;
        BlockContainer container;
        List<Block> tmpblocks = new List<Block>();
        // These fallback sweeps cover columns 1 to 10 and rows 1 to 11, setting both start values
        // explicitly.
        p.col = 1;
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                container = page.GetContainer(p);
                if (block != null)
                {
                    // The block above the cell is checked first, then the block below, then the
                    // block itself. In every case the cell's main block is added, so the returned
                    // Position is that cell.
                    if (block.Over != null && block.Over.IsObstacle() && block.Over.CanAttack(-1) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(block);
                    }
                    else if (block.Under != null && block.Under.IsObstacle() && block.Under.CanAttack(-1) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(block);
                    }
                    else if ((block).IsObstacle() && (block).CanAttack(-1) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(block);
                    }
                }
                p.row++;
            }
            p.col++;
        }
        // Any obstacle at all is chosen before items or plain blocks are considered.
        if (tmpblocks.Count > 0)
        return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;

        // Reached only when no attackable obstacle exists; items targeted by an incomplete "item"
        // goal come next.
        p = GuideFunc_Item(page, from);
        if (p.col != -1)
        return p;

        // tmpblocks is still empty here, because a non-empty list would have returned above; this
        // sweep accepts any attackable block that is not a SpecialBlock.
        p.col = 1;
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                container = page.GetContainer(p);
                if (block != null && (block).CanAttack(-1) && !((block) is SpecialBlock) && !container.IsLockedStarAttack())
                {
                    tmpblocks.Add(block);
                }
                p.row++;
            }
            p.col++;
        }
        if (tmpblocks.Count > 0)
        return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;

        // The colour guide runs again as a late fallback with a fresh random colour order.
        p = GuideFunc_NormalBlock(page, from);
        if (p.col != -1)
        return p;

        // Last resort: any cell holding a board block, attackable or not, and even if its
        // container is locked for star attacks.
        List<Position> positions = new List<Position>();
        p.col = 1;
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                if (block != null && (block).IsBoardBlock())
                {
                    positions.Add(p);
                }
                p.row++;
            }
            p.col++;
        }
        if (positions.Count > 0)
        return positions[Util.Random(0, positions.Count - 1)];

        // No board block anywhere, so the caller gets the no-target sentinel.
        return new Position(-1, -1);
    }

    /// <summary>
    /// Targets eggmonina pieces whose size goal is still open; the outer check skips the whole scan
    /// when all three goals are complete.
    /// </summary>
    static Position GuideFunc_Eggmonina(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("eggmonina_s") || page.Goal.IsIncomplete("eggmonina_m") || page.Goal.IsIncomplete("eggmonina_l"))
        {
            Block block;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    block = page.GetBlock(p);
                    container = page.GetContainer(p);
                    // A cell without a container is not skipped here; it simply matches none of
                    // the type tests below, because `is` is false for a null block.
                    if (container != null && container.IsLockedStarAttack())
                    continue;
                    if (page.Goal.IsIncomplete("eggmonina_s"))
                    {
                        // A UFO counts toward the small eggmonina goal.
                        if (block is EggmoninaS || block is UFO)
                        {
                            if (block.CanAttack(-1))
                            {
                                tmpblocks.Add(block);
                                // The continue stops the same block being added again by the
                                // medium or large tests below. A small piece that cannot be
                                // attacked falls through to those tests, which it does not match.
                                continue;
                            }
                        }
                    }
                    if (page.Goal.IsIncomplete("eggmonina_m") && block is EggmoninaM && block.CanAttack(-1))
                    {
                        tmpblocks.Add(block);
                    }
                    else if (page.Goal.IsIncomplete("eggmonina_l") && block is EggmoninaL && block.CanAttack(-1))
                    {
                        tmpblocks.Add(block);
                    }
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Same pattern as the eggmonina guide with the REggmonina types and the reggmonina goals, and
    /// without the UFO case.
    /// </summary>
    static Position GuideFunc_REggmonina(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("reggmonina_s") || page.Goal.IsIncomplete("reggmonina_m") || page.Goal.IsIncomplete("reggmonina_l"))
        {
            Block block;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    block = page.GetBlock(p);
                    container = page.GetContainer(p);
                    if (container != null && container.IsLockedStarAttack())
                    continue;
                    if (page.Goal.IsIncomplete("reggmonina_s") && block is REggmoninaS && block.CanAttack(-1))
                    {
                        tmpblocks.Add(block);
                    }
                    else if (page.Goal.IsIncomplete("reggmonina_m") && block is REggmoninaM && block.CanAttack(-1))
                    {
                        tmpblocks.Add(block);
                    }
                    else if (page.Goal.IsIncomplete("reggmonina_l") && block is REggmoninaL && block.CanAttack(-1))
                    {
                        tmpblocks.Add(block);
                    }
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Two passes: opened doors are preferred, and any attackable door is the fallback.
    /// </summary>
    static Position GuideFunc_Door(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("door"))
        {
            Door door;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    door = page.GetBlock(p) as Door;
                    // Only doors with Opened set qualify in this pass.
                    if (door != null && door.CanAttack(-1) && door.Opened)
                    tmpblocks.Add(door);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
            // tmpblocks is empty here, because the first pass returned if it had found anything.
            p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    door = page.GetBlock(p) as Door;
                    if (door != null && (door).CanAttack(-1))
                    tmpblocks.Add(door);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Targets attackable Fan blocks, gated on the "carrot_can" goal rather than on a fan goal.
    /// </summary>
    static Position GuideFunc_Fan(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("carrot_can"))
        {
            Fan fan;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    fan = page.GetBlock(p) as Fan;
                    if (fan != null && (fan).CanAttack(-1))
                    tmpblocks.Add(fan);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Picks any attackable HandleObstacle while the "handle" goal is open.
    /// </summary>
    static Position GuideFunc_Handle(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("handle"))
        {
            HandleObstacle handle;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    handle = page.GetBlock(p) as HandleObstacle;
                    if (handle != null && (handle).CanAttack(-1))
                    tmpblocks.Add(handle);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Prefers attackable bulbs, then falls back to attackable BulbBox blocks; the second pass
    /// starts with an empty list because the first returns on any match.
    /// </summary>
    static Position GuideFunc_Bulb(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("bulb"))
        {
            Bulb bulb;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    bulb = page.GetBlock(p) as Bulb;
                    if (bulb != null && (bulb).CanAttack(-1))
                    tmpblocks.Add(bulb);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
            p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    if (container == null || container.IsLockedStarAttack())
                    continue;
                    BulbBox box = (page.GetBlock(p) as BulbBox);
                    if (box != null && (box).CanAttack(-1))
                    tmpblocks.Add(box);
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    static Position GuideFunc_Soltelio(Page page, Position from)
    {
        // This guide is driven by the soltelio board state rather than by the page goals.
        if (page.GameManager.LevelConfig.soltelioMode && !page.GameManager.SoltelioBoard.IsCompleted)
        {
            // Only SoltelioBallMaker blocks that can be attacked are candidates.
            Block block;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    block = page.GetBlock(p);
                    container = page.GetContainer(p);
                    if (block != null && (block is SoltelioBallMaker) && block.CanAttack(-1) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(block);
                    }
                    p.row++;
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Looks for bubbles lying under a hotdig's footprint. Cells whose top block can also be
    /// crushed are returned first; otherwise any cell with an attackable bubble is used.
    /// </summary>
    static Position GuideFunc_Hotdig(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("hotdig"))
        {
            BlockContainer container;
            Block block;
            List<Position> available1 = new List<Position>();
            List<Position> available2 = new List<Position>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    container = page.GetContainer(p);
                    // Cells locked empty, or with nothing in LowerBlocks, cannot hold a hotdig and
                    // are skipped.
                    if (container == null || container.IsLockedEmpty() || container.LowerBlocks.Count == 0)
                    continue;
                    Hotdig lockedHotdig = null;
                    // Only the first Hotdig in the cell's lower blocks is used.
                    for (int i = 0; i < container.LowerBlocks.Count; i++)
                    {
                        if (container.LowerBlocks[i] is Hotdig)
                        {
                            lockedHotdig = (Hotdig)container.LowerBlocks[i];
                            break;
                        }
                    }
                    if (lockedHotdig != null)
                    {
                        Position offset;
                        offset = new Position();
                        // Walks every offset inside the hotdig's BlockSize starting at p,
                        // restarting rows at 0 for each column. For a BlockSize of 2x2 the offsets
                        // are (0,0), (0,1), (1,0) and (1,1).
                        while (offset.col < lockedHotdig.BlockSize.col)
                        {
                            offset.row = 0;
                            while (offset.row < lockedHotdig.BlockSize.row)
                            {
                                container = page.GetContainer(p + offset);
                                // Only this footprint loop applies the star-attack lock check; the
                                // outer test above checks for locked-empty only.
                                if (container != null && !container.IsLockedEmpty() && container.LowerBlocks.Count != 0 && !container.IsLockedStarAttack())
                                {
                                    bool avail = false;
                                    for (int i = 0; i < container.LowerBlocks.Count; i++)
                                    {
                                        // One attackable Bubble is enough to mark the cell; the
                                        // break stops it being added twice from the same scan. A
                                        // cell reached from more than one hotdig scan is added
                                        // once per scan, which weights the random pick toward it.
                                        if (container.LowerBlocks[i] is Bubble && container.LowerBlocks[i].CanAttack(-1))
                                        {
                                            avail = true;
                                            available1.Add(container.Position);
                                            break;
                                        }
                                    }
                                    if (avail)
                                    {
                                        block = page.GetBlock(container.Position);
                                        // available2 holds only cells that are already in
                                        // available1 and whose TopBlock is crushable and
                                        // attackable.
                                        if (block != null && IsCrushableObject(block.TopBlock) && (block.TopBlock).CanAttack(-1))
                                        {
                                            available2.Add(container.Position);
                                        }
                                    }
                                }
                                offset.row++;
                            }
                            offset.col++;
                        }
                    }
                }
                p.col++;
            }
            // The crushable-top list wins when it has any entry; the plain bubble list is the
            // fallback.
            if (available2.Count > 0)
            return available2[Util.Random(0, available2.Count - 1)];
            if (available1.Count > 0)
            return available1[Util.Random(0, available1.Count - 1)];
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Picks cells that have a Jellrot in their stack above the main block, found via GetOverBlock,
    /// as long as that Jellrot is uncovered or covered only by a non-hidden block. CanAttack is not
    /// checked here.
    /// </summary>
    static Position GuideFunc_Jellrot(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("jellrot"))
        {
            Block block;
            Jellrot jellrot;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    block = page.GetBlock(p);
                    container = page.GetContainer(p);
                    if (block == null || container.IsLockedStarAttack())
                    continue;
                    jellrot = block.GetOverBlock<Jellrot>();
                    if (jellrot == null)
                    continue;
                    // An uncovered Jellrot qualifies directly; a covered one qualifies only if the
                    // block over it is not hidden.
                    if (jellrot.Over == null)
                    {
                        tmpblocks.Add(block);
                    }
                    else
                    {
                        if (!jellrot.Over.IsHiddenBlock())
                        {
                            tmpblocks.Add(block);
                        }
                    }
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Same logic as the jellrot guide, using the Jellro type and the "jellro" goal.
    /// </summary>
    static Position GuideFunc_Jellro(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("jellro"))
        {
            Block block;
            Jellro jellro;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                for (; p.row < 12; p.row++)
                {
                    block = page.GetBlock(p);
                    container = page.GetContainer(p);
                    if (block == null || container.IsLockedStarAttack())
                    continue;
                    jellro = block.GetOverBlock<Jellro>();
                    if (jellro == null)
                    continue;
                    if (jellro.Over == null)
                    {
                        tmpblocks.Add(block);
                    }
                    else
                    {
                        if (!jellro.Over.IsHiddenBlock())
                        {
                            tmpblocks.Add(block);
                        }
                    }
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// A seed cell qualifies only when something sits over the seed and that block can be attacked;
    /// the seed's own cell Position is returned.
    /// </summary>
    static Position GuideFunc_CarrotSeed(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("carrot_seed"))
        {
            CarrotSeed carrot;
            BlockContainer container;
            List<Block> tmpblocks = new List<Block>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    carrot = page.GetBlock(p) as CarrotSeed;
                    container = page.GetContainer(p);
                    if (carrot != null && carrot.Over != null && (carrot.Over).CanAttack(-1) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(carrot);
                    }
                    p.row++;
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Behaviour depends on whether stardust already exists at `from`. If it does, up to three
    /// passes look for cells without stardust, each looser than the last. If it does not, only
    /// Paint cells are targeted.
    /// </summary>
    static Position GuideFunc_Stardust(Page page, Position from)
    {
        if (page.Goal.IsIncomplete("stardust") && page.StardustManager.IsExists(from))
        {
            BlockContainer container;
            Block block;
            List<Position> tmpblocks = new List<Position>();
            Position p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    container = page.GetContainer(p);
                    block = page.GetBlock(p);
                    // First pass: Paint cells without stardust, or cells with a non-hidden block
                    // that has something over it.
                    if (container != null && !page.StardustManager.IsExists(p) && (block is Paint) && !container.IsLockedStarAttack())
                    {
                        tmpblocks.Add(p);
                    }
                    else
                    {
                        if (container != null && !page.StardustManager.IsExists(p) && !container.IsLockedStarAttack() && block != null && block.Over != null && !block.IsHiddenBlock())
                        {
                            tmpblocks.Add(p);
                        }
                    }
                    p.row++;
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)];
            // Second pass, reached only when the first found nothing: any unlocked cell without
            // stardust whose block is neither a BlockMaker nor a SpecialBlock. Empty cells qualify
            // too, because `is` is false for null.
            p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    container = page.GetContainer(p);
                    block = page.GetBlock(p);
                    if (container != null && !page.StardustManager.IsExists(p) && !container.IsLockedStarAttack() && !(block is BlockMaker) && !(block is SpecialBlock))
                    {
                        tmpblocks.Add(p);
                    }
                    p.row++;
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)];
            // Third pass: the same as the second but allowing SpecialBlock cells; only BlockMaker
            // cells stay excluded.
            p = Position.Create();
            while (p.col < 11)
            {
                p.row = 1;
                while (p.row < 12)
                {
                    container = page.GetContainer(p);
                    block = page.GetBlock(p);
                    if (container != null && !page.StardustManager.IsExists(p) && !container.IsLockedStarAttack() && !(block is BlockMaker))
                    {
                        tmpblocks.Add(p);
                    }
                    p.row++;
                }
                p.col++;
            }
            if (tmpblocks.Count > 0)
            return tmpblocks[Util.Random(0, tmpblocks.Count - 1)];
        }
        else
        {
            // The goal is checked again because the branch above also fails when the goal is open
            // but `from` has no stardust.
            if (page.Goal.IsIncomplete("stardust"))
            {
                BlockContainer container;
                Block block;
                List<Position> tmpblocks = new List<Position>();
                Position p = Position.Create();
                while (p.col < 11)
                {
                    p.row = 1;
                    while (p.row < 12)
                    {
                        container = page.GetContainer(p);
                        block = page.GetBlock(p);
                        // Here only Paint cells count, whether or not they already hold stardust.
                        if ((block is Paint) && !container.IsLockedStarAttack())
                        {
                            tmpblocks.Add(p);
                        }
                        p.row++;
                    }
                    p.col++;
                }
                if (tmpblocks.Count > 0)
                return tmpblocks[Util.Random(0, tmpblocks.Count - 1)];
            }
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Finds attackable normal blocks of one colour. Blocks whose TopBlock is something other than
    /// a NormalBlock go into `priority` and win over blocks that are their own top.
    /// </summary>
    static Position GuideFunc_NormalBlock_Find(Page page, NormalBlock.ColorType color)
    {
        Block block;
        BlockContainer container;
        List<Block> tmpblocks = new List<Block>();
        List<Block> priority = new List<Block>();
        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                container = page.GetContainer(p);
                block = page.GetBlock(p);
                if (block != null && (block is NormalBlock) && (block).CanAttack(-1) && ((NormalBlock)block).Color == color && !container.IsLockedStarAttack())
                {
                    if (block.TopBlock is NormalBlock)
                    {
                        tmpblocks.Add(block);
                    }
                    else
                    {
                        priority.Add(block);
                    }
                }
                p.row++;
            }
            p.col++;
        }
        // For example, if two matching blocks have a different top block and five do not, the pick
        // is random between the two.
        if (priority.Count > 0)
        return priority[Util.Random(0, priority.Count - 1)].Position;
        if (tmpblocks.Count > 0)
        return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        return new Position(-1, -1);
    }

    /// <summary>
    /// Searches only while the colour's goal is open; NormalBlock.ToID maps the colour to its goal
    /// id.
    /// </summary>
    static Position GuideFunc_NormalBlock(Page page, NormalBlock.ColorType color)
    {
        string colorLabel = NormalBlock.ToID(color);
        if (page.Goal.IsIncomplete(colorLabel))
        return GuideFunc_NormalBlock_Find(page, color);
        return new Position(-1, -1);
    }

    /// <summary>
    /// Tries each colour at most once in random order, using the same shrinking-list scheme as Get,
    /// and returns the first colour that yields a cell.
    /// </summary>
    static Position GuideFunc_NormalBlock(Page page, Position from)
    {
        List<NormalBlock.ColorType> colors = new List<NormalBlock.ColorType>();
        Util.CopyList<NormalBlock.ColorType>(NormalBlock.Colors, colors);
        for (int i = colors.Count - 1; i >= 0; i--)
        {
            int n = Util.Random(0, colors.Count - 1);
            Position p = GuideFunc_NormalBlock(page, colors[n]);
            if (p.col != -1)
            return p;
            colors.RemoveAt(n);
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Targets cells whose TopBlock is an attackable Gemstone; the cell's main block Position is
    /// returned.
    /// </summary>
    static Position GuideFunc_Gemstone(Page page, Position from)
    {
        if (!page.Goal.IsIncomplete("gemstone"))
        return new Position(-1, -1);
        Block block;
        BlockContainer container;
        Position p = Position.Create();
        List<Block> tmpblocks = new List<Block>();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                container = page.GetContainer(p);
                if (block != null && (block.TopBlock is Gemstone) && block.TopBlock.CanAttack(-1) && !container.IsLockedStarAttack())
                {
                    tmpblocks.Add(block);
                }
                p.row++;
            }
            p.col++;
        }
        if (tmpblocks.Count > 0)
        return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        return new Position(-1, -1);
    }

    /// <summary>
    /// Targets cells whose TopBlock is an attackable SpecialBlock while the "item" goal is open;
    /// only Get calls it, after the obstacle sweep.
    /// </summary>
    static Position GuideFunc_Item(Page page, Position from)
    {
        if (!page.Goal.IsIncomplete("item"))
        return new Position(-1, -1);
        Block block;
        BlockContainer container;
        Position p = Position.Create();
        List<Block> tmpblocks = new List<Block>();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                container = page.GetContainer(p);
                if (block != null && (block.TopBlock is SpecialBlock) && block.TopBlock.CanAttack(-1) && !container.IsLockedStarAttack())
                {
                    tmpblocks.Add(block);
                }
                p.row++;
            }
            p.col++;
        }
        if (tmpblocks.Count > 0)
        return tmpblocks[Util.Random(0, tmpblocks.Count - 1)].Position;
        return new Position(-1, -1);
    }

    /// <summary>
    /// Static scratch lists for the carrot guide: ordinary path cells and obstacle cells found
    /// along a carrot's path. They persist between calls and are cleared before each use.
    /// </summary>
    static List<Position> _carrotPositions = new List<Position>();
    static List<Position> _carrotObstaclePositions = new List<Position>();
    /// <summary>
    /// Searches along the flow from p. Among the neighbours it takes the first one whose Position
    /// plus GetInverseFlow() lands on p, returns that cell if its block can be attacked, and
    /// otherwise recurses from it, or from its portal exit when it is a portal entrance.
    /// </summary>
    static Position GuideFunc_Carrot_Find(Page page, Position p)
    {
        {
            BlockContainer container;
            Block block;
            for (int i = 0; i < Position.Near.Length; i++)
            {
                container = page.GetContainer(p + Position.Near[i]);
                // Only the first matching neighbour is followed; if none matches, the loop ends
                // and the method returns (-1,-1).
                if (container != null && container.Position + container.GetInverseFlow() == p)
                {
                    block = page.GetBlock(container.Position);
                    if (block != null && block.CanAttack(-1))
                    {
                        return block.Position;
                    }
                    if (container.PortalIn)
                    {
                        // A portal entrance continues the search from its exit position.
                        p = GuideFunc_Carrot_Find(page, container.portalOutPosition);
                    }
                    else
                    {
                        p = GuideFunc_Carrot_Find(page, container.Position);
                    }
                    if (p.col != -1)
                    return p;
                    // The recursion found nothing, so the search stops without trying other
                    // neighbours.
                    return new Position(-1, -1);
                }
            }
        }
        return new Position(-1, -1);
    }

    /// <summary>
    /// Picks one carrot at random. If it cannot be attacked directly, walks its path cell by cell
    /// along the flow and returns the first obstacle met, or else the first ordinary block met.
    /// </summary>
    static Position GuideFunc_Carrot(Page page, Position from)
    {
        if (!page.Goal.IsIncomplete("carrot"))
        return new Position(-1, -1);
        Block block;
        BlockContainer container;
        Position p = Position.Create();
        // The list first holds carrot cells; it is cleared again below and reused for path cells.
        _carrotPositions.Clear();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                block = page.GetBlock(p);
                container = page.GetContainer(p);
                if (block is Carrot)
                {
                    _carrotPositions.Add(p);
                }
                p.row++;
            }
            p.col++;
        }
        // No carrot on the board means there is nothing to guide toward.
        if (_carrotPositions.Count == 0)
        return new Position(-1, -1);
        p = _carrotPositions[Util.Random(0, _carrotPositions.Count - 1)];
        block = page.GetBlock(p);
        container = page.GetContainer(p);
        // The block here is the chosen Carrot, so it is not null; an attackable, unlocked carrot
        // is returned at once.
        if ((block).CanAttack(-1) && !container.IsLockedStarAttack())
        {
            return p;
        }
        _carrotPositions.Clear();
        _carrotObstaclePositions.Clear();
        bool cancel = true;
        // The walk starts at the portal exit when the carrot sits on a portal entrance with a
        // valid exit (column above -1). Otherwise it starts at the first neighbour whose Position
        // plus GetInverseFlow() equals the carrot's cell.
        if (container.PortalIn && container.portalOutPosition.col > -1)
        {
            p = container.portalOutPosition;
            cancel = false;
        }
        else
        {
            for (int i = 0; i < Position.Near.Length; i++)
            {
                container = page.GetContainer(p + Position.Near[i]);
                if (container != null && container.Position + container.GetInverseFlow() == p)
                {
                    p = container.Position;
                    cancel = false;
                    break;
                }
            }
        }
        // Neither a portal nor a matching neighbour was found, so there is no path to walk.
        if (cancel) return new Position(-1, -1);
        while (Page.IsInBoard(p))
        {
            container = page.GetContainer(p);
            block = page.GetBlock(p);
            // A block that is not a board block ends the walk.
            if (block != null && !(block).IsBoardBlock())
            {
                break;
            }
            if (block != null && !container.IsLockedStarAttack())
            {
                // Obstacles are recorded when attackable. An unattackable HandleObstacle on a pipe
                // with Life above 0 instead adds every attackable, unlocked handle on that pipe.
                if ((block.TopBlock).IsObstacle())
                {
                    if ((block).CanAttack(-1))
                    {
                        _carrotObstaclePositions.Add(p);
                    }
                    else
                    {
                        if (block is HandleObstacle)
                        {
                            HandleObstacle handle = (block as HandleObstacle);
                            if (handle.Pipe != null && handle.Pipe.Life > 0)
                            {
                                for (int i = 0; i < handle.Pipe.Handles.Count; i++)
                                {
                                    HandleObstacle sub = handle.Pipe.Handles[i];
                                    container = page.GetContainer(sub.Position);
                                    if (sub.CanAttack(-1) && !container.IsLockedStarAttack())
                                    {
                                        _carrotObstaclePositions.Add(sub.Position);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    // Any other block that is not itself a carrot is recorded as a plain path
                    // cell.
                    if (!(block is Carrot))
                    {
                        _carrotPositions.Add(p);
                    }
                }
            }
            // Each step follows a portal exit when there is one, or else the first neighbour whose
            // Position plus GetInverseFlow() equals the current cell.
            container = page.GetContainer(p);
            if (container != null && container.PortalIn)
            {
                p = container.portalOutPosition;
            }
            else
            {
                for (int i = 0; i < Position.Near.Length; i++)
                {
                    container = page.GetContainer(p + Position.Near[i]);
                    if (container != null && container.Position + container.GetInverseFlow() == p)
                    {
                        p = container.Position;
                        break;
                    }
                    else if (i == Position.Near.Length - 1)
                    {
                        cancel = true;
                        break;
                    }
                }
                if (cancel) break;
            }
        }
        // The earliest obstacle on the path beats any plain cell, and both lists give their first
        // entry, which is the cell nearest the carrot in walk order, not a random one.
        if (_carrotObstaclePositions.Count > 0)
        return _carrotObstaclePositions[0];
        if (_carrotPositions.Count > 0)
        return _carrotPositions[0];
        return new Position(-1, -1);
    }
}
