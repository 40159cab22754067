using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// One entry of a weighted spawn table: {"id": "block_r", "genRate": 1, "properties": {...}}.
    /// The id is a BlockPool key; properties (may be null) go to the block's ApplyProperties.
    /// </summary>
    public class GenItem
    {
        public string id;
        public float genRate;
        public Dictionary<string, object> properties;

        public GenItem()
        {
        }

        public GenItem(IDictionary o)
        {
            this.id = JsonUtil.GetString(o, "id");
            this.genRate = JsonUtil.GetFloat(o, "genRate", 0f);
            this.properties = JsonUtil.Get<IDictionary>(o, "properties") as Dictionary<string, object>;
        }

        /// <summary>
        /// Reads a JSON list of entries; a missing list gives null.
        /// </summary>
        public static GenItem[] ParseList(IList l)
        {
            if (l == null)
            {
                return null;
            }
            var r = new GenItem[l.Count];
            for (int i = 0; i < l.Count; ++i)
            {
                r[i] = new GenItem(JsonUtil.Get<IDictionary>(l, i));
            }
            return r;
        }

        /// <summary>
        /// The sum of the rates, the upper end of a weighted roll over the list.
        /// </summary>
        public static float TotalRate(GenItem[] items)
        {
            float total = 0f;
            if (items != null)
            {
                for (int i = 0; i < items.Length; ++i)
                {
                    total += items[i].genRate;
                }
            }
            return total;
        }
    }
}
