/*
 * Looks up sprites in SpriteAtlas assets loaded with Resources.Load, keeping each loaded atlas in
 * a static dictionary keyed by its path.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;
using UnityEngine.Events;

public class SpriteHelper
{
    private static Dictionary<string, SpriteAtlas> _atlases = new Dictionary<string, SpriteAtlas>();
    private static string[] _preloads;

    public static void InitStatic()
    {
    }
    
    public static Sprite GetSprite(string atlasPath, string name)
    {
        SpriteAtlas atlas = null;
        // A missing atlas returns null and is not cached, so later calls retry the load.
        if (!_atlases.ContainsKey(atlasPath))
        {
            atlas = Resources.Load<SpriteAtlas>(atlasPath);
            if (atlas == null)
                return null;
            Util.AddToDictionary<string, SpriteAtlas>(_atlases, atlasPath, atlas, true);
        }
        else
        {
            atlas = _atlases[atlasPath];
        }

        return atlas.GetSprite(name);
    }

    public static Sprite GetSprite(string fullPath)
    {
        // 'ui/icons/star' splits into atlas 'ui/icons' and sprite 'star'; a path without '/'
        // yields null.
        int pi = fullPath.LastIndexOf('/');
        if (pi < 0) return null;
        string atlasPath = fullPath.Substring(0, pi);
        string name = fullPath.Substring(pi + 1);
        return GetSprite(atlasPath, name);
    }
}
