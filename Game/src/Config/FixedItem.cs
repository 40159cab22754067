using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// An item placed on a cell at the start: {"id": "wall", "properties": {...}}. Ids in
    /// Block.LowerBlocks lie under the cell's block, any other id covers it as a layer.
    /// </summary>
    public class FixedItem
    {
        public string id;
        public Dictionary<string, object> properties;

        public FixedItem()
        {
        }

        public FixedItem(IDictionary o)
        {
            this.id = JsonUtil.GetString(o, "id");
            this.properties = JsonUtil.Get<IDictionary>(o, "properties") as Dictionary<string, object>;
        }
    }
}
