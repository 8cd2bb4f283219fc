// Stand-in for the engine's tilesets: terrain types with their preview colours and templates that give each
// tile (template id, index) its terrain type, read from a tileset YAML file of the mod.
using System.Globalization;
using ZenlaTec.Primitives;

namespace ZenlaTec
{
	public partial interface ITerrainInfo
	{
		string Id { get; }
		TerrainTile DefaultTerrainTile { get; }
		TerrainTypeInfo[] TerrainTypes { get; }
		byte GetTerrainIndex(TerrainTile r);
	}

	public partial class TerrainTypeInfo
	{
		public string Type;
		public Color Color;
	}
}

namespace ZenlaTec.Mods.Common.Terrain
{
	/// <summary>
	/// A tileset: General (Id), Terrain (TerrainType@… with Type and Color RRGGBB) and Templates
	/// (Template@… with Id and Tiles: index: terrain type). The first template's first tile is the default.
	/// </summary>
	public partial class DefaultTerrain : ITerrainInfo
	{
		readonly Dictionary<ushort, Dictionary<byte, byte>> templates = new();

		public DefaultTerrain(IEnumerable<MiniYamlNode> nodes)
		{
			MiniYaml Section(string key) => nodes.Single(n => n.Key == key).Value;
			Id = Section("General").Nodes.Single(n => n.Key == "Id").Value.Value;
			TerrainTypes = Section("Terrain").Nodes.Select(n => new TerrainTypeInfo
			{
				Type = n.Value.Nodes.Single(x => x.Key == "Type").Value.Value,
				Color = ParseColor(n.Value.Nodes.Single(x => x.Key == "Color").Value.Value)
			}).ToArray();
			var typeIndex = TerrainTypes.Select((t, i) => (t.Type, i)).ToDictionary(t => t.Type, t => (byte)t.i);
			foreach (var template in Section("Templates").Nodes)
			{
				var id = ushort.Parse(template.Value.Nodes.Single(x => x.Key == "Id").Value.Value, CultureInfo.InvariantCulture);
				templates[id] = template.Value.Nodes.Single(x => x.Key == "Tiles").Value.Nodes
					.ToDictionary(t => byte.Parse(t.Key, CultureInfo.InvariantCulture), t => typeIndex[t.Value.Value]);
				if (templates.Count == 1)
					DefaultTerrainTile = new TerrainTile(id, 0);
			}
		}

		public string Id { get; }
		public TerrainTile DefaultTerrainTile { get; }
		public TerrainTypeInfo[] TerrainTypes { get; }

		static Color ParseColor(string rrggbb)
		{
			var rgb = int.Parse(rrggbb, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
			return Color.FromArgb(rgb >> 16 & 0xFF, rgb >> 8 & 0xFF, rgb & 0xFF);
		}

		/// <summary>Throws KeyNotFoundException for a tile that the tileset does not define.</summary>
		public byte GetTerrainIndex(TerrainTile r) => templates[r.Type][r.Index];
	}
}
