// Stand-in for UnityEngine.U2D.SpriteAtlas: gives a placeholder sprite named as asked (no art is shipped).
using System.Collections.Generic;

namespace UnityEngine.U2D
{
	public class SpriteAtlas : Object
	{
		readonly Dictionary<string, Sprite> _sprites = new Dictionary<string, Sprite>();

		internal static SpriteAtlas Placeholder(string name) => new SpriteAtlas { name = name };

		public string tag => name;

		public Sprite GetSprite(string name)
		{
			if (string.IsNullOrEmpty(name)) return null;
			if (!_sprites.TryGetValue(name, out Sprite s) || s == null) {
				s = Sprite.Placeholder(name);
				_sprites[name] = s;
			}
			return s;
		}

	}
}
