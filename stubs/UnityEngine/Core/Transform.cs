// Stand-in for UnityEngine.Transform: position, rotation, scale and the parent/children hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Transform : Component, IEnumerable
	{
		internal Transform _parent;
		internal readonly List<Transform> _children = new List<Transform>();
		internal Vector3 _localPosition = Vector3.zero;
		internal Quaternion _localRotation = Quaternion.identity;
		internal Vector3 _localScale = Vector3.one;

		internal Transform()
		{
		}

		// Moves hierarchy and local values from 'old' (used when a Transform becomes a RectTransform).
		internal virtual void TakeOver(Transform old)
		{
			_parent = old._parent;
			if (_parent != null)
				_parent._children[_parent._children.IndexOf(old)] = this;
			foreach (Transform c in old._children)
			{
				c._parent = this;
				_children.Add(c);
			}
			old._children.Clear();
			localPosition = old._localPosition;
			_localRotation = old._localRotation;
			_localScale = old._localScale;
		}

		// Copies the local placement of another transform (Instantiate).
		internal virtual void CopyLocal(Transform src)
		{
			_localPosition = src._localPosition;
			_localRotation = src._localRotation;
			_localScale = src._localScale;
		}

		// ---- hierarchy ----

		public Transform parent
		{
			get => _parent;
			set => SetParent(value, true);
		}

		public Transform root
		{
			get
			{
				Transform t = this;
				while (t._parent != null)
					t = t._parent;
				return t;
			}
		}

		public int childCount => _children.Count;

		public Transform GetChild(int index)
		{
			if (index < 0 || index >= _children.Count)
				throw new UnityException("Transform child out of bounds");
			return _children[index];
		}

		public void SetParent(Transform p) => SetParent(p, true);

		public void SetParent(Transform p, bool worldPositionStays)
		{
			if (p == this || ReferenceEquals(p, _parent))
				return;
			Vector3 worldPos = position;
			Quaternion worldRot = rotation;
			Vector3 worldScale = lossyScale;
			bool wasActive = gameObject.activeInHierarchy;

			if (_parent != null)
				_parent._children.Remove(this);
			else
				Engine.RemoveRoot(gameObject);
			_parent = p;
			if (p != null)
			{
				p._children.Add(this);
				SetInScene(this, p.gameObject._inScene);
			}
			else if (gameObject._inScene)
				Engine.AddRoot(gameObject);

			if (worldPositionStays)
			{
				position = worldPos;
				rotation = worldRot;
				Vector3 ps = p != null ? p.lossyScale : Vector3.one;
				_localScale = new Vector3(Div(worldScale.x, ps.x), Div(worldScale.y, ps.y), Div(worldScale.z, ps.z));
			}

			bool nowActive = gameObject.activeInHierarchy;
			if (!wasActive && nowActive)
				Engine.Activate(gameObject);
			else if (wasActive && !nowActive)
				Engine.Deactivate(gameObject);
		}

		static void SetInScene(Transform t, bool inScene)
		{
			if (t.gameObject._inScene == inScene)
				return;
			foreach (Transform d in DepthFirst(t))
				d.gameObject._inScene = inScene;
		}

		static float Div(float a, float b) => b == 0f ? a : a / b;

		public Transform Find(string n)
		{
			Transform t = this;
			foreach (string part in n.Split('/'))
			{
				if (part.Length == 0)
					continue;
				Transform found = null;
				foreach (Transform c in t._children)
					if (c.name == part && !c._destroyed)
					{
						found = c;
						break;
					}
				if (found == null)
					return null;
				t = found;
			}
			return t;
		}

		public void SetSiblingIndex(int index)
		{
			if (_parent == null)
			{
				Engine.SetRootIndex(gameObject, index);
				return;
			}
			var list = _parent._children;
			list.Remove(this);
			list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
		}

		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

		// ---- local values ----

		public virtual Vector3 localPosition
		{
			get => _localPosition;
			set => _localPosition = value;
		}

		public Quaternion localRotation
		{
			get => _localRotation;
			set => _localRotation = value;
		}

		public Vector3 localScale
		{
			get => _localScale;
			set => _localScale = value;
		}

		public Vector3 localEulerAngles
		{
			get => _localRotation.eulerAngles;
			set => _localRotation = Quaternion.Euler(value);
		}

		// ---- world values ----

		public Vector3 position
		{
			get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
			set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
		}

		public Quaternion rotation
		{
			get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
			set => _localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
		}

		public Vector3 eulerAngles
		{
			get => rotation.eulerAngles;
			set => rotation = Quaternion.Euler(value);
		}

		/// <summary>
		/// Multiplies scales per axis and ignores parent rotation, unlike Unity, which derives
		/// lossyScale from the world matrix, so rotated non-uniformly scaled parents give other
		/// values.
		/// </summary>
		public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

		public Vector3 up => rotation * Vector3.up;

		public Vector3 TransformPoint(Vector3 p)
		{
			Vector3 local = _localRotation * Vector3.Scale(_localScale, p) + localPosition;
			return _parent == null ? local : _parent.TransformPoint(local);
		}

		public Vector3 InverseTransformPoint(Vector3 p)
		{
			Vector3 local = _parent == null ? p : _parent.InverseTransformPoint(p);
			Vector3 v = Quaternion.Inverse(_localRotation) * (local - localPosition);
			return new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));
		}

		// ---- children ----

		public IEnumerator GetEnumerator() => new List<Transform>(_children).GetEnumerator();

		// This transform and its descendants, depth first in sibling order.
		internal static IEnumerable<Transform> DepthFirst(Transform top)
		{
			var stack = new Stack<Transform>();
			stack.Push(top);
			while (stack.Count > 0)
			{
				Transform t = stack.Pop();
				yield return t;
				for (int i = t._children.Count - 1; i >= 0; i--)
					stack.Push(t._children[i]);
			}
		}
	}

	public class UnityException : Exception
	{
		public UnityException() { }
		public UnityException(string message) : base(message) { }
	}
}
