using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening;

/// <summary>
/// Small helpers used all over the game: random numbers, unix time, dictionaries and lists,
/// screen ratios and colours. Some are extension methods as well.
/// </summary>
public static class Util
{
	static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

	#region Log

	/// <summary>
	/// Debug log of the arguments, separated by spaces.
	/// </summary>
	public static void Log(params object[] args)
	{
		if (args == null)
		{
			Debug.Log("null");
			return;
		}

		var sb = new StringBuilder();
		for (int i = 0; i < args.Length; ++i)
		{
			if (i > 0) sb.Append(' ');
			sb.Append(args[i] == null ? "null" : args[i].ToString());
		}
		Debug.Log(sb.ToString());
	}

	#endregion

	#region Random

	/// <summary>
	/// An int from min to max, both included: callers pick an index with Random(0, Count - 1) and
	/// a coin with Random(0, 1).
	/// </summary>
	public static int Random(int min, int max)
	{
		if (max <= min) return min;
		return UnityEngine.Random.Range(min, max + 1);
	}

	/// <summary>
	/// A float from min to max.
	/// </summary>
	public static float Random(float min, float max)
	{
		return UnityEngine.Random.Range(min, max);
	}

	/// <summary>
	/// A float from 0 to 1.
	/// </summary>
	public static float Random()
	{
		return UnityEngine.Random.value;
	}

	#endregion

	#region Time

	// The wall clock at the engine's start, but no earlier than the last save's time, as the engine's
	// simulated time may have run ahead of the wall clock; the game's "now" moves on with the engine's clock.
	private static readonly long _startUnixTimeStamp = Math.Max(UnixTimeStamp(DateTime.UtcNow), SaveHelper.Instance.GetLong(SaveKeys.ClientTime)) - (long)Time.realtimeSinceStartup;

	/// <summary>
	/// Seconds since 1970-01-01 UTC: the time at the engine's start plus its time since startup.
	/// </summary>
	public static long NowUnixTimeStamp()
	{
		return _startUnixTimeStamp + (long)Time.realtimeSinceStartup;
	}

	/// <summary>
	/// Seconds since 1970-01-01 UTC; a local or unspecified time is taken as local time.
	/// </summary>
	public static long UnixTimeStamp(DateTime time)
	{
		if (time.Kind != DateTimeKind.Utc)
			time = time.ToUniversalTime();
		return (long)(time - Epoch).TotalSeconds;
	}

	/// <summary>
	/// The UTC time of a unix time stamp in seconds.
	/// </summary>
	public static DateTime UnixTimeStampToDateTime(long timeStamp)
	{
		return Epoch.AddSeconds(timeStamp);
	}

	#endregion

	#region Vector

	/// <summary>
	/// v with its z replaced; z defaults to the effect layer (Page.Z_EFFECT).
	/// </summary>
	public static Vector3 Vec3(this Vector3 v, float z = Page.Z_EFFECT)
	{
		return new Vector3(v.x, v.y, z);
	}

	#endregion

	#region Dictionary / List

	/// <summary>
	/// Adds the pair; an existing key keeps its value unless overwrite is set.
	/// </summary>
	public static void AddToDictionary<K, V>(this Dictionary<K, V> dic, K key, V value, bool overwrite = false)
	{
		if (dic.ContainsKey(key))
		{
			if (overwrite) dic[key] = value;
			return;
		}
		dic.Add(key, value);
	}

	/// <summary>
	/// Makes sure a counter exists for key (0 when new), so `++dic[key]` can follow.
	/// </summary>
	public static void AddToDictionary<K>(Dictionary<K, int> dic, K key)
	{
		if (!dic.ContainsKey(key))
			dic.Add(key, 0);
	}

	public static V GetDictionaryVal<K, V>(Dictionary<K, V> dic, K key, V defaultValue)
	{
		V ret;
		if (dic != null && key != null && dic.TryGetValue(key, out ret))
			return ret;
		return defaultValue;
	}

	/// <summary>
	/// Copies every pair of src into dst, replacing values of the same keys.
	/// </summary>
	public static void CopyDictionary<K, V>(Dictionary<K, V> src, Dictionary<K, V> dst)
	{
		if (src == null) return;
		foreach (var p in src)
			dst[p.Key] = p.Value;
	}

	/// <summary>
	/// dst becomes a copy of src.
	/// </summary>
	public static void CopyList<T>(List<T> src, List<T> dst)
	{
		dst.Clear();
		if (src != null) dst.AddRange(src);
	}

	/// <summary>
	/// Adds to dst each item of src it does not hold yet.
	/// </summary>
	public static void UnionList<T>(List<T> src, List<T> dst)
	{
		if (src == null) return;
		for (int i = 0; i < src.Count; ++i)
		{
			if (!dst.Contains(src[i]))
				dst.Add(src[i]);
		}
	}

	/// <summary>
	/// Reorders the list in place with the given number of random swaps.
	/// </summary>
	public static void Shuffle<T>(List<T> list, int times)
	{
		if (list == null || list.Count < 2) return;
		for (int n = 0; n < times; ++n)
		{
			int a = Random(0, list.Count - 1);
			int b = Random(0, list.Count - 1);
			T tmp = list[a];
			list[a] = list[b];
			list[b] = tmp;
		}
	}

	#endregion

	#region Number / String

	/// <summary>
	/// True when every bit of flag is on in value.
	/// </summary>
	public static bool FlagOn(int value, int flag)
	{
		return (value & flag) == flag;
	}

	public static bool IsClose(float a, float b)
	{
		return Math.Abs(a - b) < 0.001f;
	}

	public static int ParseInt(string s, int defaultValue)
	{
		int ret;
		if (int.TryParse(s, out ret)) return ret;
		return defaultValue;
	}

	/// <summary>
	/// name cut to maxLength characters, with tail appended when it was cut.
	/// </summary>
	public static string GetNameStr(string name, int maxLength, string tail)
	{
		if (string.IsNullOrEmpty(name)) return "";
		if (name.Length <= maxLength) return name;
		return name.Substring(0, maxLength) + tail;
	}

	/// <summary>
	/// Lower-case hex MD5 of the UTF-8 bytes.
	/// </summary>
	public static string Md5(string s)
	{
		using (var md5 = MD5.Create())
		{
			var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? ""));
			var sb = new StringBuilder(hash.Length * 2);
			for (int i = 0; i < hash.Length; ++i)
				sb.Append(hash[i].ToString("x2"));
			return sb.ToString();
		}
	}

	#endregion

	#region Screen

	/// <summary>
	/// A wide screen near 3:4 (tablets) rather than a phone.
	/// </summary>
	public static bool IsRatio34()
	{
		return Screen.height > 0 && (float)Screen.width / Screen.height >= 0.7f;
	}

	/// <summary>
	/// Height over width, e.g. 1.78 for 16:9.
	/// </summary>
	public static float GetScreenRatio()
	{
		return Screen.width > 0 ? (float)Screen.height / Screen.width : 1f;
	}

	/// <summary>
	/// Screen pixels per design pixel across (RootObject.DesignResolution).
	/// </summary>
	public static float GetScaleByWidth()
	{
		return Screen.width / RootObject.DesignResolution.x;
	}

	/// <summary>
	/// Screen pixels per design pixel down.
	/// </summary>
	public static float GetScaleByHeight()
	{
		return Screen.height / RootObject.DesignResolution.y;
	}

	/// <summary>
	/// The scale at which the whole design fits the screen.
	/// </summary>
	public static float GetScale()
	{
		return Mathf.Min(GetScaleByWidth(), GetScaleByHeight());
	}

	#endregion

	#region Misc

	public static Color RGBColor(int r, int g, int b)
	{
		return new Color(r / 255f, g / 255f, b / 255f);
	}

	/// <summary>
	/// Blinks the image through colors, interval seconds each, loops times; it ends on the last
	/// colour.
	/// </summary>
	public static void HighlightColor(Image img, Color[] colors, float interval, int loops)
	{
		if (img == null || colors == null || colors.Length == 0) return;

		img.DOKill();
		var s = DOTween.Sequence();
		s.SetTarget(img);
		for (int i = 0; i < colors.Length; ++i)
			s.Append(img.DOColor(colors[i], interval));
		s.SetLoops(loops);
		s.Play();
	}

	public static bool CanUseInternet()
	{
		return Application.internetReachability != NetworkReachability.NotReachable;
	}

	/// <summary>
	/// Restarts the particle systems under c, so a reused effect does not show old particles.
	/// </summary>
	public static void ResetParticles(Component c)
	{
		if (c == null) return;
		var pss = c.GetComponentsInChildren<ParticleSystem>(true);
		for (int i = 0; i < pss.Length; ++i)
		{
			pss[i].Stop();
			pss[i].Play();
		}
	}

	public static T FindComponent<T>(Transform parent, string path)
	{
		return TransformUtil.FindComponent<T>(parent, path);
	}

	#endregion
}
