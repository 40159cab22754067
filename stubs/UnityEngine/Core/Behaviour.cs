// Stand-in for UnityEngine.Behaviour: a component that can be enabled or disabled.
namespace UnityEngine
{
	public class Behaviour : Component
	{
		internal bool _enabled = true;
		internal bool _awoken;
		internal bool _onEnableCalled;

		public bool enabled
		{
			get => _enabled;
			set
			{
				if (_enabled == value)
					return;
				_enabled = value;
				Engine.BehaviourEnabledChanged(this);
			}
		}

		public bool isActiveAndEnabled => _enabled && !IsNull(this) && _gameObject != null && _gameObject.activeInHierarchy;
	}
}
