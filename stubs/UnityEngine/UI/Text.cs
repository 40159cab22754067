// Stand-in for UnityEngine.UI.Text: the string and its font settings.
using System.Text;

namespace UnityEngine.UI
{
	public class Text : MaskableGraphic
	{
		[SerializeField] Font m_Font;
		[SerializeField] protected string m_Text = "";
		[SerializeField] float m_LineSpacing = 1f;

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

		public float lineSpacing
		{
			get => m_LineSpacing;
			set => m_LineSpacing = value;
		}

		/// <summary>
		/// Null here, whereas Unity gives the font's texture.
		/// </summary>
		public override Texture mainTexture => null;

	}
}
