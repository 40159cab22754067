// Stand-in for UnityEngine.EventSystems' handler interfaces, UIBehaviour and the event data classes.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
	public interface IEventSystemHandler { }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
	public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
	public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
	public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

	public abstract class UIBehaviour : MonoBehaviour
	{
		protected virtual void Awake() { }
		protected virtual void OnEnable() { }
		protected virtual void Start() { }
		protected virtual void OnDisable() { }
		protected virtual void OnDestroy() { }
	}

	public abstract class AbstractEventData
	{
		protected bool m_Used;

		public virtual void Reset() => m_Used = false;
		public virtual bool used => m_Used;
	}

	public class BaseEventData : AbstractEventData
	{
		/// <summary>
		/// The event system argument is ignored here, while Unity's BaseEventData keeps it for
		/// properties such as selectedObject.
		/// </summary>
		public BaseEventData(EventSystem eventSystem)
		{
		}

	}

	public class PointerEventData : BaseEventData
	{

		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public Vector2 position { get; set; }
		public Vector2 delta { get; set; }
		public GameObject pointerEnter { get; set; }
		public GameObject pointerPress { get; set; }
		public GameObject pointerDrag { get; set; }
		public List<GameObject> hovered { get; } = new List<GameObject>();
	}
}
