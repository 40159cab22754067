using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSONLib;

namespace Config
{
    /// <summary>
    /// Which level files exist and their versions. The bundled table is the TextAsset "meta":
    /// {"levels": {"1": 1, "2": 1, ...}}; versions of levels downloaded into Common.LevelPath are
    /// kept as the same JSON object under the save key SaveKeys.LevelVer. A downloaded level is used
    /// only when its version is newer than the bundled one.
    /// </summary>
    public class Meta
    {
        private static Meta _instance;

        /// <summary>
        /// Loaded on first use, so ClientInfo can read MaxLevel before Common loads it again.
        /// </summary>
        public static Meta Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Meta();
                    _instance.Load();
                }
                return _instance;
            }
        }

        private Dictionary<string, int> _levels = new Dictionary<string, int>();
        private Dictionary<string, int> _serverLevels = new Dictionary<string, int>();
        private int _maxLevel;

        /// <summary>
        /// The highest numbered level bundled with the build.
        /// </summary>
        public int MaxLevel
        {
            get { return _maxLevel; }
        }

        /// <summary>
        /// Every known level path, bundled or downloaded.
        /// </summary>
        public List<string> Paths
        {
            get
            {
                var r = new List<string>(_levels.Keys);
                foreach (var k in _serverLevels.Keys)
                {
                    if (!_levels.ContainsKey(k))
                    {
                        r.Add(k);
                    }
                }
                return r;
            }
        }

        public void Load()
        {
            _levels = new Dictionary<string, int>();
            var ta = Resources.Load<TextAsset>("meta");
            if (ta != null)
            {
                var o = Json.Deserialize(ta.text) as IDictionary;
                ReadVersions(JsonUtil.Get<IDictionary>(o, "levels"), _levels);
                Resources.UnloadAsset(ta);
            }
            else
            {
                Debug.LogWarning("Meta: no meta data");
            }

            _serverLevels = new Dictionary<string, int>();
            var s = SaveHelper.Instance.GetString(SaveKeys.LevelVer);
            if (!string.IsNullOrEmpty(s))
            {
                ReadVersions(Json.Deserialize(s) as IDictionary, _serverLevels);
            }

            _maxLevel = 0;
            foreach (var k in _levels.Keys)
            {
                int n;
                if (int.TryParse(k, out n) && n > _maxLevel)
                {
                    _maxLevel = n;
                }
            }
        }

        static void ReadVersions(IDictionary o, Dictionary<string, int> to)
        {
            if (o == null)
            {
                return;
            }
            foreach (string k in o.Keys)
            {
                to[k] = JsonUtil.GetInt(o, k, 0);
            }
        }

        /// <summary>
        /// True when the server's version of the level is newer than the bundled one (0 when not
        /// bundled), so Session reads it from Common.LevelPath.
        /// </summary>
        public bool IsServerLevel(string path)
        {
            int server;
            if (path == null || !_serverLevels.TryGetValue(path, out server))
            {
                return false;
            }
            int bundled;
            _levels.TryGetValue(path, out bundled);
            return server > bundled;
        }
    }
}
