// Stand-in for the engine's audio bag package: an audio.idx index ("GABA", version 2) over the sounds
// stored in the audio.bag beside it, each sound readable by its name.
using System.Buffers.Binary;
using System.Text;
using ZenlaTec.FileSystem;

namespace ZenlaTec.Mods.Cnc.FileSystem
{
	public sealed partial class AudioBagLoader : IPackageLoader
	{
		/// <summary>Takes an .idx whose .bag the file system already holds.</summary>
		public bool TryParsePackage(Stream s, string filename, ZenlaTec.FileSystem.FileSystem context, out IReadOnlyPackage? package)
		{
			package = null;
			if (!filename.EndsWith(".idx", StringComparison.OrdinalIgnoreCase) || !context.TryOpen(filename[..^4] + ".bag", out var bag))
				return false;
			package = new AudioBagFile(filename, s, bag);
			return true;
		}

		sealed class AudioBagFile : IReadOnlyPackage
		{
			const int EntrySize = 36;
			readonly Stream bag;
			readonly Dictionary<string, (long Offset, int Length)> sounds = new(StringComparer.OrdinalIgnoreCase);

			public AudioBagFile(string name, Stream index, Stream bag)
			{
				Name = name;
				this.bag = bag;
				var header = new byte[12];
				index.ReadExactly(header);
				if (!header.AsSpan(0, 4).SequenceEqual("GABA"u8) || BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4)) != 2)
					throw new InvalidDataException($"{name} is not an audio bag index.");
				var entry = new byte[EntrySize];
				for (var i = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(8)); i > 0; i--)
				{
					index.ReadExactly(entry);
					var nameLength = entry.AsSpan(0, 16).IndexOf((byte)0) is var nul and >= 0 ? nul : 16;
					sounds[Encoding.ASCII.GetString(entry, 0, nameLength)] = (BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(16)),
						(int)BinaryPrimitives.ReadUInt32LittleEndian(entry.AsSpan(20)));
				}

				index.Dispose();
			}

			public string Name { get; }
			public IEnumerable<string> Contents => sounds.Keys;
			public bool Contains(string filename) => sounds.ContainsKey(filename);

			public Stream? GetStream(string filename)
			{
				if (!sounds.TryGetValue(filename, out var sound))
					return null;
				var data = new byte[sound.Length];
				lock (bag)
				{
					bag.Position = sound.Offset;
					bag.ReadExactly(data);
				}

				return new MemoryStream(data, false);
			}

			public IReadOnlyPackage? OpenPackage(string filename, ZenlaTec.FileSystem.FileSystem context) => null;
			public void Dispose() => bag.Dispose();
		}
	}
}
