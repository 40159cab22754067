using System;
using System.Collections;
using System.Globalization;

/// <summary>
/// Typed reads out of MiniJSON trees (IDictionary / IList of long, double, string, bool...). A
/// missing key, an index out of range, null or a value of the wrong kind gives the default.
/// </summary>
public static class JsonUtil
{
	/// <summary>
	/// The value as T (IDictionary, IList...), or default(T) when it is missing or not a T.
	/// </summary>
	public static T Get<T>(IDictionary dic, string key)
	{
		object o = GetValue(dic, key);
		return o is T ? (T)o : default(T);
	}

	public static T Get<T>(IList list, int idx)
	{
		object o = GetValue(list, idx);
		return o is T ? (T)o : default(T);
	}

	public static bool GetBool(IDictionary dic, string key, bool defaultValue = false)
	{
		return ToBool(GetValue(dic, key), defaultValue);
	}

	public static int GetInt(IDictionary dic, string key, int defaultValue = 0)
	{
		return (int)ToLong(GetValue(dic, key), defaultValue);
	}

	public static int GetInt(IList list, int idx, int defaultValue = 0)
	{
		return (int)ToLong(GetValue(list, idx), defaultValue);
	}

	public static long GetInt64(IDictionary dic, string key, long defaultValue = 0)
	{
		return ToLong(GetValue(dic, key), defaultValue);
	}

	public static float GetFloat(IDictionary dic, string key, float defaultValue = 0f)
	{
		object o = GetValue(dic, key);
		if (o == null) return defaultValue;
		try
		{
			return Convert.ToSingle(o, CultureInfo.InvariantCulture);
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}

	/// <summary>
	/// A string value as it is; numbers and bools are turned into their text.
	/// </summary>
	public static string GetString(IDictionary dic, string key, string defaultValue = null)
	{
		object o = GetValue(dic, key);
		if (o == null) return defaultValue;
		if (o is string) return (string)o;
		if (o is IDictionary || o is IList) return defaultValue;
		if (o is bool) return (bool)o ? "true" : "false";
		return Convert.ToString(o, CultureInfo.InvariantCulture);
	}

	private static object GetValue(IDictionary dic, string key)
	{
		if (dic == null || key == null || !dic.Contains(key)) return null;
		return dic[key];
	}

	private static object GetValue(IList list, int idx)
	{
		if (list == null || idx < 0 || idx >= list.Count) return null;
		return list[idx];
	}

	private static long ToLong(object o, long defaultValue)
	{
		if (o == null) return defaultValue;
		try
		{
			if (o is double || o is float)
				return (long)Convert.ToDouble(o, CultureInfo.InvariantCulture);
			if (o is string)
			{
				long l;
				if (long.TryParse((string)o, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
				double d;
				if (double.TryParse((string)o, NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return (long)d;
				return defaultValue;
			}
			if (o is bool) return (bool)o ? 1 : 0;
			return Convert.ToInt64(o, CultureInfo.InvariantCulture);
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}

	private static bool ToBool(object o, bool defaultValue)
	{
		if (o == null) return defaultValue;
		if (o is bool) return (bool)o;
		if (o is string)
		{
			bool b;
			if (bool.TryParse((string)o, out b)) return b;
			long l;
			if (long.TryParse((string)o, out l)) return l != 0;
			return defaultValue;
		}
		try
		{
			return Convert.ToDouble(o, CultureInfo.InvariantCulture) != 0;
		}
		catch (Exception)
		{
			return defaultValue;
		}
	}
}
