using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// What a page (or level) asks for: goal id to the count still needed, read from a JSON object
    /// such as {"block_r": 10}. A page plays on a clone with eventEnabled set, so each counted block
    /// raises Game_ProgressGoal for the goal icons.
    /// </summary>
    public class Goal
    {
        public Dictionary<string, int> Data = new Dictionary<string, int>();
        public bool eventEnabled;

        public Goal()
        {
        }

        /// <summary>
        /// A null object gives an empty goal.
        /// </summary>
        public Goal(IDictionary o)
        {
            if (o == null)
            {
                return;
            }
            foreach (string k in o.Keys)
            {
                Data[k] = JsonUtil.GetInt(o, k, 0);
            }
        }

        /// <summary>
        /// Copies the counts only; the copy raises no events until eventEnabled is set.
        /// </summary>
        public Goal Clone()
        {
            Goal g = new Goal();
            foreach (var p in Data)
            {
                g.Data.Add(p.Key, p.Value);
            }
            return g;
        }

        /// <summary>
        /// The count still needed, 0 for an id that is not a goal.
        /// </summary>
        public int Get(string id)
        {
            int v;
            if (id != null && Data.TryGetValue(id, out v))
            {
                return v;
            }
            return 0;
        }

        public bool HasGoal(string id)
        {
            return id != null && Data.ContainsKey(id);
        }

        /// <summary>
        /// True while the id is a goal with something left to collect.
        /// </summary>
        public bool IsIncomplete(string id)
        {
            return Get(id) > 0;
        }

        public bool IsCompleted()
        {
            foreach (var p in Data)
            {
                if (p.Value > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Counts up to `added` towards the goal (never below 0) and, with eventEnabled, raises
        /// Game_ProgressGoal with the amount counted and the block it came from. Returns the amount
        /// counted: 0 when the id is no goal or is already met.
        /// </summary>
        public int Progress(string id, int added = 1, global::Block block = null)
        {
            int left = Get(id);
            if (left <= 0 || added <= 0)
            {
                return 0;
            }
            int counted = Math.Min(added, left);
            Data[id] = left - counted;
            if (eventEnabled)
            {
                EventManager.TriggerEvent(EventName.Game_ProgressGoal, new Game_ProgressGoal(id, counted, block));
            }
            return counted;
        }
    }
}
