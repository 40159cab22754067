// Stand-in for UnityEngine.Canvas, RenderMode and CanvasGroup. A root canvas is sized and placed as Unity does:
// overlay = screen pixels (scaled by the CanvasScaler), camera mode = in front of its camera in world units.
using System;
using System.Reflection;

namespace UnityEngine
{
	public enum RenderMode
	{
		ScreenSpaceOverlay = 0,
		ScreenSpaceCamera = 1,
		WorldSpace = 2
	}

	public sealed class Canvas : Behaviour
	{
		RenderMode _renderMode = RenderMode.ScreenSpaceOverlay;
		Camera _worldCamera;
		float _planeDistance = 100f;

		public RenderMode renderMode
		{
			get => _renderMode;
			set { _renderMode = value; Layout(); }
		}

		public Camera worldCamera
		{
			get => _worldCamera;
			set { _worldCamera = value; Layout(); }
		}

		public float planeDistance
		{
			get => _planeDistance;
			set { _planeDistance = value; Layout(); }
		}

		public int sortingOrder { get; set; }
		public string sortingLayerName { get; set; } = "Default";
		public float referencePixelsPerUnit { get; set; } = 100f;

		public bool isRootCanvas
		{
			get
			{
				for (Transform t = transform._parent; t != null; t = t._parent)
					if (t.gameObject.GetComponent<Canvas>() != null)
						return false;
				return true;
			}
		}

		public Canvas rootCanvas
		{
			get
			{
				Canvas root = this;
				for (Transform t = transform._parent; t != null; t = t._parent)
				{
					Canvas c = t.gameObject.GetComponent<Canvas>();
					if (c != null)
						root = c;
				}
				return root;
			}
		}

		public float scaleFactor
		{
			get => ScaleFactor();
			// Assigning is ignored in this stub, and the getter always recomputes the factor from
			// a CanvasScaler on the same object, unlike Unity, where a value set here scales the
			// canvas.
			set { }
		}

		// True when the canvas is drawn in screen pixels (overlay, or camera mode without a camera).
		internal bool IsOverlay => _renderMode == RenderMode.ScreenSpaceOverlay || (_renderMode == RenderMode.ScreenSpaceCamera && Object.IsNull(_worldCamera));

		void Awake() => Layout();
		void OnEnable() => Layout();

		internal static void UpdateAll()
		{
			foreach (Object o in Engine.AllSceneObjects(typeof(Canvas)))
				((Canvas)o).Layout();
		}

		// Sizes and places a root screen-space canvas.
		internal void Layout()
		{
			if (Object.IsNull(this) || _gameObject == null || _renderMode == RenderMode.WorldSpace || !isRootCanvas)
				return;
			RectTransform rt = _gameObject.MakeRectTransform();
			float s = ScaleFactor();
			rt.anchorMin = Vector2.zero;
			rt.anchorMax = Vector2.zero;
			rt.pivot = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
			if (IsOverlay)
			{
				rt.localRotation = Quaternion.identity;
				rt.localScale = new Vector3(s, s, s);
				rt.position = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
			}
			else
			{
				Transform cam = _worldCamera.transform;
				float u = _worldCamera.UnitsPerPixel * s;
				rt.rotation = cam.rotation;
				rt.localScale = new Vector3(u, u, u);
				rt.position = cam.position + cam.rotation * new Vector3(0f, 0f, _planeDistance);
			}
		}

		// The CanvasScaler's factor (Scale With Screen Size, match width or height), found by reflection.
		float ScaleFactor()
		{
			foreach (Component c in _gameObject._components)
			{
				Type t = c.GetType();
				if (t.Name != "CanvasScaler" && t.BaseType?.Name != "CanvasScaler")
					continue;
				object mode = Member(c, "uiScaleMode");
				if (mode != null && mode.ToString() == "ConstantPixelSize")
					return Member(c, "scaleFactor") is float f && f > 0f ? f : 1f;
				// Only the match-width-or-height rule is modelled: screenMatchMode (Expand,
				// Shrink) is never read and Constant Physical Size falls through to this rule,
				// unlike Unity's CanvasScaler, which handles each mode on its own.
				if (!(Member(c, "referenceResolution") is Vector2 reference) || reference.x <= 0f || reference.y <= 0f)
					return 1f;
				float match = Member(c, "matchWidthOrHeight") is float m ? m : 0f;
				double logW = Math.Log(Screen.width / reference.x, 2);
				double logH = Math.Log(Screen.height / reference.y, 2);
				return (float)Math.Pow(2, logW + (logH - logW) * match);
			}
			return 1f;
		}

		static object Member(object o, string name)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				PropertyInfo p = t.GetProperty(name, flags | BindingFlags.DeclaredOnly);
				if (p != null && p.GetIndexParameters().Length == 0)
					return p.GetValue(o);
				FieldInfo f = t.GetField(name, flags | BindingFlags.DeclaredOnly);
				if (f != null)
					return f.GetValue(o);
			}
			return null;
		}
	}

	public sealed class CanvasGroup : Behaviour
	{
		public float alpha { get; set; } = 1f;
		public bool interactable { get; set; } = true;
		public bool blocksRaycasts { get; set; } = true;
		public bool ignoreParentGroups { get; set; }
	}
}
