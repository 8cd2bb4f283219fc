/*
 * Imports desert layouts listed in a JSON plan into covenant maps. For each plan entry it checks
 * the characters of the id and source name and compares the source package's SHA-256 with the
 * pinned value. It then copies tiles, resources and heights into a new map of the same size. Next
 * it finds a clear compound near each spawn and writes player references, camp actors and wheat
 * fields. It adds fixed rule overrides and saves the map together with its provenance.json. After
 * the last map it prints all provenance records as one JSON line.
 */
namespace ZenlaTec.Mods.Covenant;

using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.Primitives;

public sealed class CovenantDesertMapsCommand : IUtilityCommand
{
	string IUtilityCommand.Name => "--covenant-import-desert-maps";
	/// <summary>
	/// Run reads the plan path from args[1], so exactly one argument must follow the command name.
	/// </summary>
	bool IUtilityCommand.ValidateArguments(string[] args) { return args.Length == 2; }

	/// <summary>
	/// One colour per player index; eight entries match the spawn cap of eight checked in Run.
	/// </summary>
	static readonly string[] Colours =
	{
		"2F86F2", "F50606", "28994A", "62D9E9", "BD7BF5", "F2C94C", "F28F3B", "F28FB3"
	};

	/// <summary>
	/// Actor types that are copied as scenery and whose footprints block compound placement.
	/// </summary>
	static readonly HashSet<string> Natural = new HashSet<string>
	{
		"t04", "t08", "t09", "tc01", "rock1", "rock2", "rock3", "rock4", "rock5", "rock6", "rock7"
	};

	/// <summary>
	/// Every cell of a compound must have one of these terrain types.
	/// </summary>
	static readonly HashSet<string> BuildTerrain = new HashSet<string> { "Clear", "Road" };

	static MiniYamlNode Node(string key, object value)
	{
		// The invariant culture gives the same number and position text on every locale.
		return new MiniYamlNode(key, Convert.ToString(value, CultureInfo.InvariantCulture));
	}

	static MiniYamlNode Group(string key, params MiniYamlNode[] nodes)
	{
		return new MiniYamlNode(key, new MiniYaml(null, nodes));
	}

	[Desc("PLAN_JSON", "Convert the six pinned ZenlaTec desert layouts using the native map reader, writer and preview renderer.")]
	void IUtilityCommand.Run(Utility utility, string[] args)
	{
		var modData = Game.ModData = utility.ModData;
		// The root is two directories above the plan file's directory, for example plan
		// /r/a/b/plan.json gives root /r.
		var root = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(args[1]))!, "../.."));
		if (File.Exists(Path.Combine(root, "artifacts/zenlatec/native-fixture.lock")))
			throw new InvalidOperationException("Native fixture is running");

		using var plan = JsonDocument.Parse(File.ReadAllText(Path.GetFullPath(args[1])));
		if (plan.RootElement.GetProperty("upstreamRelease").GetString() != "release-20250330")
			throw new InvalidDataException("Unknown map source release");
		var provenance = new List<object>();
		foreach (var source in plan.RootElement.GetProperty("maps").EnumerateArray())
		{
			var id = source.GetProperty("id").GetString()!;
			var sourceName = source.GetProperty("source").GetString()!;
			// An id may hold only lowercase letters and hyphens, and a source name may also hold
			// digits. Dots and separators therefore cannot reach the paths built from them.
			if (id.Any(c => c is (< 'a' or > 'z') and not '-') || sourceName.Any(c => c is (< 'a' or > 'z') and not '-' && !char.IsDigit(c)))
				throw new InvalidDataException("Unsafe map path");
			var inputPath = Path.Combine(root, "zenlatec/engine/mods/ra/maps", sourceName + ".oramap");
			var sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(inputPath))).ToLowerInvariant();
			if (sha256 != source.GetProperty("sha256").GetString())
				throw new InvalidDataException("Pinned map source changed: " + id);
			using var input = new Map(modData, modData.ModFiles.OpenPackage(inputPath));
			if (input.Tileset != "DESERT" || input.RuleDefinitions != null)
				throw new InvalidDataException("Only plain desert layouts may be imported");
			var actors = input.ActorDefinitions.Select(n => new ActorReference(n.Value.Value, n.Value.ToDictionary())).ToArray();
			var spawns = actors.Where(a => a.Type == "mpspawn").Select(a => a.Get<LocationInit>().Value).ToArray();
			// The spawn count must equal the plan's player count and lie between 2 and 8, so that
			// Colours has an entry for every player.
			if (spawns.Length != source.GetProperty("players").GetInt32() || spawns.Length is < 2 or > 8)
				throw new InvalidDataException("Unexpected spawn count");
			var map = new Map(modData, modData.DefaultTerrainInfo["DESERT"], input.MapSize.X, input.MapSize.Y);
			try
			{
				// SetBounds takes inclusive corners, while Right and Bottom are exclusive, hence
				// the -1.
				map.SetBounds(new PPos(input.Bounds.Left, input.Bounds.Top), new PPos(input.Bounds.Right - 1, input.Bounds.Bottom - 1));
				foreach (var cell in map.AllCells)
				{
					map.Tiles[cell] = input.Tiles[cell];
					map.Resources[cell] = input.Resources[cell];
					map.Height[cell] = input.Height[cell];
				}
				map.RequiresMod = "covenant";
				map.Title = source.GetProperty("title").GetString()!;
				map.Author = "Covenant Command adaptation; " + source.GetProperty("originalTitle").GetString() + " by " + source.GetProperty("author").GetString();
				map.Visibility = MapVisibility.Lobby;
				map.Categories = new[] { "Skirmish", "Desert" };
				var players = new List<MiniYamlNode>
				{
					Group("PlayerReference@Neutral", Node("Name", "Neutral"), Node("OwnsWorld", "True"), Node("NonCombatant", "True"), Node("Faction", "judah"))
				};
				var scenery = new List<MiniYamlNode>();
				var blocked = new HashSet<CPos>();
				// Natural actors are copied unchanged, and every cell they occupy is marked as
				// blocked.
				var natural = actors.Where(a => Natural.Contains(a.Type)).ToArray();
				foreach (var actor in natural)
				{
					var cell = actor.Get<LocationInit>().Value;
					var info = modData.DefaultRules.Actors[actor.Type];
					foreach (var occupied in info.TraitInfo<ZenlaTec.Traits.IOccupySpaceInfo>().OccupiedCells(info, cell, ZenlaTec.Traits.SubCell.Any).Keys)
						blocked.Add(occupied);
					// The current count is used as the key suffix, which keeps scenery keys
					// unique.
					scenery.Add(new MiniYamlNode("Scenery" + scenery.Count, actor.Save()));
				}
				var reserved = new HashSet<CPos>();
				var safeHomes = new List<CPos>();
				var placements = new List<object>();
				for (int i = 0; i < spawns.Length; i++)
				{
					CPos? home = null;
					// Candidates lie within a radius of 18 cells (324 = 18²) and are tried nearest
					// first. Ties fall to the lower Y and then the lower X, so the same input
					// always gives the same home.
					foreach (var candidate in map.AllCells
						.Where(c => map.Contains(c) && (c - spawns[i]).LengthSquared <= 324)
						.OrderBy(c => (c - spawns[i]).LengthSquared).ThenBy(c => c.Y).ThenBy(c => c.X))
					{
						// Each compound cell must lie in the map, be free of natural actors and
						// earlier compounds, and have buildable terrain.
						if (CompoundCells(candidate).All(p => map.Contains(p) && !blocked.Contains(p) && !reserved.Contains(p) && BuildTerrain.Contains(map.GetTerrainInfo(p).Type)))
						{
							home = candidate; break;
						}
					}
					if (home == null)
						throw new InvalidDataException($"No clear native start compound near spawn {i + 1} on {id}");
					var homeLocation = home.Value;
					safeHomes.Add(homeLocation);
					// Reserving cells keeps later spawns from overlapping this compound. Resources
					// under it are cleared.
					foreach (var p in CompoundCells(homeLocation))
					{
						reserved.Add(p);
						map.Resources[p] = default;
					}
					var player = "Player" + (i + 1);
					players.Add(Group("PlayerReference@" + player, Node("Name", player), Node("Playable", "True"),
						Node("AllowBots", "True"), Node("Faction", "Random"), Node("LockColor", "True"),
						Node("Color", Colours[i]), Node("LockSpawn", "True"), Node("Spawn", i + 1), Node("HomeLocation", homeLocation)));
					scenery.Add(Actor("Spawn" + (i + 1), "mpspawn", homeLocation, "Neutral"));
					// These offsets keep every starting actor inside the compound: the camp sits
					// at its top-left corner (-5,-2) and the infantry on row +3.
					scenery.Add(Actor(player + "Camp", "ju_royal_camp", homeLocation + new CVec(-5, -2), player, player));
					scenery.Add(Actor(player + "Granary", "ju_granary", homeLocation + new CVec(1, -2), player, player));
					scenery.Add(Actor(player + "Spear1", "ju_spearman", homeLocation + new CVec(-2, 3), player, player));
					scenery.Add(Actor(player + "Spear2", "ju_spearman", homeLocation + new CVec(-1, 3), player, player));
					scenery.Add(Actor(player + "Bow", "ju_slinger", homeLocation + new CVec(0, 3), player, player));
					placements.Add(new { player, spawn = spawns[i].ToString(), home = homeLocation.ToString() });
				}
				// Each source mine becomes a wheat field unless its cell lies inside a reserved
				// compound.
				foreach (var actor in actors.Where(a => a.Type == "mine"))
				{
					var cell = actor.Get<LocationInit>().Value;
					if (!reserved.Contains(cell))
						scenery.Add(Actor("Wheat" + scenery.Count, "wheat_field", cell, "Neutral"));
				}
				map.PlayerDefinitions = players;
				map.ActorDefinitions = scenery;
				// Rule overrides add the covenant world traits, hide or lock several lobby
				// options, and set the conquest objective.
				map.RuleDefinitions = new MiniYaml(null,
					Group("World",
						Group("CovenantFactionStarts"),
						Group("CovenantDesertMap"),
						Group("MapStartingLocations", Node("SeparateTeamSpawnsCheckboxVisible", "False")),
						Group("MapOptions", Node("ShortGameCheckboxEnabled", "True"), Node("ShortGameCheckboxLocked", "True"),
							Node("TechLevelDropdownVisible", "False"), Node("TechLevelDropdownLocked", "True")),
						Group("MapBuildRadius", Node("AllyBuildRadiusCheckboxVisible", "False"))),
					Group("Player",
						Group("LobbyPrerequisiteCheckbox@GLOBALFACTUNDEPLOY", Node("Visible", "False")),
						Group("LobbyPrerequisiteCheckbox@REUSABLEENGINEERS", Node("Visible", "False")),
						Group("DeveloperMode", Node("CheckboxEnabled", "False"), Node("CheckboxLocked", "True"), Node("CheckboxVisible", "False")),
						Group("ConquestVictoryConditions", Node("Objective", "Defeat the opposing camps.")),
						Group("Shroud", Node("FogCheckboxEnabled", "True"), Node("ExploredMapCheckboxEnabled", "False"))));
				var outputDirectory = Path.Combine(root, "zenlatec/mods/covenant/maps", id);
				Directory.CreateDirectory(outputDirectory);
				using (var folder = new Folder(outputDirectory))
				{
					map.Save(folder);
					var evidence = new
					{
						Id = id,
						Title = map.Title,
						Sha256 = sha256,
						Uid = map.Uid,
						SpawnCount = spawns.Length,
						Placements = placements,
						Resources = map.AllCells.Count(c => map.Resources[c].Type == 1),
						Wheat = map.AllCells.Count(c => map.Resources[c].Type == 2),
						NeutralActors = actors.Count(a => !Natural.Contains(a.Type) && a.Type is not ("mpspawn" or "mine" or "gmine"))
					};
					File.WriteAllText(Path.Combine(outputDirectory, "provenance.json"),
						JsonSerializer.Serialize(evidence, new JsonSerializerOptions { WriteIndented = true }) + "\n");
					provenance.Add(evidence);
				}
			}
			finally
			{
				// The map is disposed even when saving or placement throws.
				map.Dispose();
			}
		}
		Console.WriteLine(JsonSerializer.Serialize(new { trust = true, maps = provenance }));
	}

	/// <summary>
	/// Yields the compound around a home: x from -5 to 5 and y from -2 to 5, which is 11 × 8 = 88
	/// cells.
	/// </summary>
	static IEnumerable<CPos> CompoundCells(CPos home)
	{
		for (int y = -2; y <= 5; y++)
			for (int x = -5; x <= 5; x++)
				yield return home + new CVec(x, y);
	}

	static MiniYamlNode Actor(string id, string type, CPos cell, string owner, string? slot = null)
	{
		var values = new List<MiniYamlNode> { Node("Owner", owner), Node("Location", cell) };
		// Only player-owned actors get a CovenantStartSlot entry; neutral spawns and wheat fields
		// leave slot null.
		if (slot != null) values.Add(Node("CovenantStartSlot", slot));
		return new MiniYamlNode(id, new MiniYaml(type, values));
	}
}
