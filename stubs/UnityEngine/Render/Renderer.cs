// Stand-in for UnityEngine.Renderer, SpriteRenderer, SpriteMask, LineRenderer and SpriteMaskInteraction: state only, nothing drawn.
using System;

namespace UnityEngine
{
	public enum SpriteMaskInteraction
	{
		None = 0,
		VisibleInsideMask = 1,
		VisibleOutsideMask = 2,
	}

	public class Renderer : Component
	{
		Material _sharedMaterial;
		bool _instanced;

		public bool enabled { get; set; } = true;

		/// <summary>Visible as far as this stand-in knows: enabled on an active object.</summary>
		public bool isVisible => enabled && gameObject != null && gameObject.activeInHierarchy;

		public Material sharedMaterial
		{
			get => _sharedMaterial;
			set
			{
				_sharedMaterial = value;
				_instanced = false;
			}
		}

		/// <summary>As in Unity, the first read makes this renderer its own copy of the shared material.</summary>
		public Material material
		{
			get
			{
				if (!_instanced && _sharedMaterial != null) {
					_sharedMaterial = new Material(_sharedMaterial) { name = _sharedMaterial.name + " (Instance)" };
					_instanced = true;
				}
				return _sharedMaterial;
			}
			set
			{
				_sharedMaterial = value;
				_instanced = true;
			}
		}

		public Material[] sharedMaterials
		{
			get => _sharedMaterial != null ? new[] { _sharedMaterial } : Array.Empty<Material>();
			set => sharedMaterial = value != null && value.Length > 0 ? value[0] : null;
		}

		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";
		public int sortingLayerID { get; set; }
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
		public bool flipX { get; set; }
		public bool flipY { get; set; }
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
		public float startWidth { get; set; } = 1f;
		public float endWidth { get; set; } = 1f;
		public bool useWorldSpace { get; set; } = true;
		public bool loop { get; set; }

		public int positionCount
		{
			get => _positions.Length;
			set => Array.Resize(ref _positions, Math.Max(0, value));
		}

		public void SetPosition(int index, Vector3 position) => _positions[index] = position;
		public Vector3 GetPosition(int index) => _positions[index];

		public void SetPositions(Vector3[] positions)
		{
			if (positions == null) return;
			if (positions.Length > _positions.Length) Array.Resize(ref _positions, positions.Length);
			Array.Copy(positions, _positions, positions.Length);
		}

		public int GetPositions(Vector3[] positions)
		{
			int n = Math.Min(positions.Length, _positions.Length);
			Array.Copy(_positions, positions, n);
			return n;
		}
	}
}
