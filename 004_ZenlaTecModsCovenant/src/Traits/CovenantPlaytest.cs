/*
 * Runs, when the COVENANT_PLAYTEST environment variable names a known mode, a scripted acceptance
 * test on a regular map; in any regular game it also centers the camera on a fixed cell.
 * WorldLoaded collects the soldiers and grain carts, records Judah's earnings baseline and builds
 * at most one probe object for the chosen mode. Tick then advances every non-null probe with one
 * shared tick counter, issues scripted orders at tick 25, meters cart cargo, samples state every
 * 250 ticks and queues screenshots at fixed ticks. When the mode's end tick is reached it decides
 * pass or fail, writes a JSON report to COVENANT_TEST_OUTPUT, prints a result line and exits the
 * game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Covenant;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;
using JsonSerializer = System.Text.Json.JsonSerializer;
using JsonSerializerOptions = System.Text.Json.JsonSerializerOptions;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Local proving-ground camera and opt-in automated acceptance tests.")]
	public class CovenantPlaytestInfo : TraitInfo
	{
		/// <summary>
		/// Each instance starts empty; all of its state is filled in later by WorldLoaded.
		/// </summary>
		public override object Create(ActorInitializer init) { return new CovenantPlaytest(); }
	}

	public class CovenantPlaytest : IWorldLoaded, ITick
	{
		/// <summary>
		/// Filled only in movement mode, mapping each ordered soldier to the cell it was sent to.
		/// </summary>
		readonly Dictionary<Actor, CPos> destinations = new Dictionary<Actor, CPos>();
		/// <summary>
		/// Every cart that Tick meters must already have a key in these three maps, because the
		/// metering loop reads them with the indexer and a missing key throws.
		/// </summary>
		readonly Dictionary<Actor, int> lastCargo = new Dictionary<Actor, int>();
		readonly Dictionary<Actor, int> harvested = new Dictionary<Actor, int>();
		readonly Dictionary<Actor, int> unloaded = new Dictionary<Actor, int>();
		readonly List<object> samples = new List<object>();
		readonly List<object> stateCaptures = new List<object>();
		PlayerResources economy;
		Actor[] soldiers = Array.Empty<Actor>();
		Actor[] carts = Array.Empty<Actor>();
		CovenantProductionProbe production;
		CovenantRangedProbe ranged;
		CovenantRepairProbe repair;
		CovenantHarvestEdgeProbe harvestEdge;
		CovenantRosterProductionProbe rosterProduction;
		CovenantUnitProbe unitProbe;
		CovenantSiegeBalanceProbe siegeBalance;
		CovenantPowerProbe powers;
		CovenantBuildingStatesProbe buildingStates;
		CovenantAnimationProbe animations;
		CovenantAudioProbe audio;
		CovenantWaterProbe water;
		WorldRenderer renderer;
		string mode;
		int ticks;
		/// <summary>
		/// Baseline so that reported earnings leave out whatever Judah had already earned when the
		/// world loaded.
		/// </summary>
		int earnedAtStart;
		/// <summary>
		/// Peak count over the run, so a later lower count never lowers it.
		/// </summary>
		int damagedSoldiers;
		bool finished;

		void IWorldLoaded.WorldLoaded(World world, WorldRenderer wr)
		{
			// Shell maps and editor worlds leave mode null, so Tick returns at once and the trait
			// stays idle.
			if (world.Type != WorldType.Regular)
				return;

			renderer = wr;
			soldiers = world.Actors.Where(a => a.Info.Name == "ju_spearman" || a.Info.Name == "ju_slinger").ToArray();
			carts = world.Actors.Where(a => a.Info.Name == "ju_grain_cart").ToArray();
			// Single throws unless exactly one player has this internal name.
			var judah = world.Players.Single(p => p.InternalName == "Judah");
			economy = judah.PlayerActor.Trait<PlayerResources>();
			earnedAtStart = economy.Earned;
			Game.RunAfterTick(() => wr.Viewport.Center(world.Map.CenterOfCell(new CPos(26, 35))));

			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// These prefixes clear mode, so Tick stays idle for them even though the camera has
			// already been centered.
			if (mode?.StartsWith("skirmish-", StringComparison.Ordinal) == true ||
				mode?.StartsWith("judah-expansion-", StringComparison.Ordinal) == true)
			{
				mode = null;
				return;
			}

			if (string.IsNullOrEmpty(mode))
				return;
			// Any name not listed throws at once, so a mistyped mode fails loudly instead of
			// running an empty test.
			if (mode != "movement" && mode != "harvest" && mode != "combat" && mode != "production" &&
				mode != "ranged" && mode != "repair" && mode != "harvest-edge" && mode != "judah-production" &&
				mode != "judah-movement" && mode != "judah-support" && mode != "judah-combat" && mode != "judah-repair" &&
				mode != "judah-siege" && mode != "judah-powers" && mode != "judah-states" && mode != "judah-actions" &&
				mode != "judah-audio" && mode != "judah-water")
				throw new InvalidOperationException("Unknown Covenant playtest mode: " + mode);
			// Each probe is created for one mode only; movement, harvest and combat create none
			// and rely on this trait's own counters.
			if (mode == "production")
				production = new CovenantProductionProbe(world, judah);
			if (mode == "ranged")
			{
				ranged = new CovenantRangedProbe(world, judah);
				Game.RunAfterTick(() => wr.Viewport.Center(world.Map.CenterOfCell(new CPos(19, 32))));
			}
			if (mode == "repair")
				repair = new CovenantRepairProbe(world, judah);
			if (mode == "harvest-edge")
				harvestEdge = new CovenantHarvestEdgeProbe(world, judah);
			if (mode == "judah-production")
				rosterProduction = new CovenantRosterProductionProbe(world, judah);
			// One probe serves four modes and is given the mode string to tell them apart.
			if (mode is "judah-movement" or "judah-support" or "judah-combat" or "judah-repair")
				unitProbe = new CovenantUnitProbe(world, judah, mode);
			if (mode == "judah-siege")
				siegeBalance = new CovenantSiegeBalanceProbe(world, judah);
			if (mode == "judah-powers")
				powers = new CovenantPowerProbe(world, judah);
			if (mode == "judah-actions")
				animations = new CovenantAnimationProbe(world, wr, judah);
			if (mode == "judah-audio")
				audio = new CovenantAudioProbe(world, judah, false, false);
			if (mode == "judah-water")
			{
				var egypt = world.Players.Single(p => p.InternalName == "Egypt");
				water = new CovenantWaterProbe(world, judah, egypt);
			}
			// COVENANT_STATE_ACTOR is passed as read and may be null when the variable is unset.
			if (mode == "judah-states")
				buildingStates = new CovenantBuildingStatesProbe(world, judah, Environment.GetEnvironmentVariable("COVENANT_STATE_ACTOR"));

			// Force chrome to decode the faction flags.
			Game.RunAfterTick(() =>
			{
				foreach (var kind in new[] { "judah", "egypt", "babylon" })
					ChromeProvider.GetImage("flags", kind);
			});
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
			// Seeds the counters for carts present at load so the metering loop in Tick can index
			// them.
			foreach (var cart in carts)
			{
				lastCargo[cart] = 0;
				harvested[cart] = 0;
				unloaded[cart] = 0;
			}
		}

		void ITick.Tick(Actor self)
		{
			// Idle when no mode is active or once the report has been written, so the end-of-test
			// code runs only once.
			if (string.IsNullOrEmpty(mode) || finished) return;
			var world = self.World;
			ticks++;
			// Every probe gets the same counter, which starts at 1 on the first active tick; the
			// building-states probe gets both Tick and LateTick in the same tick.
			production?.Tick(ticks);
			ranged?.Tick(ticks);
			repair?.Tick(ticks);
			harvestEdge?.Tick(ticks);
			rosterProduction?.Tick(ticks);
			unitProbe?.Tick(ticks);
			siegeBalance?.Tick(ticks);
			powers?.Tick(ticks);
			buildingStates?.Tick(ticks);
			buildingStates?.LateTick(ticks);
			animations?.Tick(ticks);
			audio?.Tick(ticks);
			water?.Tick(ticks);
			// Camera moves are deferred to after the tick; since at most one probe exists, at most
			// one of these fires.
			if (ticks == 60 && animations != null)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(animations.FocusCell)));
			if (ticks == 27 && buildingStates?.FocusCell is { } statesFocus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(statesFocus)));
			if (ticks == 60 && unitProbe?.FocusCell is { } focus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(focus)));
			if (ticks == 60 && siegeBalance?.FocusCell is { } siegeFocus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(siegeFocus)));
			// For ticks 1 to 25 the cart list is rebuilt so carts spawned after load are metered;
			// new ones get zeroed counters, and after tick 25 the list stays fixed.
			if (ticks <= 25)
			{
				carts = world.Actors.Where(a => a.Info.Name == "ju_grain_cart").ToArray();
				foreach (var cart in carts.Where(a => !lastCargo.ContainsKey(a)))
				{
					lastCargo[cart] = 0;
					harvested[cart] = 0;
					unloaded[cart] = 0;
				}
			}

			if (ticks == 25)
			{
				var index = 0;
				foreach (var soldier in soldiers.Where(a => a.Owner.InternalName == "Judah"))
				{
					// Outside combat, soldiers fill two columns: index 0 goes to (25,36), 1 to
					// (26,36), 2 to (25,37) and 3 to (26,37).
					var target = mode == "combat" ? new CPos(54, 33) : new CPos(25 + index % 2, 36 + index / 2);
					if (mode == "movement")
					{
						// Only movement snaps the target to a reachable cell and records it; in
						// harvest and production a target is computed but no order is issued.
						target = soldier.Trait<IMove>().NearestMoveableCell(target);
						destinations[soldier] = target;
					}
					if (mode == "movement" || mode == "combat")
						world.IssueOrder(new Order(mode == "combat" ? "AttackMove" : "Move", soldier, Target.FromCell(world, target), false));
					index++;
				}
				if (mode == "combat")
				{
					// Egypt's soldiers attack-move the other way, so the two sides meet.
					foreach (var soldier in soldiers.Where(a => a.Owner.InternalName == "Egypt"))
						world.IssueOrder(new Order("AttackMove", soldier, Target.FromCell(world, new CPos(17, 33)), false));
				}
			}

			// Cargo changes are split by sign: going from 3 to 5 adds 2 to harvested, and then
			// going from 5 to 0 adds 5 to unloaded; dead or removed carts are skipped but keep
			// their totals.
			foreach (var cart in carts.Where(a => a.IsInWorld && !a.IsDead))
			{
				var cargo = cart.Trait<IStoresResources>().ContentsSum;
				if (cargo > lastCargo[cart])
					harvested[cart] += cargo - lastCargo[cart];
				else if (cargo < lastCargo[cart])
					unloaded[cart] += lastCargo[cart] - cargo;
				lastCargo[cart] = cargo;
			}
			// A soldier counts if it is dead, out of the world or below full HP.
			if (mode is "movement" or "harvest" or "combat" or "production")
				damagedSoldiers = Math.Max(damagedSoldiers, soldiers.Count(a =>
					a.IsDead || !a.IsInWorld || a.Trait<Health>().HP < a.Trait<Health>().MaxHP));
			if (ticks % 250 == 0)
				samples.Add(new
				{
					tick = ticks,
					earned = economy.Earned - earnedAtStart,
					soldiers = soldiers.Where(a => a.IsInWorld && !a.IsDead).Select(a => new { actor = a.ActorID, x = a.Location.X, y = a.Location.Y, hp = a.Trait<Health>().HP }).ToArray()
				});
			// Screenshots run after the tick; in judah-states the capture bounds are stored with
			// the tick so the report can be matched to the images.
			if (ticks == 50 || ticks == 750 || ticks == 1450 || mode == "ranged" && (ticks == 90 || ticks == 115 || ticks == 140) ||
				mode == "judah-water" && (ticks == 450 || ticks == 600 || ticks == 990 || ticks == 2800) ||
				mode == "judah-production" && ticks == 2900 || mode == "judah-movement" && ticks == 3400 ||
				mode == "repair" && (ticks == 240 || ticks == 310 || ticks == 420) || buildingStates?.ShouldCapture(ticks) == true)
				Game.RunAfterTick(() =>
				{
					if (buildingStates != null)
						stateCaptures.Add(new { tick = ticks, views = buildingStates.CaptureBounds(renderer) });
					Game.TakeScreenshot();
				});
			// The end tick comes from the audio probe's EndTick, then the building-states probe's,
			// and otherwise from a per-mode constant, with 1500 as the default.
			var end = audio?.EndTick ?? (buildingStates?.EndTick ?? (mode == "judah-water" ? 3400 :
				mode == "judah-powers" ? 10100 : mode is "judah-movement" ? 3500 :
				mode == "judah-production" ? 3000 : mode is "harvest-edge" or "judah-combat" or "judah-siege" or "judah-states" ? 2500 : mode == "judah-actions" ? 2300 : 1500));
			if (ticks < end)
				return;
			finished = true;
			// Squared distance at most 2 accepts the target cell or any neighbour, including
			// diagonals, since (1,1) gives 2.
			var completedDestinations = destinations.Count(p => p.Key.IsInWorld && !p.Key.IsDead && (p.Key.Location - p.Value).LengthSquared <= 2);
			var meteredEarnings = economy.Earned - earnedAtStart;
			// These modes measure grain delivered to Judah's granaries through their telemetry
			// instead of the player's earnings.
			if (mode is "repair" or "harvest-edge")
				meteredEarnings = world.Actors.Where(a => a.Info.Name == "ju_granary" && a.Owner.InternalName == "Judah")
					.Sum(a => a.Trait<CovenantEconomyTelemetry>().Delivered.Sum(d => d.Value));
			// Harvest needs exactly two carts, each having unloaded at least 6, and positive
			// earnings; movement needs all six destinations reached.
			var passed =
				mode == "movement" && destinations.Count == 6 && completedDestinations == 6 ||
				mode == "harvest" && carts.Length == 2 && meteredEarnings > 0 && carts.All(a => unloaded[a] >= 6) ||
				mode == "combat" && damagedSoldiers >= 2 ||
				mode == "production" && production.Passed ||
				mode == "ranged" && ranged.Passed ||
				mode == "repair" && repair.Passed ||
				mode == "harvest-edge" && harvestEdge.Passed ||
				mode == "judah-production" && rosterProduction.Passed ||
				mode is "judah-combat" or "judah-repair" or "judah-support" or "judah-movement" && unitProbe.Passed ||
				mode == "judah-siege" && siegeBalance.Passed ||
				mode == "judah-powers" && powers.Passed ||
				mode == "judah-states" && buildingStates.Passed ||
				mode == "judah-actions" && animations.Passed ||
				mode == "judah-audio" && audio.Passed ||
				mode == "judah-water" && water.Passed;
			// The output path is checked only at the end, so a missing variable fails after the
			// whole run.
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			if (string.IsNullOrEmpty(output))
				throw new InvalidOperationException("COVENANT_TEST_OUTPUT must name a local report path.");
			// GetDirectoryName gives an empty string for a bare file name, in which case the file
			// is written to the working directory.
			var outputDirectory = Path.GetDirectoryName(output);
			if (!string.IsNullOrEmpty(outputDirectory))
				Directory.CreateDirectory(outputDirectory);
			// Probes absent for this mode serialize as null; the carts and samples arrays use the
			// counters gathered during the run.
			File.WriteAllText(output, JsonSerializer.Serialize(new
			{
				release = "ZenlaTec release-20250330",
				mode,
				audio = audio?.Report,
				watercraft = water?.Report,
				passed,
				ticks,
				destinations = completedDestinations,
				earned = meteredEarnings,
				damagedSoldiers,
				production = production?.Report,
				ranged = ranged?.Report,
				repair = repair?.Report,
				harvestEdge = harvestEdge?.Report,
				judahProduction = rosterProduction?.Report,
				unitRoster = unitProbe?.Report,
				siegeBalance = siegeBalance?.Report,
				powers = powers?.Report,
				buildingStates = buildingStates?.Report,
				animations = animations?.Report,
				stateCaptures,
				carts = carts.Select(a => new { actor = a.ActorID, harvested = harvested[a], unloaded = unloaded[a] }).ToArray(),
				samples
			}, new JsonSerializerOptions { WriteIndented = true }));
			// Prints a PASSED or FAILED line with the mode so a calling script can read the
			// outcome from console output.
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// The exit is deferred until after this tick ends.
			Game.RunAfterTick(Game.Exit);
		}
	}
}
