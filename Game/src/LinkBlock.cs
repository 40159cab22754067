/*
 * Stands in for another block. State queries, state changes, fixedness and every attack call are
 * forwarded to Link, so hitting this cell acts on the linked block.
 */
using System.Collections.Generic;

public class LinkBlock : Block
{
    public const string ID = "linkBlock";

    public Block Link;

    /// <summary>
    /// Reads the linked block's state but writes only this block's own base state.
    /// </summary>
    public override int State { get { return Link.State; } set { base.State = value; } }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        Link = null;
    }

    public override Dictionary<string, object> JsonData()
    {
        var data = base.JsonData();
        // Stores the linked block's column and row alongside the base data.
        data.Add("link_col", Link.Position.col);
        data.Add("link_row", Link.Position.row);
        return data;
    }

    public override bool IsOnState(int state)
    {
        // Without a link every state reads as off and OnState and OffState do nothing, whereas
        // IsFixed and the attack methods dereference Link directly.
        if (Link == null)
            return false;
        return Link.IsOnState(state);
    }

    public override void OnState(int state)
    {
        if (Link != null)
            Link.OnState(state);
    }

    public override void OffState(int state)
    {
        if (Link != null)
            Link.OffState(state);
    }

    public override bool IsFixed()
    {
        return Link.IsFixed();
    }

    public override bool OnSideAttacked(Page page, int attackTime, string with = null)
    {
        return Link.OnSideAttacked(page, attackTime, with);
    }

    public override bool OnSpecialSideAttacked(Page page, int attackTime, string with = null)
    {
        return Link.OnSpecialSideAttacked(page, attackTime, with);
    }

    public override bool OnAttacked(Page page, int attackTime, int direction, string with = null, Block link = null)
    {
        return Link.OnAttacked(page, attackTime, direction, with, link);
    }
}
