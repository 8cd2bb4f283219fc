/*
 * Runs a scripted squad-cohesion playtest on one map when the COVENANT_PLAYTEST mode names a
 * supported faction. It spawns three vehicles, hands them to the bot's native assault squad, and
 * removes one vehicle at tick 200 and another at tick 600. Each tick it tracks the summed eastward
 * position of living vehicles, the longest run without progress, and whether any actor sits in two
 * squads at once. BeginPhase and EndPhase bracket each phase: the first records start positions,
 * the second judges forward distance and squad membership. At tick 1000, or on the first
 * exception, Finish writes a JSON report and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantCommanderFixture : IWorldLoaded, ITick
	{
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule module;
		Squad squad;
		readonly List<Actor> vehicles = new List<Actor>();
		string mode, faction;
		int tick, maximumOverlap, longestNoProgressTicks, noProgressTicks;
		long previousForward;
		bool active, finished, mixedChoke;
		readonly Dictionary<Actor, WPos> starts = new Dictionary<Actor, WPos>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>(), phases = new List<object>();

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		Actor Spawn(string type, CPos cell, Player owner)
		{
			return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// An unset variable becomes the empty string, which fails the StartsWith test, so the
			// fixture stays inactive.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" || !mode.StartsWith("commander-cohesion-", StringComparison.Ordinal))
				return;
			// For "commander-cohesion-egypt-mixed-choke" the third dash-separated piece is
			// "egypt"; any faction outside the three listed leaves active false.
			faction = mode.Split('-')[2];
			if (faction != "judah" && faction != "egypt" && faction != "babylon")
				return;
			world = w;
			renderer = wr;
			active = true;
			mixedChoke = mode.EndsWith("-mixed-choke", StringComparison.Ordinal);
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt faces Babylon, while Judah and Babylon both face Egypt.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => { renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(13, 20))); });
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void ITick.Tick(Actor self)
		{
			if (!active || finished)
				return;
			tick++;
			try { Tick(); }
			catch (Exception ex) { Finish(ex.ToString()); }
		}

		void Tick()
		{
			// Deferred to frame end, so module is set after this tick; Tick keeps returning at the
			// squad == null test until the deferred tick-30 task has built the squad.
			if (tick == 25)
				world.AddFrameEndTask(_ =>
				{
					module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
					// Writes 1000000 into three private fields by reflection; if a name is absent,
					// GetField returns null and SetValue throws, which the ITick wrapper reports
					// as a failure.
					foreach (var f in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
						typeof(SquadManagerBotModule).GetField(f, Private).SetValue(module, 1000000);
					var primary = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_siege_tower";
					var scout = faction == "judah" ? "ju_scout_rider" : faction == "egypt" ? "eg_light_chariot" : "ba_scout_rider";
					for (var i = 0; i < 3; i++)
						vehicles.Add(Spawn(mixedChoke && i == 2 ? scout : primary, new CPos(8, 19 + i), player));
					if (mixedChoke)
					{
						var neutral = world.Players.Single(p => p.InternalName == "Neutral");
						// A wall column at x=30 from y=1 to y=70 leaves only cells y=19 and y=20
						// open, which is the two-cell gap the survivor must cross.
						for (var y = 1; y <= 70; y++)
							if (y != 19 && y != 20)
								Spawn("ju_wall", new CPos(30, y), neutral);
					}
				});
			if (tick == 30)
				world.AddFrameEndTask(_ =>
				{
					var target = Spawn("ba_official", new CPos(68, 20), enemy);
					squad = new Squad(player.PlayerActor.Trait<ModularBot>(), module, SquadType.Assault, (target, WVec.Zero));
					module.Squads.Add(squad);
					// The private AssignUnitsToSquad is invoked by reflection with the same
					// vehicles list that later phases index into.
					typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(module, new object[] { squad, vehicles });
					typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(module, 1);
					BeginPhase();
				});
			if (squad == null)
				return;
			if (tick == 200)
			{
				// Closes the first phase, expecting three members that each moved 4 cells, then
				// removes vehicles[0] after the frame.
				EndPhase("three-vehicle-control", 3, 4);
				world.AddFrameEndTask(_ => { vehicles[0].Dispose(); });
			}
			// Restarting one tick after each removal records start positions only for vehicles
			// still alive.
			if (tick == 201 || tick == 601)
				BeginPhase();
			if (tick == 600)
			{
				EndPhase("two-survivors-advance", 2, 6);
				world.AddFrameEndTask(_ => { vehicles[2].Dispose(); });
			}
			var alive = vehicles.Where(Alive).ToArray();
			var forward = alive.Sum(a => (long)a.CenterPosition.X);
			// Removal ticks and the ticks right after them are skipped, because a vanished vehicle
			// lowers the summed X and would count as a stall.
			if (tick is not (200 or 201 or 600 or 601))
			{
				// Example: sums of 5000, 5000 and then 5100 give a no-progress count of 1 and then
				// 0.
				noProgressTicks = forward > previousForward ? 0 : noProgressTicks + 1;
				longestNoProgressTicks = Math.Max(longestNoProgressTicks, noProgressTicks);
			}
			previousForward = forward;
			// Counts actor IDs that occur more than once across all squads' units; any duplicate
			// fails the exclusive-membership check at the end.
			var overlap = module.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1);
			maximumOverlap = Math.Max(maximumOverlap, overlap);
			if (tick % 25 == 0)
				samples.Add(new { tick, state = State(), total = squad.Units.Count, actors = alive.Select(a => new { a.ActorID, a.Info.Name, Location = a.Location.ToString(), x = a.CenterPosition.X, y = a.CenterPosition.Y, idle = a.IsIdle, activity = a.CurrentActivity?.GetType().Name }).ToArray() });
			// Screenshots come 25 ticks before each phase ends, centered on the average position
			// of the vehicles alive this tick.
			if (tick is 175 or 575 or 975)
				Game.RunAfterTick(() =>
				{
					if (alive.Length > 0)
						renderer.Viewport.Center(alive.Select(a => a.CenterPosition).Average());
					Game.TakeScreenshot();
				});
			if (tick != 1000)
				return;
			EndPhase("one-survivor-advances", 1, 6);
			// At this point there are five checks (three phases, overlap and timestep); the
			// mixed-choke variant adds a sixth.
			checks["exclusive-native-squad-membership"] = maximumOverlap == 0;
			checks["normal-simulation-timestep"] = world.Timestep == 40;
			if (mixedChoke)
				checks["survivor-crosses-two-cell-choke"] = alive.Length == 1 && alive[0].Location.X > 30;
			Finish();
		}

		void BeginPhase()
		{
			starts.Clear();
			noProgressTicks = 0;
			foreach (var a in vehicles.Where(Alive))
				starts[a] = a.CenterPosition;
		}

		void EndPhase(string name, int expectedCount, int cells)
		{
			// The ju_sling_engine speed is the reference speed for every faction.
			var primaryInfo = world.Map.Rules.Actors["ju_sling_engine"].TraitInfo<MobileInfo>();
			var primarySpeed = primaryInfo.Speed;
			// Taken over every entry in vehicles, including the ones already removed.
			var slowestOriginalSpeed = vehicles.Min(a => a.Info.TraitInfo<MobileInfo>().Speed);
			// Only the first phase scales the distance, multiplying before the integer division:
			// with 4 cells and a slowest vehicle at half the reference speed, 4 * 1024 * s / (2s)
			// gives 2048 world units. Later phases need the full cells * 1024.
			var requiredForwardWorldUnits = name == "three-vehicle-control"
				? cells * 1024 * slowestOriginalSpeed / primarySpeed
				: cells * 1024;
			var actors = vehicles.Where(Alive).Select(a => new
			{
				a.ActorID,
				a.Info.Name,
				forwardWorldUnits = a.CenterPosition.X - starts[a].X,
				inOriginalSquad = squad.Units.Contains(a),
			}).ToArray();
			// Passes only when exactly the expected number survive and every survivor moved far
			// enough east and is still in the original squad.
			checks[name] = actors.Length == expectedCount && actors.All(p => p.forwardWorldUnits >= requiredForwardWorldUnits && p.inOriginalSquad);
			phases.Add(new { name, startedAt = tick, cells, requiredForwardWorldUnits, primarySpeed, slowestOriginalSpeed, expectedCount, actors });
		}

		string State()
		{
			// Reads the squad's private FuzzyStateMachine and its currentState by reflection; the
			// result is the state's type name, or null when no state is set.
			var fuzzy = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
			return fuzzy.GetType().GetField("currentState", Private).GetValue(fuzzy)?.GetType().Name;
		}

		void Finish(string error = null)
		{
			// Only the first call reports; later errors or ticks cannot overwrite the result.
			if (finished)
				return;
			finished = true;
			// Requires at least five recorded checks, so an exception before tick 1000 fails on
			// both the error and the count.
			var passed = error == null && checks.Count >= 5 && checks.Values.All(c => c);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			var directory = Path.GetDirectoryName(output);
			// Any write failure, including an unset COVENANT_TEST_OUTPUT, is caught and printed
			// and turns the result into FAILED.
			try
			{
				if (!string.IsNullOrEmpty(directory))
					Directory.CreateDirectory(directory);
				File.WriteAllText(output, JsonSerializer.Serialize(new
				{
					mode,
					passed,
					tick,
					error,
					map = world.Map.Title,
					timestep = world.Timestep,
					faction,
					mixedChoke,
					checks,
					phases,
					maximumOverlap,
					longestNoProgressTicks,
					samples,
					notes = "Controlled native three-to-two-to-one vehicle squad; fixture spawns/removes actors and fixes recruitment timing/membership only. Native squad state, attack-move, collision, pathfinding and tactical cadence run normally. Flat eastward target; mixed-speed variant adds neutral walls with a two-cell opening. Not paid production, combat casualties, full-game strength or human input acceptance."
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception ex) { passed = false; Console.WriteLine(ex.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
