// Stand-in for the engine's map-related mod data: the mod's tilesets (the manifest's TileSets files), the
// packages opened for maps, and the terrain a map's rules carry.
using ZenlaTec.Mods.Common.Terrain;

namespace ZenlaTec
{
	public partial class ModData
	{
		IReadOnlyDictionary<string, ITerrainInfo> defaultTerrainInfo;

		/// <summary>The file system through which map packages (folders, .oramap zips) are opened.</summary>
		public FileSystem.FileSystem ModFiles => DefaultFileSystem;

		/// <summary>The tilesets whose files mod.yaml lists under TileSets, by tileset id.</summary>
		public IReadOnlyDictionary<string, ITerrainInfo> DefaultTerrainInfo => defaultTerrainInfo ??= Manifest.Yaml.TryGetValue("TileSets", out var tileSets)
			? tileSets.Nodes.Select(n =>
			{
				using var s = DefaultFileSystem.Open(n.Key);
				return (ITerrainInfo)new DefaultTerrain(MiniYaml.FromStream(s, n.Key));
			}).ToDictionary(t => t.Id)
			: new Dictionary<string, ITerrainInfo>();
	}

	public partial class Ruleset
	{
		/// <summary>The terrain of the map these rules belong to; the mod's default rules have none.</summary>
		public ITerrainInfo TerrainInfo { get; private set; }

		/// <summary>A copy of these rules that carries the given terrain.</summary>
		public Ruleset WithTerrain(ITerrainInfo terrainInfo)
		{
			var rules = (Ruleset)MemberwiseClone();
			rules.TerrainInfo = terrainInfo;
			return rules;
		}
	}
}
