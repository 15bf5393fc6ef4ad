// Stand-in for UnityEngine.Texture, Texture2D, RenderTexture, TextureFormat and Sprite (Unity engine): sizes held, no pixels.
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
		ARGB32 = 5
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
		{
			this.width = width;
			this.height = height;
			this.format = format;
			name = "";
		}

		public TextureFormat format { get; private set; }

		/// <summary>Nothing is rendered, so there are no pixels to read.</summary>
		public void ReadPixels(Rect source, int destX, int destY) { }
		public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) { }
		public void Apply() { }

		/// <summary>A real PNG of the texture's size, every pixel transparent black.</summary>
		public byte[] EncodeToPNG()
		{
			int w = Math.Max(1, width), h = Math.Max(1, height);
			var png = new MemoryStream();
			png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
			var header = new byte[13];
			BigEndian(header, 0, (uint)w);
			BigEndian(header, 4, (uint)h);
			header[8] = 8;   // bit depth
			header[9] = 6;   // RGBA
			Chunk(png, "IHDR", header);
			var raw = new byte[h * (1 + w * 4)];   // each row: filter byte 0, then w zero pixels
			var compressed = new MemoryStream();
			using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
				z.Write(raw, 0, raw.Length);
			Chunk(png, "IDAT", compressed.ToArray());
			Chunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		static void BigEndian(byte[] b, int at, uint v)
		{
			b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
		}

		static void Chunk(Stream s, string type, byte[] data)
		{
			var len = new byte[4];
			BigEndian(len, 0, (uint)data.Length);
			s.Write(len, 0, 4);
			var body = new byte[4 + data.Length];
			for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
			Buffer.BlockCopy(data, 0, body, 4, data.Length);
			s.Write(body, 0, body.Length);
			var crc = new byte[4];
			BigEndian(crc, 0, Crc32.Compute(body));
			s.Write(crc, 0, 4);
		}
	}

	public class RenderTexture : Texture
	{
		public RenderTexture(int width, int height, int depth)
		{
			this.width = width;
			this.height = height;
			this.depth = depth;
			name = "";
		}

		public int depth { get; set; }

		/// <summary>The render target that ReadPixels would read (held only).</summary>
		public static RenderTexture active { get; set; }

		public void Release() { }
	}

	public class Sprite : Object
	{
		public Texture2D texture { get; set; }
		public Rect rect { get; set; }
	}
}
