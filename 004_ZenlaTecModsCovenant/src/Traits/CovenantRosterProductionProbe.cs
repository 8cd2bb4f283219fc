/*
 * Runs a scripted, tick-driven check of one player's production for the new Covenant roster,
 * reporting whether each stage behaved as the probe expects. Tick calls it once per tick, and its
 * fixed thresholds (25, 50, 75, 100, 2500) only work if it is called for every tick in order. It
 * clears the map, checks that the new items start out unbuildable, then orders them anyway. From
 * tick 100 it queues and places each new building, then queues each new unit while blocking its
 * producer's exits until the finished item has waited 75 ticks. The dictionaries carry that state
 * between ticks, and Passed and Report read all of it.
 */
namespace ZenlaTec.Mods.Covenant.Traits {
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Support;
internal sealed class CovenantRosterProductionProbe
{
    readonly World world;
    readonly Player player;
    readonly PlayerResources economy;
    readonly ProductionQueue buildings, infantry, vehicles;
    /// <summary>
    /// Maps each new unit to the actor name of the structure that must produce it; every type in
    /// CovenantRoster.NewUnits needs a key here, or the lookup in Tick throws.
    /// </summary>
    readonly Dictionary<string, string> producers = new Dictionary<string, string>
    {
        {"ju_scout_rider","ju_stable"}, {"ju_envoy","ju_muster"},
        {"ju_priest","ju_temple_court"}, {"ju_sling_engine","ju_siege_yard"}
    };
    /// <summary>
    /// Holds building and unit types that already have a start-production order, so each type is
    /// ordered at most once.
    /// </summary>
    readonly HashSet<string> queued = new HashSet<string>();
    readonly Dictionary<string, Actor> built = new Dictionary<string, Actor>();
    readonly Dictionary<string, Actor> produced = new Dictionary<string, Actor>();
    readonly Dictionary<string, CPos> requested = new Dictionary<string, CPos>();
    readonly Dictionary<string, CPos> birthCells = new Dictionary<string, CPos>();
    readonly Dictionary<string, int> nextPlacement = new Dictionary<string, int>();
    /// <summary>
    /// Tick at which a unit's finished item was first seen with no such unit in the world, meaning
    /// its exits were blocked.
    /// </summary>
    readonly Dictionary<string, int> blockedSince = new Dictionary<string, int>();
    readonly Dictionary<string, int> releasedAt = new Dictionary<string, int>();
    /// <summary>
    /// Actors placed on each producer's exit cells; an empty array marks a producer that was found
    /// but whose actors are not yet created.
    /// </summary>
    readonly Dictionary<string, Actor[]> barriers = new Dictionary<string, Actor[]>();
    readonly Dictionary<string, bool> correctProducer = new Dictionary<string, bool>();
    readonly List<object> samples = new List<object>();
    /// <summary>
    /// Spending baseline taken at tick 25; every spending figure is measured against it.
    /// </summary>
    int spentAtStart;
    bool locked, rejected, paletteIsolated;
    public CovenantRosterProductionProbe(World world, Player player)
    {
        this.world = world;
        this.player = player;
        // Single throws unless exactly one queue of each type exists on the player actor.
        var queues = player.PlayerActor.TraitsImplementing<ProductionQueue>().ToArray();
        economy = player.PlayerActor.Trait<PlayerResources>();
        buildings = queues.Single(q => q.Info.Type == "Building");
        infantry = queues.Single(q => q.Info.Type == "Infantry");
        vehicles = queues.Single(q => q.Info.Type == "Vehicle");
    }
    /// <summary>
    /// Only ju_priest and ju_envoy use the infantry queue; every other type goes to the vehicle
    /// queue.
    /// </summary>
    ProductionQueue QueueFor(string type) => type is "ju_priest" or "ju_envoy" ? infantry : vehicles;
    ActorInfo Info(string type) => world.Map.Rules.Actors[type];
    public void Tick(int tick)
    {
        if (tick == 25)
        {
            spentAtStart = economy.Spent;
            economy.GiveCash(2000);
            // Runs at frame end so actors are not disposed while the world is being iterated;
            // removes every mobile actor and any of the new buildings.
            world.AddFrameEndTask(w => { foreach (var a in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>() ||
                CovenantRoster.NewBuildings.Contains(a.Info.Name)).ToArray()) a.Dispose(); });
        }
        if (tick == 50)
        {
            // True only when no new unit can be queued and the repair tent cannot be built, before
            // any of them is ordered.
            locked = CovenantRoster.NewUnits.All(u => !QueueFor(u).CanBuild(Info(u))) &&
                !buildings.CanBuild(Info("ju_repair_tent"));
            foreach (var type in CovenantRoster.NewUnits)
                world.IssueOrder(Order.StartProduction(player.PlayerActor, type, 1, true));
        }
        if (tick == 75)
            rejected = !infantry.AllQueued().Any() && !vehicles.AllQueued().Any() && economy.Spent == spentAtStart;
        if (tick < 100) return;
        foreach (var type in CovenantRoster.NewBuildings)
        {
            // A building is ordered once it becomes buildable; placing it is handled separately
            // through Place, which retries each tick until an actor of that type exists.
            if (!queued.Contains(type) && buildings.CanBuild(Info(type))) { world.IssueOrder(Order.StartProduction(player.PlayerActor, type, 1, true)); queued.Add(type); }
            if (!built.ContainsKey(type))
            {
                var existing = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == type);
                if (existing != null) built[type] = existing;
                else Place(type, tick);
            }
        }
        foreach (var type in CovenantRoster.NewUnits)
        {
            var producer = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == producers[type]);
            if (producer != null && !barriers.ContainsKey(type))
            {
                // Set right away so later ticks skip this block while the frame-end task is still
                // pending; the task then puts one actor on each distinct exit cell.
                barriers[type] = new Actor[0];
                world.AddFrameEndTask(w => barriers[type] = producer.Info.TraitInfos<ExitInfo>()
                    .Select(e => producer.Location + e.ExitCell).Distinct()
                    .Select(cell => w.CreateActor("brik", new TypeDictionary { new OwnerInit(player), new LocationInit(cell) })).ToArray());
            }
            var pq = QueueFor(type);
            if (!queued.Contains(type) && pq.CanBuild(Info(type)))
            {
                world.IssueOrder(Order.StartProduction(player.PlayerActor, type, 1, true));
                queued.Add(type);
            }
            // Marked once the queue holds a finished item of this type but no such unit exists,
            // because every exit is blocked.
            if (!blockedSince.ContainsKey(type) && pq.AllQueued().Any(i => i.Item == type && i.Done) &&
                !world.Actors.Any(a => a.Info.Name == type && a.Owner == player))
                blockedSince[type] = tick;
            // Example: if blocked at tick 300, the barriers are disposed on the first tick at or
            // after 375.
            if (blockedSince.TryGetValue(type, out var blocked) && tick >= blocked + 75 && !releasedAt.ContainsKey(type))
            {
                releasedAt[type] = tick;
                world.AddFrameEndTask(_ => { foreach (var b in barriers[type]) b.Dispose(); });
            }
            if (!produced.ContainsKey(type))
            {
                var unit = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == type);
                if (unit != null)
                {
                    produced[type] = unit;
                    birthCells[type] = unit.Location;
                    // Credits the producer only when the unit is first seen after its release tick
                    // and stands on one of the producer's exit cells.
                    correctProducer[type] = producer != null && releasedAt.TryGetValue(type, out var released) && tick > released &&
                        producer.Info.TraitInfos<ExitInfo>().Any(e => unit.Location == producer.Location + e.ExitCell);
                }
            }
        }
        if (tick == 2500)
        {
            string[] allowed = CovenantRoster.Units.Concat(CovenantRoster.Buildings).ToArray();
            // Passes only when every item in every one of the player's production queues is a
            // roster unit or building.
            paletteIsolated = player.PlayerActor.TraitsImplementing<ProductionQueue>()
                .SelectMany(q => q.AllItems()).All(a => allowed.Contains(a.Name));
        }
        // Every 250 ticks, records spending since the baseline, the built and produced types, and
        // the state of both unit queues.
        if (tick % 250 == 0) samples.Add(new { tick, spent = economy.Spent - spentAtStart, built = built.Keys.ToArray(),
            produced = produced.Keys.ToArray(), queue = infantry.AllQueued().Concat(vehicles.AllQueued()).Select(i => new { i.Item, i.Done }).ToArray() });
    }
    void Place(string type, int tick)
    {
        // Acts only when the building queue holds a finished item of this type, and at most once
        // every 10 ticks per type.
        if (!buildings.AllQueued().Any(i => i.Item == type && i.Done) ||
            (nextPlacement.TryGetValue(type, out var next) && tick < next)) return;
        var bi = Info(type).TraitInfo<BuildingInfo>();
        // Picks the first cell from FindTilesInCircle that is both placeable and close enough to
        // the base; if none passes, nothing is recorded and the next tick tries again.
        foreach (var cell in world.Map.FindTilesInCircle(new CPos(11, 32), 14))
            if (BuildingUtils.CanPlaceBuilding(world, cell, Info(type), bi, null) &&
                bi.IsCloseEnoughToBase(world, player, Info(type), cell))
            {
                requested[type] = cell;
                nextPlacement[type] = tick + 10;
                world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false) { TargetString = type,
                    ExtraData = player.PlayerActor.ActorID });
                return;
            }
    }
    /// <summary>
    /// A unit counts as exited when it is alive in the world, may stay in its cell, and shares that
    /// cell with no building.
    /// </summary>
    bool Exited(Actor a) => a.IsInWorld && !a.IsDead && a.Trait<Mobile>().CanStayInCell(a.Location) &&
        !world.ActorMap.GetActorsAt(a.Location).Any(b => b.Info.HasTraitInfo<BuildingInfo>());
    /// <summary>
    /// Needs four entries in each tracking dictionary, a true producer check for every unit, every
    /// unit exited, and spending since the baseline equal to 5450.
    /// </summary>
    public bool Passed => locked && rejected && paletteIsolated && built.Count == 4 && produced.Count == 4 &&
        blockedSince.Count == 4 && releasedAt.Count == 4 && correctProducer.Values.All(v => v) &&
        produced.Values.All(Exited) && economy.Spent - spentAtStart == 5450;
    public object Report => new { lockedProductionAllowed = locked, insufficientFundsRejected = rejected,
        paletteIsolated, spentDelta = economy.Spent - spentAtStart, expectedSpent = 5450,
        builtLocations = built.ToDictionary(p => p.Key, p => p.Value.Location.ToString()),
        produced = produced.ToDictionary(p => p.Key, p => new { p.Value.ActorID, exited = Exited(p.Value),
            correctProducer = correctProducer[p.Key], birthCell = birthCells[p.Key].ToString() }),
        blockedSinceTick = blockedSince, releasedAtTick = releasedAt, samples };
}
}
