// Part of the UnityEngine stand-in: builds prefab templates from the prefab stand-in JSON files
// (`<path>.prefab`, format in the project's contract). Templates are in no scene and never woken.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
	/// <summary>
	/// Turns a prefab JSON file into a template object tree, cached case-insensitively by path
	/// until Reset. Build walks the nodes recursively. A node naming another prefab clones that
	/// template and reuses any component of a listed type it already has. Component fields are only
	/// queued during the walk and set once the whole tree exists, so a "ref" can point to any path
	/// under the root. A prefab that reaches itself while loading throws InvalidDataException, and
	/// other failures are wrapped in one naming the file. FindType prefers Component types over
	/// other matches and caches what it finds.
	/// </summary>
	internal static class PrefabLoader
	{
		const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

		static readonly Dictionary<string, GameObject> _templates = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
		static readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
		static readonly HashSet<string> _loading = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

		internal static void Reset() => _templates.Clear();

		// The template for that path, or null when there is no prefab file.
		public static GameObject Load(string path)
		{
			if (_templates.TryGetValue(path, out GameObject cached) && !Object.IsNull(cached))
				return cached;
			string file = Resources.FindFile(path + ".prefab");
			if (file == null)
				return null;
			if (!_loading.Add(path))
				throw new InvalidDataException($"Prefab {path} includes itself");
			try
			{
				using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(file), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
				var pending = new List<(Component, JsonElement)>();
				GameObject root = Build(doc.RootElement, pending);
				foreach ((Component c, JsonElement fields) in pending)
					SetFields(c, fields, root);
				_templates[path] = root;
				return root;
			}
			catch (Exception e) when (!(e is InvalidDataException))
			{
				throw new InvalidDataException($"Bad prefab stand-in {file}: {e.Message}", e);
			}
			finally
			{
				_loading.Remove(path);
			}
		}

		static GameObject Build(JsonElement node, List<(Component, JsonElement)> pending)
		{
			string name = Str(node, "name") ?? "GameObject";
			bool hasRect = node.TryGetProperty("rect", out JsonElement rect);
			GameObject go;
			bool nested = false;
			if (node.TryGetProperty("prefab", out JsonElement prefabPath) && prefabPath.ValueKind == JsonValueKind.String)
			{
				GameObject template = Load(prefabPath.GetString());
				if (template == null)
					throw new InvalidDataException($"nested prefab {prefabPath.GetString()} not found");
				go = Cloner.CloneTemplate(template);
				go.name = name;
				if (hasRect)
					go.MakeRectTransform();
				nested = true;
			}
			else
				go = new GameObject(name, false, hasRect);

			if (node.TryGetProperty("active", out JsonElement active))
				go._activeSelf = active.GetBoolean();
			if (Str(node, "tag") is string tag)
				go.tag = tag;
			if (node.TryGetProperty("layer", out JsonElement layer))
				go.layer = layer.GetInt32();
			Transform t = go.transform;
			if (node.TryGetProperty("position", out JsonElement pos))
				t.localPosition = (Vector3)Convert(pos, typeof(Vector3), null);
			if (node.TryGetProperty("rotation", out JsonElement rot))
				t._localRotation = Quaternion.Euler((Vector3)Convert(rot, typeof(Vector3), null));
			if (node.TryGetProperty("scale", out JsonElement scale))
				t._localScale = (Vector3)Convert(scale, typeof(Vector3), null);
			if (hasRect)
			{
				var rt = (RectTransform)t;
				foreach (JsonProperty p in rect.EnumerateObject())
					SetMember(rt, p.Name, p.Value, null);
			}

			if (node.TryGetProperty("components", out JsonElement comps))
				foreach (JsonElement c in comps.EnumerateArray())
				{
					string typeName = Str(c, "type") ?? throw new InvalidDataException("component without type");
					Type type = FindType(typeName) ?? throw new InvalidDataException($"unknown component type {typeName}");
					Component comp = nested ? go.GetComponent(type) : null;
					if (comp == null)
						comp = go.AddComponent(type);
					if (c.TryGetProperty("enabled", out JsonElement en) && comp is Behaviour b)
						b._enabled = en.GetBoolean();
					if (c.TryGetProperty("fields", out JsonElement fields))
						pending.Add((comp, fields.Clone()));
				}

			if (node.TryGetProperty("children", out JsonElement children))
				foreach (JsonElement child in children.EnumerateArray())
				{
					GameObject cgo = Build(child, pending);
					cgo.transform._parent = t;
					t._children.Add(cgo.transform);
				}
			return go;
		}

		static string Str(JsonElement e, string key) =>
			e.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

		// A type by full or simple name in any loaded assembly (components preferred).
		internal static Type FindType(string name)
		{
			if (_types.TryGetValue(name, out Type found))
				return found;
			Type fallback = null;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
			{
				Type[] types;
				try
				{
					types = a.GetTypes();
				}
				catch (ReflectionTypeLoadException e)
				{
					types = Array.FindAll(e.Types, x => x != null);
				}
				foreach (Type t in types)
				{
					if (t.FullName != name && t.Name != name)
						continue;
					if (typeof(Component).IsAssignableFrom(t))
					{
						found = t;
						break;
					}
					fallback ??= t;
				}
				if (found != null)
					break;
			}
			found ??= fallback;
			if (found != null)
				_types[name] = found;
			return found;
		}

		static void SetFields(Component c, JsonElement fields, GameObject root)
		{
			foreach (JsonProperty p in fields.EnumerateObject())
			{
				SetMember(c, p.Name, p.Value, root);
				Cloner.MarkSet(c, p.Name);
				Cloner.MarkSet(c, "<" + p.Name + ">k__BackingField");
			}
		}

		// Sets a field or property (public or private, base classes too) from JSON.
		static void SetMember(object target, string name, JsonElement value, GameObject root)
		{
			for (Type t = target.GetType(); t != null; t = t.BaseType)
			{
				FieldInfo f = t.GetField(name, Members);
				if (f != null && !f.IsLiteral)
				{
					f.SetValue(target, Convert(value, f.FieldType, root));
					return;
				}
				PropertyInfo p = t.GetProperty(name, Members);
				if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
				{
					p.SetValue(target, Convert(value, p.PropertyType, root));
					return;
				}
			}
			throw new InvalidDataException($"{target.GetType().Name} has no field or property {name}");
		}

		static object Convert(JsonElement v, Type type, GameObject root)
		{
			Type nullable = Nullable.GetUnderlyingType(type);
			if (nullable != null)
				type = nullable;
			switch (v.ValueKind)
			{
				case JsonValueKind.Null:
					return type.IsValueType ? Activator.CreateInstance(type) : null;
				case JsonValueKind.True:
				case JsonValueKind.False:
					return v.GetBoolean();
				case JsonValueKind.Number:
					if (type.IsEnum)
						return Enum.ToObject(type, v.GetInt64());
					if (type == typeof(object))
						return v.GetDouble();
					return System.Convert.ChangeType(v.GetDouble(), type, System.Globalization.CultureInfo.InvariantCulture);
				case JsonValueKind.String:
					string s = v.GetString();
					if (type.IsEnum)
						return Enum.Parse(type, s, true);
					if (typeof(Object).IsAssignableFrom(type))
						return Resources.Load(s, type);
					if (type == typeof(string) || type == typeof(object))
						return s;
					return System.Convert.ChangeType(s, type, System.Globalization.CultureInfo.InvariantCulture);
				case JsonValueKind.Array:
					return ConvertArray(v, type, root);
				case JsonValueKind.Object:
					if (v.TryGetProperty("ref", out JsonElement r))
						return Ref(r.GetString(), Str(v, "type"), type, root);
					object obj = Activator.CreateInstance(type, true);
					foreach (JsonProperty p in v.EnumerateObject())
						SetMember(obj, p.Name, p.Value, root);
					return obj;
			}
			throw new InvalidDataException($"cannot convert {v} to {type.Name}");
		}

		static object ConvertArray(JsonElement v, Type type, GameObject root)
		{
			var n = new List<float>();
			if (type == typeof(Vector2) || type == typeof(Vector3) || type == typeof(Vector4) || type == typeof(Color)
				|| type == typeof(Color32) || type == typeof(Quaternion) || type == typeof(Rect))
			{
				foreach (JsonElement e in v.EnumerateArray())
					n.Add(e.GetSingle());
				float At(int i, float d) => i < n.Count ? n[i] : d;
				if (type == typeof(Vector2)) return new Vector2(At(0, 0), At(1, 0));
				if (type == typeof(Vector3)) return new Vector3(At(0, 0), At(1, 0), At(2, 0));
				if (type == typeof(Vector4)) return new Vector4(At(0, 0), At(1, 0), At(2, 0), At(3, 0));
				if (type == typeof(Color)) return new Color(At(0, 0), At(1, 0), At(2, 0), At(3, 1));
				if (type == typeof(Color32)) return new Color32((byte)At(0, 0), (byte)At(1, 0), (byte)At(2, 0), (byte)At(3, 255));
				if (type == typeof(Quaternion)) return n.Count == 4 ? new Quaternion(n[0], n[1], n[2], n[3]) : Quaternion.Euler(At(0, 0), At(1, 0), At(2, 0));
				return new Rect(At(0, 0), At(1, 0), At(2, 0), At(3, 0));
			}
			if (type.IsArray)
			{
				Type et = type.GetElementType();
				var items = new List<object>();
				foreach (JsonElement e in v.EnumerateArray())
					items.Add(Convert(e, et, root));
				Array a = Array.CreateInstance(et, items.Count);
				for (int i = 0; i < items.Count; i++)
					a.SetValue(items[i], i);
				return a;
			}
			if (typeof(IList).IsAssignableFrom(type) && type.IsGenericType)
			{
				Type et = type.GetGenericArguments()[0];
				var list = (IList)Activator.CreateInstance(type);
				foreach (JsonElement e in v.EnumerateArray())
					list.Add(Convert(e, et, root));
				return list;
			}
			throw new InvalidDataException($"cannot convert an array to {type.Name}");
		}

		// {"ref": "a/b", "type": "..."}: the object at that path under the prefab root, as the wanted type.
		static object Ref(string path, string typeName, Type fieldType, GameObject root)
		{
			if (root == null)
				throw new InvalidDataException("ref outside a component's fields");
			Transform t = string.IsNullOrEmpty(path) ? root.transform : root.transform.Find(path);
			if (t == null)
				throw new InvalidDataException($"ref {path} not found under {root.name}");
			Type want = typeName != null ? FindType(typeName) ?? throw new InvalidDataException($"unknown type {typeName}") : fieldType;
			if (want == typeof(GameObject) || want == typeof(object))
				return t.gameObject;
			if (want == typeof(Transform))
				return t;
			Component c = t.gameObject.GetComponent(want);
			if (c == null)
				throw new InvalidDataException($"ref {path} has no {want.Name}");
			return c;
		}
	}
}
