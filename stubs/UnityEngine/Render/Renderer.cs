// Stand-in for UnityEngine.Renderer, SpriteRenderer, SpriteMask, LineRenderer and SpriteMaskInteraction: state only, nothing drawn.
using System;

namespace UnityEngine
{
	public enum SpriteMaskInteraction
	{
		None = 0,
		VisibleInsideMask = 1,
	}

	public class Renderer : Component
	{
		Material _sharedMaterial;
		bool _instanced;

		public bool enabled { get; set; } = true;

		public Material sharedMaterial
		{
			get => _sharedMaterial;
			set
			{
				_sharedMaterial = value;
				_instanced = false;
			}
		}

		public int sortingOrder { get; set; }
	}

	public sealed class SpriteRenderer : Renderer
	{
		Sprite _sprite;
		Vector2 _size;

		public Sprite sprite
		{
			get => _sprite;
			set
			{
				_sprite = value;
				if (value != null) _size = value.rect.size / value.pixelsPerUnit;
			}
		}

		public Color color { get; set; } = Color.white;
		public SpriteMaskInteraction maskInteraction { get; set; }

		/// <summary>Size in world units.</summary>
		public Vector2 size
		{
			get => _size;
			set => _size = value;
		}
	}

	public class SpriteMask : Renderer
	{
		public Sprite sprite { get; set; }
	}

	public sealed class LineRenderer : Renderer
	{
		Vector3[] _positions = new Vector3[2];

		public Color startColor { get; set; } = Color.white;
		public Color endColor { get; set; } = Color.white;
		public bool loop { get; set; }

		public int positionCount
		{
			get => _positions.Length;
			set => Array.Resize(ref _positions, Math.Max(0, value));
		}

		public void SetPosition(int index, Vector3 position) => _positions[index] = position;

	}
}
