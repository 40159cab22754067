// Host-facing part of the UnityEngine stand-in: clicking UI objects by path and printing the screen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;

namespace UnityEngine
{
	public static partial class Engine
	{
		// Delivers pointer enter, down, up, click and exit to the object at that hierarchy path
		// ("root/child/grandchild", leading "/" optional), each to the nearest object (itself or an ancestor) with
		// a handler. False when the object is not found, not active, blocked by a CanvasGroup or has no handler.
		public static bool Click(string path)
		{
			Transform t = FindPath(path ?? "");
			if (t == null || !t.gameObject.activeInHierarchy || !Raycastable(t))
				return false;
			GameObject go = t.gameObject;
			Vector2 pos = ScreenPosition(t);
			var data = new PointerEventData(EventSystem.current)
			{
				position = pos,
				pointerEnter = go
			};
			data.hovered.Add(go);
			Input.SetMouse(pos, Input.GetMouseButton(0));

			GameObject enter = Send<IPointerEnterHandler>(go, h => h.OnPointerEnter(data));
			GameObject down = Send<IPointerDownHandler>(go, h => h.OnPointerDown(data));
			GameObject clickTarget = Handler<IPointerClickHandler>(go);
			data.pointerPress = down ?? clickTarget;
			GameObject up = data.pointerPress != null && data.pointerPress.activeInHierarchy
				? Send<IPointerUpHandler>(data.pointerPress, h => h.OnPointerUp(data))
				: null;
			GameObject click = null;
			if (clickTarget != null && clickTarget.activeInHierarchy && (down == null || down == clickTarget))
				click = Send<IPointerClickHandler>(clickTarget, h => h.OnPointerClick(data));
			GameObject exit = go.activeInHierarchy ? Send<IPointerExitHandler>(go, h => h.OnPointerExit(data)) : null;
			return enter != null || down != null || up != null || click != null || exit != null;
		}

		// False when the pointer could not hit the object: its graphics are no raycast targets, the raycaster of
		// its canvas is disabled, or a CanvasGroup above it blocks raycasts.
		internal static bool Raycastable(Transform t)
		{
			bool hasGraphic = false, target = false;
			foreach (Component c in t.gameObject._components)
				if (c is UI.Graphic g && !c._destroyed && g.enabled)
				{
					hasGraphic = true;
					target |= g.raycastTarget;
				}
			if (hasGraphic && !target)
				return false;
			for (Transform p = t; p != null; p = p._parent)
			{
				BaseRaycaster r = p.gameObject.GetComponent<BaseRaycaster>();
				if (r != null)
				{
					if (!r.enabled)
						return false;
					break;
				}
			}
			for (Transform p = t; p != null; p = p._parent)
			{
				CanvasGroup g = p.gameObject.GetComponent<CanvasGroup>();
				if (g != null && g.enabled && !g.blocksRaycasts)
					return false;
				if (g != null && g.ignoreParentGroups)
					break;
			}
			return true;
		}

		// The nearest object (itself or an ancestor) with an enabled handler of that kind.
		internal static GameObject Handler<T>(GameObject go) where T : class
		{
			for (Transform p = go.transform; p != null; p = p._parent)
				foreach (Component c in p.gameObject._components)
					if (c is T && !c._destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled))
						return p.gameObject;
			return null;
		}

		// Calls the handler on every component of the nearest object having one; returns that object.
		internal static GameObject Send<T>(GameObject go, Action<T> call) where T : class
		{
			GameObject target = Handler<T>(go);
			if (target == null)
				return null;
			foreach (Component c in target._components.ToArray())
				if (c is T h && !c._destroyed && (!(c is Behaviour b) || b.isActiveAndEnabled))
				{
					try
					{
						call(h);
					}
					catch (Exception e)
					{
						ReportException(e);
					}
				}
			return target;
		}

		// The screen position of an object: UI under a screen-space overlay canvas is in screen pixels already;
		// otherwise the canvas's camera (or Camera.main) maps the world position to the screen.
		internal static Vector2 ScreenPosition(Transform t)
		{
			Vector3 world = t.position;
			Canvas canvas = null;
			for (Transform p = t; p != null; p = p._parent)
			{
				Canvas c = p.gameObject.GetComponent<Canvas>();
				if (c != null)
					canvas = c;
			}
			if (canvas != null && canvas.renderMode != RenderMode.WorldSpace)
			{
				if (canvas.IsOverlay)
					return new Vector2(world.x, world.y);
				return canvas.worldCamera.WorldToScreenPoint(world);
			}
			Camera cam = canvas != null && canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
			return cam != null ? (Vector2)cam.WorldToScreenPoint(world) : new Vector2(world.x, world.y);
		}

		// Text of the active objects under path (or all roots): indented names, texts, sprite names and screen positions.
		public static string Dump(string path = null)
		{
			var sb = new StringBuilder();
			if (string.IsNullOrEmpty(path) || path.Trim('/').Length == 0)
			{
				foreach (GameObject root in Roots())
					if (root.activeInHierarchy)
						DumpNode(root.transform, 0, sb);
			}
			else
			{
				Transform t = FindPath(path);
				if (t != null && t.gameObject.activeInHierarchy)
					DumpNode(t, 0, sb);
			}
			return sb.ToString();
		}

		static void DumpNode(Transform t, int depth, StringBuilder sb)
		{
			GameObject go = t.gameObject;
			sb.Append(' ', depth * 2).Append(go.name);
			foreach (Component c in go._components)
			{
				if (c._destroyed || (c is Behaviour b && !b.enabled))
					continue;
				if (Member(c, "text") is string text)
					sb.Append(" \"").Append(text.Replace("\n", "\\n")).Append('"');
				else if (c.GetType().GetProperty("Text", typeof(string)) is PropertyInfo gameText && gameText.GetValue(c) is string shown)
					sb.Append(" \"").Append(shown).Append('"');
				if (HasMember(c, "sprite"))
				{
					var sprite = Member(c, "sprite") as Object;
					sb.Append(" [").Append(Object.IsNull(sprite) ? "none" : sprite.name).Append(']');
				}
				// A picture the game shows from an address (ExternalImage) has no sprite name: the address follows.
				if (c.GetType().GetProperty("URL", typeof(string))?.GetValue(c) is string url && url.Length > 0)
					sb.Append(" <").Append(url).Append('>');
			}
			Vector2 p = ScreenPosition(t);
			sb.Append(" @(").Append(Math.Round(p.x).ToString(CultureInfo.InvariantCulture)).Append(',')
				.Append(Math.Round(p.y).ToString(CultureInfo.InvariantCulture)).Append(')').Append('\n');
			foreach (Transform child in t._children)
				if (child.gameObject._activeSelf && !child._destroyed)
					DumpNode(child, depth + 1, sb);
		}

		// The engine's own property of that name (Text.text, Image.sprite...), also on game subclasses.
		static PropertyInfo Property(object o, string name)
		{
			for (Type t = o.GetType(); t != null; t = t.BaseType)
			{
				if (t.Namespace == null || !t.Namespace.StartsWith("UnityEngine"))
					continue;
				PropertyInfo p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
				if (p != null)
					return p;
			}
			return null;
		}

		static bool HasMember(object o, string name) => Property(o, name) is PropertyInfo p && typeof(Object).IsAssignableFrom(p.PropertyType);

		static object Member(object o, string name)
		{
			PropertyInfo p = Property(o, name);
			if (p == null || p.GetIndexParameters().Length != 0)
				return null;
			try
			{
				return p.GetValue(o);
			}
			catch (TargetInvocationException)
			{
				return null;
			}
		}
	}
}
