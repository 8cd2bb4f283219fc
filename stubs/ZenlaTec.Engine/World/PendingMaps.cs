// Temporary stand-in for the map types that branch h-maps provides; removed when h-maps is merged.
using System.Globalization;
using ZenlaTec.FileSystem;

namespace ZenlaTec
{
	public readonly partial struct CPos : IEquatable<CPos>
	{
		public readonly int X, Y;
		public CPos(int x, int y) { X = x; Y = y; }
		public static CPos operator +(CPos a, CVec b) => new(a.X + b.X, a.Y + b.Y);
		public static CPos operator -(CPos a, CVec b) => new(a.X - b.X, a.Y - b.Y);
		public static CVec operator -(CPos a, CPos b) => new(a.X - b.X, a.Y - b.Y);
		public static bool operator ==(CPos a, CPos b) => a.X == b.X && a.Y == b.Y;
		public static bool operator !=(CPos a, CPos b) => !(a == b);
		public bool Equals(CPos other) => this == other;
		public override bool Equals(object obj) => obj is CPos c && this == c;
		public override int GetHashCode() => HashCode.Combine(X, Y);
		public static bool TryParse(string value, out CPos result)
		{
			var p = value.Split(',');
			result = p.Length == 2 ? new CPos(int.Parse(p[0], CultureInfo.InvariantCulture), int.Parse(p[1], CultureInfo.InvariantCulture)) : default;
			return p.Length == 2;
		}

		public override string ToString() => X + "," + Y;
	}

	public readonly partial struct CVec
	{
		public readonly int X, Y;
		public CVec(int x, int y) { X = x; Y = y; }
		public int LengthSquared => X * X + Y * Y;
	}

	public readonly partial struct int2
	{
		public readonly int X, Y;
		public int2(int x, int y) { X = x; Y = y; }
	}

	public partial class ActorReference
	{
		readonly Dictionary<string, MiniYaml> inits;
		public string Type;
		public ActorReference(string type, Dictionary<string, MiniYaml> inits) { Type = type; this.inits = inits; }
		public T Get<T>() where T : class => GetOrDefault<T>() ?? throw new InvalidOperationException($"Actor {Type} has no {typeof(T).Name}.");
		public T GetOrDefault<T>() where T : class
		{
			var name = typeof(T).Name;
			if (!name.EndsWith("Init", StringComparison.Ordinal) || !inits.TryGetValue(name[..^4], out var node))
				return null;
			var ctor = typeof(T).GetConstructors().First(c => c.GetParameters().Length == 1);
			return (T)ctor.Invoke(new[] { FieldLoader.GetValue(name, ctor.GetParameters()[0].ParameterType, node) });
		}
	}

	public partial class LocationInit
	{
		public readonly CPos Value;
		public LocationInit(CPos value) { Value = value; }
	}

	public partial class Map
	{
		readonly ModData modData;
		public string Title = "Unnamed map";
		public int2 MapSize { get; private set; }
		public IReadOnlyCollection<MiniYamlNode> PlayerDefinitions = Array.Empty<MiniYamlNode>();
		public IReadOnlyCollection<MiniYamlNode> ActorDefinitions = Array.Empty<MiniYamlNode>();

		public Map(ModData modData, IReadOnlyPackage package)
		{
			this.modData = modData;
			using var s = package.GetStream("map.yaml");
			var yaml = MiniYaml.FromStream(s, "map.yaml");
			string Get(string key) => yaml.FirstOrDefault(n => n.Key == key)?.Value.Value;
			Title = Get("Title") ?? Title;
			var size = Get("MapSize").Split(',').Select(int.Parse).ToArray();
			MapSize = new int2(size[0], size[1]);
			PlayerDefinitions = yaml.FirstOrDefault(n => n.Key == "Players")?.Value.Nodes.ToList() ?? new List<MiniYamlNode>();
			ActorDefinitions = yaml.FirstOrDefault(n => n.Key == "Actors")?.Value.Nodes.ToList() ?? new List<MiniYamlNode>();
		}

		public IEnumerable<CPos> AllCells => Enumerable.Range(0, MapSize.X * MapSize.Y).Select(i => new CPos(i % MapSize.X, i / MapSize.X));
		public Ruleset Rules => modData.DefaultRules;
		public bool Contains(CPos cell) => cell.X >= 1 && cell.Y >= 1 && cell.X < MapSize.X - 1 && cell.Y < MapSize.Y - 1;
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Color
	{
		public readonly byte A, R, G, B;
		Color(int a, int r, int g, int b) { A = (byte)a; R = (byte)r; G = (byte)g; B = (byte)b; }
		public static Color FromArgb(int r, int g, int b) => new(255, r, g, b);
	}
}

namespace ZenlaTec
{
	public partial class TerrainTypeInfo { public string Type = "Clear"; }
	public partial class Map { public TerrainTypeInfo GetTerrainInfo(CPos cell) => new(); }
}
