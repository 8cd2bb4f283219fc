// Stand-in for the engine's map player definitions: each "PlayerReference@…" node of map.yaml
// read into a PlayerReference by its fields; and small engine helpers the traits call: inits set
// on a map actor, colour equality, Platform.SupportDir, FluentProvider and YamlException.
using ZenlaTec.Primitives;

namespace ZenlaTec
{
	public partial class PlayerReference
	{
		public string Name;
		public string Faction = "judah";
		public bool Playable;
		public bool NonCombatant;
		public bool AllowBots;
		public bool OwnsWorld;
		public bool LockFaction, LockColor;
		public Color Color = Color.FromArgb(128, 128, 128);
		public CPos HomeLocation;
		public string[] Allies = Array.Empty<string>();
		public string[] Enemies = Array.Empty<string>();
	}

	public partial class MapPlayers
	{
		public readonly Dictionary<string, PlayerReference> Players;

		public MapPlayers(IEnumerable<MiniYamlNode> playerDefinitions)
		{
			Players = playerDefinitions.Select(n =>
			{
				var pr = new PlayerReference();
				FieldLoader.Load(pr, n.Value);
				return pr;
			}).ToDictionary(p => p.Name);
		}
	}
}

namespace ZenlaTec.Primitives
{
	public readonly partial struct Color : IEquatable<Color>
	{
		public bool Equals(Color o) => A == o.A && R == o.R && G == o.G && B == o.B;
		public override bool Equals(object o) => o is Color c && Equals(c);
		public override int GetHashCode() => HashCode.Combine(A, R, G, B);
		public static bool operator ==(Color a, Color b) => a.Equals(b);
		public static bool operator !=(Color a, Color b) => !a.Equals(b);

		public static bool TryParse(string s, out Color c)
		{
			c = default;
			if (s.Length != 6 || !int.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out var v))
				return false;
			c = FromArgb(v >> 16 & 255, v >> 8 & 255, v & 255);
			return true;
		}
	}
}

namespace ZenlaTec
{
	public partial class Map
	{
		MapPlayers players;
		public MapPlayers Players => players ??= new MapPlayers(PlayerDefinitions);
	}

	/// <summary>Inits set on a map actor before it spawns, written back as map.yaml values.</summary>
	public partial class ActorReference
	{
		static string InitName(object init) => init.GetType().Name[..^4];

		public void Add(object init)
		{
			var value = init switch
			{
				Traits.OwnerInit o => o.InternalName,
				_ => FieldSaver.FormatValue(init.GetType().GetField("Value")?.GetValue(init))
			};
			inits[InitName(init)] = new MiniYaml(value);
		}

		public void Remove(object init) => inits.Remove(InitName(init));
	}

	public partial class YamlException : Exception { public YamlException(string message) : base(message) { } }

	/// <summary>The folder for saves and logs.</summary>
	public static partial class Platform
	{
		public static string SupportDir { get; internal set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".zenlatec");
	}

	/// <summary>Translated messages: the stand-in has no translations and gives back the key.</summary>
	public static partial class FluentProvider
	{
		public static string GetMessage(string key, params object[] args) => key;
	}
}
