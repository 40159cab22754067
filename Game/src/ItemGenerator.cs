/*
 * Shows the icons of the items a generator can produce. GetAvailable maps item ids from a block
 * config to effect-pool names. Init places the icons once the component has started: up to two
 * stay fixed, while longer lists scroll leftward in Update as an endless ticker. The game-end
 * event stops the ticker and returns all icons to the pool. Play triggers an invoke animation and
 * schedules the reset.
 */
using UnityEngine;
using System.Collections.Generic;
using DG.Tweening;

public class ItemGenerator : MonoBehaviourEx
{
    /// <summary>
    /// W is the spacing between icons and HW half of it; Update uses them as the thresholds for
    /// appending and removing.
    /// </summary>
    private const float W = 0.24f;
    private const float HW = W * 0.5f;

    /// <summary>
    /// Maps item ids to the EffectPool names of their icons; ids not listed have no icon.
    /// </summary>
    private static Dictionary<string, string> _effectMap;

    static ItemGenerator()
    {
        _effectMap = new Dictionary<string, string>();

        _effectMap.Add("star", "generator_star");
        _effectMap.Add("rocket", "generator_rocket");
        _effectMap.Add("bomb", "generator_bomb");
        _effectMap.Add("raygun", "generator_raygun");
        _effectMap.Add("carrot", "generator_carrot");
        _effectMap.Add("dust", "generator_dust");
        _effectMap.Add("gemstone", "generator_gemstone");
        _effectMap.Add("ufo", "generator_ufo");
        _effectMap.Add("steelball", "generator_steelball");
        _effectMap.Add("capsule", "generator_capsule");
        _effectMap.Add("paint", "generator_paint");
    }

    /// <summary>
    /// Live icon transforms, ordered left to right.
    /// </summary>
    private List<Transform> _icons = new List<Transform>();

    private Tween _playTween;

    /// <summary>
    /// _first is the index in _icons of the icon being watched, and -1 keeps Update idle.
    /// _lastAdded lets each _first value trigger only one append. _nextIdx is the next _config
    /// entry to show.
    /// </summary>
    private int _first = -1;
    private int _lastAdded = -1;
    private int _nextIdx = -1;
    private List<string> _config;

    private bool _ended;

    private int _sortingOrder = 4;
    
    public int SortingOrder
    {
        get
        {
            return _sortingOrder;
        }

        // Updates existing icons; icons that start later read _sortingOrder in their OnStarted
        // callback.
        set
        {
            _sortingOrder = value;

            for (int i = 0; i < _icons.Count; ++i)
            {
                _icons[i].GetComponent<SpriteRenderer>().sortingOrder = _sortingOrder;
            }
        }
    }

    protected override void Started()
    {
        base.Started();

        // The listener runs OnEndGame when the game ends.
        EventManager.AddListener(EventName.Game_EndGame, OnEndGame, this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        _playTween = null;
        _icons = null;
        _config = null;
    }
    
    /// <summary>
    /// Returns null for an id with no icon.
    /// </summary>
    public static string GetAvailable(string itemid)
    {
        if (_effectMap.ContainsKey(itemid))
        {
            return _effectMap[itemid];
        }

        return null;
    }
    
    /// <summary>
    /// Collects icon names in this order: genItems, then overGenItems, then reserved. Only entries
    /// with a positive genRate count for the first two lists. Duplicates from those lists are kept;
    /// reserved entries ignore genRate and are added only when not already present.
    /// </summary>
    public static List<string> GetAvailable(Config.Block c)
    {
        Config.GenItem[] genItems = c.genItems;
        List<string> res = new List<string>();
        
        bool chk = false;

        for (int i = 0; i < genItems.Length; ++i)
        {
            if (genItems[i].genRate <= 0)
            {
                continue;
            }
            
            if (_effectMap.ContainsKey(genItems[i].id))
            {
                res.Add(_effectMap[genItems[i].id]);
            }
            else
            {
                // An unmapped id that begins with rocket adds the rocket icon, at most once per
                // call through this branch.
                if (!chk && genItems[i].id.IndexOf("rocket") == 0)
                {
                    chk = true;
                    res.Add(_effectMap["rocket"]);    
                }
            }
        }

        if (c.overGenItems != null)
        {
            for (int i = 0; i < c.overGenItems.Length; ++i)
            {
                if (c.overGenItems[i].genRate <= 0)
                {
                    continue;
                }

                if (_effectMap.ContainsKey(c.overGenItems[i].id))
                {
                    res.Add(_effectMap[c.overGenItems[i].id]);
                }
            }
        }

        if (c.reserved != null)
        {
            for (int i = 0; i < c.reserved.Length; ++i)
            {
                if (!_effectMap.ContainsKey(c.reserved[i].id))
                {
                    continue;
                }

                if (res.IndexOf(_effectMap[c.reserved[i].id]) >= 0)
                {
                    continue;
                }

                res.Add(_effectMap[c.reserved[i].id]);
            }
        }

        return res;
    }
    
    /// <summary>
    /// An empty list returns with _first still -1, so nothing is shown or scrolled.
    /// </summary>
    public void Init(List<string> list)
    {
        if (list.Count == 0)
        {
            return;
        }
        
        _config = list;

        OnStarted(delegate
        {
            float x = 0;

            if (_config.Count <= 2)
            {
                if (_config.Count == 2)
                {
                    // Two icons are centred: they sit at -0.096 and 0.144. A single icon sits at x
                    // 0.
                    x -= W*0.4f;
                }

                for (int i = 0; i < _config.Count && i < 2; ++i)
                {
                    ObjectPoolItem item = EffectPool.Instance.GetItem<ObjectPoolItem>(_config[i], new Vector3(x, 0.07f, -0.001f), transform);
                    item.OnStarted(delegate(MonoBehaviourEx ths)
                    {
                        ths.GetComponent<SpriteRenderer>().sortingOrder = _sortingOrder;
                    });
                    _icons.Add(item.transform);
                    x += W;
                }
            }
            else
            {
                // A ticker starts with icons at -0.12 and 0.12; setting _first to 0 switches on
                // the scrolling in Update.
                x -= HW;

                for (int i = 0; i < 2; ++i)
                {
                    ObjectPoolItem item = EffectPool.Instance.GetItem<ObjectPoolItem>(_config[i], new Vector3(x, 0.07f, -0.001f), transform);
                    item.OnStarted(delegate(MonoBehaviourEx ths)
                    {
                        ths.GetComponent<SpriteRenderer>().sortingOrder = _sortingOrder;
                    });
                    _icons.Add(item.transform);
                    x += W;
                }

                _first = 0;
                _nextIdx = 2;
            }
        });
    }

    private void OnEndGame(object p)
    {
        _ended = true;

        for (int i = 0; i < _icons.Count; ++i)
        {
            EffectPool.Instance.ReleaseItem(_icons[i]);
        }

        _icons.Clear();
    }

    /// <summary>
    /// Moves every icon 0.005 left per frame. Once the watched icon is left of HW, one icon from
    /// _config is appended W beyond the last one. When the oldest passes -0.36, it is released and
    /// _first decreases, which lets the next append happen. Since W / 0.005 = 48, a new icon
    /// appears about every 48 frames.
    /// </summary>
    private void Update()
    {
        if (_first == -1 || _ended)
        {
            return;
        }

        Vector3 p;

        for (int i = 0; i < _icons.Count; ++i)
        {
            p = _icons[i].localPosition;
            p.x -= 0.005f;
            _icons[i].localPosition = p;
        }

        p = _icons[_first].localPosition;

        if (p.x < HW && _lastAdded != _first)
        {
            p = _icons[_icons.Count-1].localPosition;
            p.x += W;

            ObjectPoolItem item = EffectPool.Instance.GetItem<ObjectPoolItem>(_config[_nextIdx], p, transform);
            item.OnStarted(delegate (MonoBehaviourEx ths)
            {
                ths.GetComponent<SpriteRenderer>().sortingOrder = _sortingOrder;
            });
            _icons.Add(item.transform);

            _first++;
            _nextIdx++;
            _lastAdded = _first;

            // Wraps around, so the config list repeats endlessly.
            if (_nextIdx >= _config.Count)
            {
                _nextIdx = 0;
            }
        }

        p = _icons[0].localPosition;

        if (p.x < -W * 1.5f)
        {
            EffectPool.Instance.ReleaseItem(_icons[0]);
            _icons.RemoveAt(0);
            // Removing index 0 shifts the indices, so _first drops with it and differs from
            // _lastAdded again.
            _first--;
        }
    }

    /// <summary>
    /// Kills any pending reset without completing it, so rapid calls restart the invoke animation.
    /// The reset is played 0.4 seconds after the last call.
    /// </summary>
    public void Play()
    {
        if (_playTween != null)
        {
            _playTween.Kill(false);
        }

        AniHelper.Play("itemgeneration_invoke", AniHelper.NormalizedTime);
        _playTween = DOVirtual.DelayedCall(0.4f, delegate
        {
            AniHelper.Play("itemgeneration_reset", 0);
            _playTween = null;
        }).SetTarget(this.transform);
    }
}
