/*
 * Reads the mod's default rules and audits each player-level unit builder bot profile tied to the
 * judah, egypt or babylon prefixes, then prints one JSON object. It also records the scan radii of
 * named melee and ranged actors, and which siege actors carry siege targeting and the focus
 * priority. Each profile gets a dictionary of named boolean checks. The top-level passed flag
 * combines those checks with the radius, siege and faction-coverage conditions. Without
 * --report-only, a failed audit sets exit code 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Covenant.Traits;
using ZenlaTec.Support;

namespace ZenlaTec.Mods.Covenant;

/// <summary>Audits the native type-qualified production profile for every selectable faction.</summary>
public class CovenantAiCheckCommand : IUtilityCommand
{
	string IUtilityCommand.Name => "--covenant-check-ai";

	bool IUtilityCommand.ValidateArguments(string[] args)
	{
		// Only the command name alone, or the name followed by exactly --report-only, is accepted.
		return args.Length == 1 || (args.Length == 2 && args[1] == "--report-only");
	}

	[Desc("[--report-only]", "Audit resolved native faction production percentages, limits, queues and prerequisites.")]
	void IUtilityCommand.Run(Utility utility, string[] args)
	{
		// Sets the global Game.ModData to the utility's mod data and keeps the same object in a
		// local.
		var mod = Game.ModData = utility.ModData;
		var factions = new Dictionary<string, string> { ["ju"] = "judah", ["eg"] = "egypt", ["ba"] = "babylon" };
		// A module qualifies if any UnitsToBuild key starts with a prefix plus underscore, such as
		// "ju_archer". Modules with null UnitsToBuild are dropped.
		var bots = mod.DefaultRules.Actors["player"].TraitInfos<UnitBuilderBotModuleInfo>()
			.Where(m => m.UnitsToBuild != null && m.UnitsToBuild.Keys.Any(k => factions.Keys.Any(p => k.StartsWith(p + "_", StringComparison.Ordinal))))
			.ToArray();

		var profiles = bots.Select(m =>
		{
			// The prefix is the text before the first underscore. Keys from two prefixes make the
			// faction "mixed-or-unknown".
			var prefixes = m.UnitsToBuild.Keys.Select(k => k.Split('_')[0]).Distinct().ToArray();
			var faction = prefixes.Length == 1 && factions.TryGetValue(prefixes[0], out var resolved) ? resolved : "mixed-or-unknown";
			var support = mod.DefaultRules.Actors["player"].TraitInfoOrDefault<CovenantSupportBotModuleInfo>();
			// Support types are filtered by the first prefix only. A missing support module gives
			// an empty array, which fails the support check.
			var supportTypes = support?.SupportTypes.Where(id => id.StartsWith(prefixes[0] + "_", StringComparison.Ordinal)).ToArray() ?? Array.Empty<string>();
			// Shares 40, 35 and 25 pass the total check. Shares 50 and 60 fail it yet still pass
			// positive-shares, since each is within 1 to 100.
			var checks = new Dictionary<string, bool>
			{
				["single-faction"] = faction != "mixed-or-unknown",
				["percentage-total-100"] = m.UnitsToBuild.Values.Sum() == 100,
				["positive-shares"] = m.UnitsToBuild.Values.All(v => v > 0 && v <= 100),
				["support-exclusion-and-native-guard"] = supportTypes.Length > 0 &&
					supportTypes.All(id => mod.DefaultRules.Actors[id].HasTraitInfo<GuardInfo>()) &&
					mod.DefaultRules.Actors["player"].TraitInfos<SquadManagerBotModuleInfo>().Any(s => supportTypes.All(id =>
						s.ExcludeFromSquadsTypes.Contains(id) && s.ProtectionTypes.Contains(id))),
				["native-infantry-and-vehicle-queues"] = new HashSet<string>(m.UnitQueues).SetEquals(new[] { "Infantry", "Vehicle" }),
				["limits-reference-configured-units"] = m.UnitLimits != null && m.UnitLimits.All(kv => kv.Value > 0 && m.UnitsToBuild.ContainsKey(kv.Key)),
				["resolved-actors-are-paid-faction-buildables"] = m.UnitsToBuild.Keys.All(id =>
				{
					// An unknown actor id fails this check instead of throwing.
					if (!mod.DefaultRules.Actors.TryGetValue(id, out var a)) return false;
					var b = a.TraitInfoOrDefault<BuildableInfo>();
					return b != null && b.Prerequisites.Contains("~faction." + faction) &&
						b.Queue.Any(q => m.UnitQueues.Contains(q)) && !b.Prerequisites.Contains("~disabled") &&
						(a.TraitInfoOrDefault<ValuedInfo>()?.Cost ?? 0) > 0;
				})
			};
			return new
			{
				faction,
				passed = checks.Values.All(c => c),
				totalPercentage = m.UnitsToBuild.Values.Sum(),
				checks,
				percentages = m.UnitsToBuild.OrderBy(kv => kv.Key).ToDictionary(kv => kv.Key, kv => kv.Value),
				unitLimits = m.UnitLimits
			};
		}).OrderBy(p => p.faction).ToArray();

		var meleeIds = new[] { "ju_spearman", "ju_shield_guard", "ju_mighty_man", "eg_spearman", "eg_axeman", "eg_pharaoh_guard",
			"ba_spearman", "ba_swordsman", "ba_royal_guard", "ba_scout_rider", "ba_lancer", "ba_ram" };
		var rangedIds = new[] { "ju_slinger", "ju_archer", "ju_ambusher", "ju_benjaminite_bowman", "eg_archer", "eg_desert_skirmisher",
			"ba_bowman", "ba_skirmisher" };
		// The indexer and TraitInfo expect every listed id to exist with an AutoTargetInfo.
		var artilleryLedgers = new
		{
			melee = meleeIds.ToDictionary(id => id, id => mod.DefaultRules.Actors[id].TraitInfo<AutoTargetInfo>().ScanRadius),
			ranged = rangedIds.ToDictionary(id => id, id => mod.DefaultRules.Actors[id].TraitInfo<AutoTargetInfo>().ScanRadius)
		};

		var siegeSurfaceIds = new[] { "ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower" };
		var siegeSurfaces = siegeSurfaceIds.ToDictionary(id => id, id =>
		{
			var actor = mod.DefaultRules.Actors[id];
			var siegeTargeting = actor.TraitInfoOrDefault<CovenantSiegeAutoTargetInfo>();
			return new
			{
				approach = siegeTargeting?.RequiresCondition?.Expression,
				priority = actor.TraitInfos<AutoTargetPriorityInfo>().Any(t => t.RequiresCondition is VariableExpression v && v.Expression == "ai-siege-focus" && t.Priority == 2)
			};
		});
		// Collects every actor with siege targeting, not just the four surfaces above.
		var hasNativeBots = new HashSet<string>(mod.DefaultRules.Actors.Where(kv => kv.Value.HasTraitInfo<CovenantSiegeAutoTargetInfo>()).Select(kv => kv.Key));

		var payload = new
		{
			passed = profiles.All(p => p.passed) &&
				artilleryLedgers.melee.Values.All(r => r == 6) && artilleryLedgers.ranged.Values.All(r => r == -1) &&
				hasNativeBots.SetEquals(new[] { "ju_sling_engine", "eg_stone_thrower" }) &&
				factions.Values.ToHashSet().SetEquals(profiles.Select(p => p.faction)) &&
				siegeSurfaces.All(kv => kv.Key is "ju_sling_engine" or "eg_stone_thrower" ? kv.Value is { approach: "ai-siege-focus", priority: true }
					: kv.Value is { approach: null, priority: false }) &&
				profiles.Length == 3,
			profiles,
			artilleryLedgers,
			siegeSurfaces,
			interpretation = "Resolved native UnitBuilder production targets and build gates; not recruitment performance, support deployment or full-game balance."
		};
		// The JSON is printed whether or not the audit passed.
		Console.WriteLine(JsonSerializer.Serialize(payload));
		// With --report-only the exit code is left unchanged.
		if (args.Length == 1 && !payload.passed)
		{
			Console.Error.WriteLine("Resolved faction production profiles failed; see the preceding audit.");
			Environment.ExitCode = 1;
		}
	}
}
