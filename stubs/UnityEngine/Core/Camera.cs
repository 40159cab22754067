// Stand-in for UnityEngine.Camera: an orthographic camera mapping the 720 x 1280 screen to the world.
namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		static Camera _main;

		internal static void Reset() => _main = null;

		public bool orthographic { get; set; } = true;
		public float orthographicSize { get; set; } = 6.4f;
		public float aspect => (float)Screen.width / Screen.height;

		// The enabled camera tagged "MainCamera" (or named "Main Camera").
		public static Camera main
		{
			get
			{
				if (!IsNull(_main) && _main.enabled && _main.gameObject.activeInHierarchy && _main.CompareTag("MainCamera"))
					return _main;
				Camera named = null;
				foreach (Object o in Engine.AllSceneObjects(typeof(Camera)))
				{
					var cam = (Camera)o;
					if (!cam.enabled)
						continue;
					if (cam.CompareTag("MainCamera"))
						return _main = cam;
					// Unity matches only the MainCamera tag; this name fallback is extra.
					if (named == null && cam.name == "Main Camera")
						named = cam;
				}
				return _main = named;
			}
		}

		public static Camera current => main;

		// World units per screen pixel.
		internal float UnitsPerPixel => 2f * orthographicSize / Screen.height;

		/// <summary>
		/// The math here is always orthographic, even when orthographic is false, unlike Unity.
		/// </summary>
		public Vector3 ScreenToWorldPoint(Vector3 p)
		{
			float u = UnitsPerPixel;
			var local = new Vector3((p.x - Screen.width * 0.5f) * u, (p.y - Screen.height * 0.5f) * u, p.z);
			return transform.position + transform.rotation * local;
		}

		public Vector3 WorldToScreenPoint(Vector3 p)
		{
			float u = UnitsPerPixel;
			Vector3 local = Quaternion.Inverse(transform.rotation) * (p - transform.position);
			return new Vector3(local.x / u + Screen.width * 0.5f, local.y / u + Screen.height * 0.5f, local.z);
		}

	}
}
