/*
 * Keeps a running integer total per goal ID string; unknown IDs read as 0 and are created by the
 * first add.
 */
using System.Collections.Generic;

public class BlockCounter
{
    private Dictionary<string, int> _blockCount = new Dictionary<string, int>();

    public int GetBlockCountByGoalID(string goalid)
    {
        if (_blockCount.ContainsKey(goalid))
        {
            return _blockCount[goalid];
        }
        return 0;
    }

    /// <summary>
    /// A negative add lowers the total.
    /// </summary>
    public void AddBlockCountByGoalID(string goalid, int add)
    {
        if (_blockCount.ContainsKey(goalid))
        {
            _blockCount[goalid] += add;
        }
        else
        {
            _blockCount.Add(goalid, add);
        }
    }
}
