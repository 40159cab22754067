// Stand-in for UnityEngine.EventSystems.EventSystem, EventTrigger and BaseRaycaster. Pointer events are sent by
// Engine.Click through the handler interfaces; there is no raycasting.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public class EventSystem : UIBehaviour
	{
		static EventSystem _current;

		public static EventSystem current
		{
			get => Object.IsNull(_current) ? null : _current;
			set => _current = value;
		}

		public GameObject currentSelectedGameObject { get; private set; }
		public bool sendNavigationEvents { get; set; } = true;
		public int pixelDragThreshold { get; set; } = 10;
		public bool alreadySelecting => false;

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

		public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

		public void SetSelectedGameObject(GameObject selected, BaseEventData pointer) => currentSelectedGameObject = selected;

		// True while the pointer is over a UI object; this stand-in has no raycasting.
		public bool IsPointerOverGameObject() => false;

		public bool IsPointerOverGameObject(int pointerId) => false;
	}

	public abstract class BaseRaycaster : UIBehaviour
	{
	}

	public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler,
		IPointerClickHandler, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IDropHandler,
		IScrollHandler, IUpdateSelectedHandler, ISelectHandler, IDeselectHandler, IMoveHandler, ISubmitHandler, ICancelHandler
	{
		public virtual void OnPointerEnter(PointerEventData eventData) { }
		public virtual void OnPointerExit(PointerEventData eventData) { }
		public virtual void OnDrag(PointerEventData eventData) { }
		public virtual void OnDrop(PointerEventData eventData) { }
		public virtual void OnPointerDown(PointerEventData eventData) { }
		public virtual void OnPointerUp(PointerEventData eventData) { }
		public virtual void OnPointerClick(PointerEventData eventData) { }
		public virtual void OnSelect(BaseEventData eventData) { }
		public virtual void OnDeselect(BaseEventData eventData) { }
		public virtual void OnScroll(PointerEventData eventData) { }
		public virtual void OnMove(AxisEventData eventData) { }
		public virtual void OnUpdateSelected(BaseEventData eventData) { }
		public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }
		public virtual void OnBeginDrag(PointerEventData eventData) { }
		public virtual void OnEndDrag(PointerEventData eventData) { }
		public virtual void OnSubmit(BaseEventData eventData) { }
		public virtual void OnCancel(BaseEventData eventData) { }
	}
}
