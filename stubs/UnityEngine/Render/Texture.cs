// Stand-in for UnityEngine.Texture, Texture2D and TextureFormat: pixels kept in memory, nothing drawn.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
	public enum TextureFormat
	{
		Alpha8 = 1,
		RGB24 = 3,
		RGBA32 = 4,
		ARGB32 = 5,
		BGRA32 = 14,
		ASTC_6x6 = 50,
	}

	public class Texture : Object
	{
		internal int _width;
		internal int _height;

		public int width => _width;
		public int height => _height;
	}

	public sealed class Texture2D : Texture
	{
		Color[] _pixels;

		public Texture2D(int width, int height)
			: this(width, height, TextureFormat.RGBA32, true, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
			: this(width, height, textureFormat, mipChain, false)
		{
		}

		/// <summary>
		/// mipChain and linear are ignored, so no mip levels exist, whereas Unity's raw data of a
		/// mipmapped texture also holds every smaller level.
		/// </summary>
		public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
		{
			format = textureFormat;
			SetSize(width, height);
		}

		/// <summary>A blank placeholder texture for art that is not shipped (Resources).</summary>
		internal static Texture2D Placeholder(string name)
		{
			return new Texture2D(Sprite.PlaceholderSize, Sprite.PlaceholderSize) { name = name };
		}

		public TextureFormat format { get; private set; }

		void SetSize(int w, int h)
		{
			_width = Math.Max(0, w);
			_height = Math.Max(0, h);
			_pixels = new Color[_width * _height];
		}

		public Color GetPixel(int x, int y)
		{
			if (_width == 0 || _height == 0) return Color.clear;
			// Always clamps here, whereas Unity clamps or repeats out-of-range coordinates
			// according to the texture's wrap mode.
			x = Mathf.Clamp(x, 0, _width - 1);
			y = Mathf.Clamp(y, 0, _height - 1);
			return _pixels[y * _width + x];
		}

		public void SetPixel(int x, int y, Color color)
		{
			if (x < 0 || y < 0 || x >= _width || y >= _height) return;
			_pixels[y * _width + x] = color;
		}

		/// <summary>
		/// There is nothing to upload here, whereas Unity sends the pixel changes to the GPU.
		/// </summary>
		public void Apply()
		{
		}

		public void Apply(bool updateMipmaps)
		{
		}

		/// <summary>No screen is rendered here: the read area stays as it is (blank).</summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
		}

		/// <summary>
		/// ASTC_6x6 gets 4 RGBA bytes per pixel here, whereas Unity's raw data of a compressed
		/// format holds its compressed blocks.
		/// </summary>
		int BytesPerPixel => format == TextureFormat.RGB24 ? 3 : (format == TextureFormat.Alpha8 ? 1 : 4);

		public byte[] GetRawTextureData()
		{
			int bpp = BytesPerPixel;
			var data = new byte[_pixels.Length * bpp];
			for (int i = 0; i < _pixels.Length; i++) {
				Color32 c = _pixels[i];
				int o = i * bpp;
				switch (format) {
					case TextureFormat.Alpha8:
						data[o] = c.a;
						break;
					case TextureFormat.RGB24:
						data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b;
						break;
					case TextureFormat.ARGB32:
						data[o] = c.a; data[o + 1] = c.r; data[o + 2] = c.g; data[o + 3] = c.b;
						break;
					case TextureFormat.BGRA32:
						data[o] = c.b; data[o + 1] = c.g; data[o + 2] = c.r; data[o + 3] = c.a;
						break;
					default:
						data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b; data[o + 3] = c.a;
						break;
				}
			}
			return data;
		}

		/// <summary>Uncompressed formats are read into pixels; compressed ones (ASTC, ETC...) leave the texture blank.</summary>
		public void LoadRawTextureData(byte[] data)
		{
			if (data == null) throw new ArgumentNullException(nameof(data));
			int bpp;
			switch (format) {
				case TextureFormat.Alpha8: bpp = 1; break;
				case TextureFormat.RGB24: bpp = 3; break;
				case TextureFormat.RGBA32:
				case TextureFormat.ARGB32:
				case TextureFormat.BGRA32: bpp = 4; break;
				default: return;
			}
			// Short data fills only the leading pixels, whereas Unity throws when there is not
			// enough data.
			int n = Math.Min(_pixels.Length, data.Length / bpp);
			for (int i = 0; i < n; i++) {
				int o = i * bpp;
				Color32 c;
				switch (format) {
					case TextureFormat.Alpha8: c = new Color32(255, 255, 255, data[o]); break;
					case TextureFormat.RGB24: c = new Color32(data[o], data[o + 1], data[o + 2], 255); break;
					case TextureFormat.ARGB32: c = new Color32(data[o + 1], data[o + 2], data[o + 3], data[o]); break;
					case TextureFormat.BGRA32: c = new Color32(data[o + 2], data[o + 1], data[o], data[o + 3]); break;
					default: c = new Color32(data[o], data[o + 1], data[o + 2], data[o + 3]); break;
				}
				_pixels[i] = c;
			}
		}

		/// <summary>
		/// Takes the size from a PNG or JPEG header (pixels stay blank: nothing is drawn here).
		/// Data it does not recognise as an image is refused, as Unity refuses it.
		/// </summary>
		public bool LoadImage(byte[] data) => LoadImage(data, false);

		public bool LoadImage(byte[] data, bool markNonReadable)
		{
			if (data == null || !TryReadImageSize(data, out int w, out int h)) return false;
			// The format stays as constructed and markNonReadable is ignored, whereas Unity
			// switches the format to suit the image and drops the CPU copy when asked.
			SetSize(w, h);
			return true;
		}

		static bool TryReadImageSize(byte[] d, out int w, out int h)
		{
			w = h = 0;
			// PNG: signature, then the IHDR chunk with big-endian width and height.
			if (d.Length >= 24 && d[0] == 0x89 && d[1] == (byte)'P' && d[2] == (byte)'N' && d[3] == (byte)'G') {
				w = (d[16] << 24) | (d[17] << 16) | (d[18] << 8) | d[19];
				h = (d[20] << 24) | (d[21] << 16) | (d[22] << 8) | d[23];
				return w > 0 && h > 0 && w <= 16384 && h <= 16384;
			}
			// JPEG: walk the segments to a start-of-frame marker.
			if (d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8) {
				int i = 2;
				while (i + 9 < d.Length) {
					if (d[i] != 0xFF) { i++; continue; }
					byte marker = d[i + 1];
					int len = (d[i + 2] << 8) | d[i + 3];
					if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC) {
						h = (d[i + 5] << 8) | d[i + 6];
						w = (d[i + 7] << 8) | d[i + 8];
						return w > 0 && h > 0;
					}
					i += 2 + len;
				}
			}
			return false;
		}

		/// <summary>A real PNG (8-bit RGBA) of the pixels.</summary>
		public byte[] EncodeToPNG()
		{
			using var ms = new MemoryStream();
			ms.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
			var ihdr = new byte[13];
			WriteBE(ihdr, 0, _width);
			WriteBE(ihdr, 4, _height);
			ihdr[8] = 8;  // bit depth
			// Always RGBA here, even for RGB24, which Unity encodes without alpha.
			ihdr[9] = 6;  // RGBA
			WriteChunk(ms, "IHDR", ihdr);
			using (var raw = new MemoryStream()) {
				using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true)) {
					var row = new byte[1 + _width * 4];
					// PNG rows run top to bottom; Unity's y runs bottom to top.
					for (int y = _height - 1; y >= 0; y--) {
						row[0] = 0;
						for (int x = 0; x < _width; x++) {
							Color32 c = _pixels[y * _width + x];
							int o = 1 + x * 4;
							row[o] = c.r; row[o + 1] = c.g; row[o + 2] = c.b; row[o + 3] = c.a;
						}
						z.Write(row, 0, row.Length);
					}
				}
				WriteChunk(ms, "IDAT", raw.ToArray());
			}
			WriteChunk(ms, "IEND", Array.Empty<byte>());
			return ms.ToArray();
		}

		static void WriteBE(byte[] b, int o, int v)
		{
			b[o] = (byte)(v >> 24);
			b[o + 1] = (byte)(v >> 16);
			b[o + 2] = (byte)(v >> 8);
			b[o + 3] = (byte)v;
		}

		static void WriteChunk(Stream s, string type, byte[] data)
		{
			var head = new byte[8];
			WriteBE(head, 0, data.Length);
			for (int i = 0; i < 4; i++) head[4 + i] = (byte)type[i];
			s.Write(head, 0, 8);
			s.Write(data, 0, data.Length);
			uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
			crc = Crc32(data, 0, data.Length, crc) ^ 0xFFFFFFFFu;
			var tail = new byte[4];
			WriteBE(tail, 0, (int)crc);
			s.Write(tail, 0, 4);
		}

		static uint[] _crcTable;

		static uint Crc32(byte[] b, int offset, int count, uint crc)
		{
			if (_crcTable == null) {
				var t = new uint[256];
				for (uint n = 0; n < 256; n++) {
					uint c = n;
					for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					t[n] = c;
				}
				_crcTable = t;
			}
			for (int i = offset; i < offset + count; i++) crc = _crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
			return crc;
		}
	}
}
