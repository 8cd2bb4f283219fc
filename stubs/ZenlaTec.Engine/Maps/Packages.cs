// Stand-in for the engine's writable packages and zip packages: a folder on disk that the map writer updates,
// and a zip archive such as an .oramap (read only).
using System.IO.Compression;

namespace ZenlaTec.FileSystem
{
	public partial interface IReadWritePackage : IReadOnlyPackage
	{
		void Update(string filename, byte[] contents);
		void Delete(string filename);
	}

	public sealed partial class Folder : IReadWritePackage
	{
		public void Update(string filename, byte[] contents)
		{
			var file = Path.Combine(Name, filename);
			Directory.CreateDirectory(Path.GetDirectoryName(file));
			File.WriteAllBytes(file, contents);
		}

		public void Delete(string filename) => File.Delete(Path.Combine(Name, filename));
	}

	/// <summary>A zip archive (.oramap) read through System.IO.Compression.</summary>
	public sealed partial class ZipPackage : IReadOnlyPackage
	{
		readonly ZipArchive archive;

		public ZipPackage(string filename)
		{
			Name = filename;
			archive = ZipFile.OpenRead(filename);
		}

		public string Name { get; }

		public IEnumerable<string> Contents => archive.Entries.Select(e => e.FullName);

		public Stream GetStream(string filename)
		{
			var entry = archive.GetEntry(filename);
			if (entry == null)
				return null;

			// Copied out, so the stream can seek and be read after the archive moves on.
			var copy = new MemoryStream();
			using (var s = entry.Open())
				s.CopyTo(copy);
			copy.Position = 0;
			return copy;
		}

		public bool Contains(string filename) => archive.GetEntry(filename) != null;

		public void Dispose() => archive.Dispose();
	}

	public partial class FileSystem
	{
		/// <summary>Opens a package on disk: a folder, or a zip file such as an .oramap.</summary>
		public IReadOnlyPackage OpenPackage(string path)
			=> Directory.Exists(path) ? new Folder(path) : new ZipPackage(path);
	}
}
