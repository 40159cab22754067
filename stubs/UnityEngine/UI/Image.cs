// Stand-in for UnityEngine.UI.Image: a sprite with its fill amount; nothing drawn.
namespace UnityEngine.UI
{
	public class Image : MaskableGraphic
	{
		public enum Type
		{
			Simple = 0,
		}

		[SerializeField] Sprite m_Sprite;
		[System.NonSerialized] Sprite m_OverrideSprite;
		[SerializeField] Type m_Type = Type.Simple;
		[SerializeField] float m_FillAmount = 1f;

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

		public float fillAmount
		{
			get => m_FillAmount;
			set => m_FillAmount = Mathf.Clamp01(value);
		}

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
