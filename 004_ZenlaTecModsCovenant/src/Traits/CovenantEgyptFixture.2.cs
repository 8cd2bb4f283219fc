/*
 * Runs a scripted Egyptian playtest on one map, recording named pass/fail checks and tick-stamped
 * events, then writing a JSON report and exiting. WorldLoaded captures the two players, the
 * resource tracker and the Infantry and Building queues, but only when the COVENANT_PLAYTEST
 * variable selects this run. Each active tick increments the counter and hands off to the
 * parameterless Tick. Any exception there ends the run through Finish. The step helpers probe the
 * starting carts, the production palette, prerequisite loss and restoration, rejected and paid
 * orders, movement, fights and building placement. They share the per-actor dictionaries below,
 * and each one depends on state left by earlier steps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.GameRules;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantEgyptFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Actor types whose rules InspectStart scans for the covenant-rally and
		/// priest-encouragement external conditions.
		/// </summary>
		static readonly string[] Core = new string[] { "eg_palace", "eg_granary", "eg_well", "eg_levy_yard", "eg_servant_cart", "eg_spearman", "eg_archer" };

		/// <summary>
		/// Eight neighbour offsets, one per compass direction, ordered around the circle starting
		/// from negative y.
		/// </summary>
		static readonly CVec[] Compass = new CVec[]
		{
			new CVec(0, -1), new CVec(-1, -1), new CVec(-1, 0), new CVec(-1, 1),
			new CVec(0, 1), new CVec(1, 1), new CVec(1, 0), new CVec(1, -1)
		};

		World world;
		WorldRenderer renderer;
		Player player, enemy;
		/// <summary>
		/// Keyed by check name, so repeating a check overwrites it; Finish counts distinct names.
		/// </summary>
		Dictionary<string, bool> checks = new Dictionary<string, bool>();
		List<object> events = new List<object>();
		PlayerResources economy;
		ProductionQueue infantry, buildings;
		Actor[] originalCarts;
		/// <summary>
		/// Per original cart; DeliveredEnough compares delivered against 12 and both reports list
		/// it per actor.
		/// </summary>
		Dictionary<Actor, int> cargo = new Dictionary<Actor, int>();
		Dictionary<Actor, int> delivered = new Dictionary<Actor, int>();
		/// <summary>
		/// Per mover; StartFights requires exactly one resting position and one resting facing
		/// each, and FinishMovement requires eight directions each.
		/// </summary>
		Dictionary<Actor, HashSet<int>> directions = new Dictionary<Actor, HashSet<int>>();
		Dictionary<Actor, HashSet<int>> restingFacings = new Dictionary<Actor, HashSet<int>>();
		Dictionary<Actor, HashSet<WPos>> restingPositions = new Dictionary<Actor, HashSet<WPos>>();
		Dictionary<Actor, WPos> previous = new Dictionary<Actor, WPos>();
		Dictionary<Actor, CPos> goals = new Dictionary<Actor, CPos>();
		Dictionary<Actor, CPos> stagingGoals = new Dictionary<Actor, CPos>();
		HashSet<Actor> stagedStops = new HashSet<Actor>();
		Dictionary<Actor, CovenantAttackTelemetry> attackTelemetry = new Dictionary<Actor, CovenantAttackTelemetry>();
		List<Actor> movers = new List<Actor>(), targets = new List<Actor>();
		/// <summary>
		/// Actor IDs present at the last snapshot; Produced treats only actors outside this set as
		/// new.
		/// </summary>
		HashSet<uint> baseline, exited = new HashSet<uint>();
		HashSet<string> placed = new HashSet<string>();
		/// <summary>
		/// movementStart stays 0 until movement begins, and FinishMovement and StartFights do
		/// nothing while it is 0.
		/// </summary>
		int tick, spentAtStart, arrivedLegs, movementFacingErrors, accepted, movementStart;
		CVec movementOffset;
		bool active, finished;

		static bool Alive(Actor actor)
		{
			return actor != null && actor.IsInWorld && !actor.IsDead;
		}

		void Check(string name, bool passed)
		{
			// Records the latest result, logs it as an event and prints failures to the console
			// immediately.
			checks[name] = passed;
			events.Add(new { tick, name, passed });
			if (!passed)
				Console.WriteLine("COVENANT_EGYPT_CHECK_FAILED " + name);
		}

		void At(int when, Action action)
		{
			// Fires only on the exact tick, deferred to frame end; an exception inside the action
			// becomes the run's error report.
			if (tick == when)
				world.AddFrameEndTask(_ => { try { action(); } catch (Exception exception) { Finish(exception.ToString()); } });
		}

		void Move(Actor actor, CPos cell)
		{
			world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell), false));
		}

		Actor Spawn(string type, CPos cell, Player owner)
		{
			return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
		}

		/// <summary>
		/// Recomputed on every access from the current world, so results change as actors spawn or
		/// die.
		/// </summary>
		Actor[] Produced { get { return world.Actors.Where(a => a.Owner == player && Alive(a) && !baseline.Contains(a.ActorID)).ToArray(); } }

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// On any other world the fields stay null and active stays false, so the tick handler
			// returns at once.
			if (w.Type != WorldType.Regular || w.Map.Title != "Egypt Proving Ground") return;
			world = w; renderer = wr;
			player = w.Players.Single(p => p.InternalName == "Egypt");
			enemy = w.Players.Single(p => p.InternalName == "Judah");
			// Runs even when the playtest is inactive.
			Game.RunAfterTick(() => { renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(17, 32))); });
			active = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "egypt-core";
			if (!active) return;
			economy = player.PlayerActor.Trait<PlayerResources>();
			// Baseline for every later spending comparison, such as the rejected-order check and
			// the reported spent value.
			spentAtStart = economy.Spent;
			infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
			buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
			Console.WriteLine("COVENANT_PLAYTEST_STARTED egypt-core");
		}

		void ITick.Tick(Actor self)
		{
			// tick counts only active ticks, so the first active tick is 1.
			if (!active || finished) return;
			tick++;
			try { Tick(); } catch (Exception exception) { Finish(exception.ToString()); }
		}

		void InspectStart()
		{
			baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
			originalCarts = world.Actors.Where(a => a.Owner == player && a.Info.Name == "eg_servant_cart").ToArray();
			// Records each cart's starting cargo and starts its delivered count at 0.
			foreach (var cart in originalCarts) { cargo[cart] = cart.Trait<IStoresResources>().ContentsSum; delivered[cart] = 0; }
			Check("two-native-starting-carts", originalCarts.Length == 2);
			// Every item in every queue must be named in the roster's Units or Buildings lists.
			Check("palette-isolated", player.PlayerActor.TraitsImplementing<ProductionQueue>().SelectMany(q => q.AllItems()).All(a => CovenantEgyptRoster.Units.Concat(CovenantEgyptRoster.Buildings).Contains(a.Name)));
			Check("no-judah-spiritual-conditions", Core.All(id => !world.Map.Rules.Actors[id].TraitInfos<ExternalConditionInfo>().Any(c => c.Condition == "covenant-rally" || c.Condition == "priest-encouragement")));
			// Single throws unless exactly one levy yard exists; removing it takes away the
			// spearman and archer prerequisite.
			world.Actors.Single(a => a.Owner == player && a.Info.Name == "eg_levy_yard").Dispose(); // prerequisite-loss probe only
		}

		void OrderLockedUnits()
		{
			Check("prerequisite-loss", !infantry.CanBuild(world.Map.Rules.Actors["eg_spearman"]) && !infantry.CanBuild(world.Map.Rules.Actors["eg_archer"]));
			world.IssueOrder(Order.StartProduction(player.PlayerActor, "eg_spearman", 1, true));
			world.IssueOrder(Order.StartProduction(player.PlayerActor, "eg_archer", 1, true));
			// A foreign-faction type, expected to be rejected along with the two locked units.
			world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1, true));
		}

		void CheckRejectedOrders()
		{
			// Rejection means nothing is queued and nothing is spent.
			Check("rejected-locked-orders", !infantry.AllQueued().Any() && economy.Spent == spentAtStart);
		}

		void RestoreLevyYard()
		{
			Spawn("eg_levy_yard", new CPos(8, 36), player);
		}

		void OrderPaidProduction()
		{
			// Re-snapshot so that earlier actors, including the restored levy yard, are excluded
			// from Produced.
			baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
			Check("prerequisite-restoration", infantry.CanBuild(world.Map.Rules.Actors["eg_spearman"]) && infantry.CanBuild(world.Map.Rules.Actors["eg_archer"]));
			// Queues three units and three buildings, one of each.
			foreach (var item in new[] { "eg_spearman", "eg_archer", "eg_servant_cart", "eg_well", "eg_levy_yard", "eg_granary" })
				world.IssueOrder(Order.StartProduction(player.PlayerActor, item, 1, true));
		}

		void StageMovers()
		{
			// Ordering by name gives archer, cart, spearman, so their staging cells are (24,40),
			// (29,40) and (34,40).
			movers.AddRange(Produced.Where(a => a.Info.Name == "eg_spearman" || a.Info.Name == "eg_archer" || a.Info.Name == "eg_servant_cart").OrderBy(a => a.Info.Name));
			Check("paid-unit-count", movers.Count == 3);
			for (var index = 0; index < movers.Count; index++)
			{
				var actor = movers[index];
				stagingGoals[actor] = new CPos(24 + index * 5, 40);
				Move(actor, stagingGoals[actor]);
				directions[actor] = new HashSet<int>();
				restingPositions[actor] = new HashSet<WPos>();
				restingFacings[actor] = new HashSet<int>();
				previous[actor] = actor.CenterPosition;
				var telemetry = actor.TraitOrDefault<CovenantAttackTelemetry>();
				if (telemetry != null) attackTelemetry[actor] = telemetry;
			}
		}

		/// <summary>
		/// Same condition as IsStaged below.
		/// </summary>
		bool ReachedStaging(Actor a) { return Alive(a) && a.Location == stagingGoals[a] && a.IsIdle; }

		bool IsStaged(Actor a) { return Alive(a) && a.Location == stagingGoals[a] && a.IsIdle; }

		void FinishMovement()
		{
			if (movementStart == 0) return;
			ObserveArrival();
			// Needs three movers, eight recorded arrivals and all eight directions seen by every
			// mover.
			Check("eight-way-travel", movers.Count == 3 && arrivedLegs == 8 && directions.Values.All(d => d.Count == 8));
			Check("movement-facing", movementFacingErrors == 0);
			foreach (var actor in movers.Where(Alive))
				world.IssueOrder(new Order("Stop", actor, false));
		}

		void StartFights()
		{
			if (movementStart == 0) return;
			Check("no-idle-jitter", movers.All(Alive) && restingPositions.Values.All(p => p.Count == 1) && restingFacings.Values.All(f => f.Count == 1));
			// The cart is excluded; each fighter gets a Judah shield guard two cells east of it
			// and an attack order on it.
			var buildable = movers.Where(a => a.Info.Name != "eg_servant_cart").ToArray();
			foreach (var actor in buildable)
			{
				var defender = Spawn("ju_shield_guard", actor.Location + new CVec(2, 0), enemy);
				targets.Add(defender);
				world.IssueOrder(new Order("Attack", actor, Target.FromActor(defender), false));
			}

			// Deferred to after the tick, unlike CenterOnFights, which recenters immediately.
			Game.RunAfterTick(() => { renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39))); });
		}

		void CenterOnFights() { renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39))); }

		bool HasExited(Actor a) { return exited.Contains(a.ActorID); }

		bool IsOwnGranary(Actor a) { return a.Owner == player && a.Info.Name == "eg_granary"; }

		bool DeliveredEnough(Actor a) { return delivered[a] >= 12; }

		void ObserveArrival()
		{
			// Counts a leg only when exactly three goals exist and every goal actor is alive on
			// its cell; each call logs the positions either way.
			var arrived = goals.Count == 3 && goals.All(p => Alive(p.Key) && p.Key.Location == p.Value);
			if (arrived) arrivedLegs++;
			events.Add(new { tick, arrived, locations = goals.Select(p => new { name = p.Key.Info.Name, location = p.Key.Location.ToString(), goal = p.Value.ToString() }).ToArray() });
		}

		void PlaceBuildings()
		{
			var sites = new[] { "eg_well", "eg_levy_yard", "eg_granary" };
			for (var index = 0; index < sites.Length; index++)
			{
				var type = sites[index];
				// A produced actor of this type means it is already placed, so no further order is
				// issued.
				if (Produced.Any(a => a.Info.Name == type)) { placed.Add(type); continue; }
				// Attempts placement only for a finished queue item, and only on every tenth tick.
				if (!buildings.AllQueued().Any(q => q.Item == type && q.Done) || tick % 10 != 0) continue;
				var actor = world.Map.Rules.Actors[type];
				var info = actor.TraitInfo<BuildingInfo>();
				// Issues one order per type per call, at the first cell within radius 12 of
				// (12,28) that is placeable and close enough to the base.
				foreach (var loc in world.Map.FindTilesInCircle(new CPos(12, 28), 12))
				{
					if (!BuildingUtils.CanPlaceBuilding(world, loc, actor, info, null) || !info.IsCloseEnoughToBase(world, player, actor, loc)) continue;
					var order = new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, loc), false)
					{
						TargetString = type,
						ExtraData = player.PlayerActor.ActorID
					};
					world.IssueOrder(order);
					break;
				}
			}
		}

		void WriteProgress()
		{
			// progress.json is written beside the final report file.
			var progress = Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")), "progress.json");
			Directory.CreateDirectory(Path.GetDirectoryName(progress));
			// Here "delivered" holds the spending delta, while "targets" lists each cart's
			// delivered count.
			File.WriteAllText(progress, JsonSerializer.Serialize(new { tick, checks, delivered = economy.Spent - spentAtStart, earned = economy.Earned, arrivedLegs, movementFacingErrors, movementStart, targets = delivered.Select(p => new { actor = p.Key.ActorID, value = p.Value }), actors = world.Actors.Where(a => a.Owner == player && Alive(a) && a.OccupiesSpace != null).Select(a => new { name = a.Info.Name, location = a.Location.ToString(), activity = a.CurrentActivity?.GetType().Name }) }, new JsonSerializerOptions { WriteIndented = true }));
		}

		void Finish(string error = null)
		{
			// Later calls are ignored, so only the first error or completion is reported.
			if (finished) return;
			finished = true;
			// Passing needs no error, at least 16 distinct checks and every one of them true.
			var passed = error == null && checks.Count >= 16 && checks.Values.All(v => v);
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			Directory.CreateDirectory(Path.GetDirectoryName(output));
			File.WriteAllText(output, JsonSerializer.Serialize(new
			{
				campaign = "egypt-core",
				passed,
				tick,
				error,
				map = world.Map.Title,
				world.Timestep,
				checks,
				events,
				arrivedLegs,
				movementFacingErrors,
				movementStart,
				spent = economy.Spent - spentAtStart,
				paidUnitReference = 3080,
				accepted,
				targets = delivered.Select(p => new { actor = p.Key.ActorID, value = p.Value }),
				moves = movers.Select(a => new { actor = a.Info.Name, directions = directions[a].Count, restingLocations = restingPositions[a].Count, restingFacings = restingFacings[a].Count, attackEvents = attackTelemetry.ContainsKey(a) ? attackTelemetry[a].Shots.Count : 0 }),
				note = "Three unit types, eight two-cell legs on a flat map, two harvesters, paid production and two directed infantry fights. Not full roster, sorcery, siege, large-army or full-match acceptance."
			}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED" : "FAILED") + " egypt-core");
			// The screenshot is scheduled before the exit so it is taken first.
			Game.RunAfterDelay(1000, Game.TakeScreenshot);
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
