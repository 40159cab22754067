// Stand-in for UnityEngine.UI.Image: a sprite with fill settings; nothing drawn.
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		public enum Type
		{
			Simple = 0,
			Sliced = 1,
			Tiled = 2,
			Filled = 3,
		}

		public enum FillMethod
		{
			Horizontal = 0,
			Vertical = 1,
			Radial90 = 2,
			Radial180 = 3,
			Radial360 = 4,
		}

		public enum OriginHorizontal
		{
			Left = 0,
			Right = 1,
		}

		public enum OriginVertical
		{
			Bottom = 0,
			Top = 1,
		}

		[SerializeField] Sprite m_Sprite;
		[System.NonSerialized] Sprite m_OverrideSprite;
		[SerializeField] Type m_Type = Type.Simple;
		[SerializeField] bool m_PreserveAspect;
		[SerializeField] bool m_FillCenter = true;
		[SerializeField] FillMethod m_FillMethod = FillMethod.Radial360;
		[SerializeField] float m_FillAmount = 1f;
		[SerializeField] bool m_FillClockwise = true;
		[SerializeField] int m_FillOrigin;
		[SerializeField] bool m_UseSpriteMesh;

		public Sprite sprite
		{
			get => m_Sprite;
			set => m_Sprite = value;
		}

		public Sprite overrideSprite
		{
			get => m_OverrideSprite != null ? m_OverrideSprite : m_Sprite;
			set => m_OverrideSprite = value;
		}

		public Type type
		{
			get => m_Type;
			set => m_Type = value;
		}

		public bool preserveAspect
		{
			get => m_PreserveAspect;
			set => m_PreserveAspect = value;
		}

		public bool fillCenter
		{
			get => m_FillCenter;
			set => m_FillCenter = value;
		}

		public FillMethod fillMethod
		{
			get => m_FillMethod;
			set => m_FillMethod = value;
		}

		public float fillAmount
		{
			get => m_FillAmount;
			set => m_FillAmount = Mathf.Clamp01(value);
		}

		public bool fillClockwise
		{
			get => m_FillClockwise;
			set => m_FillClockwise = value;
		}

		public int fillOrigin
		{
			get => m_FillOrigin;
			set => m_FillOrigin = value;
		}

		public bool useSpriteMesh
		{
			get => m_UseSpriteMesh;
			set => m_UseSpriteMesh = value;
		}

		public bool hasBorder => overrideSprite != null && overrideSprite.border.sqrMagnitude > 0f;

		public override Texture mainTexture => overrideSprite != null ? overrideSprite.texture : null;

		public float pixelsPerUnit
		{
			get
			{
				Sprite s = overrideSprite;
				float spritePpu = s != null ? s.pixelsPerUnit : 100f;
				return spritePpu / CanvasReferencePixelsPerUnit;
			}
		}

		public virtual float preferredWidth => overrideSprite != null ? overrideSprite.rect.width / pixelsPerUnit : 0f;
		public virtual float preferredHeight => overrideSprite != null ? overrideSprite.rect.height / pixelsPerUnit : 0f;

		/// <summary>As Unity: anchors collapse and sizeDelta becomes the sprite's size. Placeholder art has no real size, so the layout is kept.</summary>
		public override void SetNativeSize()
		{
			Sprite s = overrideSprite;
			RectTransform rt = rectTransform;
			if (s == null || s.IsPlaceholder || rt == null) return;
			float ppu = pixelsPerUnit;
			rt.anchorMax = rt.anchorMin;
			rt.sizeDelta = new Vector2(s.rect.width / ppu, s.rect.height / ppu);
		}
	}
}
