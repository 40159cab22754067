// Stand-in for UnityEngine.UI.Graphic and MaskableGraphic: colour, material and raycast state of a UI element.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public abstract class Graphic : UIBehaviour
	{
		static Material _defaultGraphicMaterial;

		[SerializeField] protected Material m_Material;
		[SerializeField] Color m_Color = Color.white;
		[SerializeField] bool m_RaycastTarget = true;

		public static Material defaultGraphicMaterial
			=> _defaultGraphicMaterial ??= new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };

		public virtual Material defaultMaterial => defaultGraphicMaterial;

		public virtual Color color
		{
			get => m_Color;
			set => m_Color = value;
		}

		public virtual bool raycastTarget
		{
			get => m_RaycastTarget;
			set => m_RaycastTarget = value;
		}

		public virtual Material material
		{
			get => m_Material != null ? m_Material : defaultMaterial;
			set => m_Material = value;
		}

		public virtual Material materialForRendering => material;

		public virtual Texture mainTexture => null;

		public RectTransform rectTransform => transform as RectTransform;

		public Canvas canvas => gameObject != null ? GetComponentInParent<Canvas>() : null;

		public int depth => -1;

		/// <summary>Sizes the RectTransform to the content's own size (subclasses that know one).</summary>
		public virtual void SetNativeSize()
		{
		}

		public virtual void SetAllDirty()
		{
		}

		public virtual void SetLayoutDirty()
		{
		}

		public virtual void SetVerticesDirty()
		{
		}

		public virtual void SetMaterialDirty()
		{
		}

		/// <summary>No fading is drawn here: the target colour is applied at once.</summary>
		public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha)
		{
			color = useAlpha ? targetColor : new Color(targetColor.r, targetColor.g, targetColor.b, color.a);
		}

		public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale)
		{
			Color c = color;
			c.a = alpha;
			color = c;
		}

		// Pixels per unit of a sprite on this graphic's canvas (as Image uses for its native size).
		internal float CanvasReferencePixelsPerUnit
		{
			get
			{
				Canvas c = canvas;
				return c != null ? c.referencePixelsPerUnit : 100f;
			}
		}
	}

	public abstract class MaskableGraphic : Graphic
	{
		[SerializeField] bool m_Maskable = true;

		public bool maskable
		{
			get => m_Maskable;
			set => m_Maskable = value;
		}
	}
}
