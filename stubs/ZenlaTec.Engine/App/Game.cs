// Stand-in for the engine's start: Game.InitializeAndRun reads the Key=Value launch arguments, finds the
// mod's mod.yaml on Engine.ModSearchPaths, creates the file-system loader the manifest names through
// ObjectCreator, mounts, and prints what it started and mounted.
using ZenlaTec.FileSystem;

namespace ZenlaTec
{
	public static partial class Game
	{
		/// <summary>A host's own platform (the iOS app hands in IosPlatform).</summary>
		public static Func<PlatformType, IPlatform>? PlatformFactoryOverride { get; set; }
		public static IPlatform? HostPlatform { get; private set; }

		public static void InitializeAndRun(string[] args)
		{
			// A later Key=Value wins over an earlier one; an argument without '=' is ignored.
			var arguments = args.Select(a => a.Split('=', 2)).Where(p => p.Length == 2)
				.GroupBy(p => p[0].Trim()).ToDictionary(g => g.Key, g => g.Last()[1].Trim());
			string? Arg(string key) => arguments.TryGetValue(key, out var value) && value.Length > 0 ? value : null;

			Platform.SupportDir = Arg("Engine.SupportDir") ?? Platform.SupportDir;
			HostPlatform = PlatformFactoryOverride?.Invoke(Platform.CurrentPlatform);
			var modId = Arg("Game.Mod") ?? throw new ArgumentException("No mod given: Game.Mod=<id> is required.");
			var searchPaths = (Arg("Engine.ModSearchPaths") ?? "mods").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
			var manifest = Manifest.Find(modId, searchPaths);
			Console.WriteLine($"[engine] starting mod '{modId}' from {manifest.ModFolder} on {Platform.CurrentPlatform}" +
				$" ({HostPlatform?.GetType().Name ?? "default platform"}), support folder {Platform.SupportDir}");
			Console.WriteLine($"[engine] object registry {ObjectCreator.AotRegistryIdentity ?? "none"}, display {Arg("Graphics.FullscreenSize") ?? "default"} at UI scale {Arg("Graphics.UIScale") ?? "1"}," +
				$" system language {Arg("Engine.SystemLanguage") ?? "unknown"}");

			foreach (var launch in arguments.Where(a => a.Key.StartsWith("Launch.", StringComparison.Ordinal)))
				Console.WriteLine($"[engine] launch option {launch.Key}={launch.Value}");

			ModData = new ModData(manifest);
			MountContent(ModData);
			foreach (var package in ModData.DefaultFileSystem.MountedPackages)
				Console.WriteLine($"[engine] mounted {package.Name} ({package.Contents.Count()} entries)");
			Console.WriteLine($"[engine] {Support.RuntimeResourceSampler.Sample()}");
		}

		/// <summary>
		/// The manifest's FileSystem loader (e.g. "FileSystem: ContentInstallerFileSystem") mounts its packages,
		/// reading them with the PackageFormats loaders (e.g. "PackageFormats: Mix, AudioBag").
		/// </summary>
		static void MountContent(ModData modData)
		{
			if (!modData.Manifest.Yaml.TryGetValue("FileSystem", out var fileSystem) || string.IsNullOrEmpty(fileSystem.Value))
				return;
			var formats = modData.Manifest.Yaml.TryGetValue("PackageFormats", out var f) && !string.IsNullOrEmpty(f.Value)
				? f.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : [];
			var packageLoaders = formats.Select(format => ObjectCreator.CreateLoader(format) as IPackageLoader
				?? throw new InvalidDataException($"Package format '{format}' has no package loader.")).ToArray();
			var loader = ObjectCreator.CreateLoader(fileSystem.Value) as IFileSystemLoader
				?? throw new InvalidDataException($"'{fileSystem.Value}' is not a file-system loader.");
			Console.WriteLine($"[engine] file system {fileSystem.Value} ({loader.GetType().Name}), package formats {string.Join(", ", formats)}");
			loader.Mount(modData.DefaultFileSystem, packageLoaders);
		}
	}

	public partial class ObjectCreator
	{
		/// <summary>A host's factory for loaders by format name ("Mix", "AudioBag", …); null means it has none.</summary>
		public static Func<string, object?>? LoaderFactoryOverride { get; set; }
		public static string? AotRegistryIdentity { get; private set; }

		public static object CreateLoader(string format) =>
			LoaderFactoryOverride?.Invoke(format) ?? throw new InvalidDataException($"No loader is registered for format '{format}'.");

		/// <summary>The host's generated object registry that names resolve through.</summary>
		public static void RegisterAotRegistry(string identity) => AotRegistryIdentity = identity;
	}
}

namespace ZenlaTec.FileSystem
{
	/// <summary>Mounts a mod's packages into its file system, parsing them with the given package loaders.</summary>
	public partial interface IFileSystemLoader
	{
		void Mount(FileSystem fileSystem, IReadOnlyList<IPackageLoader> packageLoaders);
	}
}
