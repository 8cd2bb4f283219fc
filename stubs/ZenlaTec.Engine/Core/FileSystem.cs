// Stand-in for the engine's virtual file system: folders mounted as packages, opened by "name|path" or searched in mount order.
namespace ZenlaTec.FileSystem
{
	/// <summary>A folder on disk as a package.</summary>
	public sealed partial class Folder : IReadOnlyPackage
	{
		public string Name { get; }
		public Folder(string path) { Name = path; }

		public IEnumerable<string> Contents => Directory.Exists(Name)
			? Directory.EnumerateFileSystemEntries(Name).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal)
			: Enumerable.Empty<string>();

		public Stream GetStream(string filename)
		{
			var path = Path.Combine(Name, filename);
			return File.Exists(path) ? File.OpenRead(path) : null;
		}

		public bool Contains(string filename) => File.Exists(Path.Combine(Name, filename));
		public void Dispose() { }
	}

	public partial class FileSystem
	{
		readonly List<IReadOnlyPackage> mounted = new();
		readonly Dictionary<string, IReadOnlyPackage> explicitNames = new();

		public void Mount(IReadOnlyPackage package, string explicitName = null)
		{
			mounted.Add(package);
			if (explicitName != null)
				explicitNames[explicitName] = package;
		}

		/// <summary>Resolves a package path: "$mod" is a mod folder given in <paramref name="modFolders"/>, "name|sub" a sub-folder of a named package.</summary>
		public IReadOnlyPackage OpenPackage(string path, IReadOnlyDictionary<string, string> modFolders)
		{
			if (path.StartsWith('$'))
				return modFolders.TryGetValue(path[1..], out var folder) ? new Folder(folder)
					: throw new DirectoryNotFoundException("Unknown mod package " + path);
			var split = path.IndexOf('|');
			if (split >= 0 && explicitNames.TryGetValue(path[..split], out var parent) && parent is Folder f)
				return new Folder(Path.Combine(f.Name, path[(split + 1)..]));
			return new Folder(path);
		}

		public bool TryOpen(string filename, out Stream s)
		{
			s = null;
			var split = filename.IndexOf('|');
			if (split >= 0)
			{
				if (explicitNames.TryGetValue(filename[..split], out var package))
					s = package.GetStream(filename[(split + 1)..]);
				return s != null;
			}

			// Without a package name the last mounted package that holds the file wins.
			for (var i = mounted.Count - 1; i >= 0 && s == null; i--)
				s = mounted[i].GetStream(filename);
			return s != null;
		}

		public Stream Open(string filename) => TryOpen(filename, out var s) ? s : throw new FileNotFoundException("File not found: " + filename, filename);

		public bool Exists(string filename)
		{
			if (!TryOpen(filename, out var s))
				return false;
			s.Dispose();
			return true;
		}
	}
}
