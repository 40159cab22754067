// Stand-in for UnityEngine.UI.Selectable: the interactable flag shared by buttons and toggles.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Selectable : UIBehaviour
	{
		[SerializeField] bool m_Interactable = true;
		[SerializeField] Graphic m_TargetGraphic;

		public bool interactable
		{
			get => m_Interactable;
			set => m_Interactable = value;
		}

		public Image image
		{
			get => m_TargetGraphic as Image;
			set => m_TargetGraphic = value;
		}

		/// <summary>Interactable, and no CanvasGroup above forbids it (as Unity checks).</summary>
		public virtual bool IsInteractable()
		{
			if (!m_Interactable) return false;
			for (Transform t = transform; t != null; t = t.parent) {
				CanvasGroup g = t.GetComponent<CanvasGroup>();
				if (g == null || !g.enabled) continue;
				if (!g.interactable) return false;
				if (g.ignoreParentGroups) break;
			}
			return true;
		}
	}
}
