// Part of the UnityEngine stand-in: Object.Instantiate. Clones a hierarchy with its components; copies the
// fields Unity would serialize (plus those a prefab stand-in set), pointing references into the clone.
#pragma warning disable SYSLIB0050 // Unity's [NonSerialized]/[Serializable] rules are read from the reflection flags
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
	internal static class Cloner
	{
		const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		// Members set by a prefab stand-in's "fields" on a component; they are copied like serialized fields.
		static readonly ConditionalWeakTable<Component, HashSet<string>> _setByPrefab = new ConditionalWeakTable<Component, HashSet<string>>();

		static readonly Assembly _engineAssembly = typeof(Object).Assembly;

		internal static void MarkSet(Component c, string field) => _setByPrefab.GetOrCreateValue(c).Add(field);

		public static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
		{
			if (Object.IsNull(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			GameObject sourceGo = original as GameObject ?? (original as Component)?.gameObject;
			if (sourceGo == null)
				return CloneAsset(original);

			var map = new Dictionary<Object, Object>();
			GameObject root = CloneOut(sourceGo, map);
			root.name = sourceGo.name + "(Clone)";

			// place it in the scene
			Transform rt = root.transform;
			bool inScene = parent == null || parent.gameObject._inScene;
			if (parent != null)
			{
				rt._parent = parent;
				parent._children.Add(rt);
			}
			if (inScene)
			{
				foreach (Transform t in Transform.DepthFirst(rt))
					t.gameObject._inScene = true;
				if (parent == null)
					Engine.AddRoot(root);
			}
			// without a parent (or in world space) the clone keeps the original's world placement
			Transform st = sourceGo.transform;
			bool keepWorld = (parent == null || worldSpace) && st._parent != null;
			if (position.HasValue)
				rt.position = position.Value;
			else if (keepWorld)
				rt.position = st.position;
			if (rotation.HasValue)
				rt.rotation = rotation.Value;
			else if (keepWorld)
				rt.rotation = st.rotation;

			if (root.activeInHierarchy)
				Engine.Activate(root);
			return map[original];
		}

		// A copy of the hierarchy in no scene, not woken (nested prefab stand-ins).
		internal static GameObject CloneTemplate(GameObject src) => CloneOut(src, new Dictionary<Object, Object>());

		static GameObject CloneOut(GameObject src, Dictionary<Object, Object> map)
		{
			GameObject root = CloneTree(src, map);
			foreach (KeyValuePair<Object, Object> pair in map)
				if (pair.Key is Component c && !(c is Transform))
					CopyFields(c, (Component)pair.Value, map);
			return root;
		}

		static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
		{
			var go = new GameObject(src.name, false, src.transform is RectTransform);
			go._activeSelf = src._activeSelf;
			go.tag = src.tag;
			go.layer = src.layer;
			go.transform.CopyLocal(src.transform);
			map[src] = go;
			map[src.transform] = go.transform;
			foreach (Component c in src._components)
			{
				if (c is Transform || c._destroyed)
					continue;
				var copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy._gameObject = go;
				if (c is Behaviour b)
					((Behaviour)copy)._enabled = b._enabled;
				go._components.Add(copy);
				map[c] = copy;
			}
			foreach (Transform child in src.transform._children)
			{
				if (child._destroyed)
					continue;
				GameObject cc = CloneTree(child.gameObject, map);
				cc.transform._parent = go.transform;
				go.transform._children.Add(cc.transform);
			}
			return go;
		}

		static Object CloneAsset(Object original)
		{
			// Objects outside a hierarchy get a shallow MemberwiseClone here, so their arrays,
			// lists and other reference fields are shared with the original, unlike Unity, which
			// copies the serialized data into the clone.
			MethodInfo mc = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
			var copy = (Object)mc.Invoke(original, null);
			copy._destroyPending = false;
			copy.name = original.name + "(Clone)";
			return copy;
		}

		static void CopyFields(Component src, Component dst, Dictionary<Object, Object> map)
		{
			_setByPrefab.TryGetValue(src, out HashSet<string> setByPrefab);
			if (setByPrefab != null)
				foreach (string f in setByPrefab)
					MarkSet(dst, f);
			for (Type t = src.GetType(); t != null && !IsEngineBase(t); t = t.BaseType)
			{
				bool engineType = t.Assembly == _engineAssembly;
				foreach (FieldInfo f in t.GetFields(Fields))
				{
					if (f.IsInitOnly || f.IsLiteral)
						continue;
					bool copy = engineType
						? IsPlainData(f.FieldType)
						: IsSerialized(f) || (setByPrefab != null && setByPrefab.Contains(f.Name));
					if (copy)
						f.SetValue(dst, CopyValue(f.GetValue(src), f.FieldType, map));
				}
			}
		}

		static bool IsEngineBase(Type t) =>
			t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(Transform);

		// Fields of the engine's own stand-in components: state, not listeners or caches.
		static bool IsPlainData(Type t)
		{
			if (t.IsValueType || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (t.IsArray)
				return IsPlainData(t.GetElementType());
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsPlainData(t.GetGenericArguments()[0]);
			return false;
		}

		// Unity's rule: public (not [NonSerialized]) or [SerializeField], of a serializable type.
		static bool IsSerialized(FieldInfo f)
		{
			if ((f.Attributes & FieldAttributes.NotSerialized) != 0)
				return false;
			if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)
				return false;
			return IsSerializableType(f.FieldType, true);
		}

		static bool IsSerializableType(Type t, bool allowCollection)
		{
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (allowCollection && t.IsArray && t.GetArrayRank() == 1)
				return IsSerializableType(t.GetElementType(), false);
			if (allowCollection && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializableType(t.GetGenericArguments()[0], false);
			if (t.IsValueType && t.Namespace == "UnityEngine")
				return true;
			if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || t.IsGenericType)
				return false;
			return (t.Attributes & TypeAttributes.Serializable) != 0;
		}

		static object CopyValue(object value, Type declared, Dictionary<Object, Object> map)
		{
			switch (value)
			{
				// A null field stays null in this stub, whereas Unity's serializer fills a null
				// field of a [Serializable] class type with a new default instance, so after
				// Unity's Instantiate it is non-null.
				case null:
					return null;
				case Object o:
					return map.TryGetValue(o, out Object mapped) ? mapped : o;
				case string _:
					return value;
				case Array a:
				{
					var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
					for (int i = 0; i < a.Length; i++)
						copy.SetValue(CopyValue(a.GetValue(i), null, map), i);
					return copy;
				}
				case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
				{
					var copy = (IList)Activator.CreateInstance(value.GetType());
					foreach (object item in list)
						copy.Add(CopyValue(item, null, map));
					return copy;
				}
			}
			// The copy is built from the value's runtime type, so a derived instance stays
			// derived, unlike Unity's serializer without [SerializeReference], which copies by the
			// field's declared type.
			Type t = value.GetType();
			// A struct is returned as a boxed copy, so any list or class it holds stays shared
			// with the source, unlike Unity, which copies the serialized fields of a struct one by
			// one.
			if (t.IsValueType || !IsSerializableType(t, false) || typeof(Delegate).IsAssignableFrom(t))
				return value;
			// a [Serializable] plain class: copied field by field, as Unity does
			object obj = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
				? Activator.CreateInstance(t, true)
				: RuntimeHelpers.GetUninitializedObject(t);
			for (Type bt = t; bt != null && bt != typeof(object); bt = bt.BaseType)
				foreach (FieldInfo f in bt.GetFields(Fields))
					if (!f.IsInitOnly && !f.IsLiteral && IsSerialized(f))
						f.SetValue(obj, CopyValue(f.GetValue(value), f.FieldType, map));
			return obj;
		}
	}
}
