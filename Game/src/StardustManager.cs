/*
 * Tracks stardust obstacles on an 11-column by 12-row board grid and decides where they may
 * spread. Spread and New take pooled Stardust objects, place them at a cell's local position under
 * this transform, and register them through Set, which also gives each one its Position and a
 * back-reference to this manager. Before creating anything, spreading checks the page's container
 * and block at the target, following link blocks and walking stacked blocks up and down. JsonData
 * and FromJsonData save and restore occupancy as "col,row" keys, and ReleaseManager returns every
 * tracked stardust to the pool.
 */
using System.Collections;
using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;

public class StardustManager : MonoBehaviourEx
{
    /// <summary>
    /// Indexed [col, row]; a null cell means there is no stardust there.
    /// </summary>
    Stardust[,] Stardusts = new Stardust[11, 12];

    public bool IsEnabled()
    {
        return gameObject.activeSelf;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Stardusts = null;
    }

    public void Set(Stardust s, Position p)
    {
        Stardusts[p.col, p.row] = s;
        s.Position = p;
        s.Manager = this;
    }

    public Stardust Get(Position p)
    {
        // An out-of-range position such as col 11 or row -1 returns null instead of throwing, so
        // lookups off the board read as empty.
        if (p.col < 0 || p.col >= 11 || p.row < 0 || p.row >= 12)
        {
            return null;
        }
        return Stardusts[p.col, p.row];
    }

    public bool IsExists(Position p)
    {
        return Get(p) != null;
    }

    /// <summary>
    /// True only when the cell has a container, this manager is active, a stardust is there, and
    /// any block on the cell is not hidden.
    /// </summary>
    public bool CanGet(Page page, Position from)
    {
        var container = page.GetContainer(from);
        if (container == null || !IsEnabled() || !IsExists(from))
        {
            return false;
        }
        var block = page.GetBlock(from);
        if (block == null)
        {
            return true;
        }
        else if (block.IsHiddenBlock())
        {
            return false;
        }
        return true;
    }

    public void Spread(Page page, Position p)
    {
        // Spreading onto an occupied cell does nothing, so repeated spreads never stack two
        // stardusts.
        if (IsExists(p))
        {
            return;
        }        
        var a = BlockPool.Instance.GetItem<Stardust>("stardust", Page.GetLocalPosition(p), transform);
        Set(a, p);
        a.OnStarted(delegate () {
            a.AniHelper.Play("stardust_create");
            SoundManager.Instance.PlayEffect("obstacle_stardust");
        });
        EventManager.TriggerEvent(EventName.Game_AddedBlock, a);
    }

    /// <summary>
    /// Needs a stardust at the source cell. The target check uses the page's own StardustManager,
    /// and this manager then places the new stardust.
    /// </summary>
    public bool Spread(Page page, Position from, Position to, bool afterAttack = false)
    {
        if (Get(from) == null)
        {
            return false;
        }
        if (!page.StardustManager.CanSpreadStardust(page, to, afterAttack))
        {
            return false;
        }
        Spread(page, to);
        return true;
    }

    public bool CanSpreadStardust(Page page, Position to, bool afterAttack = false)
    {
        if (!IsEnabled())
        {
            return false;
        }

        var container = page.GetContainer(to);
        if (container == null)
        {
            return false;
        }

        var block = page.GetBlock(to);

        // A link block is judged by the block it links to.
        if (block is LinkBlock)
        {
            block = (block as LinkBlock).Link;
        }        

        if (block == null)
        {
            return true;
        }

        return CanSpreadBlock(block, afterAttack);
    }

    bool CanSpreadBlock(Block b, bool afterAttack, bool reverse = false)
    {
        // Climbs to the topmost block first, so the top of the stack decides. reverse is set while
        // walking down through Under so the walk does not climb back up to Over.
        if (reverse == false && b.Over != null)
        {
            return CanSpreadBlock(b.Over, afterAttack);
        }

        //if target block is flubber...
        if (b is Flubber)
        {
            // A flubber allows spreading by itself, but any block under it must also allow it.
            if (b.Under != null)
            {
                return CanSpreadBlock(b.Under, afterAttack, true);
            }
            return true;
        }
        else if (b is HandleObstacle)
        {
            var hurdle = b as HandleObstacle;
            // A handle obstacle allows spreading only once its PipeLife is zero.
            return hurdle.PipeLife == 0;
        }
        else if (b is CrushableObject)
        {
            //if the crushable object is breaking
            if (b.IsOnState(Block.BREAKING) || (b as CrushableObject).Life == 0)
            {
                // A crushable object that is breaking or has no life left is treated as gone, so
                // the block beneath it decides; while it still has life, it stops spreading.
                if (b.Under != null)
                {
                    return CanSpreadBlock(b.Under, afterAttack, true);
                }
                return true;
            }
            return false;
        }
        else if (b.IsHiddenBlock())
        {
            // The checks run in order and the first matching type decides: hidden blocks and block
            // makers stop spreading, and any other block allows it.
            return false;
        }
        else if (b is BlockMaker)
        {
            return false;
        }
        else
        {
            return true;
        }
    }

    public Dictionary<string, object> JsonData()
    {
        var dic = new Dictionary<string, object>();
        Position p = Position.Create();
        // Visits columns up to 10 and rows 1 through 11, so row 0 is never saved. A stardust at
        // col 3, row 5 is stored as "3,5" mapped to true.
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                string key = p.col + "," + p.row;
                var stardust = Get(p);
                if (stardust != null)
                {
                    dic.Add(key, true);
                }
                ++p.row;
            }
            ++p.col;
        }
        return dic;
    }

    public Stardust New(Position p)
    {
        var a = BlockPool.Instance.GetItem<Stardust>("stardust", Page.GetLocalPosition(p), transform);
        Set(a, p);
        // Sets the stardust idle once it has started, instead of playing the creation animation,
        // sound and added-block event used by Spread.
        a.OnStarted(delegate (MonoBehaviourEx thisObj)
        {
            a.OnState(Block.IDLE);
        });
        return a;
    }

    public void FromJsonData(IDictionary data)
    {
        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                string key = p.col + "," + p.row;
                // Only the key's presence matters and its value is ignored, so any entry in range
                // creates a stardust.
                if (data.Contains(key))
                {
                    New(p);
                }
                ++p.row;
            }
            ++p.col;
        }
    }

    public void ReleaseManager()
    {
        Position p = Position.Create();
        while (p.col < 11)
        {
            p.row = 1;
            while (p.row < 12)
            {
                var b = Get(p);
                if (b != null)
                {
                    // Clears the cell and the back-reference before returning the object to the
                    // pool, so the pooled object no longer points at this manager.
                    Stardusts[p.col, p.row] = null;
                    b.Manager = null;
                    BlockPool.Instance.ReleaseItem(b);
                }
                ++p.row;
            }
            ++p.col;
        }
    }

}
