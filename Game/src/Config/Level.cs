using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// A whole level file: {"moves": 20, "pages": [&lt;Page&gt;, ...]} plus the optional keys
    /// "goal", "hardLevel", "continuousPage", "soltelioMode", "time" and "soltelioBoard". Without a
    /// "goal" the level's goal is the sum of its pages' goals.
    /// </summary>
    public class Level
    {
        /// <summary>
        /// Set by Session after loading ("1", "wt3", ...).
        /// </summary>
        public string path;
        public int moves;
        /// <summary>
        /// Seconds for a time-attack level, 0 otherwise.
        /// </summary>
        public int time;
        public bool HardLevel;
        public bool continuousPage;
        public bool soltelioMode;
        public Goal goal;
        public List<Page> pages = new List<Page>();
        public SoltelioBoard soltelioBoard;

        public Level(IDictionary o)
        {
            this.moves = JsonUtil.GetInt(o, "moves", 0);
            this.time = JsonUtil.GetInt(o, "time", 0);
            this.HardLevel = JsonUtil.GetBool(o, "hardLevel", false);
            this.continuousPage = JsonUtil.GetBool(o, "continuousPage", false);
            this.soltelioMode = JsonUtil.GetBool(o, "soltelioMode", false);

            var l = JsonUtil.Get<IList>(o, "pages");
            if (l != null)
            {
                for (int i = 0; i < l.Count; ++i)
                {
                    var page = new Page(JsonUtil.Get<IDictionary>(l, i), i);
                    // The page's own constructor leaves the mode unset; it is the level's.
                    page.soltelioMode = this.soltelioMode;
                    if (page.goal == null)
                    {
                        page.goal = new Goal();
                    }
                    pages.Add(page);
                }
            }

            var sb = JsonUtil.Get<IDictionary>(o, "soltelioBoard");
            if (sb != null)
            {
                this.soltelioBoard = new SoltelioBoard(sb);
            }

            var g = JsonUtil.Get<IDictionary>(o, "goal");
            if (g != null)
            {
                this.goal = new Goal(g);
            }
            else
            {
                this.goal = new Goal();
                for (int i = 0; i < pages.Count; ++i)
                {
                    foreach (var p in pages[i].goal.Data)
                    {
                        this.goal.Data[p.Key] = this.goal.Get(p.Key) + p.Value;
                    }
                }
            }
        }
    }
}
