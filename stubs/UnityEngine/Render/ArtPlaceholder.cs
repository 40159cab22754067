// Not Unity API: the engine stand-in's maker of blank art (Resources.Load of art types; no art is shipped).
using System;
using UnityEngine.U2D;

namespace UnityEngine
{
	internal static class ArtPlaceholder
	{
		/// <summary>True for the asset types that Resources answers with a placeholder.</summary>
		internal static bool IsArt(Type type)
			=> type == typeof(Sprite) || type == typeof(Texture2D) || type == typeof(Texture) || type == typeof(AudioClip)
				|| type == typeof(Material) || type == typeof(Font) || type == typeof(SpriteAtlas) || type == typeof(Shader);

		/// <summary>A blank asset of that type named <paramref name="name"/>, or null when the type is not art.</summary>
		internal static Object Create(Type type, string name)
		{
			if (type == typeof(Sprite)) return Sprite.Placeholder(name);
			if (type == typeof(Texture2D) || type == typeof(Texture)) return Texture2D.Placeholder(name);
			if (type == typeof(AudioClip)) return AudioClip.Placeholder(name);
			if (type == typeof(Material)) return Material.Placeholder(name);
			if (type == typeof(Font)) return Font.Placeholder(name);
			if (type == typeof(SpriteAtlas)) return SpriteAtlas.Placeholder(name);
			if (type == typeof(Shader)) return Shader.Placeholder(name);
			return null;
		}
	}
}
