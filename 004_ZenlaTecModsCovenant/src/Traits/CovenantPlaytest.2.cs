/*
 * Runs an automated playtest when the COVENANT_PLAYTEST environment variable names a known mode.
 * On world load it gathers soldiers and grain carts, records the Judah player's starting earnings
 * and builds the one probe object that mode needs. Each active tick advances a shared counter,
 * forwards it to whichever probe exists, issues scripted orders at tick 25, tracks cart cargo
 * changes and queues screenshots at set ticks. When the mode's end tick is reached it decides pass
 * or fail, writes a JSON report to the COVENANT_TEST_OUTPUT path, prints the result and exits the
 * game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// <summary>World trait selected by COVENANT_PLAYTEST for automated movement/harvest/combat probes.</summary>
	public class CovenantPlaytest : IWorldLoaded, ITick
	{
		/// <summary>
		/// Filled only in movement mode, holding the snapped target cell for each Judah soldier;
		/// read once at the end to count arrivals.
		/// </summary>
		readonly Dictionary<Actor, CPos> destinations = new Dictionary<Actor, CPos>();
		/// <summary>
		/// Holds each cart's ContentsSum from the previous tick, so a rise is added to harvested
		/// and a fall to unloaded: 3 then 5 adds 2 to harvested, and 5 then 0 adds 5 to unloaded.
		/// </summary>
		readonly Dictionary<Actor, int> lastCargo = new Dictionary<Actor, int>();
		readonly Dictionary<Actor, int> harvested = new Dictionary<Actor, int>();
		readonly Dictionary<Actor, int> unloaded = new Dictionary<Actor, int>();
		/// <summary>
		/// Gets one entry every 250 ticks; stateCaptures gets a bounds entry with each screenshot
		/// only while a building-states probe exists.
		/// </summary>
		readonly List<object> samples = new List<object>();
		readonly List<object> stateCaptures = new List<object>();
		Actor[] soldiers = [];
		Actor[] carts = [];
		PlayerResources economy;
		/// <summary>
		/// WorldLoaded sets at most one of these probe fields, chosen by mode, and Tick reaches
		/// them through ?. so the unset ones are skipped.
		/// </summary>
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
		int earnedAtStart;
		int damagedSoldiers;
		/// <summary>
		/// Latched once the report is written, so every later tick returns at once.
		/// </summary>
		bool finished;

		void IWorldLoaded.WorldLoaded(World world, WorldRenderer wr)
		{
			// On other world types mode stays null, so Tick never does any work.
			if (world.Type != WorldType.Regular)
				return;

			renderer = wr;
			soldiers = world.Actors
				.Where(a => a.Info.Name == "ju_spearman" || a.Info.Name == "ju_slinger")
				.ToArray();
			carts = world.Actors.Where(a => a.Info.Name == "ju_grain_cart").ToArray();
			// Single throws unless exactly one player is named Judah.
			var judah = world.Players.Single(p => p.InternalName == "Judah");
			economy = judah.PlayerActor.Trait<PlayerResources>();
			// Reported earnings are measured from this baseline, not from zero.
			earnedAtStart = economy.Earned;

			// The loaded base is at the bottom-right; center the tested army so the
			// movement probes remain visible and their screenshot cell is deterministic.
			Game.RunAfterTick(() => wr.Viewport.Center(world.Map.CenterOfCell(new CPos(26, 35))));

			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			// Modes starting with skirmish- or judah-expansion- are cleared so this trait stays
			// idle for them; the ?? false covers an unset variable.
			if ((mode?.StartsWith("skirmish-", StringComparison.Ordinal) ?? false) ||
				(mode?.StartsWith("judah-expansion-", StringComparison.Ordinal) ?? false))
				mode = null;
			if (string.IsNullOrEmpty(mode))
				return;
			// Any other non-empty value throws, so a misspelled mode stops the run instead of
			// running with no probe.
			if (mode != "movement" && mode != "harvest" && mode != "combat" && mode != "production" && mode != "ranged" && mode != "repair" && mode != "harvest-edge" &&
				mode != "judah-production" && mode != "judah-movement" && mode != "judah-support" && mode != "judah-combat" && mode != "judah-repair" && mode != "judah-siege" && mode != "judah-powers" && mode != "judah-states" && mode != "judah-actions" && mode != "judah-audio" && mode != "judah-water")
				throw new InvalidOperationException("Unknown Covenant playtest mode: " + mode);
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
			if (mode == "judah-movement" || mode == "judah-support" || mode == "judah-combat" || mode == "judah-repair")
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
			if (mode == "judah-states")
				buildingStates = new CovenantBuildingStatesProbe(world, judah, Environment.GetEnvironmentVariable("COVENANT_STATE_ACTOR"));

			// Vehicle yard portraits are lazily cached; warming the shell flags keeps
			// focused render captures deterministic without a human tab harness.
			Game.RunAfterTick(() =>
			{
				foreach (var f in new[] { "judah", "egypt", "babylon" })
					ChromeProvider.GetImage("flags", f);
			});

			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
			foreach (var cart in carts)
			{
				// Every known cart starts with zeroed entries so the dictionary lookups in Tick
				// and in the report find a key.
				lastCargo[cart] = 0;
				harvested[cart] = 0;
				unloaded[cart] = 0;
			}
		}

		void ITick.Tick(Actor self)
		{
			if (string.IsNullOrEmpty(mode) || finished)
				return;

			var world = self.World;
			// Counting starts at 1 on the first active tick, and every probe receives the same
			// value.
			ticks++;
			production?.Tick(ticks);
			ranged?.Tick(ticks);
			repair?.Tick(ticks);
			harvestEdge?.Tick(ticks);
			rosterProduction?.Tick(ticks);
			unitProbe?.Tick(ticks);
			siegeBalance?.Tick(ticks);
			powers?.Tick(ticks);
			buildingStates?.Tick(ticks);
			// The building-states probe gets both passes in the same tick, Tick before LateTick.
			buildingStates?.LateTick(ticks);
			animations?.Tick(ticks);
			audio?.Tick(ticks);
			water?.Tick(ticks);
			if (ticks == 60 && animations != null)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(animations.FocusCell)));
			// The building-states view recenters at tick 27, while the other focused probes
			// recenter at tick 60.
			if (ticks == 27 && buildingStates?.FocusCell is { } statesFocus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(statesFocus)));
			if (ticks == 60 && unitProbe?.FocusCell is { } focus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(focus)));
			if (ticks == 60 && siegeBalance?.FocusCell is { } siegeFocus)
				Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(siegeFocus)));
			// Up to and including tick 25 the cart list is rebuilt, so carts that appear after
			// load get zeroed entries; after that the list stays fixed.
			if (ticks <= 25)
			{
				carts = world.Actors.Where(a => a.Info.Name == "ju_grain_cart").ToArray();
				foreach (var uninitialized in carts.Where(a => !lastCargo.ContainsKey(a)))
				{
					lastCargo[uninitialized] = 0;
					harvested[uninitialized] = 0;
					unloaded[uninitialized] = 0;
				}
			}

			if (ticks == 25)
			{
				var i = 0;
				foreach (var a in soldiers.Where(a => a.Owner.InternalName == "Judah"))
				{
					// Combat sends every Judah soldier to one cell; other modes lay targets out in
					// two columns: i=0 gives (25,36), i=1 (26,36), i=2 (25,37), i=3 (26,37).
					var d = mode == "combat" ? new CPos(54, 33) : new CPos(25 + i % 2, 36 + i / 2);
					if (mode == "movement")
					{
						// The target is snapped to a reachable cell and that snapped cell is
						// stored, so the arrival check compares against a spot the unit can stand
						// on.
						d = a.Trait<IMove>().NearestMoveableCell(d);
						destinations[a] = d;
					}

					// Harvest and production modes compute a target but issue no order.
					if (mode == "movement" || mode == "combat")
						world.IssueOrder(new Order(mode == "combat" ? "AttackMove" : "Move", a, Target.FromCell(world, d), false));
					i++;
				}

				if (mode == "combat")
					foreach (var a in soldiers.Where(a => a.Owner.InternalName == "Egypt"))
						world.IssueOrder(new Order("AttackMove", a, Target.FromCell(world, new CPos(17, 33)), false));
			}

			foreach (var cart in carts.Where(a => a.IsInWorld && !a.IsDead))
			{
				// Compared against last tick's total to split the change into harvested or
				// unloaded amounts.
				var cargo = cart.Trait<IStoresResources>().ContentsSum;
				if (cargo > lastCargo[cart])
					harvested[cart] += cargo - lastCargo[cart];
				else if (cargo < lastCargo[cart])
					unloaded[cart] += lastCargo[cart] - cargo;

				lastCargo[cart] = cargo;
			}

			// The peak count is kept, so a soldier that later heals does not lower it; dead or
			// removed soldiers count as damaged.
			if (mode is "movement" or "harvest" or "combat" or "production")
				damagedSoldiers = Math.Max(damagedSoldiers,
					soldiers.Count(a => a.IsDead || !a.IsInWorld || a.Trait<Health>().HP < a.Trait<Health>().MaxHP));

			// A sample is taken at ticks 250, 500, 750 and so on, with earnings relative to the
			// start.
			if (ticks % 250 == 0)
				samples.Add(new
				{
					tick = ticks,
					earned = economy.Earned - earnedAtStart,
					soldiers = soldiers.Where(a => a.IsInWorld && !a.IsDead)
						.Select(a => new { a.ActorID, x = a.Location.X, y = a.Location.Y, hp = a.Trait<Health>().HP }).ToArray()
				});

			// Ticks 50, 750 and 1450 are captured in every mode, plus mode-specific ticks and any
			// tick the building-states probe asks for; the capture runs through RunAfterTick.
			if (ticks == 50 || ticks == 750 || ticks == 1450 || (mode == "ranged" && (ticks == 90 || ticks == 115 || ticks == 140)) ||
				(mode == "judah-water" && (ticks == 450 || ticks == 600 || ticks == 990 || ticks == 2800)) ||
				(mode == "judah-production" && ticks == 2900) ||
				(mode == "judah-movement" && ticks == 3400) ||
				(mode == "repair" && (ticks == 240 || ticks == 310 || ticks == 420)) ||
				(buildingStates?.ShouldCapture(ticks) ?? false))
				Game.RunAfterTick(() =>
				{
					if (buildingStates != null)
						stateCaptures.Add(new { tick = ticks, bounds = buildingStates.CaptureBounds(renderer) });
					Game.TakeScreenshot();
				});

			// The end tick comes from the audio probe first, then the building-states probe, then
			// a per-mode constant, with 1500 as the default; judah-water, for example, ends at
			// 3400.
			if (ticks < (audio?.EndTick ?? buildingStates?.EndTick ??
				(mode == "judah-water" ? 3400 : mode == "judah-powers" ? 10100 : mode == "judah-movement" ? 3500 : mode == "judah-production" ? 3000 : mode is "harvest-edge" or "judah-combat" or "judah-siege" or "judah-states" ? 2500 : mode == "judah-actions" ? 2300 : 1500)))
				return;

			finished = true;
			// A squared distance of at most 2 accepts the target cell or any neighbour, including
			// diagonals (1+1); dead or removed soldiers do not count.
			var arrived = destinations.Count(p => p.Key.IsInWorld && !p.Key.IsDead && (p.Key.Location - p.Value).LengthSquared <= 2);
			var earned = economy.Earned - earnedAtStart;
			// In these two modes earned is replaced by the sum of Delivered values over every
			// Judah granary.
			if (mode is "repair" or "harvest-edge")
				earned = world.Actors.Where(a => a.Info.Name == "ju_granary" && a.Owner.InternalName == "Judah")
					.Sum(a => a.Trait<CovenantEconomyTelemetry>().Delivered.Sum(d => d.Value));
			// Movement needs exactly 6 stored destinations, all reached; harvest needs exactly 2
			// carts that each unloaded at least 6 and some earnings; combat needs a peak of at
			// least 2 damaged soldiers.
			var passed = mode switch
			{
				"movement" => destinations.Count == 6 && arrived == 6,
				"harvest" => carts.Length == 2 && earned > 0 && carts.All(a => unloaded[a] >= 6),
				"combat" => damagedSoldiers >= 2,
				"production" => production.Passed,
				"ranged" => ranged.Passed,
				"repair" => repair.Passed,
				"harvest-edge" => harvestEdge.Passed,
				"judah-production" => rosterProduction.Passed,
				"judah-siege" => siegeBalance.Passed,
				"judah-powers" => powers.Passed,
				"judah-states" => buildingStates.Passed,
				"judah-actions" => animations.Passed,
				"judah-audio" => audio.Passed,
				"judah-water" => water.Passed,
				"judah-combat" or "judah-repair" or "judah-support" or "judah-movement" => unitProbe.Passed,
				_ => false
			};
			// A missing path throws only after the run has finished and finished is already set.
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			if (string.IsNullOrEmpty(output))
				throw new InvalidOperationException("COVENANT_TEST_OUTPUT must name a local report path.");
			// The parent directory is created only when the path names one; a bare file name is
			// written relative to the working directory.
			var outputDirectory = Path.GetDirectoryName(output);
			if (!string.IsNullOrEmpty(outputDirectory))
				Directory.CreateDirectory(outputDirectory);
			File.WriteAllText(output, JsonSerializer.Serialize(new
			{
				engine = "ZenlaTec release-20250330",
				mode,
				audio = audio?.Report,
				water = water?.Report,
				passed,
				ticks,
				arrived,
				earned,
				damagedSoldiers,
				production = production?.Report,
				ranged = ranged?.Report,
				repair = repair?.Report,
				harvestEdge = harvestEdge?.Report,
				rosterProduction = rosterProduction?.Report,
				unitProbe = unitProbe?.Report,
				siegeBalance = siegeBalance?.Report,
				powers = powers?.Report,
				buildingStates = buildingStates?.Report,
				animations = animations?.Report,
				stateCaptures,
				carts = carts.Select(a => new { a.ActorID, harvested = harvested[a], unloaded = unloaded[a] }).ToArray(),
				samples
			}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// Exit is queued rather than called directly, so it runs after the current tick
			// completes.
			Game.RunAfterTick(Game.Exit);
		}
	}
}
