// Stand-in for the engine's XCC mix-database readers: only the members the RA2 content import (002) calls.
using System.Buffers.Binary;
using System.Text;
using ZenlaTec.FileSystem;

namespace ZenlaTec.Mods.Cnc.FileFormats
{
	/// <summary>
	/// A local mix database: the 32-byte XCC id, then total size, type (0), version and name count as
	/// little-endian int32, then the names, each ended by a NUL.
	/// </summary>
	public static partial class XccLocalDatabase
	{
		public static readonly byte[] Id = [.. "XCC by Olaf van der Spek"u8, 0x1a, 0x04, 0x17, 0x27, 0x10, 0x19, 0x80, 0x00];

		public static IReadOnlyList<string> ReadValidated(Stream stream, long maximumBytes, int maximumNames,
			PackageReadContext? context)
		{
			var length = stream.Length - stream.Position;
			if (length > maximumBytes || length < 48)
				throw new InvalidDataException("The local mix database size is out of bounds.");
			var bytes = new byte[length];
			stream.ReadExactly(bytes);
			var count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(44));
			if (!bytes.AsSpan(0, 32).SequenceEqual(Id) || BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(32)) != length ||
				BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(36)) != 0 || count < 0 || count > maximumNames)
				throw new InvalidDataException("The local mix database header is invalid.");
			var names = new List<string>(count);
			var position = 48;
			for (var i = 0; i < count; i++)
			{
				context?.ThrowIfCancelledOrExpired();
				var end = Array.IndexOf(bytes, (byte)0, position);
				if (end < 0)
					throw new InvalidDataException("A local mix database name is not terminated.");
				names.Add(Encoding.ASCII.GetString(bytes, position, end - position));
				position = end + 1;
			}

			if (position != bytes.Length)
				throw new InvalidDataException("The local mix database has trailing bytes.");
			return names;
		}
	}

	/// <summary>A global mix database: blocks of an int32 count followed by that many name / description pairs, each NUL-ended.</summary>
	public sealed partial class XccGlobalDatabase : IDisposable
	{
		readonly Stream stream;

		public string[] Entries { get; }

		public XccGlobalDatabase(Stream stream)
		{
			this.stream = stream;
			var bytes = new byte[stream.Length - stream.Position];
			stream.ReadExactly(bytes);
			var entries = new List<string>();
			var position = 0;
			string Next()
			{
				var end = Array.IndexOf(bytes, (byte)0, position);
				if (end < 0)
					throw new InvalidDataException("A global mix database string is not terminated.");
				var value = Encoding.ASCII.GetString(bytes, position, end - position);
				position = end + 1;
				return value;
			}

			while (position + 4 <= bytes.Length)
			{
				var count = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(position));
				position += 4;
				for (var i = 0; i < count; i++)
				{
					entries.Add(Next());
					Next();
				}
			}

			Entries = entries.ToArray();
		}

		public void Dispose() => stream.Dispose();
	}
}
