/*
 * Cross-checks resolved rules so army water demand stays consistent. It covers all 48 faction
 * units plus six extra actors, matching each actor's water draw, its count of Power traits, and
 * the cargo-driven extra draw of the supply wagons. It also checks each faction's bot planning for
 * wells. The first mismatch throws InvalidDataException naming the actor or well.
 */
using System.IO;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Covenant.Traits;

namespace ZenlaTec.Mods.Covenant;

internal static class CovenantArmyWaterAudit
{
	public static void Validate(Ruleset rules)
	{
		var harvesters = Exts.ToHashSet(new[] { "ju_grain_cart", "ju_covered_wagon", "ju_camp_wagon", "eg_servant_cart", "eg_light_chariot", "eg_war_chariot", "eg_royal_chariot_archer", "eg_supply_wagon", "eg_royal_caravan", "ba_tribute_cart", "ba_supply_wagon", "ba_imperial_caravan" });
		var mounted = Exts.ToHashSet(new[] { "ju_scout_rider", "ba_scout_rider", "ba_lancer" });
		var engines = Exts.ToHashSet(new[] { "ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower" });
		var wagons = Exts.ToHashSet(new[] { "ju_covered_wagon", "eg_supply_wagon", "ba_supply_wagon" });
		var units = CovenantRoster.Units
			.Concat(CovenantEgyptRoster.Units)
			.Concat(CovenantBabylonRoster.Units)
			.ToArray();
		// The Distinct check catches an actor listed twice across rosters, which a plain length
		// check would let through.
		if (units.Length != 48 || units.Distinct().Count() != 48)
			throw new InvalidDataException("Army water audit requires all 48 faction units.");

		foreach (var name in units.Concat(new[] { "ju_ark_procession", "eg_serpent", "ba_spearman_echo", "ba_bowman_echo", "ba_swordsman_echo", "ba_skirmisher_echo" }))
		{
			var actor = rules.Actors[name];
			var powers = actor.TraitInfos<PowerInfo>().ToArray();
			// Harvesters are tested first, so ju_covered_wagon (also a wagon) expects 6, ba_lancer
			// 4, ba_ram 3, and anything unlisted 1.
			var expectedPower = harvesters.Contains(name) ? 6 : mounted.Contains(name) ? 4 : engines.Contains(name) || name == "ju_ark_procession" ? 3 : 1;
			// Demand is stored as negative amounts. Wagons need five Power traits (one default
			// plus four conditional), and every other actor needs exactly one.
			if (powers.Where(p => p.EnabledByDefault).Sum(p => p.Amount) != -expectedPower
				|| powers.Length != (wagons.Contains(name) ? 5 : 1))
				throw new InvalidDataException("Resolved army water demand or inheritance changed: " + name);
			if (wagons.Contains(name))
			{
				var cargo = actor.TraitInfo<CovenantWagonCargoInfo>();
				// Each passenger up to four enables one extra -1 through "water-passengers >= n",
				// so a full wagon draws 6 + 4 = 10.
				if (cargo.MaxWeight != 4 || cargo.LoadedCondition != "water-passengers"
					|| !powers.Where(p => !p.EnabledByDefault).Select(p => p.RequiresCondition.Expression).ToHashSet()
					.SetEquals(Enumerable.Range(1, 4).Select(i => "water-passengers >= " + i))
					|| powers.Where(p => !p.EnabledByDefault).Any(p => p.Amount != -1))
					throw new InvalidDataException("Embarked infantry water accounting changed: " + name);
			}
		}

		foreach (var faction in new[] { "ju", "eg", "ba" })
		{
			var well = faction + "_well";
			// Single throws if no bot module, or more than one, lists this well as a power type.
			var bot = rules.Actors["player"].TraitInfos<BaseBuilderBotModuleInfo>().Single(b => b.PowerTypes.Contains(well));
			if (bot.MinimumExcessPower != 40 || bot.MaximumExcessPower != 80
				|| bot.BuildingLimits.ContainsKey(well))
				throw new InvalidDataException("Army-aware native well planning changed: " + well);
		}
	}
}
