/*
 * Runs a scripted playtest on the map titled "Babylon Proving Ground", active only when
 * COVENANT_PLAYTEST is "babylon-core". WorldLoaded captures the world, both players, the Infantry
 * and Building queues and the starting spend, and ITick.Tick advances a tick counter before
 * delegating to the parameterless Tick, sending any exception to Finish. The scenario steps share
 * the per-actor dictionaries below and record named results through Check. At runs a step on one
 * exact tick as a frame-end task. Finish writes a JSON report to the COVENANT_TEST_OUTPUT path,
 * prints a pass or fail line, then screenshots and exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.FileFormats;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed partial class CovenantBabylonFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Actor ids whose rule names must match their ids and which must carry neither Judah
        /// external condition, as checked in PrepareScenario.
        /// </summary>
        static readonly string[] Core = new[]
        {
            "ba_citadel", "ba_storehouse", "ba_well", "ba_barracks",
            "ba_tribute_cart", "ba_spearman", "ba_bowman"
        };
        /// <summary>
        /// Eight unit cell offsets, one per compass direction, beginning with (0,-1) and turning
        /// through (-1,-1), (-1,0) and onward around the circle.
        /// </summary>
        static readonly CVec[] Compass = { new(0,-1), new(-1,-1), new(-1,0), new(-1,1), new(0,1), new(1,1), new(1,0), new(1,-1) };

        World world; WorldRenderer renderer; Player player, enemy;
        PlayerResources economy;
        ProductionQueue infantry, buildings;
        Actor[] originalCarts;
        /// <summary>
        /// Ids of actors present at the last snapshot; Produced treats any live player actor
        /// outside this set as new.
        /// </summary>
        HashSet<uint> baseline;
        /// <summary>
        /// accepted is written to the final report as native_tribute_entries_accepted; arrivedLegs
        /// and movementFacingErrors feed the movement checks and both reports.
        /// </summary>
        int tick, spentAtStart, arrivedLegs, movementFacingErrors, accepted, movementStart;
        CVec movementOffset;
        bool active, finished;
        readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
        readonly List<object> events = new List<object>();
        /// <summary>
        /// Per starting cart: cargo holds its stored resource sum at preparation, and delivered
        /// starts at zero and is compared against 12 by DeliveredEnough.
        /// </summary>
        readonly Dictionary<Actor, int> cargo = new Dictionary<Actor, int>(), delivered = new Dictionary<Actor, int>();
        /// <summary>
        /// Per mover sets; the checks require directions to reach 8 entries and each resting set to
        /// hold exactly 1.
        /// </summary>
        readonly Dictionary<Actor, HashSet<int>> directions = new Dictionary<Actor, HashSet<int>>(), restingFacings = new Dictionary<Actor, HashSet<int>>();
        readonly Dictionary<Actor, HashSet<WPos>> restingPositions = new Dictionary<Actor, HashSet<WPos>>();
        readonly Dictionary<Actor, WPos> previous = new Dictionary<Actor, WPos>();
        /// <summary>
        /// goals drives ObserveArrival, which only counts a leg when it holds exactly three actors;
        /// stagingGoals holds each mover's first destination.
        /// </summary>
        readonly Dictionary<Actor, CPos> goals = new Dictionary<Actor, CPos>(), stagingGoals = new Dictionary<Actor, CPos>();
        readonly HashSet<Actor> stagedStops = new HashSet<Actor>();
        readonly Dictionary<Actor, CovenantAttackTelemetry> attackTelemetry = new Dictionary<Actor, CovenantAttackTelemetry>();
        readonly List<Actor> movers = new List<Actor>(), targets = new List<Actor>();
        readonly HashSet<uint> exited = new HashSet<uint>();
        readonly HashSet<string> placed = new HashSet<string>();

        static bool Alive(Actor actor) { return actor != null && actor.IsInWorld && !actor.IsDead; }
        /// <summary>
        /// A repeated name overwrites its earlier result in checks, while events keeps every call,
        /// so Finish's count of 16 counts distinct names only.
        /// </summary>
        void Check(string name, bool passed)
        {
            checks[name] = passed; events.Add(new { tick, name, passed });
            if (!passed) Console.WriteLine("COVENANT_EGYPT_CHECK_FAILED " + name);
        }
        /// <summary>
        /// Fires only when tick equals when exactly, so a step scheduled for a tick already passed
        /// never runs; the action is deferred to frame end and any exception ends the run.
        /// </summary>
        void At(int when, Action action) { if (tick == when) world.AddFrameEndTask(_ => { try { action(); } catch (Exception ex) { Finish(ex.ToString()); } }); }
        void Move(Actor actor, CPos cell) { world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell), false)); }
        Actor Spawn(string type, CPos cell, Player owner)
        {
            return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
        }
        /// <summary>
        /// Recomputed on every access from the current actor list, so callers see newly created and
        /// killed actors.
        /// </summary>
        Actor[] Produced { get { return world.Actors.Where(a => a.Owner == player && Alive(a) && !baseline.Contains(a.ActorID)).ToArray(); } }
        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            // Any other world type or map leaves world unset and the trait inert.
            if (w.Type != WorldType.Regular || w.Map.Title != "Babylon Proving Ground") return;
            world = w; renderer = wr;
            player = w.Players.Single(p => p.InternalName == "Babylon");
            enemy = w.Players.Single(p => p.InternalName == "Judah");
            // Camera centering is queued even when the playtest is inactive.
            Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(17, 32))));
            active = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "babylon-core";
            if (!active) return;
            economy = player.PlayerActor.Trait<PlayerResources>();
            // Baseline for every later spend comparison, reported as Spent minus this value.
            spentAtStart = economy.Spent;
            infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
            buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
            Console.WriteLine("COVENANT_PLAYTEST_STARTED babylon-core");
        }
        void ITick.Tick(Actor self)
        {
            // Once Finish has run, no further scenario ticks execute.
            if (!active || finished) return;
            tick++;
            try { Tick(); }
            catch (Exception ex) { Finish(ex.ToString()); }
        }
        void ObserveArrival()
        {
            // For example, if two movers stand on their goal cells but the third is one cell
            // short, arrivedLegs stays unchanged, yet the event is still logged with arrived
            // false.
            bool exact = goals.Count == 3 && goals.All(p => Alive(p.Key) && p.Key.Location == p.Value);
            if (exact) arrivedLegs++;
            events.Add(new { tick, arrived = exact, legs = goals.Select(p => new { actor = p.Key.Info.Name, at = p.Key.Location.ToString(), goal = p.Value.ToString() }).ToArray() });
        }

        void PrepareScenario() {
            // Snapshot before any scenario actors exist, so pre-placed actors never count as
            // produced.
            baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
            originalCarts = world.Actors.Where(a => a.Owner == player && a.Info.Name == "ba_tribute_cart").ToArray();
            foreach (var c in originalCarts) { cargo[c] = c.Trait<IStoresResources>().ContentsSum; delivered[c] = 0; }
            Check("two-native-starting-carts", originalCarts.Length == 2);
            Check("distinct-native-actors", Core.All(id => world.Map.Rules.Actors[id].Name == id));
            Check("no-foreign-voices", CovenantBabylonRoster.Units.All(id => world.Map.Rules.Actors[id].TraitInfo<VoicedInfo>().VoiceSet.StartsWith("CovenantBabylon", StringComparison.Ordinal)));
            string suffix;
            // Requires the babylon faction suffix, its radar and emblem images, and all three flag
            // images.
            Check("babylon-ui-textures", ChromeMetrics.TryGet("FactionSuffix-babylon", out suffix) && suffix == "babylon" && ChromeProvider.GetImage("faction-radar-babylon", "radar") != null && ChromeProvider.GetImage("faction-mark-babylon", "emblem") != null && new[] { "judah", "egypt", "babylon" }.All(f => ChromeProvider.GetImage("flags", f) != null));
            // Every item offered by any of the player's queues must belong to the Babylon unit or
            // building roster.
            Check("palette-isolated", player.PlayerActor.TraitsImplementing<ProductionQueue>().SelectMany(q => q.AllItems()).All(a => CovenantBabylonRoster.Units.Concat(CovenantBabylonRoster.Buildings).Contains(a.Name)));
            Check("no-judah-spiritual-conditions", Core.All(id => !world.Map.Rules.Actors[id].TraitInfos<ExternalConditionInfo>().Any(c => c.Condition == "covenant-rally" || c.Condition == "priest-encouragement")));
            // Removing the only barracks takes away the infantry prerequisite tested next; Single
            // throws unless exactly one exists, and that exception ends the run through Finish.
            world.Actors.Single(a => a.Owner == player && a.Info.Name == "ba_barracks").Dispose();
        }

        void OrderLockedUnits() {
            // Both native infantry must be unbuildable while the barracks is gone.
            Check("prerequisite-loss", !infantry.CanBuild(world.Map.Rules.Actors["ba_spearman"]) && !infantry.CanBuild(world.Map.Rules.Actors["ba_bowman"]));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ba_spearman", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ba_bowman", 1));
            // ju_spearman is another faction's item, so this order should also be rejected.
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1));
        }

        /// <summary>
        /// Passes only if none of the three orders queued anything and no money was spent.
        /// </summary>
        void CheckRejectedOrders() { Check("rejected-locked-orders", !infantry.AllQueued().Any() && economy.Spent == spentAtStart); }

        /// <summary>
        /// Placing the barracks directly rather than through production restores the prerequisite
        /// without spending.
        /// </summary>
        void RestoreBarracks() { Spawn("ba_barracks", new CPos(8, 36), player); }

        void StartPaidProduction() {
            // Re-snapshot so that Produced returns only actors from the paid orders issued below.
            baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
            Check("prerequisite-restoration", infantry.CanBuild(world.Map.Rules.Actors["ba_spearman"]) && infantry.CanBuild(world.Map.Rules.Actors["ba_bowman"]));
            foreach (var id in new[] { "ba_spearman", "ba_bowman", "ba_tribute_cart", "ba_well", "ba_barracks", "ba_storehouse" }) world.IssueOrder(Order.StartProduction(player.PlayerActor, id, 1));
        }

        void StageMovers() {
            // Ordering by name gives bowman, spearman, cart, so they stage at cells (24,40),
            // (29,40) and (34,40).
            movers.AddRange(Produced.Where(a => a.Info.Name == "ba_spearman" || a.Info.Name == "ba_bowman" || a.Info.Name == "ba_tribute_cart").OrderBy(a => a.Info.Name));
            Check("paid-unit-count", movers.Count == 3);
            for (var i = 0; i < movers.Count; i++) {
                var actor = movers[i];
                // Example: index 2 gives x = 24 + 2 * 5 = 34.
                stagingGoals[actor] = new CPos(24 + i * 5, 40);
                Move(actor, stagingGoals[actor]);
                directions[actor] = new HashSet<int>(); restingPositions[actor] = new HashSet<WPos>(); restingFacings[actor] = new HashSet<int>();
                // Starting position used to measure each mover's later displacement.
                previous[actor] = actor.CenterPosition;
                var telemetry = actor.TraitOrDefault<CovenantAttackTelemetry>();
                // Movers without the telemetry trait report zero shots in the final report.
                if (telemetry != null) attackTelemetry[actor] = telemetry;
            }
        }

        bool ReachedStagingGoal(Actor a) { return Alive(a) && a.Location == stagingGoals[a] && a.IsIdle; }

        bool RestsAtStagingGoal(Actor a) { return Alive(a) && a.Location == stagingGoals[a] && a.IsIdle; }

        void CompleteMovementProof() {
            // A zero movementStart means the movement proof never began, so no checks are
            // recorded.
            if (movementStart == 0) return;
            ObserveArrival();
            // Needs all eight arrival legs counted and every mover to have moved in each of the
            // eight directions.
            Check("eight-way-travel", movers.Count == 3 && arrivedLegs == 8 && directions.Values.All(d => d.Count == 8));
            Check("movement-facing", movementFacingErrors == 0);
            // Stopping clears any remaining orders before the resting and assault phase.
            foreach (var actor in movers.Where(Alive)) world.IssueOrder(new Order("Stop", actor, false));
        }

        void StartAssault() {
            if (movementStart == 0) return;
            // Each mover must have rested at exactly one position and one facing, so any drift or
            // turning while idle fails.
            Check("no-idle-jitter", movers.All(Alive) && restingPositions.Values.All(p => p.Count == 1) && restingFacings.Values.All(f => f.Count == 1));
            // Only the spearman and bowman get targets; each faces an enemy guard spawned two
            // cells east of it.
            var cargoMove = movers.Where(a => a.Info.Name != "ba_tribute_cart").ToArray();
            foreach (var mover in cargoMove) {
                var guard = Spawn("ju_shield_guard", mover.Location + new CVec(2, 0), enemy);
                targets.Add(guard);
                world.IssueOrder(new Order("Attack", mover, Target.FromActor(guard), false));
            }
            Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39))));
        }

        void CenterOnAssault() { renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39))); }

        bool HasExited(Actor a) { return exited.Contains(a.ActorID); }

        bool IsStorehouse(Actor a) { return a.Owner == player && a.Info.Name == "ba_storehouse"; }

        bool DeliveredEnough(Actor a) { return delivered[a] >= 12; }

        void PlaceBuildings() {
            foreach (var type in new[] { "ba_well", "ba_barracks", "ba_storehouse" })
            {
                // A type already present as a produced actor is marked placed and needs no order.
                if (Produced.Any(a => a.Info.Name == type)) { placed.Add(type); continue; }
                // Placement is tried only every tenth tick and only when a finished item of that
                // type is in the building queue.
                if (tick % 10 != 0 || !buildings.AllQueued().Any(q => q.Item == type && q.Done)) continue;
                var rule = world.Map.Rules.Actors[type];
                var info = rule.TraitInfo<BuildingInfo>();
                // Scans cells within radius 12 of (12,28) and issues one placement at the first
                // legal cell near the base; break keeps it to one order per type per call.
                foreach (var cell in world.Map.FindTilesInCircle(new CPos(12, 28), 12, false))
                    if (BuildingUtils.CanPlaceBuilding(world, cell, rule, info, null) && info.IsCloseEnoughToBase(world, player, rule, cell))
                    {
                        world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false) { TargetString = type, ExtraData = player.PlayerActor.ActorID });
                        break;
                    }
            }
        }

        void WriteProgress() {
            // Writes progress.json in the same directory as the final report file, creating that
            // directory if needed.
            var output = Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!; Directory.CreateDirectory(output);
            File.WriteAllText(Path.Combine(output, "progress.json"), JsonSerializer.Serialize(new {
                tick, checks, spent = economy.Spent - spentAtStart, earned = economy.Earned,
                two_cell_legs_completed = arrivedLegs, interpolated_facing_errors_during_two_cell_legs = movementFacingErrors,
                movement_proof_tick = movementStart, delivered = delivered.Select(p => new { id = p.Key.ActorID, value = p.Value }),
                live = world.Actors.Where(a => a.Owner == player && Alive(a) && a.OccupiesSpace != null)
                    .Select(a => new { actor = a.Info.Name, cell = a.Location.ToString(), activity = a.CurrentActivity?.GetType().Name })
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        void Finish(string error = null)
        {
            if (finished) return; finished = true;
            // Passing needs no error, at least 16 distinct checks and every one of them true.
            var passed = error == null && checks.Count >= 16 && checks.Values.All(v => v);
            var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!; Directory.CreateDirectory(Path.GetDirectoryName(output)!);
            File.WriteAllText(output, JsonSerializer.Serialize(new {
                scenario = "babylon-core", passed, tick, error, map = world.Map.Title, world.Timestep, checks,
                events, two_cell_legs_completed = arrivedLegs, interpolated_facing_errors_during_two_cell_legs = movementFacingErrors,
                movement_proof_tick = movementStart, spent = economy.Spent - spentAtStart, spent_expected = 3120,
                native_tribute_entries_accepted = accepted,
                delivered = delivered.Select(p => new { id = p.Key.ActorID, value = p.Value }),
                moving_units = movers.Select(a => new { actor = a.Info.Name, direction_count = directions[a].Count, resting_position_count = restingPositions[a].Count, resting_facing_count = restingFacings[a].Count, telemetry_shot_count = attackTelemetry.TryGetValue(a, out var t) ? t.Shots.Count : 0 }),
                preserved = "Three unit types, eight two-cell legs on a flat map, two harvesters, paid production and two directed infantry fights. Not full roster, sorcery, siege, large-army or full-match acceptance."
            }, new JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED" : "FAILED") + " babylon-core");
            // The delays let the screenshot happen before the game exits.
            Game.RunAfterDelay(1000, Game.TakeScreenshot);
            Game.RunAfterDelay(2000, Game.Exit);
        }
    }
}
