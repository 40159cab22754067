// Stand-in for UnityEngine.UI.Toggle and ToggleGroup: isOn with onValueChanged; a click flips it; a group keeps one on.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
	public class Toggle : Selectable, IPointerClickHandler
	{

		[Serializable]
		public class ToggleEvent : UnityEvent<bool>
		{
		}

		[SerializeField] bool m_IsOn;
		[SerializeField] ToggleGroup m_Group;
		[SerializeField] ToggleEvent m_OnValueChanged;

		/// <summary>Listeners belong to this toggle: a clone gets its own event.</summary>
		public ToggleEvent onValueChanged
		{
			get
			{
				if (m_OnValueChanged == null || !ReferenceEquals(m_OnValueChanged._owner, this))
					m_OnValueChanged = new ToggleEvent { _owner = this };
				return m_OnValueChanged;
			}
			set => m_OnValueChanged = value;
		}

		public bool isOn
		{
			get => m_IsOn;
			set => Set(value, true);
		}

		public void SetIsOnWithoutNotify(bool value) => Set(value, false);

		public ToggleGroup group
		{
			get => m_Group;
			set
			{
				if (m_Group != null) m_Group.UnregisterToggle(this);
				m_Group = value;
				if (m_Group != null && isActiveAndEnabled) {
					m_Group.RegisterToggle(this);
					if (m_IsOn) m_Group.NotifyToggleOn(this);
				}
			}
		}

		protected override void OnEnable()
		{
			base.OnEnable();
			if (m_Group != null) m_Group.RegisterToggle(this);
		}

		protected override void OnDisable()
		{
			if (m_Group != null) m_Group.UnregisterToggle(this);
			base.OnDisable();
		}

		void Set(bool value, bool sendCallback)
		{
			if (m_IsOn == value) return;
			m_IsOn = value;
			if (m_Group != null && m_Group.isActiveAndEnabled && isActiveAndEnabled) {
				if (m_IsOn || (!m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff)) {
					m_IsOn = true;
					m_Group.NotifyToggleOn(this, sendCallback);
				}
			}
			if (sendCallback) onValueChanged.Invoke(m_IsOn);
		}

		public virtual void OnPointerClick(PointerEventData eventData)
		{
			if (!isActiveAndEnabled || !IsInteractable()) return;
			isOn = !isOn;
		}
	}

	public class ToggleGroup : UIBehaviour
	{
		[SerializeField] bool m_AllowSwitchOff;

		protected List<Toggle> m_Toggles = new List<Toggle>();

		public bool allowSwitchOff
		{
			get => m_AllowSwitchOff;
			set => m_AllowSwitchOff = value;
		}

		public void RegisterToggle(Toggle toggle)
		{
			if (!m_Toggles.Contains(toggle)) m_Toggles.Add(toggle);
		}

		public void UnregisterToggle(Toggle toggle) => m_Toggles.Remove(toggle);

		// The active toggles of this group: those registered plus those under the same root naming it
		// (Unity registers them in OnEnable; here a prefab's toggles are found however they were built).
		List<Toggle> Members()
		{
			var list = new List<Toggle>();
			foreach (Toggle t in m_Toggles)
				if (t != null && t.group == this && t.isActiveAndEnabled && !list.Contains(t)) list.Add(t);
			if (transform != null) {
				foreach (Toggle t in transform.root.GetComponentsInChildren<Toggle>(false))
					if (t.group == this && t.isActiveAndEnabled && !list.Contains(t)) list.Add(t);
			}
			return list;
		}

		public void NotifyToggleOn(Toggle toggle) => NotifyToggleOn(toggle, true);

		/// <summary>Turns every other toggle of the group off.</summary>
		public void NotifyToggleOn(Toggle toggle, bool sendCallback)
		{
			foreach (Toggle t in Members()) {
				if (t == toggle) continue;
				if (sendCallback) t.isOn = false;
				else t.SetIsOnWithoutNotify(false);
			}
		}

		public bool AnyTogglesOn()
		{
			foreach (Toggle t in Members())
				if (t.isOn) return true;
			return false;
		}

	}
}
