/*
 * Sets up and judges a scripted scenario in which damaged grain carts owned by one player are sent
 * to that player's repair tent. The constructor finds the player's only repair tent and granary.
 * PrepareWell removes existing carts, spearmen and slingers, then places a well near a fixed cell.
 * The spawn methods create damaged carts that are ordered to repair. Passed combines the probe's
 * flags and counters with gather and delivery telemetry from the cart and the granary, and Report
 * returns the same values together with samples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits
{
    internal sealed partial class CovenantRepairProbe
    {
        readonly World world;
        readonly Player player;
        readonly PlayerResources economy;
        readonly Actor tent, granary;
        Actor cart, interrupted;
        CPos interruptGoal;
        bool noFundsWait, reachedBayWithoutFunds, departed, interruptIssued, interruptArrived, interruptStayedDamaged;
        int spentAtStart, fullTick, repairCost, interruptHpAtArrival, originalSpawnPathLength, interruptPathLength;
        readonly List<object> samples = new List<object>();
        bool waterAvailable = true;
        public CovenantRepairProbe(World world, Player player)
        {
            this.world = world;
            this.player = player;
            economy = player.PlayerActor.Trait<PlayerResources>();
            // Single throws unless the player owns exactly one tent, and the same holds for the
            // granary below.
            tent = world.Actors.Single(a => a.Info.Name == "ju_repair_tent" && a.Owner == player);
            granary = world.Actors.Single(a => a.Info.Name == "ju_granary" && a.Owner == player);
        }
        Actor SpawnCart(CPos location, int health)
        {
            var cart = world.CreateActor("ju_grain_cart", new TypeDictionary{ new OwnerInit(player), new LocationInit(location), new HealthInit(health, false) });
            // Moves the cart to the nearest cell it can stand on, because the requested spawn cell
            // may be blocked.
            cart.Trait<IPositionable>().SetPosition(cart, cart.Trait<IMove>().NearestMoveableCell(location));
            world.IssueOrder(new Order("Repair", cart, Target.FromActor(tent), false));
            return cart;
        }
        CovenantEconomyTelemetry Trace { get { return cart?.Trait<CovenantEconomyTelemetry>() ; } }
        CovenantEconomyTelemetry Deliveries { get { return granary.Trait<CovenantEconomyTelemetry>() ; } }
        /// <summary>
        /// Harvest counts as resumed only when fullTick is set, at least 12 gathers happened after
        /// that tick, and the granary has received at least 6 grain in total.
        /// </summary>
        bool HarvestResumed { get { return fullTick > 0 && Trace.Gathered.Count(g => g.Tick > fullTick) >= 12 && Deliveries.Delivered.Sum(d => d.Count) >= 6; } }
        /// <summary>
        /// The repair must cost exactly 30 and fullTick must be above 250, so a very quick repair
        /// fails the check.
        /// </summary>
        public bool Passed { get { return waterAvailable && noFundsWait && fullTick > 250 && repairCost == 30 && departed && HarvestResumed && interruptPathLength > 0 && interruptIssued && interruptArrived && interruptStayedDamaged; } }
        public object Report { get { return new { waterAvailable, noFundsWait, reachedBayWithoutFunds, fullTick, repairCost, expectedRepair = 30, departed, HarvestResumed, interruptIssued, interruptArrived, interruptStayedDamaged, interruptHpAtArrival, interruptGoal = interruptGoal.ToString(), originalSpawnPathLength, interruptPathLength, harvests = Trace?.Gathered.Count, grain = Deliveries.Delivered.Sum(d => d.Count), samples }; } }
        void PrepareWell(World w)
        {
            // ToArray copies the matching actors first, so the world's actor list is not
            // enumerated while they are disposed.
            foreach (var actor in w.Actors.Where(a => a.Info.Name == "ju_grain_cart" || a.Info.Name == "ju_spearman" || a.Info.Name == "ju_slinger").ToArray())
                actor.Dispose();
            var info = w.Map.Rules.Actors["ju_well"];
            // Picks the first tile within radius 5 of (24,42) where a well can be built; First
            // throws if there is no such tile.
            var location = w.Map.FindTilesInCircle(new CPos(24, 42), 5).First(c => Mods.Common.Traits.BuildingUtils.CanPlaceBuilding(w, c, info, info.TraitInfo<BuildingInfo>(), null));
            w.CreateActor("ju_well", new TypeDictionary { new OwnerInit(player), new LocationInit(location) });
        }
        void SpawnRepairCart(World w) { cart = SpawnCart(new CPos(14, 36), 75); }
        void SpawnInterruptedCart(World w)
        {
            interrupted = SpawnCart(new CPos(14, 36), 80);
            interruptGoal = interrupted.Trait<IMove>().NearestMoveableCell(new CPos(11, 36));
            var tentCell = world.Map.CellContaining(tent.CenterPosition);
            var finder = interrupted.Trait<Mobile>().PathFinder;
            // Both path lengths measure to the tent's cell and treat only stationary actors as
            // blockers. This one starts at (20,40), and the next starts at the cart's current
            // cell, so the two counts can be compared.
            originalSpawnPathLength = finder.FindPathToTargetCell(interrupted, new[] { new CPos(20, 40) }, tentCell, Mods.Common.Traits.BlockedByActor.Stationary) .Count;
            interruptPathLength = finder.FindPathToTargetCell(interrupted, new[] { interrupted.Location }, tentCell, Mods.Common.Traits.BlockedByActor.Stationary) .Count;
        }
    }
}
