using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using MiniJSONLib;

/// <summary>
/// The game's own ".cats" image container: the 4 bytes "CATS", the length of a JSON header as a
/// little-endian int, the header (MiniJSON; "width", "height", "ext" of the payload) and then the
/// payload (raw texture data or PNG).
/// </summary>
public static class Cats
{
	static readonly byte[] Magic = { (byte)'C', (byte)'A', (byte)'T', (byte)'S' };

	public class CatsData
	{
		public IDictionary extra;
		// null when the bytes are no valid container
		public byte[] data;
	}

	public static byte[] WriteCats(byte[] data, IDictionary extra)
	{
		var header = Encoding.UTF8.GetBytes(Json.Serialize(extra ?? new Dictionary<string, object>()));
		if (data == null) data = new byte[0];

		var ret = new byte[Magic.Length + 4 + header.Length + data.Length];
		Array.Copy(Magic, 0, ret, 0, Magic.Length);
		int pos = Magic.Length;
		ret[pos++] = (byte)header.Length;
		ret[pos++] = (byte)(header.Length >> 8);
		ret[pos++] = (byte)(header.Length >> 16);
		ret[pos++] = (byte)(header.Length >> 24);
		Array.Copy(header, 0, ret, pos, header.Length);
		pos += header.Length;
		Array.Copy(data, 0, ret, pos, data.Length);
		return ret;
	}

	/// <summary>
	/// Never returns null: a bad container gives an empty extra and null data.
	/// </summary>
	public static CatsData ReadCats(byte[] bytes)
	{
		var ret = new CatsData() { extra = new Dictionary<string, object>(), data = null };
		if (bytes == null || bytes.Length < Magic.Length + 4) return ret;

		for (int i = 0; i < Magic.Length; ++i)
		{
			if (bytes[i] != Magic[i]) return ret;
		}

		int pos = Magic.Length;
		int len = bytes[pos] | (bytes[pos + 1] << 8) | (bytes[pos + 2] << 16) | (bytes[pos + 3] << 24);
		pos += 4;
		if (len < 0 || len > bytes.Length - pos) return ret;

		IDictionary extra = null;
		try
		{
			extra = Json.Deserialize(Encoding.UTF8.GetString(bytes, pos, len)) as IDictionary;
		}
		catch (Exception)
		{
			extra = null;
		}
		if (extra == null) return ret;
		pos += len;

		var data = new byte[bytes.Length - pos];
		Array.Copy(bytes, pos, data, 0, data.Length);

		ret.extra = extra;
		ret.data = data;
		return ret;
	}
}
