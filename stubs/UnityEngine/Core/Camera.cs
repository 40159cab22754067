// Stand-in for UnityEngine.Camera: an orthographic camera mapping the 720 x 1280 screen to the world.
namespace UnityEngine
{
	public sealed class Camera : Behaviour
	{
		static Camera _main;

		internal static void Reset() => _main = null;

		public bool orthographic { get; set; } = true;
		public float orthographicSize { get; set; } = 6.4f;
		public float fieldOfView { get; set; } = 60f;
		public float nearClipPlane { get; set; } = 0.3f;
		public float farClipPlane { get; set; } = 1000f;
		public float depth { get; set; }
		public int cullingMask { get; set; } = -1;
		public Color backgroundColor { get; set; } = Color.black;
		public float aspect => (float)Screen.width / Screen.height;
		public int pixelWidth => Screen.width;
		public int pixelHeight => Screen.height;
		public Rect pixelRect => new Rect(0f, 0f, Screen.width, Screen.height);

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
					if (named == null && cam.name == "Main Camera")
						named = cam;
				}
				return _main = named;
			}
		}

		public static Camera current => main;

		public static Camera[] allCameras
		{
			get
			{
				var list = new System.Collections.Generic.List<Camera>();
				foreach (Object o in Engine.AllSceneObjects(typeof(Camera)))
					if (((Camera)o).enabled)
						list.Add((Camera)o);
				return list.ToArray();
			}
		}

		// World units per screen pixel.
		internal float UnitsPerPixel => 2f * orthographicSize / Screen.height;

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

		public Vector3 ViewportToWorldPoint(Vector3 p) => ScreenToWorldPoint(new Vector3(p.x * Screen.width, p.y * Screen.height, p.z));

		public Vector3 WorldToViewportPoint(Vector3 p)
		{
			Vector3 s = WorldToScreenPoint(p);
			return new Vector3(s.x / Screen.width, s.y / Screen.height, s.z);
		}

		public Vector3 ScreenToViewportPoint(Vector3 p) => new Vector3(p.x / Screen.width, p.y / Screen.height, p.z);
		public Vector3 ViewportToScreenPoint(Vector3 p) => new Vector3(p.x * Screen.width, p.y * Screen.height, p.z);
	}
}
