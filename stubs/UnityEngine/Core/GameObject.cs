// Stand-in for UnityEngine.GameObject: a node of the scene holding a Transform and components.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	/// <summary>
	/// Scene node whose component list holds its Transform first; a RectTransform takes over that
	/// slot when added. Objects built with inScene false are never active in hierarchy. Unlike
	/// Unity, tag takes any string (null becomes "Untagged") and layer takes any int, where Unity
	/// rejects undefined tags and layers outside 0 to 31.
	/// </summary>
	public sealed class GameObject : Object
	{
		internal Transform _transform;
		internal readonly List<Component> _components = new List<Component>();
		internal bool _activeSelf = true;
		internal bool _inScene;
		internal bool _dontDestroy;
		string _tag = "Untagged";

		public GameObject() : this("New Game Object")
		{
		}

		public GameObject(string name) : this(name, true, false)
		{
		}

		// inScene = false makes a prefab template that is never woken or updated.
		internal GameObject(string name, bool inScene, bool rect)
		{
			this.name = name;
			_inScene = inScene;
			_transform = rect ? new RectTransform() : new Transform();
			_transform._gameObject = this;
			_components.Add(_transform);
			if (inScene)
				Engine.AddRoot(this);
		}

		public Transform transform => _transform;
		public GameObject gameObject => this;
		public int layer { get; set; }

		public string tag
		{
			get => _tag;
			set => _tag = value ?? "Untagged";
		}

		public bool CompareTag(string t) => _tag == t;

		public bool activeSelf => _activeSelf;

		public bool activeInHierarchy => _inScene && !_destroyed && _activeSelf && (_transform._parent == null || _transform._parent.gameObject.activeInHierarchy);

		// Active within the subtree starting at 'top' (ancestors above it ignored); used by component searches.
		internal bool ActiveUnder(Transform top)
		{
			for (Transform t = _transform; t != null; t = t._parent)
			{
				if (!t.gameObject._activeSelf)
					return false;
				if (t == top)
					break;
			}
			return true;
		}

		public void SetActive(bool value)
		{
			if (_activeSelf == value || _destroyed)
				return;
			bool was = activeInHierarchy;
			_activeSelf = value;
			bool now = activeInHierarchy;
			if (!was && now)
				Engine.Activate(this);
			else if (was && !now)
				Engine.Deactivate(this);
		}

		// ---- components ----

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

		public Component AddComponent(Type type)
		{
			if (type == typeof(Transform))
				return _transform;
			if (type == typeof(RectTransform))
				return MakeRectTransform();
			foreach (RequireComponent req in type.GetCustomAttributes<RequireComponent>(true))
				foreach (Type need in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
					if (need != null && GetComponent(need) == null)
						AddComponent(need);
			var c = (Component)Activator.CreateInstance(type, true);
			c._gameObject = this;
			_components.Add(c);
			if (c is Behaviour b && activeInHierarchy)
				Engine.Wake(b);
			return c;
		}

		// Turns the plain Transform into a RectTransform, as adding a RectTransform does in Unity.
		internal RectTransform MakeRectTransform()
		{
			if (_transform is RectTransform rt)
				return rt;
			var old = _transform;
			rt = new RectTransform();
			rt._gameObject = this;
			rt.TakeOver(old);
			_transform = rt;
			_components[0] = rt;
			return rt;
		}

		public T GetComponent<T>()
		{
			foreach (Component c in _components)
				if (c is T t && !c._destroyed)
					return t;
			return default;
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in _components)
				if (type.IsInstanceOfType(c) && !c._destroyed)
					return c;
			return null;
		}

		public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

		public T GetComponentInChildren<T>(bool includeInactive)
		{
			foreach (T t in Collect<T>(_transform, includeInactive))
				return t;
			return default;
		}

		public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

		public T[] GetComponentsInChildren<T>(bool includeInactive) => new List<T>(Collect<T>(_transform, includeInactive)).ToArray();

		IEnumerable<T> Collect<T>(Transform top, bool includeInactive)
		{
			foreach (Transform t in Transform.DepthFirst(_transform))
			{
				if (!includeInactive && !t.gameObject.ActiveUnder(top))
					continue;
				foreach (Component c in t.gameObject._components)
					if (c is T v && !c._destroyed)
						yield return v;
			}
		}

		public T GetComponentInParent<T>()
		{
			for (Transform t = _transform; t != null; t = t._parent)
			{
				T c = t.gameObject.GetComponent<T>();
				if (c != null)
					return c;
			}
			return default;
		}

		// ---- finding ----

		// The active object with that name (or at that path "a/b/c" from a root).
		public static GameObject Find(string name)
		{
			if (name.Contains("/"))
			{
				Transform found = Engine.FindPath(name);
				return found != null && found.gameObject.activeInHierarchy ? found.gameObject : null;
			}
			foreach (Object o in Engine.AllSceneObjects(typeof(GameObject)))
				if (o.name == name)
					return (GameObject)o;
			return null;
		}

	}
}
