using UnityEngine;

/// <summary>
/// Hierarchy and 2D geometry helpers; the Transform/Component ones also work as extension
/// methods (transform.FindComponent&lt;T&gt;("a/b"), child.Destroy()).
/// </summary>
public static class TransformUtil
{
	#region Hierarchy

	/// <summary>
	/// The T on the child at path ("a/b"; empty = parent itself), or null when either is missing.
	/// </summary>
	public static T FindComponent<T>(this Transform parent, string path)
	{
		if (parent == null) return default(T);
		Transform t = string.IsNullOrEmpty(path) ? parent : parent.Find(path);
		if (t == null) return default(T);
		return t.GetComponent<T>();
	}

	public static RectTransform FindRectTransform(this Transform parent, string path)
	{
		return FindComponent<RectTransform>(parent, path);
	}

	/// <summary>
	/// The nearest Canvas on t or above it.
	/// </summary>
	public static Canvas GetParentCanvas(this Transform t)
	{
		if (t == null) return null;
		return t.GetComponentInParent<Canvas>();
	}

	/// <summary>
	/// Destroys the component's whole object.
	/// </summary>
	public static void Destroy(this Component c)
	{
		if (c == null) return;
		Object.Destroy(c.gameObject);
	}

	public static void Destroy(GameObject go, bool immediate = false)
	{
		if (go == null) return;
		if (immediate)
			Object.DestroyImmediate(go);
		else
			Object.Destroy(go);
	}

	public static float GetWidth(this RectTransform rt)
	{
		return rt.rect.width;
	}

	#endregion

	#region Angle

	/// <summary>
	/// Direction from from to to, in degrees counter-clockwise from +x (-180..180).
	/// </summary>
	public static float GetZAngle(Vector2 from, Vector2 to)
	{
		return Mathf.Atan2(to.y - from.y, to.x - from.x) * Mathf.Rad2Deg;
	}

	public static float GetZAngle(Vector3 from, Vector3 to)
	{
		return GetZAngle(new Vector2(from.x, from.y), new Vector2(to.x, to.y));
	}

	/// <summary>
	/// The same angle in 0..360.
	/// </summary>
	public static float NormalizeDegree(float degree)
	{
		degree %= 360f;
		if (degree < 0f) degree += 360f;
		return degree;
	}

	/// <summary>
	/// point turned by angle degrees (counter-clockwise) around pivot, in the xy plane.
	/// </summary>
	public static Vector2 RotatePointAroundPivot(Vector2 point, Vector2 pivot, float angle)
	{
		float rad = angle * Mathf.Deg2Rad;
		float cos = Mathf.Cos(rad);
		float sin = Mathf.Sin(rad);
		float x = point.x - pivot.x;
		float y = point.y - pivot.y;
		return new Vector2(pivot.x + x * cos - y * sin, pivot.y + x * sin + y * cos);
	}

	public static Vector3 RotatePointAroundPivot(Vector3 point, Vector3 pivot, float angle)
	{
		Vector2 p = RotatePointAroundPivot(new Vector2(point.x, point.y), new Vector2(pivot.x, pivot.y), angle);
		return new Vector3(p.x, p.y, point.z);
	}

	#endregion

	#region Canvas

	/// <summary>
	/// A screen point in canvas units, measured from the point of the canvas at pivot (0,0 = its
	/// bottom-left corner, 0.5,0.5 = its centre).
	/// </summary>
	public static Vector2 ScreenToCanvasPos(Vector2 screenPos, Vector2 pivot, RectTransform canvas)
	{
		Rect rect = canvas.rect;
		float x = Screen.width > 0 ? screenPos.x / Screen.width * rect.width : 0f;
		float y = Screen.height > 0 ? screenPos.y / Screen.height * rect.height : 0f;
		return new Vector2(x - pivot.x * rect.width, y - pivot.y * rect.height);
	}

	/// <summary>
	/// The anchoredPosition that puts target over the world point as the camera sees it.
	/// </summary>
	public static Vector2 WorldToCanvasPos(Vector3 world, RectTransform target)
	{
		Vector2 screen = Camera.main.WorldToScreenPoint(world);
		RectTransform parent = target.parent as RectTransform;
		if (parent == null) return screen;

		Canvas canvas = GetParentCanvas(parent);
		Camera cam = canvas != null ? canvas.worldCamera : null;
		Vector2 local;
		RectTransformUtility.ScreenPointToLocalPointInRectangle(parent, screen, cam, out local);

		// anchoredPosition is measured from the anchor point, not from the parent's pivot.
		Rect rect = parent.rect;
		Vector2 anchor = (target.anchorMin + target.anchorMax) * 0.5f;
		Vector2 anchorPos = new Vector2(rect.x + rect.width * anchor.x, rect.y + rect.height * anchor.y);
		return local - anchorPos;
	}

	#endregion
}
