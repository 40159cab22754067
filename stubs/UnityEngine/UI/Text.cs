// Stand-in for UnityEngine.UI.Text: the string and its font settings; preferred size estimated from length and font size.
using System.Text;

namespace UnityEngine.UI
{
	public class Text : MaskableGraphic
	{
		[SerializeField] Font m_Font;
		[SerializeField] protected string m_Text = "";
		[SerializeField] int m_FontSize = 14;
		[SerializeField] FontStyle m_FontStyle = FontStyle.Normal;
		[SerializeField] float m_LineSpacing = 1f;
		[SerializeField] bool m_RichText = true;
		[SerializeField] TextAnchor m_Alignment = TextAnchor.UpperLeft;
		[SerializeField] bool m_AlignByGeometry;
		[SerializeField] bool m_BestFit;
		[SerializeField] int m_MinSize = 10;
		[SerializeField] int m_MaxSize = 40;
		[SerializeField] HorizontalWrapMode m_HorizontalOverflow = HorizontalWrapMode.Wrap;
		[SerializeField] VerticalWrapMode m_VerticalOverflow = VerticalWrapMode.Truncate;

		public virtual string text
		{
			get => m_Text;
			set => m_Text = value ?? "";
		}

		public Font font
		{
			get => m_Font;
			set => m_Font = value;
		}

		public int fontSize
		{
			get => m_FontSize;
			set => m_FontSize = value;
		}

		public FontStyle fontStyle
		{
			get => m_FontStyle;
			set => m_FontStyle = value;
		}

		public float lineSpacing
		{
			get => m_LineSpacing;
			set => m_LineSpacing = value;
		}

		public bool supportRichText
		{
			get => m_RichText;
			set => m_RichText = value;
		}

		public TextAnchor alignment
		{
			get => m_Alignment;
			set => m_Alignment = value;
		}

		public bool alignByGeometry
		{
			get => m_AlignByGeometry;
			set => m_AlignByGeometry = value;
		}

		public bool resizeTextForBestFit
		{
			get => m_BestFit;
			set => m_BestFit = value;
		}

		public int resizeTextMinSize
		{
			get => m_MinSize;
			set => m_MinSize = value;
		}

		public int resizeTextMaxSize
		{
			get => m_MaxSize;
			set => m_MaxSize = value;
		}

		public HorizontalWrapMode horizontalOverflow
		{
			get => m_HorizontalOverflow;
			set => m_HorizontalOverflow = value;
		}

		public VerticalWrapMode verticalOverflow
		{
			get => m_VerticalOverflow;
			set => m_VerticalOverflow = value;
		}

		public override Texture mainTexture => null;

		public float pixelsPerUnit => CanvasReferencePixelsPerUnit / 100f;

		/// <summary>Estimate: the longest line at half an em a character (no glyphs here).</summary>
		public virtual float preferredWidth
		{
			get
			{
				int longest = 0;
				foreach (string line in VisibleText().Split('\n'))
					if (line.Length > longest) longest = line.Length;
				return longest * m_FontSize * 0.5f;
			}
		}

		/// <summary>Estimate: one line per newline at the font size times the line spacing.</summary>
		public virtual float preferredHeight
		{
			get
			{
				if (string.IsNullOrEmpty(m_Text)) return 0f;
				int lines = VisibleText().Split('\n').Length;
				return lines * m_FontSize * m_LineSpacing;
			}
		}

		// The text without rich-text tags when they are on.
		string VisibleText()
		{
			string s = m_Text ?? "";
			if (!m_RichText || s.IndexOf('<') < 0) return s;
			var sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++) {
				if (s[i] == '<') {
					int end = s.IndexOf('>', i + 1);
					if (end > i && IsTag(s.Substring(i + 1, end - i - 1))) {
						i = end;
						continue;
					}
				}
				sb.Append(s[i]);
			}
			return sb.ToString();
		}

		static bool IsTag(string inner)
		{
			string t = inner.TrimStart('/');
			return t == "b" || t == "i" || t.StartsWith("size") || t.StartsWith("color") || t.StartsWith("material") || t.StartsWith("quad");
		}
	}
}
