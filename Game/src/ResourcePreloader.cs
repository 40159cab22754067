/*
 * Records resource paths with a matching type in two parallel lists; Load then invokes its
 * callback at once without reading either list.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class ResourcePreloader
{    
    public System.Type DefaultType = typeof(GameObject);
    /// <summary>
    /// Index i here pairs with index i in PreloadResourcesType; both add methods append to both
    /// lists so their lengths stay equal.
    /// </summary>
    public List<string> PreloadResources = new List<string>();
    public List<System.Type> PreloadResourcesType = new List<System.Type>();

    public void AddPreload(string path, System.Type type = null)
    {
        if (type == null)
            type = this.DefaultType;

        this.PreloadResources.Add(path);
        this.PreloadResourcesType.Add(type);
    }

    public void AddPreloadRanges(string[] paths, System.Type type = null)
    {
        if (type == null)
            type = this.DefaultType;

        this.PreloadResources.AddRange(paths);
        for (int i = 0; i < paths.Length; ++i)
            this.PreloadResourcesType.Add(type);
    }

    public void Load(UnityAction cb)
    {
        cb.Invoke();
    }
}
