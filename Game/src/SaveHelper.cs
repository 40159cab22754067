using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using UnityEngine.Events;
using MiniJSONLib;

/// <summary>
/// Persistent key/value store. Each store is one JSON file under Application.persistentDataPath
/// ("save.json" for Instance, "&lt;name&gt;.json" for a named store). Values live in memory; Put and
/// Remove write the file unless told not to (save = false), as when several values go at once.
/// </summary>
public class SaveHelper
{
	public const string DefaultName = "save";

	private static SaveHelper _instance;

	/// <summary>
	/// The main store, loaded from its file on first use.
	/// </summary>
	public static SaveHelper Instance {
		get {
			if (_instance == null) {
				_instance = new SaveHelper(DefaultName);
				_instance.Load();
			}
			return _instance;
		}
	}

	private string _name;
	private Dictionary<string, object> _data = new Dictionary<string, object>();

	/// <summary>
	/// A named store starts empty; callers Load it before reading.
	/// </summary>
	public SaveHelper(string name)
	{
		_name = name;
	}

	public string FilePath {
		get { return Path.Combine(Application.persistentDataPath, _name + ".json"); }
	}

	/// <summary>
	/// A copy, so callers may Remove while walking it.
	/// </summary>
	public ICollection<string> Keys {
		get { return new List<string>(_data.Keys); }
	}

	public bool ContainsKey(string key)
	{
		return _data.ContainsKey(key);
	}

	public bool GetBool(string key, bool def = false)
	{
		object v;
		if (!_data.TryGetValue(key, out v) || v == null) {
			return def;
		}
		try {
			return Convert.ToBoolean(v, CultureInfo.InvariantCulture);
		} catch (Exception) {
			return def;
		}
	}

	public int GetInt(string key, int def = 0)
	{
		object v;
		if (!_data.TryGetValue(key, out v) || v == null) {
			return def;
		}
		try {
			return Convert.ToInt32(v, CultureInfo.InvariantCulture);
		} catch (Exception) {
			return def;
		}
	}

	public long GetLong(string key, long def = 0)
	{
		object v;
		if (!_data.TryGetValue(key, out v) || v == null) {
			return def;
		}
		try {
			return Convert.ToInt64(v, CultureInfo.InvariantCulture);
		} catch (Exception) {
			return def;
		}
	}

	public string GetString(string key, string def = null)
	{
		object v;
		if (!_data.TryGetValue(key, out v) || v == null) {
			return def;
		}
		var s = v as string;
		if (s != null) {
			return s;
		}
		return Convert.ToString(v, CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// Stores a bool, number, string or JSON tree (Dictionary/List) under key.
	/// </summary>
	public void Put(string key, object value, bool save = true)
	{
		_data[key] = value;
		if (save) {
			Save();
		}
	}

	public void Remove(string key, bool save = true)
	{
		_data.Remove(key);
		if (save) {
			Save();
		}
	}

	public void Clear()
	{
		_data.Clear();
	}

	/// <summary>
	/// Replaces the values in memory with the file's. A missing or unreadable file gives an empty
	/// store.
	/// </summary>
	public void Load()
	{
		_data = new Dictionary<string, object>();
		var path = FilePath;
		if (!File.Exists(path)) {
			return;
		}
		try {
			var d = Json.Deserialize(File.ReadAllText(path)) as Dictionary<string, object>;
			if (d != null) {
				_data = d;
			}
		} catch (Exception e) {
			Debug.LogWarning("SaveHelper: can't read " + path + ": " + e.Message);
		}
	}

	/// <summary>
	/// Writes the whole store; a temporary file is moved over the old one so a failed write keeps
	/// the previous data. callback runs after writing.
	/// </summary>
	public void Save(UnityAction callback = null)
	{
		var path = FilePath;
		try {
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			var tmp = path + ".tmp";
			File.WriteAllText(tmp, Json.Serialize(_data));
			File.Move(tmp, path, true);
		} catch (Exception e) {
			Debug.LogError("SaveHelper: can't write " + path + ": " + e.Message);
		}
		if (callback != null) {
			callback.Invoke();
		}
	}
}
