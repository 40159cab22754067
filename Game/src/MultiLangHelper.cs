/*
 * Puts localized text and a language-specific font on the sibling Text component. A static table,
 * built lazily, maps language names to font paths, and fonts load on first use. The component
 * listens for the ChangedLang event between its start and its disable, and re-registers on enable.
 * A refresh looks up Code, then either picks the first font whose character set covers the whole
 * string, or uses the current language's font and line spacing.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using System;

public class MultiLangHelper : MonoBehaviourEx {
    /// <summary>
    /// Font settings for one language; the font is loaded from fontPath on first access and cached.
    /// </summary>
    public class FontInfo
    {
        Font _font;
        public float outlineDistance;
        public int extraFontSize;
        public string fontPath;
        public Font font
        {
            get
            {
                if (_font == null)
                    _font = Common.Instance.LoadResource<Font>(fontPath);
                return _font;
            }
        }
    }

    /// <summary>
    /// Localization key. When empty, the Text keeps its own content and language-change events
    /// cause no refresh.
    /// </summary>
    public string Code = string.Empty;
    public Vector2 OutlineDistance;
    public bool AutoFontChange;
    public bool StaticOutline = true;

    [Serializable]
    public struct LineSpacingUnit
    {
        public string lang;
        public float lineSpacing;
    }

    public LineSpacingUnit[] LineSpacing;
    /// <summary>
    /// Shared by every instance and built by Reload on the first use of Fonts.
    /// </summary>
    static Dictionary<string, FontInfo> _fonts;
    protected Text _text;
    public virtual Text Text
    {
        get
        {
            if (_text == null)
            {
                _text = GetComponent<Text>();
                return _text;
            }
            return _text;
        }
    }

	public static bool IsSupportLang(string lang)
    {
        return Fonts.ContainsKey(lang);
    }

    /// <summary>
    /// Dictionary.Add throws on a duplicate language, so this runs only right after Reload creates
    /// a new table.
    /// </summary>
    static void AddFontInfo(string lang, string path, float outlineDistance, int extraFontSize)
    {
        var info = new FontInfo();
        info.outlineDistance = outlineDistance;
        info.extraFontSize = extraFontSize;
        info.fontPath = path;
        _fonts.Add(lang, info);
    }

    /// <summary>
    /// Replaces the whole table, so fonts loaded earlier are dropped and load again on access.
    /// Languages that share "fonts/europe" each hold their own FontInfo and load it separately.
    /// </summary>
    public static void Reload()
    {
        _fonts = new Dictionary<string, FontInfo>();
        AddFontInfo("default", "fonts/Multicolore", 0, 0);
        AddFontInfo("german", "fonts/europe", 0, 0);
        AddFontInfo("french", "fonts/europe", 0, 0);
        AddFontInfo("italian", "fonts/europe", 0, 0);
        AddFontInfo("russian", "fonts/russian", 0, 0);
        AddFontInfo("spanish", "fonts/europe", 0, 0);
        AddFontInfo("japanese", "fonts/japanese", 3, -2);
        AddFontInfo("chinese", "fonts/chinese", 3, -2);
        AddFontInfo("korean", "fonts/korean", 1.25f, -2);
    }

    /// <summary>
    /// True for every language not in the five listed, including names that have no table entry.
    /// </summary>
    public bool IsEuropeFont(string lang)
    {
        return (lang == "default" || lang == "chinese" || lang == "japanese" || lang == "korean" || lang == "russian") == false;
    }

    public static Dictionary<string, FontInfo> Fonts
    {
        get
        {
            if (_fonts != null)
                return _fonts;
            Reload();
            return _fonts;
        }
    }

    protected override void Started()
    {
        base.Started();
        Refresh();
        EventManager.AddListener(EventName.ChangedLang, OnChangedLang, this);
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // Re-registers after a disable, but only once the component has started and only if no
        // listener exists, so no duplicate listener is added. Before start, Started adds it.
        if (IsStarted && EventManager.IsExistsListener(EventName.ChangedLang, this) == false)
            EventManager.AddListener(EventName.ChangedLang, OnChangedLang, this);
        if (IsStarted)
            Refresh();
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        if (EventManager.IsExistsListener(EventName.ChangedLang, this))
            EventManager.RemoveListener(EventName.ChangedLang, OnChangedLang, this);
    }

    void OnChangedLang(object p)
    {
        if (string.IsNullOrEmpty(Code))
            return;
        Refresh();
    }

    public void Refresh()
    {
        OnStarted(() =>
        {
            this.RefreshText();
        });
    }

    void RefreshText()
    {
        var outline = GetComponent<BetterOutline>();
        var lang = MultiLang.Current;

        if(!string.IsNullOrEmpty(Code))
            Text.text = MultiLang.Get(Code);

        // Unknown languages fall back to the "default" entry, which Reload always adds.
        if (IsSupportLang(lang) ==  false)
            lang = "default";

        var info = Fonts[lang];

        var str = Text.text;
        // Tries fonts in the table's enumeration order and picks the first whose character map
        // holds every character. If none does, Unity's built-in Arial is used. _fonts is already
        // built because Fonts was read just above.
        if (AutoFontChange && str.Length > 0)
        {
            bool find = true;
            foreach (var font in _fonts)
            {
                find = true;

                var charList = Common.CharMap[font.Value.fontPath];
                for (var ii = 0; ii < str.Length; ii++)
                {
                    var check = charList.Contains(str[ii]);
                    if (check == false)
                    {
                        find = false;
                        break;
                    }
                }
                if (find == true)
                {
                    Text.font = font.Value.font;
                    break;
                }
            }
            if (find == false)
                Text.font = Resources.GetBuiltinResource<Font>("Arial.ttf");
        }
        else
        {
            Text.font = info.font;

            bool isCustom = false;
            // The first LineSpacing entry for the language wins; otherwise the spacing is 0.9 for
            // a European font and 1 for the others.
            if (LineSpacing != null)
            {
                for (int i = 0; i < LineSpacing.Length; i++)
                {
                    if (LineSpacing[i].lang == lang)
                    {
                        Text.lineSpacing = LineSpacing[i].lineSpacing;
                        isCustom = true;
                        break;
                    }
                }
            }

            if (isCustom == false)
            {
                if (IsEuropeFont(lang))
                {
                    Text.lineSpacing = 0.9f;
                }
                else
                {
                    Text.lineSpacing = 1f;
                }
            }
        }


        if(outline != null)
        {
        }
    }

    /// <summary>
    /// Sets the raw text, then refreshes; a non-empty Code replaces that text with the localized
    /// string.
    /// </summary>
    public void SetText(string text)
    {
        OnStarted(() =>
        {
            this.Text.text = text;
            this.Refresh();
        });
    }
}
