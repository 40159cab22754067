// Stand-in for UnityEngine.UI.CanvasScaler: the scale settings the root Canvas reads to size itself.
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class CanvasScaler : UIBehaviour
	{
		public enum ScaleMode
		{
			ConstantPixelSize = 0,
		}

		[SerializeField] ScaleMode m_UiScaleMode = ScaleMode.ConstantPixelSize;
		[SerializeField] float m_ScaleFactor = 1f;
		[SerializeField] Vector2 m_ReferenceResolution = new Vector2(800f, 600f);
		[SerializeField] float m_MatchWidthOrHeight;

		public ScaleMode uiScaleMode
		{
			get => m_UiScaleMode;
			set { m_UiScaleMode = value; Relayout(); }
		}

		public float scaleFactor
		{
			get => m_ScaleFactor;
			set { m_ScaleFactor = Mathf.Max(0.01f, value); Relayout(); }
		}

		public Vector2 referenceResolution
		{
			get => m_ReferenceResolution;
			set { m_ReferenceResolution = value; Relayout(); }
		}

		public float matchWidthOrHeight
		{
			get => m_MatchWidthOrHeight;
			set { m_MatchWidthOrHeight = value; Relayout(); }
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			Relayout();
		}

		// The canvas on this object takes the new scale at once (Unity does it on its next update).
		void Relayout()
		{
			if (gameObject == null) return;
			Canvas c = gameObject.GetComponent<Canvas>();
			if (c != null) c.Layout();
		}
	}
}
