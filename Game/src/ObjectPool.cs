/*
 * Keeps reusable instances of resource-loaded prefabs keyed by a type id string, so callers take
 * an item and hand it back instead of creating and destroying objects. A subclass registers type
 * ids with AddPrefab, then Init builds the per-type lists and a hidden poolItems holder; each
 * prefab loads on first use. GetItem and GetItemAsync pop the last idle item or instantiate a new
 * one, and ReleaseItem deactivates it and parks it under the holder again. The public counters are
 * adjusted by hand inside each method.
 */
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.Events;
using DG.Tweening;


public class ObjectPool : MonoBehaviourEx
{
    // totla item count
    public int Total;

    // using item count
    public int UsingCount;

    // available item count
    public int AvailableCount;

    Transform _usableParent;
    protected bool _inited;

    Dictionary<string, List<ObjectPoolItem>> _using = new Dictionary<string, List<ObjectPoolItem>>();
    Dictionary<string, List<ObjectPoolItem>> _available = new Dictionary<string, List<ObjectPoolItem>>();
    Dictionary<string, ObjectPoolItem> _prefabs = new Dictionary<string, ObjectPoolItem>();
    /// <summary>
    /// Target idle count per type used by AddAvailable; Init(typeid, count) does not change it.
    /// </summary>
    Dictionary<string, int> _avaiableCounts = new Dictionary<string, int>();
    Dictionary<string, string> _prefabPathes = new Dictionary<string, string>();


    /// <summary>
    /// Throws KeyNotFoundException for a type id that Init hasn't registered. The first call loads
    /// the prefab from its path and caches it; ReleaseAll resets the cache to null, so the next
    /// call loads it again.
    /// </summary>
    public ObjectPoolItem GetPrefab(string typeid)
    {
        ObjectPoolItem prefab = _prefabs[typeid];
        if (prefab == null)
        {
            prefab = Common.Instance.LoadResource<ObjectPoolItem>(_prefabPathes[typeid]);
            _prefabs[typeid] = prefab;
        }

        return prefab;
    }

    public Transform UsableParent
    {
        get { return _usableParent; }
    }

    /// <summary>
    /// Must run before the first Init, which builds per-type storage only for ids registered at
    /// that point. Registering a type id twice throws.
    /// </summary>
    protected void AddPrefab(string typeid, string path)
    {
        _prefabPathes.Add(typeid, path);
    }

    /// <summary>
    /// Empties the in-use lists without releasing or destroying those objects and resets every
    /// AddAvailable target to zero. Total becomes the idle count, or the holder's child count once
    /// the holder exists; UsingCount and AvailableCount are left as they are.
    /// </summary>
    public void ClearUsedAll()
    {
        foreach (KeyValuePair<string, List<ObjectPoolItem>> item in _using)
        {
            item.Value.Clear();
        }

        Total = 0;
        foreach (KeyValuePair<string, List<ObjectPoolItem>> item in _available)
        {
            Total += item.Value.Count;
            _avaiableCounts[item.Key] = 0;
        }

        if(_usableParent != null)
            Total = _usableParent.childCount;
    }

    /// <summary>
    /// ClearUsedAll runs on every call, but the setup below runs only once. On the first call the
    /// dictionaries are still empty, so ClearUsedAll changes nothing.
    /// </summary>
    public virtual void Init()
    {
        ClearUsedAll();

        if (_inited)
            return;

        _inited = true;

        // 사용가능 개체 저장소 오브젝트 찾기
        _usableParent = transform.Find("poolItems");
        if (_usableParent == null)
        {
            _usableParent = Common.Instance.InstantiateResource<Transform>("prefabs/empty", transform);
            // Deactivating the holder keeps every idle item parked under it out of the active
            // hierarchy.
            _usableParent.gameObject.SetActive(false);
            _usableParent.name = "poolItems";
        }

        // 타입별 저장소 생성
        foreach (KeyValuePair<string, string> item in _prefabPathes)
        {
            _using.Add(item.Key, new List<ObjectPoolItem>());
            _available.Add(item.Key, new List<ObjectPoolItem>());
            _avaiableCounts.Add(item.Key, 0);
            _prefabs.Add(item.Key, null);
        }
    }

    public void Init(string typeid, int count)
    {
        // Pre-creates idle items until the type has count of them. Example: with 3 idle and count
        // 5, two are created; with count 2, nothing happens.
        if (count <= _available[typeid].Count)
            return;

        var prefab = GetPrefab(typeid);
        for (int n = count - _available[typeid].Count; n > 0; --n)
        {
            var item = GameObject.Instantiate(prefab, _usableParent);
            item.TypeID = typeid;
            item.gameObject.SetActive(false);
            _available[item.TypeID].Add(item);
            AvailableCount++;
            Total++;
        }
    }

    /// <summary>
    /// Raises the type's target by count and creates only the shortfall. Example: target 0 with 2
    /// idle from Init(typeid, 2); AddAvailable(typeid, 3) sets the target to 3 and creates one
    /// item.
    /// </summary>
    public void AddAvailable(string typeid, int count, bool needStart = true)
    {
        _avaiableCounts[typeid] += count;
        if (_available[typeid].Count < _avaiableCounts[typeid])
        {
            int delta = _avaiableCounts[typeid] - _available[typeid].Count;
            var prefab = GetPrefab(typeid);
            for (int n = 0; n < delta; ++n)
            {
                var item = GameObject.Instantiate(prefab, _usableParent);
                item.TypeID = typeid;

                // With needStart, the new item stays active until its OnStarted callback fires,
                // then is hidden unless it has been handed out by then.
                if (needStart)
                {
                    item.OnStarted((ths) =>
                    {
                        if (!ths.GetComponent<ObjectPoolItem>().Using)
                            item.gameObject.SetActive(false);
                    });
                }
                else
                    item.gameObject.SetActive(false);
                _available[item.TypeID].Add(item);
                Total++;
            }

            AvailableCount += delta;
        }
    }

    /// <summary>
    /// Nulling the dictionaries makes any later pool call throw.
    /// </summary>
    protected override void OnDestroy()
    {
        _prefabs = null;
        _available = null;
        _using = null;
        Total = 0;

        base.OnDestroy();
    }

    /// <summary>
    /// Both branches treat position and rotation as local to parent, or as world values when parent
    /// is null. A new instance gets them converted to world space for Instantiate, while a reused
    /// one has them set as localPosition and localRotation. Idle items are taken from the end of
    /// the list, so the most recently released item is reused first.
    /// </summary>
    protected ObjectPoolItem GetItem(string typeid, Vector3 position, Quaternion rotation, Transform parent = null)
    {
        ObjectPoolItem item = null;
        int count = _available[typeid].Count;
        if (count == 0)
        {
            item = Instantiate<ObjectPoolItem>(GetPrefab(typeid), parent != null ? parent.TransformPoint(position) : position, parent != null ? parent.rotation * rotation : rotation, parent);
            item.TypeID = typeid;
            ++Total;
            _using[typeid].Add(item);
        }
        else
        {
            item = _available[typeid][count - 1];
            _using[typeid].Add(item);
            _available[typeid].RemoveAt(count - 1);

            item.transform.SetParent(parent);
            item.transform.localPosition = position;
            item.transform.localRotation = rotation;

            --AvailableCount;
        }

        ++UsingCount;
        // OnReuse runs after activation and clears the item's pending callbacks.
        item.Using = true;
        item.gameObject.SetActive(true);
        item.OnReuse();

        return item;
    }


    /// <summary>
    /// Returns GetComponent&lt;T&gt;'s result, which is null when the item lacks that component.
    /// </summary>
    public T GetItem<T>(string typeid, Transform parent = null)
    {
        var item = GetItem(typeid, Vector3.zero, Quaternion.identity, parent);
        return item.GetComponent<T>();
    }

    public virtual T GetItem<T>(string typeid, Vector3 localPosition, Transform parent = null)
    {
        var item = GetItem(typeid, localPosition, Quaternion.identity, parent);
        return item.GetComponent<T>();
    }

    public virtual T GetItem<T>(string typeid, Vector3 localPosition, Quaternion rotation, Transform parent = null)
    {
        var item = GetItem(typeid, localPosition, rotation, parent);
        return item.GetComponent<T>();
    }

    public virtual ObjectPoolItem GetItemAsync<T>(string typeid, UnityAction<T> callback, Transform parent = null)
    {
        return GetItemAsync(typeid, callback, Vector3.zero, Quaternion.identity, parent);
    }

    public virtual ObjectPoolItem GetItemAsync<T>(string typeid, UnityAction<T> callback, Vector3 localPosition, Transform parent = null)
    {
        return GetItemAsync(typeid, callback, localPosition, Quaternion.identity, parent);
    }

    /// <summary>
    /// Follows the same steps as the non-generic GetItem, then queues the callback with OnStarted.
    /// This has to come after OnReuse, which clears queued callbacks and would otherwise drop it.
    /// </summary>
    public ObjectPoolItem GetItemAsync<T>(string typeid, UnityAction<T> callback, Vector3 localPosition, Quaternion rotation, Transform parent = null)
    {
        ObjectPoolItem item = null;
        int count = _available[typeid].Count;
        if (count == 0)
        {
            item = Instantiate<ObjectPoolItem>(GetPrefab(typeid), parent != null ? parent.TransformPoint(localPosition) : localPosition, parent != null ? parent.rotation * rotation : rotation, parent);
            item.TypeID = typeid;
            ++Total;
            _using[typeid].Add(item);
        }
        else
        {
            item = _available[typeid][count - 1];
            _using[typeid].Add(item);
            _available[typeid].RemoveAt(count - 1);

            item.transform.SetParent(parent);
            item.transform.localPosition = localPosition;
            item.transform.localRotation = rotation;

            --AvailableCount;
        }

        ++UsingCount;
        item.Using = true;
        item.gameObject.SetActive(true);
        item.OnReuse();

        item.OnStarted((t) =>
        {
            callback(item.GetComponent<T>());
        });

        return item;
    }

    public void ReleaseItem(Component item)
    {
        ReleaseItem(item.GetComponent<ObjectPoolItem>());
    }

    /// <summary>
    /// OnReleased runs while the item is still active and parented. DOKill stops tweens targeting
    /// the transform so none move it while it is parked. The IndexOf check keeps a second release
    /// from listing the item twice as idle. An item whose TypeID this pool doesn't know makes the
    /// lookup throw.
    /// </summary>
    public void ReleaseItem(ObjectPoolItem item)
    {
        item.OnReleased();
        item.gameObject.SetActive(false);
        item.transform.DOKill();
        item.transform.SetParent(_usableParent);
        if (_available[item.TypeID].IndexOf(item) == -1)
        {
            _available[item.TypeID].Add(item);
            ++AvailableCount;
        }
        _using[item.TypeID].Remove(item);
        item.Using = false;
        --UsingCount;
    }

    /// <summary>
    /// Destroys the idle items of one type. Total and the AddAvailable target are unchanged, so a
    /// later AddAvailable(typeid, 0) recreates items up to the target.
    /// </summary>
    public void ReleaseUnusing(string typeid)
    {
        for (int n = 0; n < _available[typeid].Count; ++n)
        {
            TransformUtil.Destroy(_available[typeid][n]);
        }
        AvailableCount -= _available[typeid].Count;
        _available[typeid].Clear();
    }

    public void ReleaseUnusingAll()
    {
        foreach (string item in _available.Keys)
        {
            for (int n = 0; n < _available[item].Count; ++n)
            {
                TransformUtil.Destroy(_available[item][n]);
            }
            AvailableCount -= _available[item].Count;
            _available[item].Clear();
        }
    }

    /// <summary>
    /// Releases each element through the Component overload, then clears the caller's list.
    /// </summary>
    public void ReleaseList<T>(List<T> list) where T : Component
    {
        if (list.Count > 0)
        {
            for (int n = 0; n < list.Count; ++n)
            {
                ReleaseItem(list[n]);
            }
            list.Clear();
        }
    }

    /// <summary>
    /// Destroys every pooled object, in use or idle, and zeroes all counters and targets. Reading
    /// gameObject on an already destroyed component throws in Unity; the catch skips that item so
    /// the rest are still destroyed. Clearing the prefab cache makes the next GetPrefab load from
    /// the path again.
    /// </summary>
    public void ReleaseAll()
    {
        foreach (var item in _using)
        {
            foreach (var t in item.Value)
            {
                try
                {
                    if (t.gameObject != null)
                        TransformUtil.Destroy(t.gameObject, false);
                }
                catch (System.Exception e) { }
            }
            item.Value.Clear();
        }
        foreach (var item in _prefabPathes)
        {
            foreach (var t in _available[item.Key])
            {
                try
                {
                    if (t.gameObject != null)
                        TransformUtil.Destroy(t.gameObject, false);
                }
                catch (System.Exception e) { }
            }
            _available[item.Key].Clear();
            _avaiableCounts[item.Key] = 0;
            _prefabs[item.Key] = null;
        }
        Total = 0;
        AvailableCount = 0;
        UsingCount = 0;
    }
}
