// Stand-in for UnityEngine.RectTransform: a UI rectangle placed by anchors, pivot, position and size.
using System;

namespace UnityEngine
{
	public sealed class RectTransform : Transform
	{
		public enum Axis
		{
			Horizontal = 0,
			Vertical = 1
		}

		Vector2 _anchoredPosition = Vector2.zero;
		float _z;
		Vector2 _sizeDelta = new Vector2(100f, 100f);
		Vector2 _anchorMin = new Vector2(0.5f, 0.5f);
		Vector2 _anchorMax = new Vector2(0.5f, 0.5f);
		Vector2 _pivot = new Vector2(0.5f, 0.5f);

		internal RectTransform()
		{
		}

		internal override void CopyLocal(Transform src)
		{
			base.CopyLocal(src);
			if (src is RectTransform r)
			{
				_anchoredPosition = r._anchoredPosition;
				_z = r._z;
				_sizeDelta = r._sizeDelta;
				_anchorMin = r._anchorMin;
				_anchorMax = r._anchorMax;
				_pivot = r._pivot;
			}
		}

		public Vector2 anchoredPosition
		{
			get => _anchoredPosition;
			set => _anchoredPosition = value;
		}

		public Vector2 sizeDelta
		{
			get => _sizeDelta;
			set => _sizeDelta = value;
		}

		public Vector2 anchorMin
		{
			get => _anchorMin;
			set => _anchorMin = value;
		}

		public Vector2 anchorMax
		{
			get => _anchorMax;
			set => _anchorMax = value;
		}

		public Vector2 pivot
		{
			get => _pivot;
			set => _pivot = value;
		}

		public Vector2 offsetMin
		{
			get => _anchoredPosition - Vector2.Scale(_sizeDelta, _pivot);
			set
			{
				Vector2 offset = value - offsetMin;
				_sizeDelta -= offset;
				_anchoredPosition += Vector2.Scale(offset, Vector2.one - _pivot);
			}
		}

		public Vector2 offsetMax
		{
			get => _anchoredPosition + Vector2.Scale(_sizeDelta, Vector2.one - _pivot);
			set
			{
				Vector2 offset = value - offsetMax;
				_sizeDelta += offset;
				_anchoredPosition += Vector2.Scale(offset, _pivot);
			}
		}

		// The parent's rectangle in its local space (zero size when the parent is no RectTransform).
		Rect ParentRect => _parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);

		public Rect rect
		{
			get
			{
				Rect pr = ParentRect;
				Vector2 size = Vector2.Scale(pr.size, _anchorMax - _anchorMin) + _sizeDelta;
				return new Rect(-_pivot.x * size.x, -_pivot.y * size.y, size.x, size.y);
			}
		}

		// Where the anchored position is measured from, in the parent's local space.
		Vector2 AnchorReference
		{
			get
			{
				Rect pr = ParentRect;
				Vector2 anchor = new Vector2(
					_anchorMin.x + (_anchorMax.x - _anchorMin.x) * _pivot.x,
					_anchorMin.y + (_anchorMax.y - _anchorMin.y) * _pivot.y);
				return pr.min + Vector2.Scale(pr.size, anchor);
			}
		}

		public override Vector3 localPosition
		{
			get
			{
				Vector2 p = AnchorReference + _anchoredPosition;
				return new Vector3(p.x, p.y, _z);
			}
			set
			{
				_anchoredPosition = new Vector2(value.x, value.y) - AnchorReference;
				_z = value.z;
			}
		}

		public void SetSizeWithCurrentAnchors(Axis axis, float size)
		{
			int i = (int)axis;
			Vector2 sd = _sizeDelta;
			sd[i] = size - ParentRect.size[i] * (_anchorMax[i] - _anchorMin[i]);
			_sizeDelta = sd;
		}

		/// <summary>
		/// Unlike Unity, which logs an error and returns when the array is null or holds fewer than
		/// four elements, this stub writes straight into it and throws.
		/// </summary>
		public void GetLocalCorners(Vector3[] corners)
		{
			Rect r = rect;
			corners[0] = new Vector3(r.xMin, r.yMin, 0f);
			corners[1] = new Vector3(r.xMin, r.yMax, 0f);
			corners[2] = new Vector3(r.xMax, r.yMax, 0f);
			corners[3] = new Vector3(r.xMax, r.yMin, 0f);
		}

		public void GetWorldCorners(Vector3[] corners)
		{
			GetLocalCorners(corners);
			for (int i = 0; i < 4; i++)
				corners[i] = TransformPoint(corners[i]);
		}

	}
}
