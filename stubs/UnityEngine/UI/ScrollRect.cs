// Stand-in for UnityEngine.UI.ScrollRect: normalised positions move the content within the viewport, content
// outside it is put back; no dragging or inertia.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class ScrollRect : UIBehaviour
	{

		[Serializable]
		public class ScrollRectEvent : UnityEvent<Vector2>
		{
		}

		[SerializeField] RectTransform m_Content;
		[SerializeField] RectTransform m_Viewport;
		[SerializeField] bool m_Vertical = true;
		[SerializeField] ScrollRectEvent m_OnValueChanged;

		Vector2 m_Velocity;

		/// <summary>Listeners belong to this scroll view: a clone gets its own event.</summary>
		public ScrollRectEvent onValueChanged
		{
			get
			{
				if (m_OnValueChanged == null || !ReferenceEquals(m_OnValueChanged._owner, this))
					m_OnValueChanged = new ScrollRectEvent { _owner = this };
				return m_OnValueChanged;
			}
			set => m_OnValueChanged = value;
		}

		public Vector2 normalizedPosition
		{
			get => new Vector2(horizontalNormalizedPosition, verticalNormalizedPosition);
			set
			{
				SetNormalizedPosition(value.x, 0);
				SetNormalizedPosition(value.y, 1);
			}
		}

		public float horizontalNormalizedPosition
		{
			get => GetNormalizedPosition(0);
			set => SetNormalizedPosition(value, 0);
		}

		public float verticalNormalizedPosition
		{
			get => GetNormalizedPosition(1);
			set => SetNormalizedPosition(value, 1);
		}

		RectTransform ViewRect => m_Viewport != null ? m_Viewport : transform as RectTransform;

		// Content and view bounds along one axis, in the view's local space (as Unity computes them).
		bool GetBounds(int axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)
		{
			contentMin = contentSize = viewMin = viewSize = 0f;
			RectTransform view = ViewRect;
			if (m_Content == null || view == null) return false;
			Rect vr = view.rect;
			viewMin = axis == 0 ? vr.xMin : vr.yMin;
			viewSize = axis == 0 ? vr.width : vr.height;
			var corners = new Vector3[4];
			m_Content.GetWorldCorners(corners);
			float lo = float.MaxValue, hi = float.MinValue;
			foreach (Vector3 c in corners) {
				Vector3 p = view.InverseTransformPoint(c);
				float v = axis == 0 ? p.x : p.y;
				lo = Math.Min(lo, v);
				hi = Math.Max(hi, v);
			}
			contentMin = lo;
			contentSize = hi - lo;
			return true;
		}

		float GetNormalizedPosition(int axis)
		{
			if (!GetBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return 0f;
			if (contentSize <= viewSize || Mathf.Approximately(contentSize, viewSize))
				return viewMin > contentMin + 0.001f ? 1f : 0f;
			return (viewMin - contentMin) / (contentSize - viewSize);
		}

		void SetNormalizedPosition(float value, int axis)
		{
			if (!GetBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return;
			float hidden = contentSize - viewSize;
			MoveContent(viewMin - value * hidden - contentMin, axis);
		}

		// Unity's ScrollRect brings content left outside the viewport back into it (Elastic or Clamped); here at
		// once, at the end of the frame. Content smaller than the view counts as view-sized, placed by its pivot.
		void LateUpdate()
		{
			for (int axis = 0; axis < (m_Vertical ? 2 : 1); axis++)
			{
				if (!GetBounds(axis, out float contentMin, out float contentSize, out float viewMin, out float viewSize)) return;
				if (contentSize < viewSize)
				{
					contentMin -= (viewSize - contentSize) * m_Content.pivot[axis];
					contentSize = viewSize;
				}
				if (contentMin > viewMin)
					MoveContent(viewMin - contentMin, axis);
				else if (contentMin + contentSize < viewMin + viewSize)
					MoveContent(viewMin + viewSize - contentMin - contentSize, axis);
			}
		}

		void MoveContent(float delta, int axis)
		{
			if (Mathf.Abs(delta) <= 0.001f) return;
			// The offset is in view space; move the content by it in its parent's space.
			RectTransform view = ViewRect;
			Vector3 worldDelta = view.TransformPoint(axis == 0 ? new Vector3(delta, 0f, 0f) : new Vector3(0f, delta, 0f)) - view.TransformPoint(Vector3.zero);
			Transform parent = m_Content.parent;
			Vector3 localDelta = parent != null ? parent.InverseTransformPoint(parent.TransformPoint(Vector3.zero) + worldDelta) : worldDelta;
			m_Content.localPosition += localDelta;
			m_Velocity = Vector2.zero;
			onValueChanged.Invoke(normalizedPosition);
		}
	}
}
