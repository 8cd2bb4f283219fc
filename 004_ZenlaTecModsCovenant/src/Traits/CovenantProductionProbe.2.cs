/*
 * Runs a tick-by-tick check of one player's production rules and stores each result as a flag that
 * Passed and Report read. The constructor records the spend baseline, the ju_royal_camp cell, the
 * three production queues and a snapshot of actor IDs. Tick then removes the muster and stable and
 * issues orders that must be rejected. It restores both buildings, issues orders that must be
 * accepted, places finished buildings through PlaceQueuedBuilding and finally sells the placed
 * muster. Most steps fire on exact tick numbers, so Tick must be called once for every tick, in
 * order.
 */
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Mods.Covenant.Game;
namespace ZenlaTec.Mods.Covenant.Traits;

internal sealed class CovenantProductionProbe
{
    /// <summary>
    /// Exact spend since construction, measured from spentAtStart, that Passed requires at the end
    /// of the run.
    /// </summary>
    private const int ExpectedSpend = 3020;
    private readonly World world;
    private readonly Player player;
    private readonly PlayerResources economy;
    private readonly ProductionQueue infantry;
    private readonly ProductionQueue buildings;
    private readonly ProductionQueue defenses;
    private readonly ActorInfo spearman;
    private readonly ActorInfo slinger;
    private readonly ActorInfo watchtower;
    private readonly ActorInfo repairTent;
    /// <summary>
    /// Actor IDs present at the last snapshot; an actor missing from it counts as produced during
    /// the run.
    /// </summary>
    private uint[] initialUnits;
    private readonly int spentAtStart;
    /// <summary>
    /// Cell of the player's ju_royal_camp; PlaceQueuedBuilding searches for building cells within
    /// 16 cells of it.
    /// </summary>
    private readonly CPos constructionCenter;
    private bool lockedWithoutMuster, rejectedWhileLocked, unlockedWithMuster, paletteIsolated;
    private bool buildingQueued, buildingPlaced, defenseQueued, defensePlaced, repairQueued, repairPlaced;
    private Actor producedSoldier, producedSlinger, producedCart, soldBuilding;
    /// <summary>
    /// Starts empty, so before the tick-1100 snapshot SaleSurvivors lists every actor the player
    /// owns.
    /// </summary>
    private uint[] preSaleIds = Array.Empty<uint>();
    /// <summary>
    /// placements holds cells confirmed to carry a new building of that type; requestedPlacements
    /// holds the cell of the latest PlaceBuilding order, which may not have taken effect yet.
    /// </summary>
    private readonly Dictionary<string, CPos> placements = [], requestedPlacements = [];
    /// <summary>
    /// Per building type: the earliest tick at which another placement order may be issued, and how
    /// many orders were issued (the count is only reported).
    /// </summary>
    private readonly Dictionary<string, int> nextPlacementTick = [], placementAttempts = [];

    public CovenantProductionProbe(World world, Player player)
    {
        this.world = world;
        this.player = player;
        economy = player.PlayerActor.Trait<PlayerResources>();
        spentAtStart = economy.Spent;
        // First throws if the player owns no ju_royal_camp, and each Single below throws unless
        // exactly one queue of that type exists.
        constructionCenter = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_royal_camp").Location;
        infantry = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Infantry");
        buildings = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Building");
        defenses = player.PlayerActor.TraitsImplementing<ProductionQueue>().Single(q => q.Info.Type == "Defense");
        spearman = world.Map.Rules.Actors["ju_spearman"];
        slinger = world.Map.Rules.Actors["ju_slinger"];
        watchtower = world.Map.Rules.Actors["ju_watchtower"];
        repairTent = world.Map.Rules.Actors["ju_repair_tent"];
        initialUnits = [.. world.Actors.Select(a => a.ActorID)];
    }

    public void Tick(int tick)
    {
        if (tick == 25)
        {
            // Snapshot taken again before the removal below, so later ID checks ignore every actor
            // that exists at this point.
            initialUnits = [.. world.Actors.Select(a => a.ActorID)];
            var muster = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_muster");
            var stable = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_stable");
            // Both buildings are removed at the end of this frame, so the CanBuild checks at tick
            // 50 see a player without them.
            world.AddFrameEndTask(_ => { muster.Dispose(); stable.Dispose(); });
        }
        if (tick == 50)
        {
            // With muster and stable gone, none of the four items may be buildable; the orders
            // below are still issued to test whether they are rejected.
            lockedWithoutMuster = !infantry.CanBuild(spearman) && !infantry.CanBuild(slinger)
                && !defenses.CanBuild(watchtower) && !buildings.CanBuild(repairTent);
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_slinger", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_watchtower", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_repair_tent", 1));
        }
        if (tick == 75)
            rejectedWhileLocked = !infantry.AllQueued().Any() && !defenses.AllQueued().Any() && !buildings.AllQueued().Any() && economy.Spent == spentAtStart;
        if (tick == 100)
            world.AddFrameEndTask(w =>
            {
                // After this the player owns exactly one muster again, so the count of two checked
                // each tick can only be reached by a placed muster.
                _ = w.CreateActor("ju_muster", [new OwnerInit(player), new LocationInit(new CPos(13, 28))]);
                _ = w.CreateActor("ju_stable", [new OwnerInit(player), new LocationInit(new CPos(5, 34))]);
            });
        if (tick == 125)
        {
            // Every item offered by any of the player's queues must appear in CovenantRoster.Units
            // or CovenantRoster.Buildings, otherwise paletteIsolated is false; with no items at
            // all it is true.
            unlockedWithMuster = infantry.CanBuild(spearman) && infantry.CanBuild(slinger) && defenses.CanBuild(watchtower) && buildings.CanBuild(repairTent);
            string[] allowed = [.. CovenantRoster.Units, .. CovenantRoster.Buildings];
            paletteIsolated = player.PlayerActor.TraitsImplementing<ProductionQueue>()
                .SelectMany(q => q.AllItems()).All(a => allowed.Contains(a.Name));
            // Second round of orders, now expected to succeed; the three buildings among them are
            // placed later by PlaceQueuedBuilding.
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_slinger", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_grain_cart", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_muster", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_repair_tent", 1));
            world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_watchtower", 1));
        }
        if (tick == 150)
        {
            // Each flag needs its item listed in the queue at exactly this tick; muster and repair
            // tent share the Building queue.
            buildingQueued = buildings.AllQueued().Any(i => i.Item == "ju_muster");
            defenseQueued = defenses.AllQueued().Any(i => i.Item == "ju_watchtower");
            repairQueued = buildings.AllQueued().Any(i => i.Item == "ju_repair_tent");
        }
        if (tick > 150)
        {
            // Called on every tick after 150; each call returns at once after its type has a
            // confirmed placement.
            PlaceQueuedBuilding("ju_muster", buildings, tick);
            PlaceQueuedBuilding("ju_watchtower", defenses, tick);
            PlaceQueuedBuilding("ju_repair_tent", buildings, tick);
        }
        // Each ??= keeps the first new actor found and stops searching after that.
        producedSoldier ??= world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_spearman" && !initialUnits.Contains(a.ActorID));
        // The slinger search stops at tick 1000, so slingers that appear after the sale at tick
        // 1100 cannot be picked up here.
        if (tick < 1000)
            producedSlinger ??= world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_slinger" && !initialUnits.Contains(a.ActorID));
        // The tick > 125 test inside the predicate keeps any cart from before the tick-125 orders
        // from being accepted.
        producedCart ??= world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_grain_cart" && !initialUnits.Contains(a.ActorID) && tick > 125);
        // A count of two means a placed building was added to the one already owned; |= latches
        // each flag, so losing a building later, such as through the sale, does not clear it.
        buildingPlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_muster") == 2;
        defensePlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_watchtower") == 2;
        repairPlaced |= world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_repair_tent") == 2;
        // The sale happens only if a muster placement was confirmed by now; otherwise soldBuilding
        // stays null and SaleUsesBiblicalUnits is false.
        if (tick == 1100 && placements.TryGetValue("ju_muster", out var placedAt))
        {
            soldBuilding = world.Actors.SingleOrDefault(a => a.Owner == player && a.Info.Name == "ju_muster" && a.Location == placedAt);
            // Snapshot taken just before the sell order, so SaleSurvivors later lists only actors
            // created after it.
            preSaleIds = [.. world.Actors.Select(a => a.ActorID)];
            if (soldBuilding != null)
                world.IssueOrder(new Order("Sell", soldBuilding, false));
        }
    }

    /// <summary>
    /// Issues at most one PlaceBuilding order per call for a finished queue item, and records the
    /// cell once a new actor of that type stands on it. Example: an order at tick 160 sets the
    /// retry tick to 170; if no new actor sits on the requested cell by then and the item is still
    /// finished, a new search and a new order follow.
    /// </summary>
    private void PlaceQueuedBuilding(string type, ProductionQueue queue, int tick)
    {
        if (placements.ContainsKey(type))
            return;
        // Excluding IDs in initialUnits keeps a preexisting building of the same type on that cell
        // from confirming the placement.
        if (requestedPlacements.TryGetValue(type, out var requested)
            && world.Actors.Any(a => a.Owner == player && a.Info.Name == type && a.Location == requested && !initialUnits.Contains(a.ActorID)))
        {
            placements[type] = requested;
            return;
        }
        // Reads as (retry pending and not yet due) or (no finished item of this type); in either
        // case the call waits for a later tick.
        if (nextPlacementTick.TryGetValue(type, out var retryAt) && tick < retryAt
            || !queue.AllQueued().Any(i => i.Item == type && i.Done))
            return;
        var actor = world.Map.Rules.Actors[type];
        var info = actor.TraitInfo<BuildingInfo>();
        // The first cell in FindTilesInCircle order that passes both checks is used; if no cell
        // passes, nothing is recorded and the next tick searches again.
        foreach (var cell in world.Map.FindTilesInCircle(constructionCenter, 16))
        {
            if (!BuildingUtils.CanPlaceBuilding(world, cell, actor, info, null) || !info.IsCloseEnoughToBase(world, player, actor, cell))
                continue;
            requestedPlacements[type] = cell;
            // Waits ten ticks before another order so the previous one has time to take effect.
            nextPlacementTick[type] = tick + 10;
            placementAttempts[type] = placementAttempts.GetValueOrDefault(type) + 1;
            // TargetString names the item to place, and ExtraData carries the player actor's ID.
            world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false)
            {
                TargetString = type,
                ExtraData = player.PlayerActor.ActorID,
            });
            return;
        }
    }

    /// <summary>
    /// True for a live, in-world unit whose Mobile trait accepts its current cell and whose cell
    /// holds no building, meaning it has left the structure; a null actor gives false.
    /// </summary>
    private bool Exited(Actor actor) =>
        actor != null && actor.IsInWorld && !actor.IsDead
        && actor.Trait<Mobile>().CanStayInCell(actor.Location)
        && !world.ActorMap.GetActorsAt(actor.Location).Any(a => a.Info.HasTraitInfo<BuildingInfo>());

    /// <summary>
    /// Recomputed on every access: actors the player owns whose IDs are absent from the pre-sale
    /// snapshot.
    /// </summary>
    private Actor[] SaleSurvivors => [.. world.Actors.Where(a => a.Owner == player && !preSaleIds.Contains(a.ActorID))];
    /// <summary>
    /// Holds when the sold muster has left the world and exactly two new actors exist, both
    /// ju_slinger.
    /// </summary>
    private bool SaleUsesBiblicalUnits => soldBuilding != null && !soldBuilding.IsInWorld
        && SaleSurvivors.Length == 2 && SaleSurvivors.All(a => a.Info.Name == "ju_slinger");

    /// <summary>
    /// Every flag must hold, all three produced units must have exited, and the spend since
    /// construction must equal ExpectedSpend exactly.
    /// </summary>
    public bool Passed => lockedWithoutMuster && rejectedWhileLocked && unlockedWithMuster && paletteIsolated
        && buildingQueued && buildingPlaced && defenseQueued && defensePlaced && repairQueued && repairPlaced
        && SaleUsesBiblicalUnits && Exited(producedSoldier) && Exited(producedSlinger) && Exited(producedCart)
        && economy.Spent - spentAtStart == ExpectedSpend;

    /// <summary>
    /// Diagnostic view of the flags and the values behind them; placement cells become strings, and
    /// the ID of a unit that was never found is null.
    /// </summary>
    public object Report => new
    {
        lockedWithoutMuster,
        rejectedWhileLocked,
        unlockedWithMuster,
        paletteIsolated,
        buildingQueued,
        buildingPlaced,
        defenseQueued,
        defensePlaced,
        repairQueued,
        repairPlaced,
        saleUsesBiblicalUnits = SaleUsesBiblicalUnits,
        saleSurvivors = SaleSurvivors.Select(a => a.Info.Name),
        exitedSoldier = Exited(producedSoldier),
        exitedSlinger = Exited(producedSlinger),
        exitedCart = Exited(producedCart),
        spentDelta = economy.Spent - spentAtStart,
        expectedSpend = ExpectedSpend,
        producedSoldier = producedSoldier?.ActorID,
        producedSlinger = producedSlinger?.ActorID,
        producedCart = producedCart?.ActorID,
        placements = placements.ToDictionary(p => p.Key, p => p.Value.ToString()),
        placementAttempts,
    };
}
