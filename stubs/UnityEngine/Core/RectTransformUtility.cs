// Stand-in for UnityEngine.RectTransformUtility: screen point <-> rectangle maths, consistent with Canvas.
namespace UnityEngine
{
	public static class RectTransformUtility
	{
		// The world point under a screen point on the plane of 'rect' (overlay when cam is null).
		static Vector3 ScreenToWorldOnPlane(RectTransform rect, Vector2 screen, Camera cam)
		{
			if (Object.IsNull(cam))
				return new Vector3(screen.x, screen.y, rect.position.z);
			Vector3 camLocal = Quaternion.Inverse(cam.transform.rotation) * (rect.position - cam.transform.position);
			return cam.ScreenToWorldPoint(new Vector3(screen.x, screen.y, camLocal.z));
		}

		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			Vector3 local = rect.InverseTransformPoint(ScreenToWorldOnPlane(rect, screenPoint, cam));
			localPoint = new Vector2(local.x, local.y);
			return true;
		}

		public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
		{
			ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out Vector2 local);
			return rect.rect.Contains(local);
		}

		public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint)
		{
			if (Object.IsNull(cam))
				return new Vector2(worldPoint.x, worldPoint.y);
			return cam.WorldToScreenPoint(worldPoint);
		}
	}
}
