// Stand-in for the engine's mod loading: manifest (mod.yaml), mod data with file system, rules and sound loaders,
// the global Game.ModData, and the utility-command contract that the engine's utility program runs.
using System.Reflection;
using ZenlaTec.FileSystem;

namespace ZenlaTec
{
	public partial class ModMetadata
	{
		public string Title;
		public string Version;
	}

	/// <summary>A mod's mod.yaml, found as &lt;search path&gt;/&lt;id&gt;/mod.yaml.</summary>
	public partial class Manifest
	{
		public readonly string Id;
		public readonly string ModFolder;
		public readonly ModMetadata Metadata = new();
		public readonly IReadOnlyDictionary<string, MiniYaml> Yaml;
		public readonly IReadOnlyList<MiniYamlNode> Packages;
		public readonly string[] Rules, Weapons, Voices, Notifications, SoundFormats, Assemblies;

		public Manifest(string id, string modFolder)
		{
			Id = id;
			ModFolder = modFolder;
			var yaml = MiniYaml.FromFile(Path.Combine(modFolder, "mod.yaml")).ToDictionary(n => n.Key, n => n.Value);
			Yaml = yaml;
			if (yaml.TryGetValue("Metadata", out var metadata))
				FieldLoader.Load(Metadata, metadata);
			Packages = yaml.TryGetValue("Packages", out var packages) ? packages.Nodes : Array.Empty<MiniYamlNode>();
			string[] List(string key) => yaml.TryGetValue(key, out var y)
				? y.Nodes.Select(n => n.Key).Concat(string.IsNullOrEmpty(y.Value) ? Array.Empty<string>() : y.Value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)).ToArray()
				: Array.Empty<string>();
			Rules = List("Rules");
			Weapons = List("Weapons");
			Voices = List("Voices");
			Notifications = List("Notifications");
			SoundFormats = List("SoundFormats");
			Assemblies = List("Assemblies");
		}

		/// <summary>The manifest of mod <paramref name="id"/> in the first search path that holds it.</summary>
		public static Manifest Find(string id, IEnumerable<string> searchPaths)
		{
			foreach (var path in searchPaths)
			{
				var folder = Path.GetFullPath(Path.Combine(path, id));
				if (File.Exists(Path.Combine(folder, "mod.yaml")))
					return new Manifest(id, folder);
			}

			throw new DirectoryNotFoundException($"Mod '{id}' not found in the mod search paths: {string.Join(", ", searchPaths)}");
		}
	}

	public partial class ModData
	{
		public readonly Manifest Manifest;
		public readonly FileSystem.FileSystem DefaultFileSystem = new();
		public readonly Assembly[] Assemblies;
		public readonly ISoundLoader[] SoundLoaders;
		Ruleset defaultRules;

		public ModData(Manifest manifest)
		{
			Manifest = manifest;
			Assemblies = new[] { typeof(ModData).Assembly }
				.Concat(manifest.Assemblies.Select(a => Assembly.Load(new AssemblyName(Path.GetFileNameWithoutExtension(a))))).Distinct().ToArray();
			var mods = new Dictionary<string, string> { [manifest.Id] = manifest.ModFolder };
			foreach (var p in manifest.Packages)
				DefaultFileSystem.Mount(DefaultFileSystem.OpenPackage(p.Key, mods), string.IsNullOrEmpty(p.Value.Value) ? null : p.Value.Value);
			SoundLoaders = manifest.SoundFormats.Select(f => (ISoundLoader)Activator.CreateInstance(FindType(f + "Loader", typeof(ISoundLoader)))).ToArray();
		}

		/// <summary>The rules of the mod's manifest, loaded on first use.</summary>
		public Ruleset DefaultRules => defaultRules ??= Ruleset.Load(this);

		/// <summary>The concrete type named <paramref name="name"/> that derives from <paramref name="baseType"/> in the engine or mod assemblies.</summary>
		public Type FindType(string name, Type baseType)
		{
			return Assemblies.SelectMany(a => a.GetTypes())
				.FirstOrDefault(t => t.Name == name && !t.IsAbstract && baseType.IsAssignableFrom(t))
				?? throw new InvalidDataException($"Unknown {baseType.Name} type '{name}'");
		}
	}

	public static partial class Game
	{
		public static ModData ModData;
	}

	/// <summary>What the utility program hands a command: the loaded mod.</summary>
	public partial class Utility
	{
		public readonly ModData ModData;
		public Utility(ModData modData) { ModData = modData; }
	}

	/// <summary>A command of the engine's utility program; args[0] is the command's name.</summary>
	public partial interface IUtilityCommand
	{
		string Name { get; }
		bool ValidateArguments(string[] args);
		void Run(Utility utility, string[] args);
	}

	[AttributeUsage(AttributeTargets.All)]
	public sealed partial class DescAttribute : Attribute
	{
		public readonly string[] Lines;
		public DescAttribute(params string[] lines) { Lines = lines; }
	}
}
