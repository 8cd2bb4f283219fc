/*
 * Acceptance fixture that, only when an environment variable names a builder mode on one specific
 * map, drives the native base builder into repeated placement failures and checks its backoff and
 * recovery. After the world loads it picks a faction's player and actor names, then at tick 25
 * spawns a camp ringed by owned walls, enables the builder-only test pilot and reads the builder's
 * private counters through reflection. Each later tick records queue starts, paid completions and
 * cancellations, watches the quiet backoff window, removes the walls part way through it and waits
 * for a well to stand. Finish scores the checks, writes a JSON report, prints a pass or fail
 * marker and exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Opt-in native paid construction failure, backoff and recovery acceptance.")]
	public class CovenantBuilderFixtureInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantBuilderFixture(); }
	}

	public sealed class CovenantBuilderFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Used to reach private instance fields on the builder module and its manager.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world;
		ZenlaTec.Graphics.WorldRenderer renderer;
		Player player;
		BaseBuilderBotModule module;
		ProductionQueue queue;
		PlayerResources resources;
		readonly List<Actor> blockers = new List<Actor>();
		readonly HashSet<ProductionItem> started = new HashSet<ProductionItem>();
		readonly HashSet<ProductionItem> completed = new HashSet<ProductionItem>();
		readonly List<object> events = new List<object>();
		readonly List<object> samples = new List<object>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		ProductionItem previous;
		object manager;
		string mode, faction, well, camp, wall;
		readonly CPos center = new CPos(32, 32);
		int tick, initialCash, cancelled, thirdCancellationTick;
		int backoffStartTick, backoffCounterTicks, spentAtThird, cashAtThird, counterAtThird;
		int clearTick, legalAfterClear, firstRestartTick, recoveryTick;
		bool active, finished, allItemsExpected = true, backoffQuiet = true;

		/// <summary>
		/// Reads a private int from the builder manager by name; an absent field makes GetValue
		/// throw, which the tick wrapper turns into a failed run.
		/// </summary>
		int Read(string field) { return (int)manager.GetType().GetField(field, Private).GetValue(manager); }
		/// <summary>
		/// Counts only this player's wells that are in the world and alive, so a removed or dead
		/// well does not count as a placement.
		/// </summary>
		Actor[] Wells() { return world.Actors.Where(a => a.Owner == player && a.Info.Name == well && a.IsInWorld && !a.IsDead).ToArray(); }
		Actor Spawn(string type, CPos cell) { return world.CreateActor(type, new TypeDictionary { new OwnerInit(player), new LocationInit(cell) }); }
		/// <summary>
		/// Counts cells within five of the centre where a well could be placed and is close enough
		/// to the base; zero means the walls block every candidate.
		/// </summary>
		int LegalPlacements()
		{
			var actor = world.Map.Rules.Actors[well];
			var building = actor.TraitInfo<BuildingInfo>();
			return world.Map.FindTilesInAnnulus(center, 0, 5, false).Count(
				c => BuildingUtils.CanPlaceBuilding(world, c, actor, building, null) &&
					building.IsCloseEnoughToBase(world, player, actor, c));
		}

		void IWorldLoaded.WorldLoaded(World w, ZenlaTec.Graphics.WorldRenderer wr)
		{
			// A missing variable becomes an empty string, which matches no mode, so the fixture
			// stays inactive.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				mode is not ("commander-builder-judah" or "commander-builder-egypt" or "commander-builder-babylon"))
				return;
			world = w;
			renderer = wr;
			// For example "commander-builder-egypt" gives faction "egypt", player Egypt, prefix
			// "eg" and actors eg_well and eg_wall.
			faction = mode["commander-builder-".Length..];
			active = true;
			var playerName = faction == "judah" ? "Judah" : faction == "egypt" ? "Egypt" : "Babylon";
			player = w.Players.Single(p => p.InternalName == playerName);
			var pre = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
			well = pre + "_well";
			wall = pre + "_wall";
			camp = faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel";
			resources = player.PlayerActor.Trait<PlayerResources>();
			// Baseline for the cash checks in Finish.
			initialCash = resources.GetCashAndResources();
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(center)));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}

		void ITick.Tick(Actor self)
		{
			// The tick counter advances only while the run is active, and every threshold below is
			// measured against it.
			if (!active || finished) return;
			tick++;
			// Any exception ends the run as a failure carrying the exception text.
			try { Tick(); }
			catch (Exception ex) { Finish(ex.ToString()); }
		}

		void Tick()
		{
			if (tick == 25)
			{
				// Create actors after this tick has been detached from the iterator that owns it.
				world.AddFrameEndTask(_ =>
				{
					try
					{
						Spawn(camp, center);
						// Walls fill the square 25..41 except the 4 by 4 hole at 32..35 kept for
						// the camp, giving 289 minus 16, or 273 blockers.
						for (var y = 25; y <= 41; y++)
							for (var x = 25; x <= 41; x++)
								if (x < 32 || x > 35 || y < 32 || y > 35)
									blockers.Add(Spawn(wall, new CPos(x, y)));
						player.PlayerActor.Trait<CovenantBotTestPilot>().ActivateBuildingOnly();
						module = player.PlayerActor.TraitsImplementing<BaseBuilderBotModule>().Single(m => !m.IsTraitDisabled);
						// The first element of the module's private builders array is the manager
						// whose failCount and failRetryTicks are sampled.
						manager = ((Array)typeof(BaseBuilderBotModule).GetField("builders", Private).GetValue(module)).GetValue(0);
						queue = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
						checks["only-native-test-builder-enabled"] = player.PlayerActor.TraitsImplementing<BaseBuilderBotModule>().Count(m => !m.IsTraitDisabled) == 1;
						checks["native-three-failure-1500-tick-defaults"] = module.Info.MaximumFailedPlacementAttempts == 3 && module.Info.StructureProductionResumeDelay == 1500;
						checks["all-native-placement-candidates-blocked"] = LegalPlacements() == 0;
					}
					catch (Exception ex) { Finish(ex.ToString()); }
				});
			}
			// Until the frame-end setup has run there is nothing to observe, so ticks return here.
			if (manager == null) return;
			var item = queue.AllQueued().FirstOrDefault();
			// HashSet.Add returns false for an item already seen, so each queue item is logged
			// once.
			if (item != null && started.Add(item))
			{
				allItemsExpected &= item.Item == well && item.TotalCost == 300;
				// The first start after the third cancellation marks when backoff ended.
				if (thirdCancellationTick > 0 && firstRestartTick == 0) firstRestartTick = tick;
				events.Add(new { tick, phase = "native-queue-start", item = item.Item, cost = item.TotalCost });
			}
			if (item != null && item.Done && item.RemainingCost == 0 && completed.Add(item))
				events.Add(new { tick, phase = "fully-paid-completion", spent = resources.Spent, cash = resources.GetCashAndResources() });
			// A finished item that has left the head of the queue while no well stands counts as
			// cancelled without placement.
			if (previous != null && !ReferenceEquals(previous, item) && previous.Done && Wells().Length == 0)
			{
				cancelled++;
				events.Add(new { tick, phase = "native-cancel-without-placement", cancelled, counter = Read("failCount") });
				// Finish expects these snapshots to show 900 spent on three 300-cost wells, cash
				// back at its starting value and a failure counter of 3.
				if (cancelled == 3)
				{
					thirdCancellationTick = tick;
					spentAtThird = resources.Spent;
					cashAtThird = resources.GetCashAndResources();
					counterAtThird = Read("failCount");
				}
			}
			previous = item;
			// Counts ticks with the failure counter at three or more; Finish requires at least
			// 1500 of them.
			if (Read("failCount") >= 3)
			{
				if (backoffStartTick == 0) backoffStartTick = tick;
				backoffCounterTicks++;
			}
			if (thirdCancellationTick > 0)
			{
				var elapsed = tick - thirdCancellationTick;
				// From 5 to 1489 ticks after the third cancellation, any queued item or change in
				// spent or cash clears backoffQuiet for good.
				if (elapsed is >= 5 and < 1490)
					backoffQuiet &= item == null && resources.Spent == spentAtThird &&
						resources.GetCashAndResources() == cashAtThird;
				// Walls are disposed at frame end 750 ticks after the third cancellation, and
				// clearTick records when that happened.
				if (elapsed == 750)
					world.AddFrameEndTask(_ =>
					{
						foreach (var blocker in blockers) blocker.Dispose();
						clearTick = tick;
					});
				// Placement is recounted two ticks after removal, when the walls are gone.
				if (clearTick > 0 && tick == clearTick + 2) legalAfterClear = LegalPlacements();
				if (Wells().Length > 0 && recoveryTick == 0) recoveryTick = tick;
				if (elapsed is 250 or 1000 or 1900) Game.RunAfterTick(Game.TakeScreenshot);
				// The run ends 1950 ticks after the third cancellation, after the screenshots at
				// 250, 1000 and 1900.
				if (elapsed == 1950) { Finish(); return; }
			}
			// A snapshot is taken every 25 ticks for the report.
			if (tick % 25 == 0)
				samples.Add(new
				{
					tick,
					counter = Read("failCount"),
					retry = Read("failRetryTicks"),
					item = item?.Item,
					remaining = item?.RemainingCost,
					done = item?.Done,
					startsSeen = started.Count,
					completionsSeen = completed.Count,
					cancelled,
					cash = resources.GetCashAndResources(),
					spent = resources.Spent,
					ownBuildings = world.ActorsHavingTrait<Building>().Count(a => a.Owner == player),
					completedWells = Wells().Length
				});
			// A hard limit at tick 4500 fails the run if the sequence never reached its end.
			if (tick >= 4500) Finish("Native builder did not complete the controlled failure/recovery sequence.");
		}

		void Finish(string error = null)
		{
			// Makes later calls, such as an exception raised after finishing, leave the first
			// result untouched.
			if (finished) return;
			finished = true;
			// Without a manager, setup never completed, so too few checks exist and the count test
			// below fails.
			if (manager != null)
			{
				checks["real-faction-queues-pay-full-well-cost"] = allItemsExpected && completed.Count >= 4;
				checks["failure-counter-reaches-three"] = counterAtThird == 3;
				checks["exactly-three-paid-cancellations"] = cancelled == 3 && spentAtThird == 900 && cashAtThird == initialCash;
				checks["no-rebuild-or-spending-during-backoff"] = backoffQuiet;
				checks["full-native-backoff-retained"] = backoffStartTick > 0 && backoffCounterTicks >= 1500 && firstRestartTick - backoffStartTick >= 1500;
				checks["removing-owned-blockers-opens-native-placement"] = clearTick > thirdCancellationTick && legalAfterClear > 0;
				checks["native-paid-construction-recovers"] = recoveryTick > clearTick && Wells().Length == 1 &&
					queue.AllQueued().Count() == 0 && Read("failCount") == 0;
				// Four starts and completions at 300 each make 1200 spent; with cash at its start
				// value after three cancellations, one kept well leaves it 300 lower.
				checks["no-free-or-foreign-building-after-recovery"] = started.Count == 4 && completed.Count == 4 &&
					resources.GetCashAndResources() == initialCash - 300 && resources.Spent == 1200;
				checks["normal-native-timestep"] = world.Timestep == 40;
			}
			// Three checks from setup plus nine here make twelve; any missing check or any false
			// one fails the run.
			var ok = error == null && checks.Count == 12 && checks.Values.All(c => c);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(output)!);
				File.WriteAllText(output, JsonSerializer.Serialize(new
				{
					mode,
					faction,
					passed = ok,
					tick,
					error,
					map = world.Map.Title,
					timestep = world.Timestep,
					checks,
					initialCash,
					thirdCancellation = thirdCancellationTick,
					counterAtThird,
					backoffStart = backoffStartTick,
					backoffCounterTicks,
					firstRestart = firstRestartTick,
					blockerRemovalTick = clearTick,
					legalAfterClear,
					recoveryTick,
					startsSeen = started.Count,
					completionsSeen = completed.Count,
					cancelled,
					finalCash = resources.GetCashAndResources(),
					finalSpent = resources.Spent,
					finalEarned = resources.Earned,
					events,
					samples,
					scope = "Native BaseBuilder only, normal paid faction well production and native placement/refunds. A test-only five-cell search area, one Building category, one available well type and spawned owned wall blockers isolate failure/backoff. Blockers are removed halfway through the default wait. No fixture construction orders, free wells, cash grants, scripted damage or counter/timer overrides. Not full economic recovery or ordinary multi-queue/full-game construction."
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception ex) { ok = false; Console.WriteLine(ex.ToString()); }
			Console.WriteLine("COVENANT_PLAYTEST_" + (ok ? "PASSED " : "FAILED ") + mode);
			// Exits after a 2000 ms delay.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
