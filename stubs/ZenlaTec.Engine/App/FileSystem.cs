// Stand-in for the engine's file system: the parts that join the mod loading (ModData) with the package
// readers (MIX) for the iOS app's mount of imported content.
namespace ZenlaTec.FileSystem
{
	public partial class FileSystem
	{
		/// <summary>A mod's own file system: no manifests of other mods, no package loaders of its own.</summary>
		public FileSystem() : this("default", new Dictionary<string, Manifest>())
		{
		}

		/// <summary>The packages in mount order.</summary>
		public IEnumerable<IReadOnlyPackage> MountedPackages => mounted;
	}

	public sealed partial class Folder
	{
		/// <summary>A sub-folder as a package; null when there is none.</summary>
		public IReadOnlyPackage? OpenPackage(string filename, FileSystem context) =>
			Directory.Exists(Path.Combine(Name, filename)) ? new Folder(Path.Combine(Name, filename)) : null;
	}

	public sealed partial class ZipPackage
	{
		/// <summary>A zip holds no nested packages here.</summary>
		public IReadOnlyPackage? OpenPackage(string filename, FileSystem context) => null;
	}
}
