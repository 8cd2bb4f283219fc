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
	}

	public sealed partial class Folder
	{
		/// <summary>A sub-folder as a package; null when there is none.</summary>
		public IReadOnlyPackage? OpenPackage(string filename, FileSystem context) =>
			Directory.Exists(Path.Combine(Name, filename)) ? new Folder(Path.Combine(Name, filename)) : null;
	}
}
