/*
 * Holds one board cell's settings and the blocks layered in it. The constructor copies flow, link,
 * carrot-exit and portal settings from a level config entry. The single flow letter becomes four
 * flags, of which at most one is true, and portals are dropped on continuous pages. Wall lookups
 * scan LowerBlocks once and cache the answer, two counters let callers nest locks against star
 * attacks and emptying, and GetFlow and GetInverseFlow turn the flags into a unit step.
 */
using System.Collections.Generic;
using Config;
using UnityEngine;

public class BlockContainer
{
    public bool FlowDown;
    public bool FlowLeft;
    public bool FlowRight;
    public bool FlowUp;
    public int LinkPageIdx;
    public Position Link;
    public List<Block> LowerBlocks = new List<Block>();
    public Position portalOutPosition;
    public Position Position;

    public BlockContainer(Config.Block config, Position p, bool ContinuousPage)
    {
        LinkPageIdx = config.linkPage;
        Link = config.link;
        FlowUp = config.flow == "u";
        FlowDown = config.flow == "d";
        FlowLeft = config.flow == "l";
        FlowRight = config.flow == "r";
        CarrotExit = config.carrotExit;
        PortalIn = config.portalIn && !ContinuousPage;
        PortalOut = config.portalOut && !ContinuousPage;
        portalOutPosition = config.portalOutPosition;
        Position = p;
    }

    public void Release(Page page)
    {
        if (LowerBlocks.Count > 0)
        {
            // Walks from the last block down to the first; Clear afterwards empties the list
            // whatever RemoveSelf left in it.
            for (var i = LowerBlocks.Count - 1; i >= 0; i--)
                LowerBlocks[i].RemoveSelf(page, false, true);
            LowerBlocks.Clear();
        }
    }

    private Wall _wall;

    public Wall Wall
    {
        get
        {
            if (!HasWall())
                return null;
            if (_wall != null)
                return _wall;
            for (var i = 0; i < LowerBlocks.Count; i++)
            {
                _wall = LowerBlocks[i] as Wall;
                if (_wall != null)
                    break;
            }

            return _wall;
        }
    }

    /// <summary>
    /// -1 means not yet computed, 0 means no wall and 1 means a wall; pass reCalc true to rescan
    /// after LowerBlocks changes.
    /// </summary>
    private int _hasWall = -1;

    public bool HasWall(bool reCalc = false)
    {
        if (!reCalc && _hasWall > -1)
            return _hasWall == 1;
        _hasWall = 0;
        for (var i = 0; i < LowerBlocks.Count; i++)
            if (LowerBlocks[i] is Wall)
            {
                _hasWall = 1;
                break;
            }

        return _hasWall == 1;
    }

    public bool PortalIn;

    public bool PortalOut;

    /// <summary>
    /// Counting lock: each LockStarAttack needs a matching UnlockStarAttack, and the cell reports
    /// locked while any lock remains, so two locks and one unlock still read as locked.
    /// </summary>
    public int _starAttackLockCount;

    public virtual bool IsLockedStarAttack()
    {
        return _starAttackLockCount > 0;
    }

    public virtual void LockStarAttack()
    {
        _starAttackLockCount++;
    }

    public virtual void UnlockStarAttack()
    {
        _starAttackLockCount--;
    }

    public int _emptyLockCount;

    public virtual bool IsLockedEmpty()
    {
        return _emptyLockCount > 0;
    }

    public virtual void LockEmpty()
    {
        _emptyLockCount++;
    }

    public virtual void UnlockEmpty()
    {
        _emptyLockCount--;
    }

    public void Cleanup()
    {
        LowerBlocks.Clear();
    }

    /// <summary>
    /// True when all four flags match, so two cells with no flow set at all compare as
    /// equal.
    /// </summary>
    public bool EqualsFlow(BlockContainer c)
    {
        return FlowUp == c.FlowUp &&
               FlowDown == c.FlowDown &&
               FlowRight == c.FlowRight &&
               FlowLeft == c.FlowLeft;
    }

    public Position GetInverseFlow()
    {
        // Flags are checked in the order up, left, right; FlowDown or no flag at all falls through
        // to Up.
        if (FlowUp) return Position.Down;
        if (FlowLeft) return Position.Right;
        if (FlowRight) return Position.Left;
        return Position.Up;
    }

    public Position GetFlow()
    {
        // Likewise, FlowDown or no flag at all yields Down.
        if (FlowUp) return Position.Up;
        if (FlowLeft) return Position.Left;
        if (FlowRight) return Position.Right;
        return Position.Down;
    }

    public bool CarrotExit;
}
