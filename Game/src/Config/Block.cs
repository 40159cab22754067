using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// One "col,row" cell of a page, e.g.
    /// {"blockType": "Block", "genItems": [{"id": "block_r", "genRate": 1}, ...]}
    /// or {"blockType": "Maker", "flow": "d", "genItems": [...]}. Every key is optional; an absent
    /// blockType is Empty. genItems and fixedItems are never null; overGenItems and reserved are
    /// null when absent.
    /// </summary>
    public class Block
    {
        /// <summary>
        /// Fixed item ids that lie under a cell's block (in its container) instead of covering it.
        /// </summary>
        public static List<string> LowerBlocks = new List<string> { "wall", "stardust", "hotdig_l", "hotdig_m" };

        public BlockType blockType = BlockType.Empty;
        /// <summary>
        /// "u", "d", "l" or "r"; anything else (no flow given) is read as "d".
        /// </summary>
        public string flow;

        public GenItem[] genItems;
        public float totalGenRate;
        public GenItem[] overGenItems;
        public bool overGenOnlyNormal;
        public GenItem[] reserved;
        public FixedItem[] fixedItems;

        public bool showMaker;
        public bool carrotGen;
        public bool carrotExit;

        public bool portalIn;
        public bool portalOut;
        public Position portalOutPosition = new Position(-1, -1);
        /// <summary>
        /// Where blocks leaving this cell go, (-1, -1) for nowhere; linkPage is that cell's page and
        /// defaults to the cell's own page.
        /// </summary>
        public Position link = new Position(-1, -1);
        public int linkPage;

        public Block(IDictionary o, int pageIdx)
        {
            this.linkPage = pageIdx;
            if (o == null)
            {
                this.genItems = new GenItem[0];
                this.fixedItems = new FixedItem[0];
                return;
            }

            BlockType t;
            var type = JsonUtil.GetString(o, "blockType");
            if (!string.IsNullOrEmpty(type) && Enum.TryParse(type, out t))
            {
                this.blockType = t;
            }
            this.flow = JsonUtil.GetString(o, "flow");
            if (this.flow != "u" && this.flow != "l" && this.flow != "r")
            {
                this.flow = "d";
            }

            this.genItems = GenItem.ParseList(JsonUtil.Get<IList>(o, "genItems")) ?? new GenItem[0];
            this.totalGenRate = GenItem.TotalRate(this.genItems);
            this.overGenItems = GenItem.ParseList(JsonUtil.Get<IList>(o, "overGenItems"));
            this.overGenOnlyNormal = JsonUtil.GetBool(o, "overGenOnlyNormal", false);
            this.reserved = GenItem.ParseList(JsonUtil.Get<IList>(o, "reserved"));

            var f = JsonUtil.Get<IList>(o, "fixedItems");
            this.fixedItems = new FixedItem[f == null ? 0 : f.Count];
            for (int i = 0; i < this.fixedItems.Length; ++i)
            {
                this.fixedItems[i] = new FixedItem(JsonUtil.Get<IDictionary>(f, i));
            }

            this.showMaker = JsonUtil.GetBool(o, "showMaker", false);
            this.carrotGen = JsonUtil.GetBool(o, "carrotGen", false);
            this.carrotExit = JsonUtil.GetBool(o, "carrotExit", false);

            this.portalIn = JsonUtil.GetBool(o, "portalIn", false);
            this.portalOut = JsonUtil.GetBool(o, "portalOut", false);
            this.portalOutPosition = ReadPosition(o, "portalOutPosition", this.portalOutPosition);
            this.link = ReadPosition(o, "link", this.link);
            this.linkPage = JsonUtil.GetInt(o, "linkPage", pageIdx);
        }

        /// <summary>
        /// A position is written [col, row].
        /// </summary>
        static Position ReadPosition(IDictionary o, string key, Position def)
        {
            var l = JsonUtil.Get<IList>(o, key);
            if (l == null || l.Count < 2)
            {
                return def;
            }
            return new Position(JsonUtil.GetInt(l, 0, def.col), JsonUtil.GetInt(l, 1, def.row));
        }
    }
}
