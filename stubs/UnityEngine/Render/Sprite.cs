// Stand-in for UnityEngine.Sprite: a texture area with a pivot; no mesh.
namespace UnityEngine
{
	public enum SpriteMeshType
	{
		Tight = 1,
	}

	public sealed class Sprite : Object
	{
		/// <summary>Side in pixels of placeholder art (100 px at 100 px/unit: one world unit).</summary>
		internal const int PlaceholderSize = 100;

		Texture2D _texture;
		Rect _rect;
		Vector2 _pivot;
		float _pixelsPerUnit = 100f;
		Vector4 _border;

		Sprite()
		{
		}

		/// <summary>True for the blank sprites that stand in for art not shipped here; SetNativeSize leaves sizes alone for them.</summary>
		internal bool IsPlaceholder { get; private set; }

		/// <summary>Blank placeholder named after the art it stands in for (Resources, SpriteAtlas).</summary>
		internal static Sprite Placeholder(string name)
		{
			var s = Create(Texture2D.Placeholder(name), new Rect(0f, 0f, PlaceholderSize, PlaceholderSize), new Vector2(0.5f, 0.5f), 100f);
			s.name = name;
			s.IsPlaceholder = true;
			return s;
		}

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
			=> Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);

		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude)
			=> Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);

		/// <summary>pivot is normalised (0..1) as in Unity's Sprite.Create.</summary>
		public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
		{
			if (texture == null) return null;
			return new Sprite {
				name = texture.name,
				_texture = texture,
				_rect = rect,
				_pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
				_pixelsPerUnit = pixelsPerUnit > 0f ? pixelsPerUnit : 100f,
				_border = border,
			};
		}

		public Texture2D texture => _texture;
		public Rect rect => _rect;

		/// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
		public Vector2 pivot => _pivot;

		public float pixelsPerUnit => _pixelsPerUnit;

		public Bounds bounds
		{
			get
			{
				Vector2 size = _rect.size / _pixelsPerUnit;
				Vector2 center = (_rect.size * 0.5f - _pivot) / _pixelsPerUnit;
				return new Bounds(center, new Vector3(size.x, size.y, 0.2f));
			}
		}
	}
}
