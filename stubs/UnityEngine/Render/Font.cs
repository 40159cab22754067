// Stand-in for UnityEngine.Font: a named font asset with no glyphs.
namespace UnityEngine
{
	public sealed class Font : Object
	{
		public Font()
		{
		}

		public Font(string name)
		{
			this.name = name;
		}

		internal static Font Placeholder(string name) => new Font(name);

	}
}
