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

		public virtual Texture mainTexture => null;

		public RectTransform rectTransform => transform as RectTransform;

		public Canvas canvas => gameObject != null ? GetComponentInParent<Canvas>() : null;

		/// <summary>Sizes the RectTransform to the content's own size (subclasses that know one).</summary>
		public virtual void SetNativeSize()
		{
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

	}
}
