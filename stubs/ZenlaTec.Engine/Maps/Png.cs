// Stand-in for the engine's PNG writer used by map previews: 8-bit RGB, one zlib-compressed IDAT chunk.
using System.Buffers.Binary;
using System.IO.Compression;
using System.IO.Hashing;
using System.Text;

namespace ZenlaTec
{
	static partial class PngWriter
	{
		static readonly byte[] Signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };

		/// <summary>Encodes width × height pixels given as R, G, B bytes row by row.</summary>
		public static byte[] Rgb(int width, int height, byte[] pixels)
		{
			var header = new byte[13];
			BinaryPrimitives.WriteInt32BigEndian(header, width);
			BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
			header[8] = 8; // bit depth
			header[9] = 2; // colour type: RGB

			using var data = new MemoryStream();
			using (var zlib = new ZLibStream(data, CompressionLevel.Optimal, true))
			{
				for (var y = 0; y < height; y++)
				{
					zlib.WriteByte(0); // filter: none
					zlib.Write(pixels, y * width * 3, width * 3);
				}
			}

			using var png = new MemoryStream();
			png.Write(Signature);
			WriteChunk(png, "IHDR", header);
			WriteChunk(png, "IDAT", data.ToArray());
			WriteChunk(png, "IEND", Array.Empty<byte>());
			return png.ToArray();
		}

		static void WriteChunk(Stream output, string type, byte[] data)
		{
			var length = new byte[4];
			BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
			output.Write(length);
			var typeAndData = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
			output.Write(typeAndData);
			var crc = new byte[4];
			BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32.HashToUInt32(typeAndData));
			output.Write(crc);
		}
	}
}
