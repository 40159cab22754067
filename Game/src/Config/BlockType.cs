namespace Config
{
    /// <summary>
    /// What a page cell is: a hole, a playable cell, a block maker or a ball maker (soltelio mode).
    /// </summary>
    public enum BlockType
    {
        Empty = 0,
        Block = 1,
        Maker = 2,
        SoltelioBallMaker = 3,
    }
}
