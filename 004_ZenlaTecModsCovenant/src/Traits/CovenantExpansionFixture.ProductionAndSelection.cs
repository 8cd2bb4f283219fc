/*
 * Runs two scripted checks that re-enter on every call and branch on the shared tick field,
 * keeping their progress in fixture fields between calls. Production places a faction-specific
 * building plan one building at a time. It then makes each test unit through the native queues
 * while walls block its producer's exits, opens the exits after a fixed wait, and records how
 * production and birth went. Selection spawns a grid of units and tests whether a point above each
 * unit's rendered centre lies inside its mouse bounds. Both report through Check, events and
 * Finish.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using ZenlaTec.Activities;
    using ZenlaTec.Graphics;
    using ZenlaTec.Mods.Common;
    using ZenlaTec.Mods.Common.Effects;
    using ZenlaTec.Mods.Common.Graphics;
    using ZenlaTec.Mods.Common.Traits;
    using ZenlaTec.Primitives;
    using ZenlaTec.Traits;

    public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Uses cross-call state. buildingCursor and pendingBuilding track the one building in
        /// flight, and pendingUnits holds at most one unit per queue key. births,
        /// blockedExitResults and productionWorkRecords collect the per-unit results that the final
        /// report reads.
        /// </summary>
        void Production()
        {
            // One-time setup: an anchor building, the queue lookup, funds, the spend baseline and
            // the building plan.
            At(50, () =>
            {
                var anchor = Building(
                    ActorType(
                        "ju_royal_camp",
                        "eg_palace"),
                    new CPos(8, 32));
                // The centre is offset (2,2) from the anchor's cell. It is the middle of the
                // placement search circle and the camera focus.
                constructionCenter = anchor.Location + new CVec(2, 2);
                // Queues are keyed by their Info.Type. Later code indexes "Infantry" and "Vehicle"
                // directly, so both types must exist on the player actor. If two queues share a
                // type, the last one enumerated wins.
                foreach (var queue in player.PlayerActor.TraitsImplementing<ProductionQueue>())
                    queues[queue.Info.Type] = queue;
                var resources = player.PlayerActor.Trait<PlayerResources>();
                resources.GiveCash(50000);
                // The baseline is taken after the cash grant, so the final spend check measures
                // only what the plan and the test units cost.
                spentBefore = resources.Spent;
                // Babylon is tested before Egypt, and any other faction gets the ju list. Each
                // plan holds two wells, so a finished placement cannot be told apart by name
                // alone; the ActorID snapshot below handles that.
                buildingPlan = Babylon
                    ? new[]
                    {
                        "ba_well", "ba_well",
                        "ba_storehouse", "ba_barracks",
                        "ba_cavalry_yard", "ba_observatory",
                        "ba_armory", "ba_temple_nebo",
                        "ba_siege_works", "ba_workshop",
                        "ba_ziggurat", "ba_gate_tower", "ba_wall", "ba_gate", "ba_gate_ns",
                    }
                    : Egypt
                    ? new[]
                    {
                        "eg_well", "eg_well",
                        "eg_granary", "eg_levy_yard",
                        "eg_chariot_yard", "eg_survey_house",
                        "eg_armory", "eg_house_magicians",
                        "eg_monument_works", "eg_workshop",
                        "eg_temple_ra", "eg_guard_tower", "eg_wall", "eg_gate", "eg_gate_ns",
                    }
                    : new[]
                    {
                        "ju_well", "ju_well",
                        "ju_granary", "ju_muster",
                        "ju_stable", "ju_scribe_house",
                        "ju_armory", "ju_temple_court",
                        "ju_siege_yard", "ju_repair_tent",
                        "ju_tabernacle", "ju_watchtower", "ju_wall", "ju_gate", "ju_gate_ns",
                    };
                // The expected spend is the listed Cost of every planned building plus every test
                // unit. The final check requires the Spent delta to equal this exactly.
                expectedSpend = buildingPlan.Concat(
                    TestUnits).Sum(id => Info(id)
                    .TraitInfo<ValuedInfo>().Cost);
                Focus(constructionCenter);
            });
            // buildingPlan stays null until the setup block has run, so nothing below runs before
            // tick 100 or before setup.
            if (tick < 100 || buildingPlan == null)
                return;
            if (tick == 100)
            {
                var advanced = Babylon
                    ? new[] { "ba_royal_guard", "ba_siege_tower", "ba_imperial_caravan" }
                    : Egypt
                    ? new[] { "eg_pharaoh_guard", "eg_royal_sorcerer", "eg_royal_caravan" }
                    : new[] { "ju_mighty_man", "ju_agent", "ju_camp_wagon" };
                // The lock is checked before the orders are sent. The orders are still issued so
                // that tick 125 can confirm the queues rejected them.
                Check("advanced-queues-locked-without-prerequisites", advanced.All(id => !Queue(id).CanBuild(Info(id))));
                foreach (var id in advanced)
                    world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, id, 1));
            }
            // Twenty-five ticks after the start orders, both unit queues must still be empty.
            if (tick == 125)
                Check("locked-production-orders-rejected",
                    queues["Infantry"].AllQueued().Count() == 0 &&
                    queues["Vehicle"].AllQueued().Count() == 0);
            if (tick < 150) return;
            // A new building is ordered only when none is pending, the plan is not exhausted, and
            // the queue currently allows the next item. Otherwise the same check simply repeats on
            // the next call.
            if (pendingBuilding == null && buildingCursor < buildingPlan.Length
                && Queue(buildingPlan[buildingCursor]).CanBuild(Info(buildingPlan[buildingCursor])))
            {
                pendingBuilding = buildingPlan[buildingCursor];
                // The ActorID snapshot is taken before the order, so any owned actor of this type
                // that is missing from it must have been placed after this order.
                pendingBuildingBaseline = world.Actors.Select(a => a.ActorID).ToArray();
                world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, pendingBuilding, 1));
            }
            if (pendingBuilding != null)
            {
                // Completed placements are identified by ActorID relative to
                // a pre-order snapshot rather than consuming a progress item.
                var completed = world.Actors.FirstOrDefault(a =>
                    a.Owner == player && a.Info.Name == pendingBuilding &&
                    !pendingBuildingBaseline.Contains(a.ActorID));
                // On a match the cursor advances. Otherwise, once the queue reports the item Done,
                // a placement is tried.
                if (completed != null)
                {
                    constructed.Add(completed);
                    buildingCursor++; pendingBuilding = null;
                }
                else if (tick >= nextPlace
                    && Queue(pendingBuilding).AllQueued().Any(i => i.Item == pendingBuilding && i.Done))
                {
                    var item = Info(pendingBuilding);
                    var buildable = item.TraitInfo<BuildingInfo>();
                    // Cells within radius 16 of the centre are scanned in the order the map
                    // returns them. The first cell that is both placeable and close enough to the
                    // base is used. nextPlace then holds off re-issuing for 10 ticks, because the
                    // item stays Done until the placement takes effect.
                    foreach (var cell in world.Map.FindTilesInCircle(constructionCenter, 16))
                        if (BuildingUtils.CanPlaceBuilding(world, cell, item, buildable, null)
                            && buildable.IsCloseEnoughToBase(world, player, item, cell))
                        {
                            nextPlace = tick + 10;
                            world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell),
                                false)
                            { TargetString = pendingBuilding, ExtraData = player.PlayerActor.ActorID });
                            break;
                        }
                }
            }
            // Each unit queue runs independently and holds one pending unit at a time.
            foreach (var key in new[] { "Infantry", "Vehicle" })
            {
                var queue = queues[key];
                if (!pendingUnits.TryGetValue(key, out var pending))
                {
                    // Picks the first test unit not yet queued that belongs to this queue and can
                    // be built now. If none qualifies, the queue is skipped and retried on the
                    // next call.
                    var type = TestUnits.FirstOrDefault(id => !unitsQueued.Contains(id) && Queue(id) == queue && queue.CanBuild(Info(id)));
                    if (type == null)
                    {
                        continue;
                    }
                    // Without a BuildAtProductionType, the queue key itself is used as the
                    // production type.
                    var productionType = Info(type).TraitInfo<BuildableInfo>().BuildAtProductionType ?? key;
                    // The producer is the first owned actor whose Production trait produces that
                    // type. Its exits are the ones walled off below.
                    var producer = world.Actors.FirstOrDefault(a => a.Owner == player && a.TraitsImplementing<Production>().Any(p => p.Info.Produces.Contains(productionType)));
                    if (producer == null)
                    {
                        continue;
                    }
                    pending = new PendingUnit
                    {
                        Type = type,
                        Producer = producer,
                        Barriers = Array.Empty<Actor>(),
                        QueuedAt = tick
                    };
                    // The unit is recorded as pending and queued right away, so the next call
                    // neither picks it again nor starts a second one for this queue before the
                    // deferred task runs.
                    pendingUnits[key] = pending;
                    unitsQueued.Add(type);
                    // Block exactly the producer's native exits before the
                    // start edge can reserve either exit and spawn the unit.
                    // The production producer does not change and no test
                    // birth teleport or clock replay is used.
                    var state = pending;
                    // The walls and the start order are created in the same frame-end task, so the
                    // walls stand before production can begin. Exits with no ProductionTypes apply
                    // to every type, and Distinct keeps two exits on one cell from spawning two
                    // walls.
                    world.AddFrameEndTask(_ =>
                    {
                        state.Barriers = producer.Info.TraitInfos<ExitInfo>()
                        .Where(e => e.ProductionTypes.Count == 0
                            || e.ProductionTypes.Contains(productionType))
                        .Select(e => producer.Location + e.ExitCell)
                        .Distinct()
                        .Select(cell => Spawn(WallType, cell))
                        .ToArray();
                        world.IssueOrder(ZenlaTec.Order.StartProduction(player.PlayerActor, type, 1));
                    });
                }
                // pending now comes either from the dictionary or from the branch above.
                var productionItem = queue.AllQueued().FirstOrDefault(i => i.Item == pending.Type);
                // Zero means not yet recorded. This code only runs from tick 150 on, so a real
                // start tick is never zero. The native time and cost are captured together with
                // what the queue's own formulas project.
                if (productionItem?.Started == true && pending.StartedAt == 0)
                {
                    pending.StartedAt = tick;
                    pending.NativeWork = productionItem.TotalTime;
                    pending.NativeCost = productionItem.TotalCost;
                    pending.ProjectedWork = queue.GetBuildTime(Info(pending.Type), Info(pending.Type).TraitInfo<BuildableInfo>());
                    pending.ProjectedCost = queue.GetProductionCost(Info(pending.Type));
                    pending.PowerAtStart = player.PlayerActor.Trait<PowerManager>().PowerState.ToString();
                }
                // Counts the ticks between start and Done during which power was anything but
                // Normal.
                if (pending.StartedAt > 0 && pending.BlockedAt == 0
                    && player.PlayerActor.Trait<PowerManager>().PowerState != PowerState.Normal)
                    pending.LowWaterTicks++;
                // Record the first native Done edge for the exact requested
                // queue item. The ready actor itself deliberately does not
                // spawn, so the queue item remains the outer completion proof.
                if (pending.BlockedAt == 0 && queue.AllQueued().Any(i => i.Item == pending.Type && i.Done))
                    pending.BlockedAt = tick;
                // After the native wait, open the exits.
                // The first reservation then spawns the unit.
                if (pending.BlockedAt > 0 && pending.ReleasedAt == 0 && tick >= pending.BlockedAt + 75)
                {
                    // Release happens 75 ticks after Done; for example, Done at tick 900 releases
                    // at tick 975. Before the walls are disposed, no birth of this type may have
                    // been recorded yet.
                    pending.ReleasedAt = tick;
                    Check($"{pending.Type}-blocked-exit-held",
                        !player.PlayerActor.Trait<CovenantBirthTelemetry>().Births.Any(b => b.Unit.Info.Name == pending.Type));
                    foreach (var barrier in pending.Barriers)
                        barrier.Dispose();
                }
                // The birth is matched by unit name, taking the first telemetry entry for that
                // type.
                var birth = player.PlayerActor.Trait<CovenantBirthTelemetry>().Births.FirstOrDefault(b => b.Unit.Info.Name == pending.Type);
                if (birth != null)
                {
                    births[pending.Type] = birth;
                    // Passes only if production started and the native work and cost equal the
                    // projected values, with the cost also equal to the listed Cost.
                    Check($"{pending.Type}-native-cost-and-work", pending.StartedAt > 0
                        && pending.NativeWork == pending.ProjectedWork
                        && pending.NativeCost == pending.ProjectedCost
                        && pending.NativeCost == Info(pending.Type).TraitInfo<ValuedInfo>().Cost);
                    productionWorkRecords[pending.Type] = new
                    {
                        queuedAt = pending.QueuedAt,
                        startedAt = pending.StartedAt,
                        blockedAt = pending.BlockedAt,
                        doneAt = tick,
                        nativeWork = pending.NativeWork,
                        nativeCost = pending.NativeCost,
                        projectedWork = pending.ProjectedWork,
                        projectedCost = pending.ProjectedCost,
                        powerAtStart = pending.PowerAtStart,
                        lowWaterTicks = pending.LowWaterTicks
                    };
                    // True only if the unit was both held and released, was born from the walled
                    // producer, and appeared on one of that producer's exit cells.
                    blockedExitResults[pending.Type] = pending.BlockedAt > 0 && pending.ReleasedAt > 0
                        && pending.Producer == birth.Producer
                        && pending.Producer.Info.TraitInfos<ExitInfo>().Any(e =>
                            birth.Cell == pending.Producer.Location + e.ExitCell);
                    // Keep each completed birth available as visible evidence
                    // while the next allocation is produced, instead of
                    // removing the first unit with a late cleanup sequence.
                    // Its inherited native Guard order is replaced without
                    // deleting the actor and rally telemetry.
                    world.IssueOrder(new Order("Stop", birth.Unit, false));
                    // Sends the unit to the nearest moveable cell four cells down in y, so the
                    // exit is free for the next unit.
                    Move(birth.Unit,
                        birth.Unit.Trait<Mobile>().NearestMoveableCell(
                            birth.Unit.Location + new CVec(0, 4)));
                    // Clearing the key lets the next call pick this queue's next test unit.
                    pendingUnits.Remove(key);
                }
            }
            // Reports once, and only after every planned building and every test unit has a result
            // and tick 2000 has passed.
            if (!productionReported && buildingCursor == buildingPlan.Length && births.Count == TestUnits.Length
                && tick > 2000)
            {
                productionReported = true;
                Check("all-fifteen-building-placements", constructed.Count == buildingPlan.Length);
                Check("all-sixteen-native-productions", births.Count == 16);
                Check("all-sixteen-blocked-exits-recover", blockedExitResults.Count == 16 && blockedExitResults.Values.All(p => p));
                Check("exact-native-production-spend",
                    player.PlayerActor.Trait<PlayerResources>().Spent - spentBefore == expectedSpend);
                // Every item offered by any queue must be one of the test units or test buildings.
                var allowed = new HashSet<string>(TestUnits.Concat(TestBuildings));
                Check("no-donor-production-palette", queues.Values
                    .SelectMany(q => q.AllItems()).All(a => allowed.Contains(a.Name)));
                events.Add(new
                {
                    expectedSpend,
                    actualSpend = player.PlayerActor.Trait<PlayerResources>().Spent - spentBefore,
                    productionWork = productionWorkRecords,
                    buildings = constructed.Select(a => new { type = a.Info.Name, cell = a.Location.ToString() }).ToArray(),
                    births = births.ToDictionary(p => p.Key, p => new { actor = p.Value.Unit.ActorID, producer = p.Value.Producer.Info.Name, cell = p.Value.Cell.ToString(), blockedExitHeld = blockedExitResults[p.Key] })
                });
                Finish();
            }
            // Fallback at tick 12500: record a failing check along with how far production got,
            // then finish.
            if (tick == 12500)
            {
                // No exit widening, simulated death, clock replay or retry.
                Check("complete-production-within-budget", false);
                events.Add(new
                {
                    completedBuildings = buildingCursor,
                    pendingBuilding,
                    birthsAfterWindow = births.Keys,
                    unitsQueuedAfterWindow = unitsQueued
                });
                Finish();
            }
        }
        /// <summary>
        /// Spawns the units at tick 50, runs all hit tests at tick 200, and finishes at tick 250.
        /// </summary>
        void Selection()
        {
            At(50, () =>
            {
                // Offset (3,3) inside the arena; the grid below starts from this cell.
                var cell = Arena(30, 30, new CPos(20, 25)) + new CVec(3, 3);
                // Egypt and Babylon use the test units. The other faction uses its full roster
                // plus "ju_ark_procession".
                var ids = Egypt || Babylon ? TestUnits : CovenantRoster.Units.Concat(new[] { "ju_ark_procession" }).ToArray();
                for (var i = 0; i < ids.Length; i++)
                {
                    // Units are laid out in four columns 5 cells apart; for example, i = 6 lands
                    // at offset (10,5).
                    var actor = Spawn(ids[i], cell + new CVec(i % 4 * 5, i / 4 * 5));
                    movers.Add(actor);
                    // Stop keeps each unit in its spawn cell until the hit test runs.
                    world.IssueOrder(new Order("Stop", actor, false));
                }
                Focus(cell + new CVec(8, 10));
            });
            if (tick == 200)
            {
                foreach (var actor in movers)
                {
                    // Pixel height above the rendered centre: 18 for foot locomotors (Egypt and
                    // Babylon) or for the other faction's units not listed here, and 24 for
                    // everything else.
                    var vertical = Egypt || Babylon ? actor.Info.TraitInfo<MobileInfo>().Locomotor == "foot" ? 18 : 24
                        : actor.Info.HasTraitInfo<CargoInfo>() || actor.Info.Name is "ju_scout_rider" or "ju_sling_engine"
                        or "ju_grain_cart" or "ju_camp_wagon" or "ju_ark_procession" ? 24 : 18;
                    // The screen point is the projected centre shifted up, since screen y grows
                    // downward.
                    var screen = renderer.ScreenPxPosition(actor.CenterPosition) + new int2(0, -vertical);
                    Check($"{actor.Info.Name}-visible-body-is-selectable",
                        actor.Trait<IMouseBounds>().MouseoverBounds(actor, renderer).Contains(screen));
                }
                events.Add(new
                {
                    method = "Native mouse hit polygons at rendered body-center hotspots, not simulated physical mouse clicks",
                    units = movers.Select(a => new { type = a.Info.Name, cell = a.Location.ToString() }).ToArray()
                });
            }
            if (tick == 250) Finish();
        }
        /// <summary>
        /// Combines the percentage from each IDamageModifier, starting from 100, as applied to 1000
        /// damage from the enemy player actor.
        /// </summary>
        int Modifier(Actor actor)
        {
            return ZenlaTec.Mods.Common.Util.ApplyPercentageModifiers(100, actor.TraitsImplementing<IDamageModifier>().Select(m => m.GetDamageModifier(enemy.PlayerActor, new Damage(1000))));
        }
    }
}
