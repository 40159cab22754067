/*
 * Pools popup instances so closed popups can be reused instead of rebuilt. Get takes the newest
 * pooled instance stored under the given key, or instantiates the prefab at "prefabs/popup/" plus
 * that key, then records it as in use under its TypeID. Release moves an in-use popup back into
 * the pool, hidden under the "poolItems" child, but only when its TypeID is on the list Awake
 * builds; any other popup is destroyed. Both dictionaries are filled by TypeID, so Get finds a
 * pooled popup only when the path it is given equals that TypeID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class PopupPool : MonoBehaviourEx
{
    private static PopupPool _instance;
    public static PopupPool Instance { get { return _instance; } }

    private Transform _usableParent;

    private Dictionary<string, List<BasePopup>> _available = new Dictionary<string, List<BasePopup>>();
    private Dictionary<string, List<BasePopup>> _use = new Dictionary<string, List<BasePopup>>();

    /// <summary>
    /// TypeIDs whose popups Release keeps for reuse; filled once in Awake.
    /// </summary>
    private List<string> allowed = new List<string>();

    private void Awake()
    {
        if (_instance == null)
            _instance = this;
        else if (_instance != this)
        {
            // A second copy removes itself and returns before adding to allowed, so only the
            // singleton holds the list.
            Destroy(gameObject);
            return;
        }

        allowed.Add("album");
        allowed.Add("startgame");
        allowed.Add("quitgame");
        allowed.Add("inbox");
        allowed.Add("outOfMoves");
        allowed.Add("outOfMovesWt");
        allowed.Add("treasurebox");
        allowed.Add("wtResults");
        allowed.Add("christmas");
    }

    private bool IsAllowed(string typeid)
    {
        return allowed.IndexOf(typeid) > -1;
    }

    protected override void Started()
    {
        base.Started();

        if (_instance != this)
            return;

        // Until this runs _usableParent is null, so a popup released earlier would be reparented
        // to the scene root.
        _usableParent = transform.Find("poolItems");
    }

    public void ClearUsedAll()
    {
        // Destroys only in-use popups; pooled ones in _available survive.
        foreach (var p in _use)
        {
            for (int i = 0; i < p.Value.Count; ++i)
                TransformUtil.Destroy(p.Value[i]);
        }
        _use.Clear();
    }

    public BasePopup Get(string relativePath, Transform parent)
    {
        BasePopup popup = null;
        if (_available.ContainsKey(relativePath) && _available[relativePath].Count > 0)
        {
            popup = _available[relativePath][_available[relativePath].Count - 1];
            _available[relativePath].RemoveAt(_available[relativePath].Count - 1);
            popup.transform.SetParent(parent, false);
        }
        else
        {
            string prefabPath = "prefabs/popup/" + relativePath;
            popup = Common.Instance.InstantiateResource<BasePopup>(prefabPath, parent);
        }

        if (!string.IsNullOrEmpty(popup.TypeID))
        {
            if (!_use.ContainsKey(popup.TypeID))
                _use[popup.TypeID] = new List<BasePopup>();

            _use[popup.TypeID].Add(popup);
        }
        popup.OnReuse();
        return popup;
    }

    public void ReleaseAvailable(string typeid)
    {
        if (!_available.ContainsKey(typeid))
            return;

        foreach (var p in _available[typeid])
            TransformUtil.Destroy(p);

        _available[typeid].Clear();
    }

    public void Release(BasePopup popup)
    {
        if (!string.IsNullOrEmpty(popup.TypeID) &&
            _use.ContainsKey(popup.TypeID))
        {
            _use[popup.TypeID].Remove(popup);

            if (IsAllowed(popup.TypeID))
            {
                if (!_available.ContainsKey(popup.TypeID))
                    _available[popup.TypeID] = new List<BasePopup>();

                _available[popup.TypeID].Add(popup);

                popup.OnReleased();
                popup.gameObject.SetActive(false);
                popup.transform.SetParent(_usableParent, false);
                return;
            }
        }

        TransformUtil.Destroy(popup);
    }
}
