// Stands in for the game server's episode backgrounds (GET /episode/bg_<n>.7z): a .7z archive holding one
// file bg_<n>.cats, the game's own image container ("CATS", the JSON header's length as a little-endian int,
// the header with width, height and ext, then the picture) with a blank placeholder picture as raw RGB.
// The archive is written here in 7-Zip's format with the Copy method (what `7z a -mx0` writes), since the
// SharpCompress package reads .7z but does not write it.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

public static class EpisodeBackground
{
	public const int Width = 72, Height = 128;

	/// <summary>Answers a GET with the archive for its path, or 404.</summary>
	public static void Answer(HttpListenerContext ctx)
	{
		try
		{
			byte[] bytes = Get(ctx.Request.Url.AbsolutePath.Trim('/'));
			ctx.Response.StatusCode = bytes == null ? 404 : 200;
			ctx.Response.ContentType = "application/x-7z-compressed";
			bytes = bytes ?? new byte[0];
			ctx.Response.ContentLength64 = bytes.Length;
			ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
			ctx.Response.Close();
		}
		catch (Exception)
		{
			// the client went away
		}
	}

	/// <summary>The archive for a path "episode/bg_<n>.7z", or null for any other path.</summary>
	public static byte[] Get(string path)
	{
		Match m = Regex.Match(path, @"^episode/bg_(\d+)\.7z$");
		if (!m.Success)
			return null;
		byte[] header = Encoding.UTF8.GetBytes("{\"width\":" + Width + ",\"height\":" + Height + ",\"ext\":\".rgb\"}");
		var cats = new MemoryStream();
		cats.Write(Encoding.ASCII.GetBytes("CATS"));
		cats.Write(BitConverter.GetBytes(header.Length));
		cats.Write(header);
		cats.Write(new byte[Width * Height * 3]);
		return SevenZip("bg_" + m.Groups[1].Value + ".cats", cats.ToArray());
	}

	/// <summary>A .7z archive of one file, stored with the Copy method (7zFormat.txt of the 7-Zip sources).</summary>
	static byte[] SevenZip(string name, byte[] data)
	{
		var h = new MemoryStream();
		h.WriteByte(0x01);                   // Header
		h.WriteByte(0x04);                   // MainStreamsInfo
		h.WriteByte(0x06);                   // PackInfo: from offset 0, one packed stream of the file's size
		Number(h, 0);
		Number(h, 1);
		h.WriteByte(0x09);
		Number(h, (ulong)data.Length);
		h.WriteByte(0x00);
		h.WriteByte(0x07);                   // UnPackInfo: one folder of one coder, Copy (id 00)
		h.WriteByte(0x0B);
		Number(h, 1);
		h.WriteByte(0x00);
		Number(h, 1);
		h.WriteByte(0x01);
		h.WriteByte(0x00);
		h.WriteByte(0x0C);                   // its unpacked size
		Number(h, (ulong)data.Length);
		h.WriteByte(0x00);
		h.WriteByte(0x08);                   // SubStreamsInfo: the file is the folder's one stream, with its CRC
		h.WriteByte(0x0A);
		h.WriteByte(0x01);
		h.Write(BitConverter.GetBytes(Crc32(data)));
		h.WriteByte(0x00);
		h.WriteByte(0x00);
		h.WriteByte(0x05);                   // FilesInfo: one file and its name
		Number(h, 1);
		byte[] utf16 = Encoding.Unicode.GetBytes(name + "\0");
		h.WriteByte(0x11);
		Number(h, (ulong)utf16.Length + 1);
		h.WriteByte(0x00);
		h.Write(utf16);
		h.WriteByte(0x00);
		h.WriteByte(0x00);
		byte[] header = h.ToArray();

		var start = new MemoryStream();      // the next header follows the packed data
		start.Write(BitConverter.GetBytes((ulong)data.Length));
		start.Write(BitConverter.GetBytes((ulong)header.Length));
		start.Write(BitConverter.GetBytes(Crc32(header)));

		var ret = new MemoryStream();
		ret.Write(new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C, 0, 4 });
		ret.Write(BitConverter.GetBytes(Crc32(start.ToArray())));
		ret.Write(start.ToArray());
		ret.Write(data);
		ret.Write(header);
		return ret.ToArray();
	}

	// 7z's variable-length number: the leading one bits of the first byte count the bytes that follow.
	static void Number(Stream s, ulong value)
	{
		byte first = 0, mask = 0x80;
		int i;
		for (i = 0; i < 8; i++)
		{
			if (value < (1UL << (7 * (i + 1))))
			{
				first |= (byte)(value >> (8 * i));
				break;
			}
			first |= mask;
			mask >>= 1;
		}
		s.WriteByte(first);
		for (; i > 0; i--)
		{
			s.WriteByte((byte)value);
			value >>= 8;
		}
	}

	static uint Crc32(byte[] bytes)
	{
		uint crc = 0xFFFFFFFF;
		foreach (byte b in bytes)
		{
			crc ^= b;
			for (int k = 0; k < 8; k++)
				crc = (crc >> 1) ^ (0xEDB88320 & (0 - (crc & 1)));
		}
		return ~crc;
	}
}
