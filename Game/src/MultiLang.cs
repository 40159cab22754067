/*
 * Loads localized texts from the "multilang" resource and resolves text codes in the current
 * language. A single instance survives scene loads; Awake destroys later copies and calls Reload.
 * Reload takes the language from the saved "lang" value, or else from the device language. Setting
 * Current checks the value, persists it and raises ChangedLang, so every Reload also persists the
 * language and raises the event.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using MiniJSONLib;

public class MultiLang : MonoBehaviourEx {
	public const string ReplaceChar = "$$";

	public const string Default = "default";
	public const string German = "german";
	public const string French = "french";
	public const string Italian = "italian";
	public const string Russian = "russian";
	public const string Spanish = "spanish";
	public const string Korean = "korean";
	public const string Japanese = "japanese";
	public const string Chinese = "chinese";

	private static MultiLang _instance;
	public static MultiLang Instance { get { return _instance; } }

	static string _current;
	static IDictionary _texts = null;

	void Awake() {
		if (_instance == null) {
			_instance = this;
			DontDestroyOnLoad(gameObject);
		} else if (_instance != this) {
			Destroy(gameObject);
			return;
		}
		Init();
	}

	/// <summary>
	/// Returns Default until a language has been set.
	/// </summary>
	public static string Current {
		get {
			if (_current == null) {
				return Default;
			} else {
				return _current;
			}
		}
		set {
			// Empty or unsupported values fall back to Default rather than being rejected.
			if (!string.IsNullOrEmpty(value) && MultiLangHelper.IsSupportLang(value)) {
				_current = value;
			} else {
				_current = Default;
			}
			SaveHelper.Instance.Put("lang", _current, true);
			EventManager.TriggerEvent(EventName.ChangedLang, null);
		}
	}

	private void Init() {
		Reload();
	}

	public static void Reload() {
		string lang = SaveHelper.Instance.GetString("lang");
		if (string.IsNullOrEmpty(lang)) {
			if (Application.systemLanguage == SystemLanguage.ChineseSimplified ||
				Application.systemLanguage == SystemLanguage.Chinese) {
				Current = MultiLang.Chinese;
			}
			else if (Application.systemLanguage == SystemLanguage.Russian) {
				Current = MultiLang.Russian;
			}
			else if (Application.systemLanguage == SystemLanguage.Japanese) {
				Current = MultiLang.Japanese;
			}
			else if (Application.systemLanguage == SystemLanguage.Korean) {
				Current = MultiLang.Korean;
			}
			else {
				Current = MultiLang.Default;
			}
		} else {
			Current = lang;
		}
		// The text table maps each code to a dictionary keyed by language name.
		_texts = Json.Deserialize(UnityEngine.Resources.Load<TextAsset>("multilang").text) as IDictionary;
		Debug.Log("Load Multilang " + Current + ", " + Application.systemLanguage);
	}

	public static string Get(string code, string lang = null) {
		if (string.IsNullOrEmpty(lang)) {
			lang = _current;
		}
		IDictionary codeDict = JsonUtil.Get<IDictionary>(_texts, code);
		if (codeDict == null) {
			Debug.LogWarning("not found text code: " + code);
			return string.Empty;
		}
		// A code with no entry for the language falls back to its Default text; Exists does not
		// fall back and reports only the exact language.
		if (codeDict.Contains(lang)) {
			return JsonUtil.GetString(codeDict, lang);
		} else {
			return JsonUtil.GetString(codeDict, Default);
		}
	}

	public static bool Exists(string code, string lang = null) {
		if (string.IsNullOrEmpty(lang)) {
			lang = _current;
		}
		IDictionary codeDict = JsonUtil.Get<IDictionary>(_texts, code);
		if (codeDict == null) {
			return false;
		}

		return codeDict.Contains(lang);
	}

	public static bool Is(SystemLanguage lang) {
		// Compares the lowercased enum name, so SystemLanguage.Korean matches when Current is
		// "korean".
		return lang.ToString().ToLower() == Current;
	}

}
