// Stand-in for UnityEngine.UI.Button: a click invokes onClick while the button is active and interactable.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Button : Selectable, IPointerClickHandler
	{
		[Serializable]
		public class ButtonClickedEvent : UnityEvent
		{
		}

		[SerializeField] ButtonClickedEvent m_OnClick;

		/// <summary>Listeners belong to this button: a clone gets its own event (Unity copies no runtime listeners).</summary>
		public ButtonClickedEvent onClick
		{
			get
			{
				if (m_OnClick == null || !ReferenceEquals(m_OnClick._owner, this))
					m_OnClick = new ButtonClickedEvent { _owner = this };
				return m_OnClick;
			}
			set => m_OnClick = value;
		}

		public virtual void OnPointerClick(PointerEventData eventData) => Press();

		void Press()
		{
			if (!isActiveAndEnabled || !IsInteractable()) return;
			onClick.Invoke();
		}
	}
}
