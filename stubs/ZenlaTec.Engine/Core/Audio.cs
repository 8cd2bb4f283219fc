// Stand-in for the engine's sound loading: the loader contract and a reader for PCM WAV files.
using System.Text;

namespace ZenlaTec
{
	public partial interface ISoundFormat : IDisposable
	{
		int Channels { get; }
		int SampleBits { get; }
		int SampleRate { get; }
		float LengthInSeconds { get; }
		Stream GetPCMInputStream();
	}

	public partial interface ISoundLoader
	{
		bool TryParseSound(Stream stream, out ISoundFormat sound);
	}
}

namespace ZenlaTec.Mods.Common.AudioLoaders
{
	/// <summary>Reads uncompressed PCM RIFF/WAVE files: the "fmt " chunk and the "data" chunk.</summary>
	public partial class WavLoader : ISoundLoader
	{
		public bool TryParseSound(Stream stream, out ISoundFormat sound)
		{
			sound = null;
			try
			{
				var reader = new BinaryReader(stream, Encoding.ASCII, true);
				if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF")
					return false;
				reader.ReadInt32();
				if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE")
					return false;
				int format = 0, channels = 0, rate = 0, bits = 0;
				while (stream.Position + 8 <= stream.Length)
				{
					var id = Encoding.ASCII.GetString(reader.ReadBytes(4));
					var size = reader.ReadInt32();
					if (id == "fmt ")
					{
						format = reader.ReadInt16();
						channels = reader.ReadInt16();
						rate = reader.ReadInt32();
						reader.ReadInt32();
						reader.ReadInt16();
						bits = reader.ReadInt16();
						stream.Position += size - 16;
					}
					else if (id == "data")
					{
						if (format != 1 || channels < 1 || rate < 1 || bits is not (8 or 16) || size < 0 || stream.Position + size > stream.Length)
							return false;
						sound = new WavFormat(reader.ReadBytes(size), channels, bits, rate);
						return true;
					}
					else
						stream.Position += size + (size & 1);
				}
			}
			catch (EndOfStreamException) { }

			return false;
		}
	}

	public sealed partial class WavFormat : ISoundFormat
	{
		readonly byte[] data;
		public int Channels { get; }
		public int SampleBits { get; }
		public int SampleRate { get; }
		public float LengthInSeconds => (float)data.Length / (SampleRate * Channels * SampleBits / 8);

		public WavFormat(byte[] data, int channels, int sampleBits, int sampleRate)
		{
			this.data = data;
			Channels = channels;
			SampleBits = sampleBits;
			SampleRate = sampleRate;
		}

		public Stream GetPCMInputStream() => new MemoryStream(data, false);
		public void Dispose() { }
	}
}
