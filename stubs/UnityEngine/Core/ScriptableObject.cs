// Stand-in for UnityEngine.ScriptableObject: a data asset object.
using System;

namespace UnityEngine
{
	/// <summary>
	/// This stub has no CreateInstance, which Unity's ScriptableObject offers.
	/// </summary>
	public class ScriptableObject : Object
	{

	}

	public sealed class TextAsset : Object
	{
		readonly byte[] _bytes;
		readonly string _text;

		public TextAsset() : this("")
		{
		}

		public TextAsset(string text)
		{
			_text = text ?? "";
			_bytes = System.Text.Encoding.UTF8.GetBytes(_text);
		}

		internal TextAsset(byte[] bytes)
		{
			_bytes = bytes;
			_text = System.Text.Encoding.UTF8.GetString(bytes);
			if (_text.Length > 0 && _text[0] == '\uFEFF')
				_text = _text.Substring(1);
		}

		public string text => _text;
		public byte[] bytes => _bytes;

		public override string ToString() => _text;
	}
}
