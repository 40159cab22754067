/*
 * Base component for pooled objects; the pool sets Using and TypeID and calls both hooks.
 */
using UnityEngine;

public class ObjectPoolItem : MonoBehaviourEx
{
    public bool Using;
    public string TypeID;

    /// <summary>
    /// Overrides should call base so callbacks left from an earlier use are cleared.
    /// </summary>
    public virtual void OnReuse()
    {
        if (_startedCallback != null)
        {
            _startedCallback.Clear();
        }
        if (_startedCallback2 != null)
        {
            _startedCallback2.Clear();
        }
        if (_sortedQueue != null)
        {
            _sortedQueue.Clear(); 
        }
    }

    public virtual void OnReleased()
    {

    }
}
