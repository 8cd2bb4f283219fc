/*
 * Checks that a Covenant match test loaded exactly the mod's default rules plus the overrides a
 * job file declares, and records the verdict as JSON. WorldLoaded checks the environment and map
 * title, then runs RunAudit at once, or hands the world to Tick when the job carries mapEvidence
 * so the audit runs ten ticks later. RunAudit reads the job and passes it to one experiment
 * validator, which throws on any drift. It then applies the declared numeric overrides to the
 * serialized default actor rules and compares them, and every weapon, with the live map rules.
 * ConfirmationIdentity adds map-file hashes and start-layout checks, and Report holds the result,
 * which the startup-only path in Tick also writes out.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using ZenlaTec.GameRules;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Warheads;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits;

/// <summary>
/// Both hooks share pendingWorld, so a deferred audit is started from Tick exactly once.
/// </summary>
public sealed class CovenantDeapAudit : IWorldLoaded, ITick
{
	/// <summary>
	/// Holds the world from WorldLoaded until the tenth tick when the audit is deferred. It is
	/// cleared before RunAudit so the audit does not repeat.
	/// </summary>
	World pendingWorld;
	/// <summary>
	/// Counts ticks only while a world is pending. The audit fires when the count reaches 10.
	/// </summary>
	int pendingTicks;
	/// <summary>
	/// Set only when COVENANT_DEAP_STARTUP_ONLY equals "1", and only after WorldLoaded's gate
	/// passes.
	/// </summary>
	bool startupOnly;
	/// <summary>
	/// Counts ticks in startup-only mode. The probe file is written when the count reaches 125, and
	/// because the test is equality it fires once.
	/// </summary>
	int startupTicks;
	/// <summary>
	/// Holds the last audit result as an anonymous object: either the full evidence, or
	/// simulationSound false with the exception text. It is null until RunAudit has run.
	/// </summary>
	public object Report { get; private set; }

	/// <summary>
	/// Projects every trait info of the actor with CovenantBalanceExportCommand.Trait and reparses
	/// the serialized array as a mutable JsonNode. RunAudit can then find elements by their trait
	/// and fields properties, overwrite values and compare JSON strings.
	/// </summary>
	static System.Text.Json.Nodes.JsonNode ActorRules(ActorInfo actor) => System.Text.Json.Nodes.JsonNode.Parse(JsonSerializer.Serialize(actor.TraitInfos<TraitInfo>().Select(CovenantBalanceExportCommand.Trait).ToArray()));
	/// <summary>
	/// Serializes the weapon's fields, its projectile type and fields (null when it has none), and
	/// each warhead's type and fields in order. Callers compare the resulting strings directly, so
	/// any field difference or warhead reordering counts as a mismatch.
	/// </summary>
	static string WeaponRules(WeaponInfo weapon) => JsonSerializer.Serialize(new
	{
		fields = CovenantBalanceExportCommand.Fields(weapon), projectile = weapon.Projectile == null ? null : new { type = weapon.Projectile.GetType().Name, fields = CovenantBalanceExportCommand.Fields(weapon.Projectile) },
		warheads = weapon.Warheads.Select(w => new { type = w.GetType().Name, fields = CovenantBalanceExportCommand.Fields(w) }).ToArray()
	});

	/// <summary>
	/// Accepts either an unchanged control (buildSpeedPercent 0 and no changes) or the five-percent
	/// trial. The trial must carry exactly one BuildDuration change for each of the 31 buildable
	/// eg_ actors.
	/// </summary>
	static void EgyptBuildSpeedOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, JsonElement job, JsonElement[] changes)
	{
		var pct = job.GetProperty("buildSpeedPercent").GetInt32();
		if (pct != 0 && pct != 5) throw new InvalidDataException("Only the initial Egyptian speed trial is declared.");
		// Maps each buildable actor whose key starts with eg_ to its default BuildDuration. The
		// roster must hold exactly 31 entries in both cases.
		var eg = actors.Where(p => p.Key.StartsWith("eg_", StringComparison.Ordinal) && p.Value.HasTraitInfo<BuildableInfo>()).ToDictionary(p => p.Key, p => p.Value.TraitInfo<BuildableInfo>().BuildDuration);
		if (eg.Count != 31 || changes.Length != (pct == 0 ? 0 : eg.Count)) throw new InvalidDataException("Require the complete Egyptian roster or an unchanged control.");
		var seen = new HashSet<string>();
		foreach (var c in changes) {
			var actor = c.GetProperty("actor").GetString();
			// An actor outside the roster gets 0 here and so fails the baseline <= 0 test below.
			var baseline = eg.GetValueOrDefault(actor);
			// The expected value is the baseline divided by 1.05, rounded to nearest and never
			// below 1: for baseline 120, (12000 + 52) / 105 = 114. The seen set rejects a second
			// change for the same actor.
			if (!seen.Add(actor) || c.GetProperty("field").GetString() != "Buildable.BuildDuration" || baseline <= 0 || c.GetProperty("baseline").GetInt32() != baseline || c.GetProperty("value").GetInt32() != Math.Max(1, (int)((baseline * 100L + 52) / 105))) throw new InvalidDataException("Unexpected actor, field, baseline or rounded five-percent production time.");
		}
	}

	/// <summary>
	/// Control has healthPercent 0 and no changes. The trial has 10 and exactly one change raising
	/// eg_war_chariot from its default 26000 HP to 28600, which is 26000 plus ten percent. Any
	/// buildSpeedPercent key rejects the job, so the two experiments never combine.
	/// </summary>
	static void EgyptWarChariotOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, JsonElement job, JsonElement[] changes)
	{
		var pct = job.GetProperty("healthPercent").GetInt32();
		if ((pct != 0 && pct != 10) || job.TryGetProperty("buildSpeedPercent", out _)) throw new InvalidDataException("Only ordinary control or the isolated War Chariot health trial is declared.");
		// Single throws if the actor is absent, and RunAudit's catch turns that into a failed
		// report.
		var baseline = actors.Single(p => p.Key == "eg_war_chariot").Value.TraitInfo<HealthInfo>().HP;
		if (baseline != 26000 || changes.Length != (pct != 0 ? 1 : 0)) throw new InvalidDataException("Require the ordinary War Chariot health baseline and exactly one field.");
		foreach (var c in changes)
			if (c.GetProperty("actor").GetString() != "eg_war_chariot" || c.GetProperty("field").GetString() != "Health.HP" || c.GetProperty("baseline").GetInt32() != baseline || c.GetProperty("value").GetInt32() != 28600) throw new InvalidDataException("Unexpected War Chariot actor, field, baseline or health value.");
	}

	/// <summary>
	/// skirmisherHp 5500 means control with no changes. 6500 requires exactly one Health.HP change
	/// on eg_desert_skirmisher from 5500 to 6500, and keys from the other two experiments reject
	/// the job.
	/// </summary>
	static void EgyptSkirmisherOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, JsonElement job, JsonElement[] changes)
	{
		var skirmisherHp = job.GetProperty("skirmisherHp").GetInt32();
		if ((skirmisherHp != 5500 && skirmisherHp != 6500) || job.TryGetProperty("buildSpeedPercent", out _) || job.TryGetProperty("healthPercent", out _)) throw new InvalidDataException("Only ordinary control or the isolated Desert Skirmisher health trial is declared.");
		var baseline = actors.Single(p => p.Key == "eg_desert_skirmisher").Value.TraitInfo<HealthInfo>().HP;
		if (baseline != 5500 || changes.Length != (skirmisherHp != 5500 ? 1 : 0)) throw new InvalidDataException("Require the ordinary Desert Skirmisher baseline and exactly one child-actor field.");
		foreach (var c in changes)
			if (c.GetProperty("actor").GetString() != "eg_desert_skirmisher" || c.GetProperty("field").GetString() != "Health.HP" || c.GetProperty("baseline").GetInt32() != baseline || c.GetProperty("value").GetInt32() != 6500) throw new InvalidDataException("Unexpected Desert Skirmisher actor, field, baseline or health value.");
	}

	/// <summary>
	/// Each profile fixes target HP for eg_desert_skirmisher and eg_archer. Only targets that
	/// differ from the defaults of 5500 and 4500 may appear as changes.
	/// </summary>
	static void EgyptEarlyInfantryOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, JsonElement job, JsonElement[] changes)
	{
		if (job.TryGetProperty("buildSpeedPercent", out _) || job.TryGetProperty("healthPercent", out _)) throw new InvalidDataException("Do not mix private experiments.");
		var profile = job.GetProperty("profile").GetString();
		var expected = profile switch
		{
			"ordinary" => new[] { 5500, 4500 }, "skirmisher-only" => new[] { 6500, 4500 }, "skirmisher-and-archer" => new[] { 6500, 5000 }, _ => throw new InvalidDataException("Unknown early infantry profile.")
		};
		// The job's skirmisherHp and archerHp must restate the profile's targets exactly.
		if (job.GetProperty("skirmisherHp").GetInt32() != expected[0] || job.GetProperty("archerHp").GetInt32() != expected[1]) throw new InvalidDataException("Early infantry metadata does not match the declared profile.");
		var names = new[] { "eg_desert_skirmisher", "eg_archer" }; var baselines = new[] { 5500, 4500 };
		for (var i = 0; i < names.Length; i++)
			if (actors.Single(p => p.Key == names[i]).Value.TraitInfo<HealthInfo>().HP != baselines[i]) throw new InvalidDataException("Require unchanged ordinary child-actor health baselines.");
		// Counts the profile targets that differ from their baselines. For skirmisher-only, 6500
		// differs from 5500 but 4500 equals 4500, so exactly one change is required.
		// Skirmisher-and-archer requires two and ordinary requires none.
		if (changes.Length != expected.Where((v, i) => v != baselines[i]).Count()) throw new InvalidDataException("Require exactly the declared child-actor health fields.");
		var seen = new HashSet<string>();
		foreach (var c in changes)
		{
			var actor = c.GetProperty("actor").GetString(); var i = Array.IndexOf(names, actor);
			// The expected[i] == baselines[i] test rejects a change for an actor the profile
			// leaves at its default. The seen set rejects repeats.
			if (i < 0 || !seen.Add(actor) || expected[i] == baselines[i] || c.GetProperty("field").GetString() != "Health.HP" || c.GetProperty("baseline").GetInt32() != baselines[i] || c.GetProperty("value").GetInt32() != expected[i]) throw new InvalidDataException("Unexpected early infantry actor, field, baseline or value.");
		}
	}

	/// <summary>
	/// Validates the early-units experiment, which moves both BuildDuration and HP of eg_archer and
	/// eg_desert_skirmisher through a four-value genome.
	/// </summary>
	static void EgyptEarlyUnitsOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, JsonElement job, JsonElement[] changes)
	{
		var allowed = new[] { "schemaVersion", "requestSha256", "candidateId", "caseId", "overrides", "scenario", "matchTicks", "timestep", "experiment", "profile", "genome", "map", "mapEvidence", "mapSha256", "gpuDevice" };
		// Rejects duplicate or unlisted top-level keys, which also shuts out the other
		// experiments' keys. It also pins schemaVersion 1, 67500 match ticks and timestep 40.
		if (job.EnumerateObject().Select(p => p.Name).Distinct().Count() != job.EnumerateObject().Count() || job.EnumerateObject().Any(p => !allowed.Contains(p.Name)) || job.GetProperty("schemaVersion").GetInt32() != 1 || job.GetProperty("matchTicks").GetInt32() != 67500 || job.GetProperty("timestep").GetInt32() != 40) throw new InvalidDataException("Require exact early-unit metadata without mixed experiments or changed match timing.");
		var scenario = job.GetProperty("scenario"); var west = scenario.GetProperty("west").GetString(); var east = scenario.GetProperty("east").GetString();
		// One side must be egypt and the other judah or babylon, and caseId must equal the
		// scenario id.
		if (!((west == "egypt" && (east == "judah" || east == "babylon")) || (east == "egypt" && (west == "judah" || west == "babylon"))) || job.GetProperty("caseId").GetString() != scenario.GetProperty("id").GetString()) throw new InvalidDataException("Require Egypt against exactly Judah or Babylon and the declared case identity.");
		var profile = job.GetProperty("profile").GetString();
		// Each profile fixes the genome, the candidate id and the override count. Early-units-only
		// changes all four genome entries, so it needs four overrides.
		var expected = profile switch
		{
			"ordinary" => (new[] { 120, 4500, 180, 5500 }, "deap-a21e083d462decd594ca", 0),
			"early-units-only" => (new[] { 114, 4725, 171, 5775 }, "deap-44013702b1ed2c3bcbbe", 4),
			_ => throw new InvalidDataException("Unknown early-unit profile.")
		};
		if (job.GetProperty("candidateId").GetString() != expected.Item2 || changes.Length != expected.Item3 || !job.GetProperty("genome").EnumerateArray().Select(v => v.GetInt32()).SequenceEqual(expected.Item1)) throw new InvalidDataException("Early-unit candidate identity, genome or override count drift.");
		// Baselines and genome share the index actor * 2 + field: 0 is archer BuildDuration, 1
		// archer HP, 2 skirmisher BuildDuration and 3 skirmisher HP. The cost array holds each
		// actor's default Valued.Cost.
		var names = new[] { "eg_archer", "eg_desert_skirmisher" }; var fields = new[] { "Buildable.BuildDuration", "Health.HP" }; var baselines = new[] { 120, 4500, 180, 5500 }; var cost = new[] { 160, 280 };
		for (var i = 0; i < names.Length; i++)
		{
			var info = actors.Single(p => p.Key == names[i]).Value;
			if (info.TraitInfo<BuildableInfo>().BuildDuration != baselines[i * 2] || info.TraitInfo<HealthInfo>().HP != baselines[i * 2 + 1] || info.TraitInfo<ValuedInfo>().Cost != cost[i]) throw new InvalidDataException("Require unchanged ordinary early-unit cost, health and production baselines.");
		}
		var seen = new HashSet<int>();
		// For a skirmisher HP change, actor 1 and field 1 give index 3, so baseline 5500 and value
		// 5775 are expected.
		foreach (var c in changes) { var actor = Array.IndexOf(names, c.GetProperty("actor").GetString()); var field = Array.IndexOf(fields, c.GetProperty("field").GetString()); var index = actor * 2 + field;
			// Each change must carry exactly the keys actor, baseline, field and value. The
			// negative-index tests run before index is used, and seen rejects a second change to
			// the same slot.
			if (!c.EnumerateObject().Select(p => p.Name).OrderBy(s => s).SequenceEqual(["actor", "baseline", "field", "value"]) || actor < 0 || field < 0 || !seen.Add(index) || expected.Item1[index] == baselines[index] || c.GetProperty("baseline").GetInt32() != baselines[index] || c.GetProperty("value").GetInt32() != expected.Item1[index]) throw new InvalidDataException("Unexpected early-unit actor, field, baseline, value or duplicate override.");
		}
	}

	/// <summary>
	/// Validates the archer bow damage trial. archerBowDamage 850 means control with no changes,
	/// 950 means one weapon-damage change, and the candidate id must match the chosen value.
	/// </summary>
	static void EgyptArcherOutputOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, WeaponInfo weapon, JsonElement job, JsonElement[] changes)
	{
		// Keys belonging to the health, speed, profile or price experiments reject the job.
		foreach (var k in new[] { "healthPercent", "buildSpeedPercent", "skirmisherHp", "archerHp", "profile", "archerCost" }) if (job.TryGetProperty(k, out _)) throw new InvalidDataException("Do not mix private experiments.");
		var damage = job.GetProperty("archerBowDamage").GetInt32();
		if ((damage != 850 && damage != 950) || changes.Length != (damage != 850 ? 1 : 0)) throw new InvalidDataException("Only ordinary or the isolated Archer bow damage scalar is declared.");
		if (job.GetProperty("candidateId").GetString() != (damage == 850 ? "deap-116271d7795cd35d3b3a" : "deap-f5e5cb0d65b3c9fde637")) throw new InvalidDataException("Archer output candidate identity does not match its scalar.");
		// Collects, sorted, every actor with an armament whose weapon name equals CovenantEgyptBow
		// ignoring case. Only eg_archer may use it, so changing that weapon reaches one unit.
		var users = actors.Where(p => p.Value.TraitInfos<ArmamentInfo>().Any(a => string.Equals(a.Weapon, "CovenantEgyptBow", StringComparison.OrdinalIgnoreCase))).Select(p => p.Key).OrderBy(s => s).ToArray();
		if (!users.SequenceEqual(["eg_archer"])) throw new InvalidDataException("Unexpected dedicated bow user set.");
		var names = new[] { "eg_archer", "eg_desert_skirmisher", "eg_war_chariot" }; var baselines = new[] { 4500, 5500, 26000 };
		for (var i = 0; i < names.Length; i++) if (actors.Single(p => p.Key == names[i]).Value.TraitInfo<HealthInfo>().HP != baselines[i]) throw new InvalidDataException("Archer output requires ordinary actor health.");
		// Reads the default bow through the same serialization RunAudit compares. Its single
		// SpreadDamageWarhead must deal 850.
		var root = System.Text.Json.Nodes.JsonNode.Parse(WeaponRules(weapon));
		var warhead = root!["warheads"]!.AsArray().Single(w => w!["type"]!.GetValue<string>() == "SpreadDamageWarhead");
		if (warhead!["fields"]!["Damage"]!.GetValue<int>() != 850) throw new InvalidDataException("Unexpected ordinary dedicated bow damage.");
		// A change has exactly five properties and names the lowercase weapon key used in the
		// rules' weapon table. RunAudit applies its value in the weapon comparison, not to actor
		// traits.
		foreach (var c in changes)
			if (c.EnumerateObject().Count() != 5 || c.GetProperty("actor").GetString() != "eg_archer" || c.GetProperty("weapon").GetString() != "covenantegyptbow" || c.GetProperty("field").GetString() != "Weapon.Warhead@Damage.Damage" || c.GetProperty("baseline").GetInt32() != 850 || c.GetProperty("value").GetInt32() != 950) throw new InvalidDataException("Unexpected Archer output actor, weapon, field, baseline or value.");
	}

	/// <summary>
	/// Extends the bow trial with a price step. The ordinary, output-only and output-and-price
	/// profiles each fix bow damage, archer cost, candidate id and the number of changes (0, 1 or
	/// 2).
	/// </summary>
	static void EgyptArcherPriceOverrides(IEnumerable<KeyValuePair<string, ActorInfo>> actors, WeaponInfo weapon, JsonElement job, JsonElement[] changes)
	{
		foreach (var key in new[] { "healthPercent", "buildSpeedPercent", "skirmisherHp", "archerHp" }) if (job.TryGetProperty(key, out _)) throw new InvalidDataException("Do not mix private experiments.");
		// Compares the count of distinct key names with the total count, rejecting a job object
		// that repeats a key.
		if (job.EnumerateObject().Select(p => p.Name).Distinct().Count() != job.EnumerateObject().Count()) throw new InvalidDataException("Duplicate job metadata.");
		var expected = job.GetProperty("profile").GetString() switch
		{
			"ordinary" => (850, 160, "deap-52dc35879ad95f466818", 0),
			"output-only" => (950, 160, "deap-09b09421e9259fae7336", 1),
			"output-and-price" => (950, 180, "deap-8b617e62e926e79f1074", 2),
			_ => throw new InvalidDataException("Unknown Archer price profile.")
		};
		if (job.GetProperty("archerBowDamage").GetInt32() != expected.Item1 || job.GetProperty("archerCost").GetInt32() != expected.Item2 || job.GetProperty("candidateId").GetString() != expected.Item3 || changes.Length != expected.Item4) throw new InvalidDataException("Archer price identity, metadata or override count drift.");
		var users = actors.Where(p => p.Value.TraitInfos<ArmamentInfo>().Any(a => string.Equals(a.Weapon, "CovenantEgyptBow", StringComparison.OrdinalIgnoreCase))).Select(p => p.Key).OrderBy(s => s).ToArray();
		if (!users.SequenceEqual(["eg_archer"])) throw new InvalidDataException("Unexpected dedicated bow user set.");
		var names = new[] { "eg_archer", "eg_desert_skirmisher", "eg_war_chariot" }; var baselines = new[] { 4500, 5500, 26000 };
		for (var i = 0; i < names.Length; i++) if (actors.Single(p => p.Key == names[i]).Value.TraitInfo<HealthInfo>().HP != baselines[i]) throw new InvalidDataException("Archer price requires ordinary actor health.");
		var archer = actors.Single(p => p.Key == "eg_archer").Value;
		// The default archer must still cost 160 and take 120 to build, so the cost change starts
		// from a known value.
		if (archer.TraitInfo<ValuedInfo>().Cost != 160 || archer.TraitInfo<BuildableInfo>().BuildDuration != 120) throw new InvalidDataException("Require ordinary Archer cost and build duration.");
		var root = System.Text.Json.Nodes.JsonNode.Parse(WeaponRules(weapon));
		var warhead = root!["warheads"]!.AsArray().Single(w => w!["type"]!.GetValue<string>() == "SpreadDamageWarhead");
		// Besides damage 850, the default bow must keep ReloadDelay 35 and Range 5632.
		if (warhead!["fields"]!["Damage"]!.GetValue<int>() != 850 || root["fields"]!["ReloadDelay"]!.GetValue<int>() != 35 || root["fields"]!["Range"]!.GetValue<int>() != 5632) throw new InvalidDataException("Unexpected ordinary dedicated bow baseline.");
		var seen = new HashSet<string>();
		foreach (var c in changes)
		{
			var field = c.GetProperty("field").GetString();
			var damageChange = field == "Weapon.Warhead@Damage.Damage";
			// A damage change carries the weapon key on top of the four shared keys. Comparing the
			// sorted name lists enforces exactly one of the two shapes.
			var keys = damageChange ? new[] { "actor", "weapon", "field", "baseline", "value" } : new[] { "actor", "field", "baseline", "value" };
			// A damage change is allowed only when the profile raises damage, moving it from 850
			// to 950. Any other change must be Valued.Cost, allowed only in output-and-price,
			// moving cost from 160 to 180. The seen set keeps each field to one change.
			if (!c.EnumerateObject().Select(p => p.Name).OrderBy(s => s).SequenceEqual(keys.OrderBy(s => s)) || !seen.Add(field!) || c.GetProperty("actor").GetString() != "eg_archer" ||
				(damageChange ? expected.Item1 == 850 || c.GetProperty("weapon").GetString() != "covenantegyptbow" || c.GetProperty("baseline").GetInt32() != 850 || c.GetProperty("value").GetInt32() != 950 :
				field != "Valued.Cost" || expected.Item2 != 180 || c.GetProperty("baseline").GetInt32() != 160 || c.GetProperty("value").GetInt32() != 180))
				throw new InvalidDataException("Unexpected Archer price actor, weapon, field, baseline or value.");
		}
	}

	/// <summary>
	/// Returns true with no report when the job has no mapEvidence. Otherwise it records named
	/// boolean checks of the loaded map and each listed player's starting state against that
	/// evidence. The result is sound only when every check holds.
	/// </summary>
	static (bool Sound, object Report) ConfirmationIdentity(World world, JsonElement job)
	{
		if (!job.TryGetProperty("mapEvidence", out var expected)) return (true, null);
		var checks = new Dictionary<string, bool>();
		// Hashes a file from the map package with SHA-256 and formats it as lowercase hex,
		// matching the evidence strings.
		string FileSha(string file) { using var s = world.Map.Package.GetStream(file); using var h = SHA256.Create(); return Convert.ToHexString(h.ComputeHash(s)).ToLowerInvariant(); }
		var terrainSha = FileSha("map.bin"); var yamlSha = FileSha("map.yaml");
		checks["exact-terrain-bytes"] = terrainSha == expected.GetProperty("terrainSha256").GetString();
		checks["exact-generated-map-yaml"] = yamlSha == expected.GetProperty("yamlSha256").GetString();
		checks["map-size"] = world.Map.MapSize.ToString() == expected.GetProperty("mapSize").GetString();
		// Bounds are compared as the text left,top,width,height.
		var bounds = world.Map.Bounds; checks["map-bounds"] = $"{bounds.Left},{bounds.Top},{bounds.Width},{bounds.Height}" == expected.GetProperty("bounds").GetString();
		var players = new List<object>();
		var wanted = expected.GetProperty("players").EnumerateArray().ToArray();
		// A footprint is legal when every tile lies on the map, has a terrain type the building
		// accepts and holds no other building actor.
		bool BuildingFootprint(Actor a) { var info = a.Info.TraitInfo<BuildingInfo>(); return info.Tiles(a.Location).All(cell => world.Map.Contains(cell) && info.TerrainTypes.Contains(world.Map.GetTerrainInfo(cell).Type) && !world.ActorMap.GetActorsAt(cell).Any(b => b != a && b.Info.HasTraitInfo<BuildingInfo>())); }
		foreach (var item in wanted)
		{
			var name = item.GetProperty("name").GetString();
			var player = world.Players.Single(q => q.InternalName == name);
			// Takes the live, in-world actors the player owns, excluding the player actor itself.
			var actors = world.Actors.Where(a => a.Owner == player && a.IsInWorld && !a.IsDead && a != player.PlayerActor).ToArray();
			var buildings = actors.Where(a => a.Info.HasTraitInfo<BuildingInfo>()).ToArray();
			checks[$"{name}-home"] = player.HomeLocation.ToString() == item.GetProperty("home").GetString();
			checks[$"{name}-faction"] = player.Faction.InternalName == item.GetProperty("faction").GetString();
			// Requires exactly two buildings, and each listed type and cell must match exactly one
			// of them.
			checks[$"{name}-exact-start-buildings"] = buildings.Length == 2 && item.GetProperty("buildings").EnumerateArray().All(b => buildings.Count(a => a.Info.Name == b.GetProperty("type").GetString() && a.Location.ToString() == b.GetProperty("cell").GetString()) == 1);
			// The sorted names of mobile actors must equal the sorted list, so duplicate types
			// count.
			checks[$"{name}-start-mobile-types"] = actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).Select(a => a.Info.Name).OrderBy(s => s).SequenceEqual(item.GetProperty("mobileTypes").EnumerateArray().Select(s => s.GetString()!).OrderBy(s => s));
			checks[$"{name}-legal-building-footprints"] = buildings.All(BuildingFootprint);
			// Single throws unless exactly one harvester exists. The exception reaches RunAudit's
			// catch and fails the report.
			var harvester = actors.Single(a => a.Info.HasTraitInfo<HarvesterInfo>());
			// Judah's opponent is Opposition, and any other listed player's opponent is Judah.
			var enemy = world.Players.Single(q => q.InternalName == (name == "Judah" ? "Opposition" : "Judah"));
			// Asks the harvester's own path finder for a route from its cell to the cell four
			// below the enemy home, with only immovable actors as blockers. Any nonempty path
			// passes.
			checks[$"{name}-native-cross-map-cart-path"] = harvester.Trait<Mobile>().PathFinder.FindPathToTargetCell(harvester, new[] { harvester.Location }, enemy.HomeLocation + new CVec(0, 4), BlockedByActor.Immovable, null, null, true).Count > 0;
			players.Add(new { name, faction = player.Faction.InternalName, home = player.HomeLocation.ToString(), actors = actors.Select(a => new { type = a.Info.Name, cell = a.Location.ToString() }).ToArray() });
		}
		// Counts combatant players across the whole world, so a third combatant fails the
		// identity.
		checks["only-two-combatant-owners"] = world.Players.Count(p => !p.NonCombatant) == 2;
		return (checks.Values.All(b => b), new { status = checks.Values.All(b => b), layout = expected.GetProperty("layout").GetString(), sourceMap = expected.GetProperty("sourceMap").GetString(), terrainSha256 = terrainSha, yamlSha256 = yamlSha, checks, players, evidenceBoundary = "Read-only actual map bytes, initial compounds and native path existence; no orders, damage, movement changes or outcome inference." });
	}

	/// <summary>
	/// Acts only in regular worlds whose map title starts with the Covenant match-test prefix, and
	/// only while COVENANT_PLAYTEST is skirmish-match.
	/// </summary>
	void IWorldLoaded.WorldLoaded(World world, WorldRenderer renderer)
	{
		if (Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") != "skirmish-match" || world.Type != WorldType.Regular || !world.Map.Title.StartsWith("Covenant Match Test - ", StringComparison.Ordinal)) return;
		startupOnly = Environment.GetEnvironmentVariable("COVENANT_DEAP_STARTUP_ONLY") == "1";
		// A job with mapEvidence defers the audit to the tenth tick. A missing or unparsable job
		// is swallowed here, so RunAudit runs now and records the error in Report.
		try { using var raw = JsonDocument.Parse(File.ReadAllBytes(Environment.GetEnvironmentVariable("COVENANT_DEAP_JOB")!)); if (raw.RootElement.TryGetProperty("mapEvidence", out _)) { pendingWorld = world; return; } } catch { }
		RunAudit(world);
	}
	void ITick.Tick(Actor self)
	{
		// The pending world is cleared before RunAudit, so the deferred audit runs once.
		if (pendingWorld != null && ++pendingTicks == 10) { var w = pendingWorld; pendingWorld = null; RunAudit(w); }
		// At tick 125 in startup-only mode, this closes the axeman observer if one is found. It
		// then writes the audit and observer reports to COVENANT_DEAP_STARTUP_OUTPUT, which must
		// be an absolute path, and schedules Game.Exit after a delay of 1000.
		if (startupOnly && ++startupTicks == 125) { var output = Environment.GetEnvironmentVariable("COVENANT_DEAP_STARTUP_OUTPUT") ?? ""; if (!Path.IsPathFullyQualified(output)) throw new InvalidDataException("Need an absolute startup-only output."); var axeman = CovenantAxemanObserver.Find(self.World); axeman?.Close(); File.WriteAllText(output, JsonSerializer.Serialize(new { status = "native-startup-only-clean-exit", tick = startupTicks, audit = Report, archer = axeman?.Report, evidenceBoundary = "Intentional initial-world probe, not a battle outcome or full-game acceptance." }, new JsonSerializerOptions { WriteIndented = true })); Game.RunAfterDelay(1_000, Game.Exit); }
	}
	/// <summary>
	/// Validates a pure observation run: no overrides, the ordinary profile, an empty genome, a
	/// fixed candidate id, axemanObservation true and COVENANT_AXEMAN_OBSERVER set to 1. The
	/// eg_axeman actor and weapon must also keep their default baselines.
	/// </summary>
	static void EgyptAxemanObservation(IEnumerable<KeyValuePair<string, ActorInfo>> actors, WeaponInfo weapon, JsonElement job, JsonElement[] changes)
	{
		var allowed = new[] { "schemaVersion", "requestSha256", "candidateId", "caseId", "overrides", "scenario", "matchTicks", "timestep", "experiment", "profile", "genome", "axemanObservation", "map", "mapEvidence", "mapSha256", "gpuDevice" };
		if (job.EnumerateObject().Select(p => p.Name).Distinct().Count() != job.EnumerateObject().Count() || job.EnumerateObject().Any(p => !allowed.Contains(p.Name)) || changes.Length != 0 || job.GetProperty("profile").GetString() != "ordinary" || job.GetProperty("genome").GetArrayLength() != 0 || job.GetProperty("candidateId").GetString() != "deap-57f424b17ba5de6aa98a" || job.GetProperty("axemanObservation").ValueKind != JsonValueKind.True || Environment.GetEnvironmentVariable("COVENANT_AXEMAN_OBSERVER") != "1") throw new InvalidDataException("Require the exact ordinary Axeman observation identity, zero overrides and explicit instrumentation.");
		var actor = actors.Single(p => p.Key == "eg_axeman").Value;
		// The default rules must give HP 9500, cost 240, build duration 180 and speed 52.
		if (actor.TraitInfo<HealthInfo>().HP != 9500 || actor.TraitInfo<ValuedInfo>().Cost != 240 || actor.TraitInfo<BuildableInfo>().BuildDuration != 180 || actor.TraitInfo<MobileInfo>().Speed != 52) throw new InvalidDataException("Require unchanged ordinary Axeman actor baselines.");
		var rules = System.Text.Json.Nodes.JsonNode.Parse(WeaponRules(weapon));
		// The axe must keep ReloadDelay 24, Range 1536 and SpreadDamageWarhead damage 1900.
		if (rules!["fields"]!["ReloadDelay"]!.GetValue<int>() != 24 || rules["fields"]!["Range"]!.GetValue<int>() != 1536 || rules["warheads"]!.AsArray().Single(w => w!["type"]!.GetValue<string>() == "SpreadDamageWarhead")!["fields"]!["Damage"]!.GetValue<int>() != 1900) throw new InvalidDataException("Require unchanged ordinary Axeman weapon baselines.");
	}

	/// <summary>
	/// Builds Report from the job named by COVENANT_DEAP_JOB and the live world, catching every
	/// exception into a failed report. It then writes Report to COVENANT_DEAP_AUDIT_OUTPUT when
	/// that is an absolute path.
	/// </summary>
	void RunAudit(World world)
	{
		try
		{
			var path = Environment.GetEnvironmentVariable("COVENANT_DEAP_JOB"); if (!Path.IsPathFullyQualified(path ?? "")) throw new InvalidDataException("Need an absolute DEAP job file.");
			var raw = File.ReadAllBytes(path!); using var doc = JsonDocument.Parse(raw);
			// Clones each override so it stays usable after the document is disposed; the clones
			// are serialized into Report after the try block.
			var overrides = doc.RootElement.GetProperty("overrides").EnumerateArray().Select(c => c.Clone()).ToArray();
			var failures = new List<string>();
			// The default rules are the reference, and the live rules come from world.Map.Rules.
			var exact = Game.ModData.DefaultRules;

			// At most one experiment flag can be true, since all of them compare the same string.
			var experimental = doc.RootElement.TryGetProperty("experiment", out var experiment);
			var egyptSpeed = experimental && experiment.GetString() == "egypt-build-speed-v1";
			var egyptWarChariot = experimental && experiment.GetString() == "egypt-war-chariot-health-v1";
			var egyptSkirmisher = experimental && experiment.GetString() == "egypt-skirmisher-health-v1";
			var egyptInfantry = experimental && experiment.GetString() == "egypt-early-infantry-health-v1";
			var egyptEarlyUnits = experimental && experiment.GetString() == "egypt-early-units-v1";
			var egyptArcherOutput = experimental && experiment.GetString() == "egypt-archer-output-v1";
			var egyptArcherPrice = experimental && experiment.GetString() == "egypt-archer-price-v1";
			var egyptAxeman = experimental && experiment.GetString() == "egypt-axeman-observation-v1";
			// Outside the axeman experiment, an axemanObservation key or any value for the
			// observer variable stops the audit.
			if (!egyptAxeman && (doc.RootElement.TryGetProperty("axemanObservation", out _) || Environment.GetEnvironmentVariable("COVENANT_AXEMAN_OBSERVER") != null)) throw new InvalidDataException("Axeman observation cannot mix with another experiment.");
			// Each validator throws on any mismatch, and an unknown experiment name throws as
			// well.
			if (experimental)
			{
				if (egyptSpeed) EgyptBuildSpeedOverrides(exact.Actors, doc.RootElement, overrides);
				else if (egyptWarChariot) EgyptWarChariotOverrides(exact.Actors, doc.RootElement, overrides);
				else if (egyptSkirmisher) EgyptSkirmisherOverrides(exact.Actors, doc.RootElement, overrides);
				else if (egyptInfantry) EgyptEarlyInfantryOverrides(exact.Actors, doc.RootElement, overrides);
				else if (egyptEarlyUnits) EgyptEarlyUnitsOverrides(exact.Actors, doc.RootElement, overrides);
				else if (egyptArcherOutput) EgyptArcherOutputOverrides(exact.Actors, exact.Weapons["covenantegyptbow"], doc.RootElement, overrides);
				else if (egyptArcherPrice) EgyptArcherPriceOverrides(exact.Actors, exact.Weapons["covenantegyptbow"], doc.RootElement, overrides);
				else if (egyptAxeman) EgyptAxemanObservation(exact.Actors, exact.Weapons["covenantegyptaxe"], doc.RootElement, overrides);
				else throw new InvalidDataException("Unknown private experiment.");
			}
			// Walks the default actors in key order, applies allowed overrides to their serialized
			// rules and compares the result with the live actor.
			foreach (var pair in exact.Actors.OrderBy(p => p.Key))
			{
				// world, player and their editor forms are skipped here. world and player get a
				// narrower trait comparison below.
				if (pair.Key == "world" || pair.Key == "player" || pair.Key == "editorworld" || pair.Key == "editorplayer") continue;
				var rules = ActorRules(pair.Value);
				foreach (var change in overrides.Where(c => c.GetProperty("actor").GetString() == pair.Key))
				{
					// In the archer output trial every change targets the bow weapon, so the actor
					// rules stay at their defaults.
					if (!egyptArcherOutput)
					{
						// Without an experiment, overrides may touch only eg_stone_thrower,
						// ju_sling_engine and ba_ram.
						if (!experimental && pair.Key is not ("eg_stone_thrower" or "ju_sling_engine" or "ba_ram")) throw new InvalidDataException("Protected actor.");
						var field = change.GetProperty("field").GetString();
						// In the price trial the damage change is handled by the weapon loop
						// instead.
						if (egyptArcherPrice && field == "Weapon.Warhead@Damage.Damage") continue;
						var info = field switch { "Valued.Cost" => "ValuedInfo", "Buildable.BuildDuration" => "BuildableInfo", "Health.HP" => "HealthInfo", _ => throw new InvalidDataException("Protected field.") };
						// The part after the dot names the field inside the trait: for example,
						// Health.HP reads HP from HealthInfo.
						var name = field.Split('.')[1];
						var node = rules!.AsArray().Single(t => t!["trait"]!.GetValue<string>() == info)!["fields"]!;
						var baseline = node![name]!.GetValue<int>();
						var value = change.GetProperty("value").GetInt32();
						// The declared baseline must equal the default, and the value must lie
						// within 20 percent of it: baseline 120 allows 96 through 144.
						if (baseline != change.GetProperty("baseline").GetInt32() || value < baseline * 0.8 || value > baseline * 1.2) throw new InvalidDataException("Unbounded native override.");
						node[name] = value;
					}
				}
				// A missing live actor or any difference in the serialized traits is recorded as a
				// failure instead of throwing.
				if (!world.Map.Rules.Actors.TryGetValue(pair.Key, out var live) || rules!.ToJsonString() != ActorRules(live).ToJsonString())
					failures.Add("actor:" + pair.Key);
			}
			foreach (var pair in exact.Weapons)
			{
				var rules = WeaponRules(pair.Value);
				// For the bow trials, the expected bow is the default with its SpreadDamageWarhead
				// damage set to archerBowDamage. Control at 850 therefore expects the bow
				// unchanged.
				if ((egyptArcherOutput || egyptArcherPrice) && pair.Key == "covenantegyptbow")
				{
					var parsed = System.Text.Json.Nodes.JsonNode.Parse(rules);
					var warhead = parsed!["warheads"]!.AsArray().Single(w => w!["type"]!.GetValue<string>() == "SpreadDamageWarhead")!["fields"]!;
					warhead["Damage"] = doc.RootElement.GetProperty("archerBowDamage").GetInt32();
					rules = parsed!.ToJsonString();
				}
				if (!world.Map.Rules.Weapons.TryGetValue(pair.Key, out var livePair) || rules != WeaponRules(livePair))
					failures.Add("weapon:" + pair.Key);
			}
			// Live actors and weapons that are absent from the defaults are failures too.
			foreach (var key in world.Map.Rules.Actors.Keys.Except(exact.Actors.Keys)) failures.Add("extra-actor:" + key);
			foreach (var key in world.Map.Rules.Weapons.Keys.Except(exact.Weapons.Keys)) failures.Add("extra-weapon:" + key);
			foreach (var key in new[] { "player", "world" })
			{
				// For world only LocomotorInfo is compared. For player every trait is compared
				// except ShroudInfo and ConquestVictoryConditionsInfo.
				Func<System.Text.Json.Nodes.JsonNode, bool> stable = t => key == "world" ? t!["trait"]!.GetValue<string>() == "LocomotorInfo" : t!["trait"]!.GetValue<string>() is not "ShroudInfo" and not "ConquestVictoryConditionsInfo";
				var exactTraits = ActorRules(exact.Actors[key]).AsArray().Where(stable).Select(t => t!.ToJsonString()).ToArray();
				var liveTraits = ActorRules(world.Map.Rules.Actors[key]).AsArray().Where(stable).Select(t => t!.ToJsonString()).ToArray();
				if (!exactTraits.SequenceEqual(liveTraits)) failures.Add(key + ":protected-traits");
			}
			// Single throws unless Judah and Opposition each exist exactly once.
			var judah = world.Players.Single(p => p.InternalName == "Judah"); var opposition = world.Players.Single(p => p.InternalName == "Opposition");
			// Both players must start with fog on and the explore-map option off.
			var shroudExact = judah.Shroud.FogEnabled && !judah.Shroud.ExploreMapEnabled && opposition.Shroud.FogEnabled && !opposition.Shroud.ExploreMapEnabled;
			var identity = ConfirmationIdentity(world, doc.RootElement);
			// The run is sound only with no rule failures, the expected shroud, timestep 40 and a
			// passing map identity.
			var simulationSound = failures.Count == 0 && shroudExact && world.Timestep == 40 && identity.Sound;
			// metadataSha256 hashes the exact job bytes that were read, as lowercase hex.
			Report = new { simulationSound, requestSha256 = doc.RootElement.GetProperty("requestSha256").GetString(), candidateId = doc.RootElement.GetProperty("candidateId").GetString(), caseId = doc.RootElement.GetProperty("caseId").GetString(), metadataSha256 = Convert.ToHexString(SHA256.HashData(raw)).ToLowerInvariant(), overrides, soundFailures = failures, mapEvidence = identity.Report, actualShroud = new[] { judah, opposition }.Select(p => new { p.InternalName, p.Shroud.FogEnabled, p.Shroud.ExploreMapEnabled }).ToArray(), evidenceBoundary = "Native resolved base actors/weapons and actual starting shroud, not human balance or AI equivalence." };
		}
		catch (Exception exception) { Report = new { simulationSound = false, error = exception.ToString() }; }
		var output = Environment.GetEnvironmentVariable("COVENANT_DEAP_AUDIT_OUTPUT");
		// Writes to a .tmp file first and then moves it over the target, replacing any existing
		// report with the finished one. A missing or relative path skips writing.
		if (Path.IsPathFullyQualified(output ?? "")) { File.WriteAllText(output + ".tmp", JsonSerializer.Serialize(Report, new JsonSerializerOptions { WriteIndented = true })); File.Move(output + ".tmp", output!, true); }
	}
}
