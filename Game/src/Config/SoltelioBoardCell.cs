using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// One cell of the soltelio board: {"genItems": [...]}, the weighted items its chance or move
    /// mark can give.
    /// </summary>
    public class SoltelioBoardCell
    {
        public GenItem[] genItems;
        public float totalGenRate;

        public SoltelioBoardCell(IDictionary o)
        {
            this.genItems = GenItem.ParseList(JsonUtil.Get<IList>(o, "genItems"));
            this.totalGenRate = GenItem.TotalRate(this.genItems);
        }
    }
}
