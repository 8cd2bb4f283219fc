/*
 * Implements a utility command that converts map layouts listed in a plan JSON into Covenant
 * skirmish maps. For each plan entry it checks the id and source name, verifies the source
 * .oramap's SHA-256 against the plan, and copies its tiles, resources and heights into a new map.
 * It keeps natural scenery and places a fixed start compound near each original spawn. Mines that
 * fall outside a compound become wheat fields, and rule overrides are added. Each map is saved
 * under the Covenant maps folder with a provenance.json, and a summary of all maps is printed as
 * JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Widgets;
using ZenlaTec.Network;
using ZenlaTec.Server;
using System.Runtime;
using System.Text.Json;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Terrain;
using ZenlaTec.Primitives;

namespace ZenlaTec.Mods.Covenant;

public sealed class CovenantDesertMapsCommand : IUtilityCommand
{
	/// <summary>
	/// Indexed by spawn order; the spawn count check below caps it at 8 entries.
	/// </summary>
	static readonly string[] Colours = { "2F86F2", "F50606", "28994A", "62D9E9", "BD7BF5", "F2C94C", "F28F3B", "F28FB3" };
	/// <summary>
	/// Scenery types copied from the source; their footprints also block start compounds.
	/// </summary>
	static readonly HashSet<string> Natural = new() { "t04", "t08", "t09", "tc01", "rock1", "rock2", "rock3", "rock4", "rock5", "rock6", "rock7" };
	/// <summary>
	/// Every compound cell must have one of these terrain types.
	/// </summary>
	static readonly HashSet<string> BuildTerrain = new() { "Clear", "Road" };
	string IUtilityCommand.Name => "--covenant-import-desert-maps";
	/// <summary>
	/// args[0] is the command name and args[1] is the plan path.
	/// </summary>
	bool IUtilityCommand.ValidateArguments(string[] args) => args.Length == 2;

	/// <summary>
	/// Invariant culture keeps numbers written the same way regardless of machine locale.
	/// </summary>
	static MiniYamlNode Node(string key, object value)
		=> new(key, Convert.ToString(value, CultureInfo.InvariantCulture));

	static MiniYamlNode Group(string key, params MiniYamlNode[] nodes)
		=> new(key, new MiniYaml(null, nodes));

	[Desc("PLAN_JSON", "Convert the six pinned ZenlaTec desert layouts using the native map reader, writer and preview renderer.")]
	void IUtilityCommand.Run(Utility utility, string[] args)
	{
		Game.ModData = utility.ModData;
		var planPath = Path.GetFullPath(args[1]);
		// The repository root is two directories above the folder that contains the plan.
		var repo = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(planPath)!, "../.."));
		if (File.Exists(Path.Combine(repo, "artifacts/zenlatec/native-fixture.lock")))
			throw new InvalidOperationException("Native fixture is running");
		using var doc = JsonDocument.Parse(File.ReadAllText(planPath));
		if (doc.RootElement.GetProperty("upstreamRelease").GetString() != "release-20250330")
			throw new InvalidDataException("Unknown map source release");
		var ids = new List<object>();
		foreach (var m in doc.RootElement.GetProperty("maps").EnumerateArray())
		{
			var id = m.GetProperty("id").GetString()!;
			var source = m.GetProperty("source").GetString()!;
			// The id may contain only lowercase letters and hyphens, and the source may also
			// contain digits. Neither can therefore hold separators or dots when combined into
			// paths below.
			if (id.Any(c => c is (< 'a' or > 'z') and not '-') || source.Any(c => c is (< 'a' or > 'z') and not '-' && !char.IsDigit(c)))
				throw new InvalidDataException("Unsafe map path");
			var oramap = Path.Combine(repo, "zenlatec/engine/mods/ra/maps", source + ".oramap");
			// Lowercase hex, compared exactly with the plan's sha256 string.
			var hash = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(oramap))).ToLowerInvariant();
			if (hash != m.GetProperty("sha256").GetString())
				throw new InvalidDataException("Pinned map source changed: " + id);
			using var desert = new Map(Game.ModData, Game.ModData.ModFiles.OpenPackage(oramap));
			// Sources with their own rule definitions are rejected, so the rules written below are
			// the map's only rules.
			if (desert.Tileset != "DESERT" || desert.RuleDefinitions != null)
				throw new InvalidDataException("Only plain desert layouts may be imported");
			var desertActors = desert.ActorDefinitions
				.Select(n => new ActorReference(n.Value.Value, n.Value.ToDictionary()))
				.ToArray();
			var spawns = desertActors.Where(a => a.Type == "mpspawn").Select(a => a.Get<LocationInit>().Value).ToArray();
			// The count must match the plan and lie between 2 and 8, which also keeps Colours[i]
			// in range.
			if (spawns.Length != m.GetProperty("players").GetInt32() || spawns.Length is < 2 or > 8)
				throw new InvalidDataException("Unexpected spawn count");
			using var map = new Map(Game.ModData, Game.ModData.DefaultTerrainInfo["DESERT"], desert.MapSize.X, desert.MapSize.Y);
			// The source's Right and Bottom are exclusive, so subtracting 1 gives the last cell
			// inside.
			map.SetBounds(new PPos(desert.Bounds.Left, desert.Bounds.Top),
				new PPos(desert.Bounds.Right - 1, desert.Bounds.Bottom - 1));
			// Only terrain data is copied here; actors are rebuilt selectively below.
			foreach (var c in map.AllCells)
			{
				map.Tiles[c] = desert.Tiles[c];
				map.Resources[c] = desert.Resources[c];
				map.Height[c] = desert.Height[c];
			}
			map.RequiresMod = "covenant";
			map.Title = m.GetProperty("title").GetString()!;
			map.Author = "Covenant Command adaptation; " + m.GetProperty("originalTitle").GetString() +
				" by " + m.GetProperty("author").GetString();
			map.Visibility = ZenlaTec.MapVisibility.Lobby;
			map.Categories = new[] { "Skirmish", "Desert" };
			var players = new List<MiniYamlNode>
			{
				Group("PlayerReference@Neutral", Node("Name", "Neutral"), Node("OwnsWorld", "True"),
					Node("NonCombatant", "True"), Node("Faction", "judah"))
			};
			var actors = new List<MiniYamlNode>();
			var blocked = new HashSet<CPos>();
			// Each copy is renamed Scenery{n} using the current actor count, which keeps names
			// unique.
			foreach (var a in desertActors.Where(a => Natural.Contains(a.Type)))
			{
				var c = a.Get<LocationInit>().Value;
				var info = Game.ModData.DefaultRules.Actors[a.Type];
				foreach (var x in info.TraitInfo<ZenlaTec.Traits.IOccupySpaceInfo>().OccupiedCells(info, c).Keys)
					blocked.Add(x);
				actors.Add(new MiniYamlNode("Scenery" + actors.Count, a.Save()));
			}
			var reserved = new HashSet<CPos>();
			var starts = new List<CPos>();
			var slots = new List<object>();
			// A cell qualifies if it is on the map, not covered by scenery, not taken by an
			// earlier compound, and is Clear or Road terrain.
			bool Clear(CPos p)
				=> map.Contains(p) && !blocked.Contains(p) && !reserved.Contains(p) &&
					BuildTerrain.Contains(map.GetTerrainInfo(p).Type);
			for (var i = 0; i < spawns.Length; i++)
			{
				// Candidates lie within squared distance 324 (radius 18) of the source spawn and
				// are ordered nearest first, then by Y, then by X. The first whose whole compound
				// is clear wins, so results are deterministic.
				var found = map.AllCells
					.Where(c => map.Contains(c) && (c - spawns[i]).LengthSquared <= 324)
					.OrderBy(c => (c - spawns[i]).LengthSquared)
					.ThenBy(c => c.Y).ThenBy(c => c.X)
					.Select(c => (CPos?)c)
					.FirstOrDefault(c => CompoundCells(c.Value).All(Clear));
				if (found == null)
					throw new InvalidDataException(
						$"No clear native start compound near spawn {i + 1} on {id}");
				var home = found.Value;
				starts.Add(home);
				// Reserving the cells stops later spawns from overlapping this compound, and
				// clearing resources leaves the compound free of them.
				foreach (var cell in CompoundCells(home))
				{
					reserved.Add(cell);
					map.Resources[cell] = default;
				}
				var name = "Player" + (i + 1);
				players.Add(Group("PlayerReference@" + name, Node("Name", name),
					Node("Playable", "True"), Node("AllowBots", "True"),
					Node("Faction", "Random"), Node("LockColor", "True"),
					Node("Color", Colours[i]), Node("LockSpawn", "False"), Node("Spawn", 0),
					Node("HomeLocation", home)));
				actors.Add(Actor("Spawn" + (i + 1), "mpspawn", home, "Neutral"));
				// All offsets fall inside the CompoundCells rectangle, which is already verified
				// clear.
				actors.Add(Actor(name + "Camp", "ju_royal_camp", home + new CVec(-5, -2), name, name));
				actors.Add(Actor(name + "Granary", "ju_granary", home + new CVec(1, -2), name, name));
				actors.Add(Actor(name + "Spear1", "ju_spearman", home + new CVec(-2, 3), name, name));
				actors.Add(Actor(name + "Spear2", "ju_spearman", home + new CVec(-1, 3), name, name));
				actors.Add(Actor(name + "Bow", "ju_slinger", home + new CVec(0, 3), name, name));
				slots.Add(new { slot = name, source = spawns[i].ToString(), start = home.ToString() });
			}
			// Mines inside a reserved compound are dropped. Other mines become Neutral wheat
			// fields, while gmine actors are not converted.
			foreach (var mine in desertActors.Where(a => a.Type == "mine"))
			{
				var c = mine.Get<LocationInit>().Value;
				if (!reserved.Contains(c))
					actors.Add(Actor("Wheat" + actors.Count, "wheat_field", c, "Neutral"));
			}
			map.PlayerDefinitions = players;
			map.ActorDefinitions = actors;
			map.RuleDefinitions = new MiniYaml(null, new[]
			{
				Group("World",
					Group("CovenantFactionStarts"),
					Group("CovenantDesertMap"),
					Group("MapStartingLocations",
						Node("SeparateTeamSpawnsCheckboxEnabled", "True"),
						Node("SeparateTeamSpawnsCheckboxVisible", "True")),
					Group("MapOptions",
						Node("ShortGameCheckboxEnabled", "True"),
						Node("ShortGameCheckboxLocked", "True"),
						Node("TechLevelDropdownVisible", "False"),
						Node("TechLevelDropdownLocked", "True")),
					Group("MapBuildRadius",
						Node("AllyBuildRadiusCheckboxVisible", "False"))),
				Group("Player",
					Group("LobbyPrerequisiteCheckbox@GLOBALFACTUNDEPLOY", Node("Visible", "False")),
					Group("LobbyPrerequisiteCheckbox@REUSABLEENGINEERS", Node("Visible", "False")),
					Group("DeveloperMode",
						Node("CheckboxEnabled", "False"), Node("CheckboxLocked", "True"),
						Node("CheckboxVisible", "False")),
					Group("ConquestVictoryConditions", Node("Objective", "Defeat the opposing camps.")),
					Group("Shroud", Node("FogCheckboxEnabled", "True"),
						Node("ExploredMapCheckboxEnabled", "False")))
			});
			// Each map is written to a folder named after its plan id, created if absent.
			var target = Path.Combine(repo, "zenlatec/mods/covenant/maps", id);
			Directory.CreateDirectory(target);
			using (var folder = new Folder(target))
				map.Save(folder);
			var provenance = new
			{
				id,
				title = map.Title,
				oramapSha256 = hash,
				map.Uid,
				playerSlots = spawns.Length,
				starts = slots,
				nativeResources = map.AllCells.Count(c => map.Resources[c].Type == 1),
				reclaimPositions = map.AllCells.Count(c => map.Resources[c].Type == 2),
				worldTiles = desertActors.Count(a => !Natural.Contains(a.Type) &&
					a.Type is not ("mpspawn" or "mine" or "gmine"))
			};
			File.WriteAllText(Path.Combine(target, "provenance.json"),
				JsonSerializer.Serialize(provenance, new JsonSerializerOptions { WriteIndented = true }) + "\n");
			ids.Add(provenance);
		}
		Console.WriteLine(JsonSerializer.Serialize(new { ok = true, maps = ids }));
	}

	/// <summary>
	/// An 11 × 8 rectangle (x −5..5, y −2..5, 88 cells) around home. Off-map cells are yielded too
	/// and fail Clear.
	/// </summary>
	static IEnumerable<CPos> CompoundCells(CPos home)
	{
		for (var y = -2; y <= 5; y++)
			for (var x = -5; x <= 5; x++)
				yield return home + new CVec(x, y);
	}

	/// <summary>
	/// With a slot, the actor also gets a CovenantStartSlot entry naming its player.
	/// </summary>
	static MiniYamlNode Actor(string id, string type, CPos cell, string owner, string? slot = null)
	{
		var nodes = new List<MiniYamlNode> { Node("Owner", owner), Node("Location", cell) };
		if (slot != null)
			nodes.Add(Node("CovenantStartSlot", slot));
		return new MiniYamlNode(id, new MiniYaml(type, nodes));
	}

}
