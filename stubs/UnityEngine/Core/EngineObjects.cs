// Part of the UnityEngine stand-in: the scene's root list, waking, enabling and destroying objects.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public static partial class Engine
	{
		static readonly List<GameObject> _roots = new List<GameObject>();
		static readonly List<Object> _pendingDestroy = new List<Object>();
		static readonly List<(Object obj, double time)> _delayedDestroy = new List<(Object, double)>();

		// ---- roots ----

		internal static void AddRoot(GameObject go)
		{
			if (!_roots.Contains(go))
				_roots.Add(go);
		}

		internal static void RemoveRoot(GameObject go) => _roots.Remove(go);

		internal static List<GameObject> Roots() => new List<GameObject>(_roots);

		internal static void SetRootIndex(GameObject go, int index)
		{
			if (!_roots.Remove(go))
				return;
			_roots.Insert(Math.Max(0, Math.Min(index, _roots.Count)), go);
		}

		// Every live object of that type in the scene (active ones), roots in order, depth first.
		internal static List<Object> AllSceneObjects(Type type)
		{
			var list = new List<Object>();
			foreach (GameObject root in Roots())
				CollectObjects(root.transform, type, list);
			return list;
		}

		static void CollectObjects(Transform t, Type type, List<Object> list)
		{
			GameObject go = t.gameObject;
			if (!go._activeSelf || go._destroyed)
				return;
			if (type.IsInstanceOfType(go))
				list.Add(go);
			foreach (Component c in go._components)
				if (!c._destroyed && type.IsInstanceOfType(c))
					list.Add(c);
			foreach (Transform child in t._children)
				CollectObjects(child, type, list);
		}

		// The active MonoBehaviours of the scene, in hierarchy order.
		internal static List<MonoBehaviour> ActiveBehaviours()
		{
			var list = new List<MonoBehaviour>();
			foreach (GameObject root in Roots())
				Collect(root.transform, list);
			return list;
		}

		static void Collect(Transform t, List<MonoBehaviour> list)
		{
			GameObject go = t.gameObject;
			if (!go._activeSelf || go._destroyed)
				return;
			foreach (Component c in go._components)
				if (c is MonoBehaviour mb && !mb._destroyed && mb.enabled)
					list.Add(mb);
			foreach (Transform child in t._children.ToArray())
				Collect(child, list);
		}

		// The object at a hierarchy path "root/child/..." among the scene roots, active ones first.
		internal static Transform FindPath(string path)
		{
			path = path.Trim().TrimStart('/');
			if (path.Length == 0)
				return null;
			int slash = path.IndexOf('/');
			string rootName = slash < 0 ? path : path.Substring(0, slash);
			string rest = slash < 0 ? "" : path.Substring(slash + 1);
			Transform fallback = null;
			foreach (GameObject root in Roots())
			{
				if (root.name != rootName || root._destroyed)
					continue;
				Transform t = rest.Length == 0 ? root.transform : FindActive(root.transform, rest.Split('/'), 0);
				if (t == null)
					continue;
				if (t.gameObject.activeInHierarchy)
					return t;
				fallback ??= t;
			}
			return fallback;
		}

		// Like Transform.Find but prefers an active child when siblings share a name.
		static Transform FindActive(Transform t, string[] parts, int i)
		{
			if (i == parts.Length)
				return t;
			Transform inactive = null;
			foreach (Transform c in t._children)
			{
				if (c.name != parts[i] || c._destroyed)
					continue;
				Transform r = FindActive(c, parts, i + 1);
				if (r == null)
					continue;
				if (r.gameObject.activeInHierarchy)
					return r;
				inactive ??= r;
			}
			return inactive;
		}

		// ---- waking and enabling ----

		// True while Engine.SceneBuilder creates a scene: as in Unity, its objects wake once all exist.
		internal static bool BuildingScene;

		// Builds a scene through the host's SceneBuilder, then wakes the new roots.
		internal static void BuildScene(string name)
		{
			Action<string> builder = SceneBuilder;
			if (builder == null)
				return;
			var before = new HashSet<GameObject>(_roots);
			BuildingScene = true;
			try
			{
				builder(name);
			}
			catch (Exception e)
			{
				ReportException(e);
			}
			finally
			{
				BuildingScene = false;
			}
			foreach (GameObject root in Roots())
				if (!before.Contains(root) && root.activeInHierarchy)
					Activate(root);
		}

		// Awake (once) and OnEnable (when enabled) for a behaviour on an active object.
		internal static void Wake(Behaviour b)
		{
			if (BuildingScene || b._destroyed || b.gameObject == null || !b.gameObject.activeInHierarchy)
				return;
			if (!b._awoken)
			{
				b._awoken = true;
				Messages.Send(b, "Awake");
				if (b._destroyed || !b.gameObject.activeInHierarchy)
					return;
			}
			if (b.enabled && !b._onEnableCalled)
			{
				b._onEnableCalled = true;
				Messages.Send(b, "OnEnable");
			}
		}

		// The object has just become active in the hierarchy: wake everything under it that is active.
		internal static void Activate(GameObject go)
		{
			if (BuildingScene)
				return;
			foreach (Transform t in new List<Transform>(Transform.DepthFirst(go.transform)))
			{
				if (!t.gameObject.activeInHierarchy)
					continue;
				foreach (Component c in t.gameObject._components.ToArray())
					if (c is Behaviour b)
						Wake(b);
			}
		}

		// The object has just become inactive in the hierarchy: OnDisable and stop coroutines under it.
		internal static void Deactivate(GameObject go)
		{
			foreach (Transform t in new List<Transform>(Transform.DepthFirst(go.transform)))
				foreach (Component c in t.gameObject._components.ToArray())
				{
					if (c is Behaviour b && b._onEnableCalled)
					{
						b._onEnableCalled = false;
						Messages.Send(b, "OnDisable");
					}
					if (c is MonoBehaviour mb)
						Coroutines.StopAll(mb);
				}
		}

		internal static void BehaviourEnabledChanged(Behaviour b)
		{
			if (b._destroyed || b.gameObject == null)
				return;
			if (b.enabled)
				Wake(b);
			else if (b._onEnableCalled)
			{
				b._onEnableCalled = false;
				Messages.Send(b, "OnDisable");
			}
		}

		// ---- destruction ----

		internal static void ScheduleDestroy(Object obj, float delay)
		{
			if (delay > 0f)
				_delayedDestroy.Add((obj, Time._time + delay));
			else if (!obj._destroyPending)
			{
				obj._destroyPending = true;
				_pendingDestroy.Add(obj);
			}
		}

		// Runs the deferred Destroy()s (end of frame).
		internal static void RunDestroys()
		{
			for (int i = _delayedDestroy.Count - 1; i >= 0; i--)
				if (_delayedDestroy[i].time <= Time._time)
				{
					ScheduleDestroy(_delayedDestroy[i].obj, 0f);
					_delayedDestroy.RemoveAt(i);
				}
			while (_pendingDestroy.Count > 0)
			{
				Object[] batch = _pendingDestroy.ToArray();
				_pendingDestroy.Clear();
				foreach (Object o in batch)
					if (!o._destroyed)
						DestroyNow(o);
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (obj._destroyed)
				return;
			switch (obj)
			{
				case GameObject go:
					DestroyGameObject(go);
					break;
				case Transform t:
					Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
					obj._destroyPending = false;
					break;
				case Component c:
					DestroyComponent(c);
					break;
				default:
					obj._destroyed = true;
					break;
			}
		}

		static void DestroyGameObject(GameObject go)
		{
			var all = new List<Transform>(Transform.DepthFirst(go.transform));
			foreach (Transform t in all)
				foreach (Component c in t.gameObject._components.ToArray())
					if (c is Behaviour b && b._onEnableCalled && !b._destroyed)
					{
						b._onEnableCalled = false;
						Messages.Send(b, "OnDisable");
					}
			foreach (Transform t in all)
				foreach (Component c in t.gameObject._components.ToArray())
				{
					if (c is Behaviour b && b._awoken && !b._destroyed)
						Messages.Send(b, "OnDestroy");
					if (c is MonoBehaviour mb)
					{
						Coroutines.StopAll(mb);
						Invokes.Cancel(mb, null);
					}
				}
			Transform tr = go.transform;
			if (tr._parent != null)
				tr._parent._children.Remove(tr);
			else
				RemoveRoot(go);
			foreach (Transform t in all)
			{
				t.gameObject._destroyed = true;
				foreach (Component c in t.gameObject._components)
					c._destroyed = true;
			}
		}

		/// <summary>
		/// Dependent components are not checked in this stub, so a component required by another's
		/// [RequireComponent] is removed anyway, unlike Unity, which refuses with an error.
		/// </summary>
		static void DestroyComponent(Component c)
		{
			if (c is Behaviour b)
			{
				if (b._onEnableCalled)
				{
					b._onEnableCalled = false;
					Messages.Send(b, "OnDisable");
				}
				if (b._awoken)
					Messages.Send(b, "OnDestroy");
			}
			if (c is MonoBehaviour mb)
			{
				Coroutines.StopAll(mb);
				Invokes.Cancel(mb, null);
			}
			c._destroyed = true;
			c.gameObject?._components.Remove(c);
		}

		// Destroys every root not kept by DontDestroyOnLoad (scene change).
		internal static void DestroySceneRoots()
		{
			foreach (GameObject root in Roots())
				if (!root._dontDestroy && !root._destroyed)
					DestroyNow(root);
		}
	}
}
