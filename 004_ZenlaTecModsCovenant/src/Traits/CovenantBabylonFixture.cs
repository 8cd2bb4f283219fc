/*
 * Runs a scripted Babylon playtest, but only on the "Babylon Proving Ground" map and only when
 * COVENANT_PLAYTEST is "babylon-core". It records named pass/fail checks and a timestamped event
 * log, then writes a JSON report and exits the game. WorldLoaded binds the world, both players,
 * the economy and the two production queues. Each world tick increments a counter, and At runs an
 * action on one exact tick. The steps snapshot existing actor IDs so Produced can tell new units
 * apart, remove and restore the barracks, stage three paid units, observe their travel and start
 * fights. Finish runs once and always ends the run.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
    // Controlled evidence for the Babylon national behavior and asset acceptance path.
    public sealed partial class CovenantBabylonFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Keyed by name, so a repeated check overwrites the earlier result, and Finish's count
        /// counts distinct names only.
        /// </summary>
        readonly Dictionary<string, bool> checks = [];
        readonly List<object> events = [];
        /// <summary>
        /// Each starting cart's ContentsSum when the starting state is checked; delivered starts
        /// each cart at zero.
        /// </summary>
        readonly Dictionary<Actor, int> cargo = [];
        readonly Dictionary<Actor, int> delivered = [];
        /// <summary>
        /// Per-mover sets whose sizes are reported in Finish: eight-way-travel needs eight
        /// directions, and no-idle-jitter needs exactly one resting position and one resting
        /// facing.
        /// </summary>
        readonly Dictionary<Actor, HashSet<int>> directions = [];
        readonly Dictionary<Actor, HashSet<int>> restingFacings = [];
        readonly Dictionary<Actor, HashSet<WPos>> restingPositions = [];
        /// <summary>
        /// Seeded with each mover's center position in StageMovers.
        /// </summary>
        readonly Dictionary<Actor, WPos> previous = [];
        readonly Dictionary<Actor, CPos> goals = [];
        readonly Dictionary<Actor, CPos> stagingGoals = [];
        readonly HashSet<Actor> stagedStops = [];
        readonly Dictionary<Actor, CovenantAttackTelemetry> attackTelemetry = [];
        readonly List<Actor> movers = [];
        readonly List<Actor> targets = [];
        readonly HashSet<uint> exited = [];
        readonly HashSet<string> placed = [];
        World world; WorldRenderer renderer; Player player, enemy;
        PlayerResources economy;
        ProductionQueue infantry, buildings;
        Actor[] originalCarts;
        /// <summary>
        /// Reassigned in StartPaidProduction, so Produced is always measured against the latest
        /// snapshot.
        /// </summary>
        HashSet<uint> baseline;
        /// <summary>
        /// A movementStart of zero means movement never began, and FinishMovement and StartFights
        /// then return without recording their checks.
        /// </summary>
        int tick, spentAtStart, arrivedLegs, movementFacingErrors, accepted, movementStart;
        CVec movementOffset;
        bool active, finished;
        /// <summary>
        /// CheckStartingState requires each of these IDs to resolve to a rules actor of the same
        /// name.
        /// </summary>
        static readonly string[] Core = ["ba_citadel", "ba_storehouse", "ba_well", "ba_barracks", "ba_tribute_cart", "ba_spearman", "ba_bowman"];
        /// <summary>
        /// Eight unit offsets, each axis -1, 0 or 1, covering every neighbor direction once in
        /// rotating order from (0,-1).
        /// </summary>
        static readonly CVec[] Compass = [new(0, -1), new(-1, -1), new(-1, 0), new(-1, 1), new(0, 1), new(1, 1), new(1, 0), new(1, -1)];
        static bool Alive(Actor actor) => actor != null && actor.IsInWorld && !actor.IsDead;
        /// <summary>
        /// Records the result, appends an event carrying the current tick, and prints a console
        /// line on failure.
        /// </summary>
        void Check(string name, bool passed) { checks[name] = passed; events.Add(new { tick, check = name, passed }); if (!passed) System.Console.WriteLine("COVENANT_EGYPT_CHECK_FAILED " + name); }
        /// <summary>
        /// Fires only when tick equals when, and defers the action to frame end. Any exception
        /// becomes the Finish error, which fails the run.
        /// </summary>
        void At(int when, System.Action action) { if (tick == when) world.AddFrameEndTask(_ => { try { action(); } catch (System.Exception error) { Finish(error.ToString()); } }); }
        void Move(Actor actor, CPos cell) => world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell), false));
        Actor Spawn(string type, CPos cell, Player owner) => world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
        /// <summary>
        /// Recomputed on every access: live actors owned by the player whose IDs are not in
        /// baseline.
        /// </summary>
        Actor[] Produced => world.Actors.Where(a => a.Owner == player && Alive(a) && !baseline.Contains(a.ActorID)).ToArray();
        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            // Returning before world is set leaves active false, so Tick does nothing on other
            // maps.
            if (w.Type != WorldType.Regular || w.Map.Title != "Babylon Proving Ground")
                return;
            world = w; renderer = wr;
            player = w.Players.Single(p => p.InternalName == "Babylon");
            enemy = w.Players.Single(p => p.InternalName == "Judah");
            Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(17, 32))));
            // Exact match only; without it, the camera is centered but no test runs.
            active = System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "babylon-core";
            if (!active)
                return;
            // The rejected-locked-orders check and the reported loss are both measured against
            // this snapshot of Spent.
            economy = player.PlayerActor.Trait<PlayerResources>(); spentAtStart = economy.Spent;
            // Single throws unless exactly one queue of each type exists.
            infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
            buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
            System.Console.WriteLine("COVENANT_PLAYTEST_STARTED babylon-core");
        }
        void ITick.Tick(Actor self)
        {
            // Once finished, tick stops advancing, so the reported tick is the one at which Finish
            // ran.
            if (!active || finished)
                return;
            tick++;
            try { Tick(); } catch (System.Exception error) { Finish(error.ToString()); }
        }
        /// <summary>
        /// A leg counts only when exactly three goals exist and every goal actor is alive on its
        /// goal cell; each call adds at most one leg but always logs a snapshot.
        /// </summary>
        void ObserveArrival() { var onGoal = goals.Count == 3 && goals.All(p => Alive(p.Key) && p.Key.Location == p.Value); if (onGoal) arrivedLegs++; events.Add(new { tick, onGoal, actors = goals.Select(p => new { type = p.Key.Info.Name, actual = p.Key.Location.ToString(), goal = p.Value.ToString() }).ToArray() }); }
        /// <summary>
        /// For each type, an existing produced actor marks it placed. Otherwise, on every tenth
        /// tick with a finished queue item, it scans cells within radius 12 of (12,28) and orders
        /// placement at the first valid cell. For example, tick 40 tries and ticks 41 to 49 skip.
        /// </summary>
        void PlaceBuildings() { foreach (var type in new[] { "ba_well", "ba_barracks", "ba_storehouse" }) { if (Produced.Any(a => a.Info.Name == type)) placed.Add(type); else if (tick % 10 == 0 && buildings.AllQueued().Any(q => q.Item == type && q.Done)) { var info = world.Map.Rules.Actors[type]; var building = info.TraitInfo<BuildingInfo>(); foreach (var cell in world.Map.FindTilesInCircle(new CPos(12, 28), 12)) { if (BuildingUtils.CanPlaceBuilding(world, cell, info, building, null) && building.IsCloseEnoughToBase(world, player, info, cell)) { world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false) { TargetString = type, ExtraData = player.PlayerActor.ActorID }); break; } } } } }
        void WriteProgress()
        {
            // progress.json is written beside the final report, in the directory of the
            // COVENANT_TEST_OUTPUT path.
            var directory = Path.GetDirectoryName(System.Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!;
            Directory.CreateDirectory(directory);
            // The player listing includes only actors that occupy space.
            File.WriteAllText(Path.Combine(directory, "progress.json"), JsonSerializer.Serialize(new { tick, checks, spentThisVertical = economy.Spent - spentAtStart, earned = economy.Earned, arrivedLegs, movementFacingErrors, movementStart, delivered = delivered.Select(p => new { actor = p.Key.ActorID, value = p.Value }), player = world.Actors.Where(a => a.Owner == player && Alive(a) && a.OccupiesSpace != null).Select(a => new { type = a.Info.Name, position = a.Location.ToString(), activity = a.CurrentActivity?.GetType().Name }) }, new JsonSerializerOptions { WriteIndented = true }));
        }
        void Finish(string error = null)
        {
            if (finished)
                return;
            finished = true;
            // An error, fewer than 16 checks or any false check fails the run; 16 passing checks
            // and no error pass.
            bool passed = error == null && checks.Count >= 16 && checks.Values.All(v => v);
            string output = System.Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")!;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                File.WriteAllText(output, JsonSerializer.Serialize(new { scenario = "babylon-core", passed, tick, error, map = world.Map.Title, timestep = world.Timestep, checks, events, arrivedLegs, movementFacingErrors, movementStart, dangerLoss = economy.Spent - spentAtStart, expectedDangerLoss = 3120, exitedActors = accepted, deliveries = delivered.Select(p => new { actor = p.Key.ActorID, value = p.Value }), units = movers.Select(a => new { type = a.Info.Name, directions = directions[a].Count, restingPositions = restingPositions[a].Count, restingFacings = restingFacings[a].Count, attacks = attackTelemetry.TryGetValue(a, out var t) ? t.Shots.Count : 0 }), scope = "Three unit types, eight two-cell legs on a flat map, two harvesters, paid production and two directed infantry fights. Not full roster, sorcery, siege, large-army or full-match acceptance." }, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (System.Exception e) { passed = false; System.Console.WriteLine(e.ToString()); }
            System.Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED" : "FAILED") + " babylon-core");
            // Screenshot after 1000 and exit after 2000, so the screenshot is taken before the
            // game closes.
            Game.RunAfterDelay(1000, Game.TakeScreenshot); Game.RunAfterDelay(2000, Game.Exit);
        }
        void CheckStartingState()
        {
            // Every actor existing now is excluded from Produced.
            baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
            originalCarts = world.Actors.Where(a => a.Owner == player && a.Info.Name == "ba_tribute_cart").ToArray();
            foreach (var cart in originalCarts)
            {
                cargo[cart] = cart.Trait<IStoresResources>().ContentsSum;
                delivered[cart] = 0;
            }
            // Expects exactly two starting carts.
            Check("two-native-starting-carts", originalCarts.Length == 2);
            Check("distinct-native-actors", Core.All(id => world.Map.Rules.Actors[id].Name == id));
            Check("no-foreign-voices", CovenantBabylonRoster.Units.All(id => world.Map.Rules.Actors[id].TraitInfo<VoicedInfo>().VoiceSet.StartsWith("CovenantBabylon", System.StringComparison.Ordinal)));
            Check("babylon-ui-textures", ChromeMetrics.TryGet("FactionSuffix-babylon", out string ba) && ba == "babylon"
                && ChromeProvider.GetImage("faction-radar-babylon", "radar") != null
                && ChromeProvider.GetImage("faction-mark-babylon", "emblem") != null
                && new[] { "judah", "egypt", "babylon" }.All(f => ChromeProvider.GetImage("flags", f) != null));
            // Every item buildable from any queue must belong to the Babylon unit or building
            // lists.
            Check("palette-isolated", player.PlayerActor.TraitsImplementing<ProductionQueue>().SelectMany(q => q.AllItems()).All(a => (CovenantBabylonRoster.Units.Concat(CovenantBabylonRoster.Buildings)).Contains(a.Name)));
            Check("no-judah-spiritual-conditions", Core.All(id => !world.Map.Rules.Actors[id].TraitInfos<ExternalConditionInfo>().Any(c => c.Condition is "covenant-rally" or "priest-encouragement")));
            // Single throws unless exactly one barracks exists. Removing it takes away the
            // infantry prerequisite tested next.
            world.Actors.Single(a => a.Owner == player && a.Info.Name == "ba_barracks").Dispose();
        }
        void OrderLockedProduction()
        {
            Check("prerequisite-loss", !infantry.CanBuild(world.Map.Rules.Actors["ba_spearman"]) && !infantry.CanBuild(world.Map.Rules.Actors["ba_bowman"]));
            // These orders are expected to be refused, including the foreign ju_spearman.
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ba_spearman", 1, true));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ba_bowman", 1, true));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1, true));
        }
        /// <summary>
        /// Rejection means nothing is queued and nothing was spent.
        /// </summary>
        void CheckLockedOrdersRejected() => Check("rejected-locked-orders", !infantry.AllQueued().Any() && economy.Spent == spentAtStart);
        /// <summary>
        /// Spawned directly rather than produced, so restoring the prerequisite costs nothing.
        /// </summary>
        void RestoreBarracks() => Spawn("ba_barracks", new CPos(8, 36), player);
        void StartPaidProduction()
        {
            // Refreshed after the barracks spawn, so the restored barracks is not counted as
            // produced.
            baseline = world.Actors.Select(a => a.ActorID).ToHashSet();
            Check("prerequisite-restoration", infantry.CanBuild(world.Map.Rules.Actors["ba_spearman"]) && infantry.CanBuild(world.Map.Rules.Actors["ba_bowman"]));
            foreach (var unit in new[] { "ba_spearman", "ba_bowman", "ba_tribute_cart", "ba_well", "ba_barracks", "ba_storehouse" })
                world.IssueOrder(Order.StartProduction(player.PlayerActor, unit, 1, true));
        }
        void StageMovers()
        {
            // Sorting by name fixes the indices: bowman 0, spearman 1, cart 2. Any extra matching
            // units would also join and fail the count.
            movers.AddRange(Produced.Where(a => a.Info.Name is "ba_spearman" or "ba_bowman" or "ba_tribute_cart").OrderBy(a => a.Info.Name));
            Check("paid-unit-count", movers.Count == 3);
            for (var i = 0; i < movers.Count; i++)
            {
                var actor = movers[i];
                // Goals are five cells apart on row 40: i=0 gives (24,40), i=1 gives (29,40), i=2
                // gives (34,40).
                stagingGoals[actor] = new CPos(24 + i * 5, 40);
                Move(actor, stagingGoals[actor]);
                // Finish indexes these dictionaries directly, so every mover must pass through
                // here first.
                directions[actor] = []; restingPositions[actor] = []; restingFacings[actor] = []; previous[actor] = actor.CenterPosition;
                // Telemetry is optional; Finish reports zero attacks when it is absent.
                if (actor.TraitOrDefault<CovenantAttackTelemetry>() is { } telemetry)
                    attackTelemetry[actor] = telemetry;
            }
        }
        /// <summary>
        /// Staged means alive, on its staging cell and idle.
        /// </summary>
        bool IsStaged(Actor a) => Alive(a) && a.Location == stagingGoals[a] && a.IsIdle;
        bool IsCartStaged(Actor a) => Alive(a) && a.Location == stagingGoals[a] && a.IsIdle;
        void FinishMovement()
        {
            if (movementStart == 0)
                return;
            // One last arrival observation, taken before the leg count is checked.
            ObserveArrival();
            // Passes only with three movers, eight counted legs and all eight directions seen by
            // each mover.
            Check("eight-way-travel", movers.Count == 3 && arrivedLegs == 8 && directions.Values.All(d => d.Count == 8));
            Check("movement-facing", movementFacingErrors == 0);
            foreach (var actor in movers.Where(Alive))
                world.IssueOrder(new Order("Stop", actor, false));
        }
        void StartFights()
        {
            if (movementStart == 0)
                return;
            Check("no-idle-jitter", movers.All(Alive) && restingPositions.Values.All(p => p.Count == 1) && restingFacings.Values.All(f => f.Count == 1));
            // The cart gets no fight, so the two infantry units each get one.
            foreach (var actor in movers.Where(a => a.Info.Name != "ba_tribute_cart").ToArray())
            {
                // Each guard spawns two cells east of its attacker and is kept in targets.
                var guard = Spawn("ju_shield_guard", actor.Location + new CVec(2, 0), enemy);
                targets.Add(guard);
                world.IssueOrder(new Order("Attack", actor, Target.FromActor(guard), false));
            }
            // Centers the camera on (29,39), between the first two staging cells, after the
            // current tick.
            Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39))));
        }
        void CenterOnFights() => renderer.Viewport.Center(world.Map.CenterOfCell(new CPos(29, 39)));
        bool HasExited(Actor a) => exited.Contains(a.ActorID);
        bool IsStorehouse(Actor a) => a.Owner == player && a.Info.Name == "ba_storehouse";
        /// <summary>
        /// A cart counts as having delivered enough once its recorded value reaches 12.
        /// </summary>
        bool HasDeliveredEnough(Actor a) => delivered[a] >= 12;
    }
}
