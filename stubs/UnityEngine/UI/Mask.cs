// Stand-in for UnityEngine.UI.Mask and RectMask2D: masking state only (nothing is drawn).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Mask : UIBehaviour
	{
		[SerializeField] bool m_ShowMaskGraphic = true;

		public bool showMaskGraphic
		{
			get => m_ShowMaskGraphic;
			set => m_ShowMaskGraphic = value;
		}

		public RectTransform rectTransform => transform as RectTransform;
		public Graphic graphic => GetComponent<Graphic>();

		public virtual bool MaskEnabled() => IsActive() && graphic != null;
	}

	public class RectMask2D : UIBehaviour
	{
		public RectTransform rectTransform => transform as RectTransform;
		public Rect canvasRect => rectTransform != null ? rectTransform.rect : default;
	}
}
