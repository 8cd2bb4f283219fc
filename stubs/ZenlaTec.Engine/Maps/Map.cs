// Stand-in for the engine's map: a rectangular grid of terrain tiles, resources and heights (map.bin) with its
// metadata, players, actors and rule overrides (map.yaml), loaded from and saved to a package (a folder or a
// zip .oramap), with a PNG preview of the terrain inside the bounds. A cell's terrain type is its tile's, unless
// the world has laid another over it (CustomTerrain: a resource's).
using System.Security.Cryptography;
using System.Text;
using ZenlaTec.FileSystem;
using ZenlaTec.Primitives;

namespace ZenlaTec
{
	[Flags]
	public enum MapVisibility { Lobby = 1 }

	public readonly partial struct TerrainTile
	{
		public readonly ushort Type;
		public readonly byte Index;

		public TerrainTile(ushort type, byte index) { Type = type; Index = index; }
	}

	public readonly partial struct ResourceTile
	{
		public readonly byte Type;
		public readonly byte Index;

		public ResourceTile(byte type, byte index) { Type = type; Index = index; }
	}

	/// <summary>One value per cell of a map, indexed by cell.</summary>
	public partial class CellLayer<T>
	{
		readonly T[] entries;

		public CellLayer(int2 size) { Size = size; entries = new T[size.X * size.Y]; }

		public int2 Size { get; }

		public T this[CPos cell]
		{
			get => entries[Index(cell)];
			set => entries[Index(cell)] = value;
		}

		int Index(CPos cell)
		{
			if (cell.X < 0 || cell.Y < 0 || cell.X >= Size.X || cell.Y >= Size.Y)
				throw new ArgumentOutOfRangeException(nameof(cell), cell, "Cell lies outside the map.");
			return cell.Y * Size.X + cell.X;
		}
	}

	public partial class Map : IDisposable
	{
		const byte BinaryFormat = 1;
		readonly ModData modData;

		// Every top-level node of map.yaml; Save rewrites the known keys and keeps the others.
		readonly List<MiniYamlNode> yaml = new();
		Ruleset rules;

		public IReadOnlyPackage Package { get; private set; }
		public string Uid { get; private set; }
		public string Title = "Unnamed map";
		public string Author = "Unknown";
		public string Tileset;
		public string RequiresMod;
		public string[] Categories = { "Conquest" };
		public MapVisibility Visibility = MapVisibility.Lobby;
		public int2 MapSize { get; private set; }
		public Rectangle Bounds { get; private set; }

		/// <summary>The map's own rule overrides, or null when map.yaml has no Rules node.</summary>
		public MiniYaml RuleDefinitions;
		public IReadOnlyCollection<MiniYamlNode> PlayerDefinitions = Array.Empty<MiniYamlNode>();
		public IReadOnlyCollection<MiniYamlNode> ActorDefinitions = Array.Empty<MiniYamlNode>();

		public CellLayer<TerrainTile> Tiles { get; private set; }
		public CellLayer<ResourceTile> Resources { get; private set; }
		public CellLayer<byte> Height { get; private set; }
		public CellLayer<string> CustomTerrain { get; private set; }

		/// <summary>A new blank map of the given size, filled with the tileset's default tile.</summary>
		public Map(ModData modData, ITerrainInfo terrainInfo, int width, int height)
		{
			this.modData = modData;
			Tileset = terrainInfo.Id;
			MapSize = new int2(width, height);
			Bounds = Rectangle.FromLTRB(1, 1, width - 1, height - 1);
			CreateLayers();
			foreach (var cell in AllCells)
				Tiles[cell] = terrainInfo.DefaultTerrainTile;
		}

		/// <summary>Reads map.yaml and map.bin from a package (a folder or a zip .oramap).</summary>
		public Map(ModData modData, IReadOnlyPackage package)
		{
			this.modData = modData;
			Package = package;
			byte[] yamlBytes, binBytes;
			using (var s = package.GetStream("map.yaml") ?? throw new InvalidDataException(package.Name + " has no map.yaml"))
				yamlBytes = ReadAll(s);
			using (var s = package.GetStream("map.bin") ?? throw new InvalidDataException(package.Name + " has no map.bin"))
				binBytes = ReadAll(s);

			yaml.AddRange(MiniYaml.FromString(Encoding.UTF8.GetString(yamlBytes), package.Name + "/map.yaml"));
			string Get(string key) => yaml.FirstOrDefault(n => n.Key == key)?.Value.Value;
			Title = Get("Title") ?? Title;
			Author = Get("Author") ?? Author;
			Tileset = Get("Tileset");
			RequiresMod = Get("RequiresMod");
			if (Get("Categories") is string categories)
				Categories = categories.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
			if (Get("Visibility") is string visibility)
				Visibility = Enum.Parse<MapVisibility>(visibility);
			var size = Ints(Get("MapSize") ?? throw new InvalidDataException(package.Name + " has no MapSize"));
			MapSize = new int2(size[0], size[1]);
			var bounds = Get("Bounds") is string b ? Ints(b) : new[] { 0, 0, size[0], size[1] };
			Bounds = new Rectangle(bounds[0], bounds[1], bounds[2], bounds[3]);
			PlayerDefinitions = yaml.FirstOrDefault(n => n.Key == "Players")?.Value.Nodes.ToList() ?? new List<MiniYamlNode>();
			ActorDefinitions = yaml.FirstOrDefault(n => n.Key == "Actors")?.Value.Nodes.ToList() ?? new List<MiniYamlNode>();
			RuleDefinitions = yaml.FirstOrDefault(n => n.Key == "Rules")?.Value;

			CreateLayers();
			using var reader = new BinaryReader(new MemoryStream(binBytes));
			if (reader.ReadByte() != BinaryFormat || reader.ReadUInt16() != MapSize.X || reader.ReadUInt16() != MapSize.Y)
				throw new InvalidDataException(package.Name + "/map.bin does not match the map size");
			foreach (var cell in AllCells)
				Tiles[cell] = new TerrainTile(reader.ReadUInt16(), reader.ReadByte());
			foreach (var cell in AllCells)
				Resources[cell] = new ResourceTile(reader.ReadByte(), reader.ReadByte());
			foreach (var cell in AllCells)
				Height[cell] = reader.ReadByte();
			Uid = ComputeUid(yamlBytes, binBytes);
		}

		/// <summary>Every cell of the map, row by row, including those outside the bounds.</summary>
		public IEnumerable<CPos> AllCells
		{
			get
			{
				for (var y = 0; y < MapSize.Y; y++)
					for (var x = 0; x < MapSize.X; x++)
						yield return new CPos(x, y);
			}
		}

		/// <summary>The mod's rules with this map's tileset as their terrain.</summary>
		public Ruleset Rules => rules ??= modData.DefaultRules.WithTerrain(modData.DefaultTerrainInfo[Tileset]);

		/// <summary>Whether a cell lies inside the playable bounds.</summary>
		public bool Contains(CPos cell) => Bounds.Contains(cell.X, cell.Y);

		public TerrainTypeInfo GetTerrainInfo(CPos cell)
		{
			var terrain = Rules.TerrainInfo;
			var custom = CustomTerrain[cell];
			return custom != null ? terrain.TerrainTypes.Single(t => t.Type == custom) : terrain.TerrainTypes[terrain.GetTerrainIndex(Tiles[cell])];
		}

		/// <summary>Takes the top-left and the bottom-right cell that the bounds include.</summary>
		public void SetBounds(PPos topLeft, PPos bottomRight)
			=> Bounds = Rectangle.FromLTRB(topLeft.U, topLeft.V, bottomRight.U + 1, bottomRight.V + 1);

		/// <summary>Writes map.yaml, map.bin and the map.png preview to the package.</summary>
		public void Save(IReadWritePackage package)
		{
			Set("MapFormat", new MiniYaml("12"));
			Set("RequiresMod", new MiniYaml(RequiresMod));
			Set("Title", new MiniYaml(Title));
			Set("Author", new MiniYaml(Author));
			Set("Tileset", new MiniYaml(Tileset));
			Set("MapSize", new MiniYaml(MapSize.ToString()));
			Set("Bounds", new MiniYaml(Bounds.ToString()));
			Set("Visibility", new MiniYaml(Visibility.ToString()));
			Set("Categories", new MiniYaml(string.Join(", ", Categories)));
			Set("Players", new MiniYaml(null, PlayerDefinitions));
			Set("Actors", new MiniYaml(null, ActorDefinitions));
			if (RuleDefinitions != null)
				Set("Rules", RuleDefinitions);
			else
				yaml.RemoveAll(n => n.Key == "Rules");

			var yamlBytes = Encoding.UTF8.GetBytes(yaml.WriteToString());
			var binBytes = SaveBinary();
			package.Update("map.yaml", yamlBytes);
			package.Update("map.bin", binBytes);
			package.Update("map.png", SavePreview());
			Package = package;
			Uid = ComputeUid(yamlBytes, binBytes);
		}

		/// <summary>A PNG with one pixel per cell inside the bounds, coloured by the cell's terrain type.</summary>
		public byte[] SavePreview()
		{
			var pixels = new byte[Bounds.Width * Bounds.Height * 3];
			for (var y = 0; y < Bounds.Height; y++)
			{
				for (var x = 0; x < Bounds.Width; x++)
				{
					var color = GetTerrainInfo(new CPos(Bounds.Left + x, Bounds.Top + y)).Color;
					var i = (y * Bounds.Width + x) * 3;
					pixels[i] = color.R;
					pixels[i + 1] = color.G;
					pixels[i + 2] = color.B;
				}
			}

			return PngWriter.Rgb(Bounds.Width, Bounds.Height, pixels);
		}

		/// <summary>Closes the package the map was loaded from or last saved to.</summary>
		public void Dispose() => Package?.Dispose();

		void CreateLayers()
		{
			Tiles = new CellLayer<TerrainTile>(MapSize);
			Resources = new CellLayer<ResourceTile>(MapSize);
			Height = new CellLayer<byte>(MapSize);
			CustomTerrain = new CellLayer<string>(MapSize);
		}

		byte[] SaveBinary()
		{
			using var stream = new MemoryStream();
			using (var writer = new BinaryWriter(stream))
			{
				writer.Write(BinaryFormat);
				writer.Write((ushort)MapSize.X);
				writer.Write((ushort)MapSize.Y);
				foreach (var cell in AllCells)
				{
					writer.Write(Tiles[cell].Type);
					writer.Write(Tiles[cell].Index);
				}

				foreach (var cell in AllCells)
				{
					writer.Write(Resources[cell].Type);
					writer.Write(Resources[cell].Index);
				}

				foreach (var cell in AllCells)
					writer.Write(Height[cell]);
			}

			return stream.ToArray();
		}

		void Set(string key, MiniYaml value)
		{
			var index = yaml.FindIndex(n => n.Key == key);
			if (index < 0)
				yaml.Add(new MiniYamlNode(key, value));
			else
				yaml[index] = new MiniYamlNode(key, value);
		}

		static int[] Ints(string value) => value.Split(',').Select(v => int.Parse(v.Trim(), System.Globalization.CultureInfo.InvariantCulture)).ToArray();

		static byte[] ReadAll(Stream stream)
		{
			using var copy = new MemoryStream();
			stream.CopyTo(copy);
			return copy.ToArray();
		}

		static string ComputeUid(byte[] yamlBytes, byte[] binBytes)
			=> Convert.ToHexString(SHA1.HashData(yamlBytes.Concat(binBytes).ToArray())).ToLowerInvariant();
	}
}
