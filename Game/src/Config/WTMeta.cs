using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Config
{
    /// <summary>
    /// The weekly-tour level pool, taken from the level paths Meta knows: "wt&lt;n&gt;" levels are
    /// played on moves, "wtt&lt;n&gt;" levels against the clock.
    /// </summary>
    public class WTMeta
    {
        private static WTMeta _instance;

        public static WTMeta Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new WTMeta();
                }
                return _instance;
            }
        }

        private List<string> _turnPaths = new List<string>();
        private List<string> _timeAttackPaths = new List<string>();

        public WTMeta()
        {
            var paths = Meta.Instance.Paths;
            paths.Sort(StringComparer.Ordinal);
            for (int i = 0; i < paths.Count; ++i)
            {
                if (paths[i].StartsWith("wtt", StringComparison.Ordinal))
                {
                    _timeAttackPaths.Add(paths[i]);
                }
                else if (paths[i].StartsWith("wt", StringComparison.Ordinal))
                {
                    _turnPaths.Add(paths[i]);
                }
            }
        }

        /// <summary>
        /// A random turn level's path, null when there is none.
        /// </summary>
        public string GetTurnPath()
        {
            return Pick(_turnPaths);
        }

        /// <summary>
        /// A random time-attack level's path, null when there is none.
        /// </summary>
        public string GetTimeAttackPath()
        {
            return Pick(_timeAttackPaths);
        }

        static string Pick(List<string> paths)
        {
            if (paths.Count == 0)
            {
                return null;
            }
            return paths[Util.Random(0, paths.Count - 1)];
        }
    }
}
