// Stand-in for UnityEngine.EventSystems.EventSystem, EventTrigger and BaseRaycaster. The mouse that Engine.SetMouse
// drives reaches the UI as a touch does: the topmost raycast target under the point gets pointer enter and down on the
// press, drag while it moves, up, click and exit on the release; Engine.Click sends the same to an object by path.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		static EventSystem _current;

		// The press in progress (null while the mouse is up).
		static PointerEventData _press;

		public static EventSystem current
		{
			get => Object.IsNull(_current) ? null : _current;
			set => _current = value;
		}

		protected override void OnEnable()
		{
			if (_current == null || Object.IsNull(_current))
				_current = this;
		}

		protected override void OnDisable()
		{
			if (ReferenceEquals(_current, this))
				_current = null;
		}

		internal static void ResetPointer() => _press = null;

		// The topmost raycast target under a screen point: an enabled Graphic with raycastTarget whose rectangle holds
		// the point and that Engine.Click could hit. Overlay canvases lie above camera ones, then the higher sorting
		// order of the root canvas, then the later drawn (hierarchy order).
		internal static GameObject Raycast(Vector2 screen)
		{
			GameObject top = null;
			int topLayer = int.MinValue;
			foreach (Object o in Engine.AllSceneObjects(typeof(UI.Graphic)))
			{
				var g = (UI.Graphic)o;
				Canvas canvas = g.canvas;
				if (!g.isActiveAndEnabled || !g.raycastTarget || g.rectTransform == null || canvas == null)
					continue;
				Canvas root = canvas.rootCanvas;
				Camera cam = root.IsOverlay ? null : root.worldCamera ?? Camera.main;
				if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, screen, cam) || !Engine.Raycastable(g.transform))
					continue;
				int layer = (root.IsOverlay ? 1 << 20 : 0) + root.sortingOrder;
				if (layer >= topLayer)
				{
					top = g.gameObject;
					topLayer = layer;
				}
			}
			return top;
		}

		// The mouse has been set to that point and button state (Engine.SetMouse).
		internal static void Pointer(Vector2 pos, bool down)
		{
			if (down && _press == null)
			{
				GameObject hit = Raycast(pos);
				_press = new PointerEventData(current)
				{
					position = pos
				};
				Hover(hit);
				if (hit == null)
					return;
				_press.pointerPress = Engine.Send<IPointerDownHandler>(hit, h => h.OnPointerDown(_press)) ?? Engine.Handler<IPointerClickHandler>(hit);
				_press.pointerDrag = Engine.Handler<IDragHandler>(hit);
			}
			else if (down && _press != null && pos != _press.position)
			{
				_press.delta = pos - _press.position;
				_press.position = pos;
				Hover(Raycast(pos));
				if (_press.pointerDrag != null && _press.pointerDrag.activeInHierarchy)
					Engine.Send<IDragHandler>(_press.pointerDrag, h => h.OnDrag(_press));
			}
			else if (!down && _press != null)
			{
				PointerEventData data = _press;
				data.delta = pos - data.position;
				data.position = pos;
				GameObject press = data.pointerPress;
				if (press != null && press.activeInHierarchy)
				{
					Engine.Send<IPointerUpHandler>(press, h => h.OnPointerUp(data));
					// A click when the release is over the object pressed (or its children).
					GameObject hit = Raycast(pos);
					if (hit != null && Engine.Handler<IPointerClickHandler>(hit) == press)
						Engine.Send<IPointerClickHandler>(press, h => h.OnPointerClick(data));
				}
				Hover(null);
				_press = null;
			}
		}

		// The pointer has moved onto hit (null: off every object, or lifted): exit for the old object, enter for the new.
		static void Hover(GameObject hit)
		{
			GameObject old = _press.pointerEnter;
			if (hit == old)
				return;
			_press.pointerEnter = hit;
			_press.hovered.Clear();
			if (old != null && old.activeInHierarchy)
				Engine.Send<IPointerExitHandler>(old, h => h.OnPointerExit(_press));
			if (hit == null)
				return;
			_press.hovered.Add(hit);
			Engine.Send<IPointerEnterHandler>(hit, h => h.OnPointerEnter(_press));
		}
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
	}

	public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
		IPointerClickHandler, IDragHandler, ICancelHandler
	{
		public virtual void OnPointerEnter(PointerEventData eventData) { }
		public virtual void OnPointerExit(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }
		public virtual void OnPointerClick(PointerEventData eventData) { }
		public virtual void OnCancel(BaseEventData eventData) { }
	}
}
