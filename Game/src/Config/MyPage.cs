/*
 * Builds one puzzle page's configuration from a parsed JSON dictionary. The Page constructor
 * visits every key once: named keys fill the goal, flow guide, flow paths, limits, position offset
 * and handle groups, and any other key is read as a "col,row" address whose value becomes the
 * Block in that cell. SoltelioBoard uses the same address-key scheme on a grid of the same size,
 * and HandleGroup reads one element of the handleGroups list. Cells without a key stay null, so
 * readers of blocks or cells must handle empty slots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    public class Page
    {
        /// <summary>
        /// Arrays are COL by ROW, so valid indices are 0..11 and 0..12; END_COL and END_ROW are the
        /// last indices, and starting at 1 leaves index 0 outside the START..END range on each
        /// axis.
        /// </summary>
        public const int START_COL = 1;
        public const int END_COL = 11;
        public const int COL = 12;
        public const int ROW = 13;
        public const int START_ROW = 1;
        public const int END_ROW = 12;

        /// <summary>
        /// Indexed [col, row]; an entry is null unless the page dictionary had a matching address
        /// key.
        /// </summary>
        public Block[,] blocks = new Block[COL, ROW];
        public bool flowGuide;
        /// <summary>
        /// Three levels: a list of paths, each path a list of segments, each segment a list of
        /// points.
        /// </summary>
        public List<List<List<Position>>> flowPaths;
        public Goal goal;
        /// <summary>
        /// Each component ends up -1, 0 or 1, and stays (0, 0) when the key is absent or holds an
        /// unlisted code.
        /// </summary>
        public Position position;
        public int maxCarrot;
        public int maxSoltelioBall;
        public bool soltelioMode;
        /// <summary>
        /// Stays null unless the handleGroups key yields a non-null list.
        /// </summary>
        public HandleGroup[] handleGroups = null;

        /// <summary>
        /// pageIdx is used only by each Block built from an address key.
        /// </summary>
        public Page(IDictionary o, int pageIdx)
        {
            foreach (string k in o.Keys)
            {
                switch (k)
                {
                    case "handleGroups":
                        {
                            var l = JsonUtil.Get<IList>(o, k);
                            if (l != null)
                            {
                                this.handleGroups = new HandleGroup[l.Count];
                                for (int i = 0; i < l.Count; ++i)
                                {
                                    this.handleGroups[i] = new HandleGroup(JsonUtil.Get<IDictionary>(l, i));
                                }
                            }
                        }
                        break;
                    case "goal":
                        goal = new Goal(JsonUtil.Get<IDictionary>(o, k));
                        break;
                    case "flowGuide":
                        flowGuide = JsonUtil.GetBool(o, k, false);
                        break;
                    // Example: [[[[1,2],[1,3]],[[2,3]]]] gives one path of two segments, holding
                    // (1,2),(1,3) and then (2,3); each point takes col from index 0 and row from
                    // index 1.
                    case "flowPath":
                        flowPaths = new List<List<List<Position>>>();
                        var fp = JsonUtil.Get<IList>(o, k);
                        for (var i = 0; i < fp.Count; ++i)
                        {
                            var eachPath = new List<List<Position>>();
                            flowPaths.Add(eachPath);
                            var pp = JsonUtil.Get<IList>(fp, i);
                            for (var j = 0; j < pp.Count; ++j)
                            {
                                var p = JsonUtil.Get<IList>(pp, j);
                                var posList = new List<Position>();
                                eachPath.Add(posList);
                                for (var di = 0; di < p.Count; ++di)
                                {
                                    var pt = JsonUtil.Get<IList>(p, di);
                                    posList.Add(new Position(JsonUtil.GetInt(pt, 0, 0), JsonUtil.GetInt(pt, 1, 0)));
                                }
                            }
                        }
                        break;
                    case "maxCarrot":
                        maxCarrot = JsonUtil.GetInt(o, k, 0);
                        break;
                    case "maxSoltelioBall":
                        maxSoltelioBall = JsonUtil.GetInt(o, k, 0);
                        break;
                    // Each code sets ±1 on the axes it names, in the same sense as Position.Up and
                    // Position.Right: codes starting with t set row 1, with b row -1, and r or l
                    // set col 1 or -1, so "tl" gives (-1, 1).
                    case "position":
                        {
                            var pos = JsonUtil.GetString(o, k);
                            switch (pos)
                            {
                                case "t":
                                    this.position.row = 1;
                                    break;
                                case "tr":
                                    this.position.col = 1;
                                    this.position.row = 1;
                                    break;
                                case "tl":
                                    this.position.col = -1;
                                    this.position.row = 1;
                                    break;
                                case "b":
                                    this.position.row = -1;
                                    break;
                                case "br":
                                    this.position.col = 1;
                                    this.position.row = -1;
                                    break;
                                case "bl":
                                    this.position.col = -1;
                                    this.position.row = -1;
                                    break;
                                case "r":
                                    this.position.col = 1;
                                    break;
                                case "l":
                                    this.position.col = -1;
                                    break;
                                default:
                                    break;
                            }
                        }
                        break;
                    // Any unmatched key is a cell address: "3,5" splits into col 3 and row 5, and
                    // its value dictionary becomes blocks[3, 5]; an address outside 0..11 or 0..12
                    // throws IndexOutOfRangeException.
                    default:
                        {
                            var pos = k.Split(new[] { ',' });
                            var n = Util.ParseInt(pos[0], 0);
                            var m = Util.ParseInt(pos[1], 0);
                            blocks[n, m] = new Block(o[k] as IDictionary, pageIdx);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns null for an empty cell; a position off the array, such as Reset's (-1, -1),
        /// throws IndexOutOfRangeException.
        /// </summary>
        public Block GetBlock(Position p)
        {
            return blocks[p.col, p.row];
        }
    }

    /// <summary>
    /// Every key here must be a "col,row" address, since no named keys are handled; cells without a
    /// key stay null.
    /// </summary>
    public class SoltelioBoard
    {
        public SoltelioBoardCell[,] cells = new SoltelioBoardCell[Page.COL, Page.ROW];

        public SoltelioBoard(IDictionary o)
        {
            foreach (string k in o.Keys)
            {
                var pos = k.Split(new[] { ',' });
                var n = Util.ParseInt(pos[0], 0);
                var m = Util.ParseInt(pos[1], 0);
                cells[n, m] = new SoltelioBoardCell(o[k] as IDictionary);
            }
        }
    }

    public class HandleGroup
    {
        // dictionary
        public int id;
        public int length;
        public bool rotated;

        public int col;
        public int row;

        /// <summary>
        /// Each field is read by its own key name, independent of the others.
        /// </summary>
        public HandleGroup(IDictionary o)
        {
            this.id = JsonUtil.GetInt(o, "id", 0);
            this.length = JsonUtil.GetInt(o, "length", 0);
            this.rotated = JsonUtil.GetBool(o, "rotated", false);
            this.col = JsonUtil.GetInt(o, "col", 0);
            this.row = JsonUtil.GetInt(o, "row", 0);
        }
    }
}
