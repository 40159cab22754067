// Stand-in for UnityEngine.Component: something attached to a GameObject.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Component : Object
	{
		internal GameObject _gameObject;

		public GameObject gameObject => _gameObject;
		public Transform transform => _gameObject?.transform;

		public override string name
		{
			get => _gameObject != null ? _gameObject.name : base.name;
			set { if (_gameObject != null) _gameObject.name = value; else base.name = value; }
		}

		public string tag
		{
			get => _gameObject.tag;
			set => _gameObject.tag = value;
		}

		public bool CompareTag(string t) => _gameObject.CompareTag(t);

		public T GetComponent<T>() => _gameObject.GetComponent<T>();
		public Component GetComponent(Type type) => _gameObject.GetComponent(type);
		public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
		public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
		public Component[] GetComponents(Type type) => _gameObject.GetComponents(type);
		public T GetComponentInChildren<T>() => _gameObject.GetComponentInChildren<T>();
		public T GetComponentInChildren<T>(bool includeInactive) => _gameObject.GetComponentInChildren<T>(includeInactive);
		public Component GetComponentInChildren(Type type) => _gameObject.GetComponentInChildren(type);
		public Component GetComponentInChildren(Type type, bool includeInactive) => _gameObject.GetComponentInChildren(type, includeInactive);
		public T[] GetComponentsInChildren<T>() => _gameObject.GetComponentsInChildren<T>();
		public T[] GetComponentsInChildren<T>(bool includeInactive) => _gameObject.GetComponentsInChildren<T>(includeInactive);
		public void GetComponentsInChildren<T>(List<T> results) => results.AddRange(_gameObject.GetComponentsInChildren<T>());
		public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => results.AddRange(_gameObject.GetComponentsInChildren<T>(includeInactive));
		public T GetComponentInParent<T>() => _gameObject.GetComponentInParent<T>();
		public Component GetComponentInParent(Type type) => _gameObject.GetComponentInParent(type);
		public T[] GetComponentsInParent<T>() => _gameObject.GetComponentsInParent<T>();
		public T[] GetComponentsInParent<T>(bool includeInactive) => _gameObject.GetComponentsInParent<T>(includeInactive);

		public void SendMessage(string methodName) => _gameObject.SendMessage(methodName);
		public void SendMessage(string methodName, object value) => _gameObject.SendMessage(methodName, value);
		public void SendMessage(string methodName, object value, SendMessageOptions options) => _gameObject.SendMessage(methodName, value, options);
	}

	public enum SendMessageOptions
	{
		RequireReceiver = 0,
		DontRequireReceiver = 1
	}
}
