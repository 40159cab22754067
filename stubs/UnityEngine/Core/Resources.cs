// Stand-in for UnityEngine.Resources: text assets from files, prefab stand-ins (JSON) and blank art placeholders,
// all under the resources root (Engine.Boot).
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public static class Resources
	{
		static readonly Dictionary<(Type, string), Object> _cache = new Dictionary<(Type, string), Object>();

		internal static void Reset()
		{
			_cache.Clear();
			PrefabLoader.Reset();
		}

		public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;

		public static Object Load(string path, Type type)
		{
			if (string.IsNullOrEmpty(path))
				return null;
			path = path.Replace('\\', '/').Trim('/');
			if (_cache.TryGetValue((type, path), out Object cached) && !Object.IsNull(cached))
				return cached;
			Object asset = LoadUncached(path, type);
			if (asset != null && !(asset is Component))
				_cache[(type, path)] = asset;
			return asset;
		}

		static Object LoadUncached(string path, Type type)
		{
			string name = path.Substring(path.LastIndexOf('/') + 1);
			if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
			{
				GameObject prefab = PrefabLoader.Load(path);
				if (prefab == null)
					return null;
				return type == typeof(GameObject) ? prefab : prefab.GetComponent(type);
			}
			if (type == typeof(TextAsset))
				return LoadText(path);
			if (type == typeof(RuntimeAnimatorController) || type == typeof(AnimatorOverrideController))
				return RuntimeAnimatorController.Load(path, name);
			if (ArtPlaceholder.IsArt(type))
				return ArtPlaceholder.Create(type, name);
			// For a plain Object type only a prefab or a text file is tried here, whereas Unity
			// returns whatever asset lies at the path.
			if (type == typeof(Object))
				return (Object)PrefabLoader.Load(path) ?? LoadText(path);
			return null;
		}

		static TextAsset LoadText(string path)
		{
			// Only these three extensions are looked for, while Unity also loads text assets from
			// other extensions such as .xml and .csv.
			foreach (string ext in new[] { ".txt", ".json", ".bytes" })
			{
				string file = FindFile(path + ext);
				if (file != null)
					return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileNameWithoutExtension(path) };
			}
			return null;
		}

		// The file at that path under the resources root; case-insensitive like Unity's Resources. Null when missing.
		internal static string FindFile(string relative)
		{
			string root = Engine.ResourcesRoot;
			if (root == null)
				return null;
			string exact = Path.Combine(root, relative);
			if (File.Exists(exact))
				return exact;
			string dir = root;
			string[] parts = relative.Split('/');
			for (int i = 0; i < parts.Length; i++)
			{
				if (!Directory.Exists(dir))
					return null;
				string match = null;
				IEnumerable<string> entries = i == parts.Length - 1 ? Directory.EnumerateFiles(dir) : Directory.EnumerateDirectories(dir);
				foreach (string e in entries)
					if (string.Equals(Path.GetFileName(e), parts[i], StringComparison.OrdinalIgnoreCase))
					{
						match = e;
						break;
					}
				if (match == null)
					return null;
				dir = match;
			}
			return dir;
		}

		public static ResourceRequest LoadAsync(string path, Type type) => new ResourceRequest(() => Load(path, type));

		public static T GetBuiltinResource<T>(string path) where T : Object => (T)GetBuiltinResource(typeof(T), path);

		public static Object GetBuiltinResource(Type type, string path)
		{
			string name = Path.GetFileNameWithoutExtension(path);
			return ArtPlaceholder.IsArt(type) ? ArtPlaceholder.Create(type, name) : null;
		}

		public static void UnloadAsset(Object assetToUnload)
		{
			if (assetToUnload == null)
				return;
			var keys = new List<(Type, string)>();
			foreach (KeyValuePair<(Type, string), Object> pair in _cache)
				if (ReferenceEquals(pair.Value, assetToUnload))
					keys.Add(pair.Key);
			foreach ((Type, string) k in keys)
				_cache.Remove(k);
		}

		/// <summary>
		/// Unloads nothing in this stub, unlike Unity; cached entries stay until UnloadAsset or
		/// Reset drops them.
		/// </summary>
		public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation(null, null);
	}
}
