/*
 * Runs one scripted acceptance scenario for an expansion faction per game run, chosen by the mode
 * string, and advances it once per world tick. Tick sends each tick to a per-mode routine. These
 * routines schedule setup with At at fixed tick numbers and record named pass/fail results through
 * Check. Tick also samples mobile actors and requests screenshots on a fixed schedule. The
 * routines share fields on the partial class, such as tick, checks, events, samples and
 * per-scenario state. Finish ends the run by writing a JSON report and exiting, and the finished
 * flag keeps a second call from doing anything.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text.Json;
    using ZenlaTec;
    using ZenlaTec.Graphics;
    using ZenlaTec.Mods.Common.Traits;
    using ZenlaTec.Mods.Common.Traits.Render;
    using ZenlaTec.Traits;

    public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Does nothing until a mode is set and once the run has finished. Any exception thrown by
        /// a scenario routine ends the run, with the exception text as the report's error.
        /// </summary>
        void ITick.Tick(Actor self)
        {
            if (mode == null || finished)
                return;
            // The counter is advanced before dispatch, so the first tick a routine sees is 1, and
            // every At and tick comparison below uses this value.
            tick++;
            try
            {
                // Called for every mode before the switch, ahead of the per-mode setup that the
                // routines below register at tick 50.
                At(25, Clear);
                switch (mode)
                {
                    case "egypt-foley": PeriodFoley(); break;
                    // Both audio modes share the egyptAudio object and run until its EndTick. The
                    // check name then takes the babylon or egypt prefix from the Babylon flag.
                    case "egypt-audio":
                    case "babylon-audio":
                        egyptAudio.Tick(tick);
                        if (tick >= egyptAudio.EndTick)
                        {
                            Check((Babylon ? "babylon" : "egypt") + "-native-audio-playback", egyptAudio.Passed);
                            events.Add(egyptAudio.Report);
                            Finish();
                        }
                        break;
                    case "babylon-production":
                    case "egypt-production":
                    case "judah-expansion-production": Production(); break;
                    case "babylon-art": BabylonArt(); break;
                    case "babylon-movement":
                    case "egypt-movement":
                    case "judah-expansion-movement": Movement(); break;
                    case "babylon-gates":
                    case "egypt-gates":
                    case "judah-expansion-gates": Gates(); break;
                    case "babylon-selection":
                    case "egypt-selection":
                    case "judah-expansion-selection": Selection(); break;
                    case "babylon-cargo":
                    case "egypt-cargo":
                    case "judah-expansion-cargo": CargoEjection(); break;
                    case "babylon-units":
                    case "egypt-units":
                    case "judah-expansion-units":
                        // The units modes pick a routine from the faction flags: Babylon first,
                        // then Egypt, and Units for everything else.
                        if (Babylon) BabylonUnits(); else if (Egypt) EgyptUnits(); else Units();
                        break;
                    case "babylon-powers":
                    case "egypt-powers":
                        if (Babylon) BabylonPowers(); else EgyptPowers(); break;
                    case "judah-expansion-balance": CombatBalance(); break;
                    case "judah-expansion-ark": Ark(); break;
                    default:
                        // Unknown modes throw here, and the catch below turns that into a failed
                        // report.
                        throw new InvalidOperationException("Unimplemented expansion fixture: " + mode);
                }
                // The powers modes stop at the first failed check instead of running on. Finish
                // then reports passed as false because not every check value is true.
                if ((mode == "egypt-powers" || mode == "babylon-powers") && checks.Values.Any(p => !p))
                {
                    Finish();
                    return;
                }
                // Every 250 ticks, a snapshot of each actor whose info has a Mobile trait is
                // appended: name, id, owner, cell, hit points and the type name of its current
                // activity.
                if (tick % 250 == 0)
                    samples.Add(new
                    {
                        tick,
                        actors = world.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).Select(a => new
                        {
                            a.Info.Name,
                            a.ActorID,
                            owner = a.Owner.InternalName,
                            loc = a.Location.ToString(),
                            hp = Hp(a),
                            act = a.CurrentActivity?.GetType().Name
                        }).ToArray()
                    });
                // Screenshots are taken at ticks 150, 500, 1200 and 2000 and at every multiple of
                // 2000. Tick 2000 meets two of the conditions but gets one request, because they
                // sit in a single if. RunAfterTick delays the capture until the current tick
                // completes.
                if (tick == 150 || tick == 500 || tick == 1200 || tick == 2000 || tick % 2000 == 0)
                    Game.RunAfterTick(Game.TakeScreenshot);
            }
            catch (Exception e)
            {
                // A non-null error always makes passed false in the report.
                Finish(e.ToString());
            }
        }

        /// <summary>
        /// Tests two gate orientations inside one call: east-west with a base tick of 50 and
        /// north-south with a base tick of 1150. Each pass's windows end at its base plus 1050, so
        /// pass 0 is finished by tick 1100, before pass 1 sets up. Both passes share the gate
        /// fields, and the second setup resets them. Timeline per pass: sample closed frames, send
        /// an allied walker through, check that the gate closes, send an enemy walker, damage the
        /// gate, sample damaged frames, then destroy it and check the path.
        /// </summary>
        private void Gates()
        {
            for (var offset = 0; offset < 2; offset++)
            {
                var vertical = offset == 1;
                var start = 50 + offset * 1100;
                var label = vertical ? "north-south" : "east-west";
                // Setup at the pass's base tick resets every sample counter and frame set so the
                // two orientations are scored separately. The arena swaps dimensions: 5 wide by 13
                // high for east-west, 13 by 5 for north-south.
                At(start, () =>
                {
                    Clear();
                    gateWasOpen = false;
                    gateClosedFrames.Clear();
                    gateDamagedFrames.Clear();
                    gateVisualErrors.Clear();
                    gateClosedSamples = gateDamagedSamples = gateOpenSamples = gateVisualSamples = gateVisualMismatchCount = 0;
                    previousGatePosition = -1;
                    gateStableTicks = 0;
                    gateOrigin = Arena(vertical ? 13 : 5, vertical ? 5 : 13, new CPos(30, 43));
                    var width = vertical ? 13 : 5;
                    var height = vertical ? 5 : 13;
                    // Walls are spawned only on perimeter cells, where u or v is on an edge. For a
                    // 5 by 13 arena that is 2*5 + 2*11 = 32 walls.
                    for (var v = 0; v < height; v++)
                        for (var u = 0; u < width; u++)
                            if (u == 0 || v == 0 || u == width - 1 || v == height - 1)
                                Spawn(WallType, gateOrigin + new CVec(u, v));
                    gate = Spawn(
                        vertical ? ActorType("ju_gate_ns", "eg_gate_ns") : ActorType("ju_gate", "eg_gate"),
                        gateOrigin + (vertical ? new CVec(6, 1) : new CVec(1, 6)));
                    // Start and goal sit on opposite sides of the gate offset: rows 10 and 2
                    // around row 6 for east-west, columns 2 and 10 around column 6 for
                    // north-south.
                    gateStart = gateOrigin + (vertical ? new CVec(2, 2) : new CVec(2, 10));
                    gateGoal = gateOrigin + (vertical ? new CVec(10, 2) : new CVec(2, 2));
                    Focus(gate.Location);
                });
                // Samples run from base+31 to base+799 while the gate is alive.
                if (Alive(gate) && tick > start + 30 && tick < start + 800)
                {
                    var gateTrait = gate.Trait<Gate>();
                    var animation = gate.TraitsImplementing<WithSpriteBody>()
                        .Single(body => !body.IsTraitDisabled).DefaultAnimation;
                    // Counts consecutive ticks in which the gate position did not change, and
                    // resets to 0 on any change. Frames are compared only after two stable ticks
                    // in an idle or damaged-idle sequence, which keeps in-motion ticks out of the
                    // comparison.
                    gateStableTicks = previousGatePosition == gateTrait.Position ? gateStableTicks + 1 : 0;
                    previousGatePosition = gateTrait.Position;
                    if (gateStableTicks >= 2 && (animation.CurrentSequence.Name == "idle" || animation.CurrentSequence.Name == "damaged-idle"))
                    {
                        // The expected frame is interpolated from frame 0 to the last frame by
                        // Position over OpenPosition. A closed gate (Position 0) expects frame 0,
                        // and a fully open one expects the last frame.
                        var expectedFrame = int2.Lerp(
                            0,
                            animation.CurrentSequence.Length - 1,
                            gateTrait.Position,
                            gateTrait.OpenPosition);
                        gateVisualSamples++;
                        if (animation.CurrentFrame != expectedFrame)
                        {
                            gateVisualMismatchCount++;
                            // At most 24 mismatch records are kept for the report, while the
                            // mismatch count keeps growing.
                            if (gateVisualErrors.Count < 24)
                                gateVisualErrors.Add(new
                                {
                                    tick,
                                    gatePosition = gateTrait.Position,
                                    actualFrame = animation.CurrentFrame,
                                    expectedFrame,
                                    sequence = animation.CurrentSequence.Name
                                });
                        }
                        if (gateTrait.Position == gateTrait.OpenPosition)
                            gateOpenSamples++;
                        // Closed-frame window, base+50 to base+99, before any walker is spawned.
                        if (tick >= start + 50 && tick < start + 100 && gateTrait.Position == 0)
                        {
                            gateClosedSamples++;
                            gateClosedFrames.Add(animation.CurrentFrame);
                        }
                        // Damaged-frame window, base+620 to base+699, which follows the partial
                        // damage at base+600 and comes before destruction at base+800.
                        if (tick >= start + 620 && tick < start + 700 && gateTrait.Position == 0)
                        {
                            gateDamagedSamples++;
                            gateDamagedFrames.Add(animation.CurrentFrame);
                        }
                    }
                    // Requests six consecutive screenshots, at base+60 through base+65.
                    if (tick >= start + 60 && tick < start + 66)
                        Game.RunAfterTick(Game.TakeScreenshot);
                }
                // At base+100 the untouched gate must be closed. Its closed frames must be exactly
                // {0} over at least 25 of the at most 50 window samples. The walker is spawned and
                // sent at the end of the frame.
                if (tick == start + 100)
                {
                    Check(label + "-closed-without-traffic", gate.Trait<Gate>().Position == 0);
                    Check(label + "-constructed-closed-render-static", gateClosedSamples >= 25 && gateClosedFrames.SetEquals(new[] { 0 }));
                    world.AddFrameEndTask(_ =>
                    {
                        gateWalker = Spawn(ActorType("ju_spearman", "eg_spearman"), gateStart);
                        Move(gateWalker, gateGoal);
                    });
                }

                // Latches to true if the gate reaches its fully open position at any tick during
                // the allied passage window.
                if (tick > start + 100 && tick < start + 450)
                    gateWasOpen |= gate.Trait<Gate>().Position == gate.Trait<Gate>().OpenPosition;
                if (tick == start + 450)
                {
                    // Passage passes only if the gate opened, the walker survived and it stands
                    // exactly on the goal cell.
                    Check(label + "-allied-native-passage", gateWasOpen && Alive(gateWalker) && gateWalker.Location == gateGoal);
                    world.AddFrameEndTask(_ =>
                    {
                        // The allied walker is replaced by a ju_spearman owned by enemy at the
                        // start cell, and no move order is given yet.
                        gateWalker.Dispose();
                        gateWalker = Spawn("ju_spearman", gateStart, enemy);
                    });
                }
                if (tick == start + 550)
                {
                    // The gate must be closed again 100 ticks after the passage check, and only
                    // then is the enemy walker ordered to the goal.
                    Check(label + "-closes-after-passage", gate.Trait<Gate>().Position == 0);
                    Move(gateWalker, gateGoal);
                }
                // Deals 51% of max HP using integer arithmetic. For example, MaxHP 1000 gives
                // 1000*51/100 = 510 damage.
                if (tick == start + 600)
                    gate.InflictDamage(player.PlayerActor,
                        new Damage(gate.Trait<Health>().MaxHP * 51 / 100));
                if (tick == start + 800)
                {
                    // The enemy walker must be short of the goal with the gate still closed. The
                    // damaged window must give at least 50 of its 80 possible samples, all on
                    // frame 0.
                    Check(label + "-enemy-cannot-open", gate.Trait<Gate>().Position == 0 && gateWalker.Location != gateGoal);
                    Check(label + "-damaged-closed-render-static", gateDamagedSamples >= 50 && gateDamagedFrames.SetEquals(new[] { 0 }));
                    // Needs at least 200 stable samples, at least one of them fully open, and zero
                    // frame mismatches over the whole sampling window.
                    Check(label + "-render-follows-native-gate", gateVisualSamples >= 200 && gateOpenSamples > 0 && gateVisualMismatchCount == 0);
                    events.Add(new { label, gateVisualSamples, gateClosedSamples, gateOpenSamples, gateDamagedSamples,
                        gateClosedFrames = gateClosedFrames.OrderBy(frame => frame), gateDamagedFrames = gateDamagedFrames.OrderBy(frame => frame),
                        gateVisualMismatches = gateVisualMismatchCount, gateVisualErrors = gateVisualErrors.ToArray(),
                        hasScriptedOpenAnimation = gate.Info.HasTraitInfo<WithMakeAnimationInfo>() });
                    // Twice max HP, which is more than the gate has left. After that the enemy
                    // walker is ordered to the goal again.
                    gate.InflictDamage(player.PlayerActor,
                        new Damage(gate.Trait<Health>().MaxHP * 2));
                    Move(gateWalker, gateGoal);
                }
                // 250 ticks after destruction, the gate must be gone and the enemy walker must be
                // on the goal cell.
                if (tick == start + 1050)
                    Check(label + "-destroyed-gate-releases-path", !Alive(gate) && gateWalker.Location == gateGoal);
            }
            // Runs on every Gates tick, after both orientation passes.
            WallCornersTest();
        }

        /// <summary>
        /// Sets finished first, so repeated or nested calls return at once. passed needs no error,
        /// at least one check and every check true, so a run with no checks fails. The report goes
        /// to the path in the COVENANT_TEST_OUTPUT environment variable after its directory is
        /// created. The balance rounds are included only in balance mode.
        /// </summary>
        private void Finish(string error = null)
        {
            if (finished)
                return;
            finished = true;
            var passed = error == null && checks.Count > 0 && checks.Values.All(c => c);
            var path = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(
                path,
                JsonSerializer.Serialize(
                    new
                    {
                        engine = "ZenlaTec release-20250330",
                        mode,
                        map = world.Map.Title,
                        timestep = world.Timestep,
                        passed,
                        tick,
                        checks,
                        error,
                        events,
                        samples,
                        balance = mode == "judah-expansion-balance" ? balanceRounds : null,
                        limitations = "Controlled native-order acceptance fixture, not a full match or human mouse-input test. Setup spawns and diagnostic damage are explicitly scripted; the balance mode never injects damage."
                    },
                    new JsonSerializerOptions { WriteIndented = true }));
            // Prints a marker line of the form COVENANT_PLAYTEST_PASSED or
            // COVENANT_PLAYTEST_FAILED followed by the mode, and then exits after the current
            // tick.
            Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
            Game.RunAfterTick(Game.Exit);
        }

        /// <summary>
        /// The actor's Buildable queue list must hold exactly one entry, or Single throws. The
        /// queues dictionary is filled during Production setup at tick 50.
        /// </summary>
        private ProductionQueue Queue(string type)
        {
            var name = Info(type).TraitInfo<BuildableInfo>().Queue.Single();
            return queues[name];
        }

        /// <summary>
        /// Builds a faction's 15-building plan one placement at a time, produces every test unit
        /// through exits that are walled off at first, and checks locked items, exact spend and the
        /// allowed item list. The run has to finish by tick 12500.
        /// </summary>
        private void Production()
        {
            // Setup indexes the player's queues by type and grants 50000 cash. It records Spent as
            // a baseline and fixes the expected spend as the summed cost of the building plan plus
            // every test unit. Each plan lists the well twice.
            At(50, () =>
            {
                var palace = Building(ActorType("ju_royal_camp", "eg_palace"), new CPos(8, 32));
                constructionCenter = palace.Location + new CVec(2, 2);
                foreach (var queue in player.PlayerActor.TraitsImplementing<ProductionQueue>())
                    queues[queue.Info.Type] = queue;
                var resources = player.PlayerActor.Trait<PlayerResources>();
                resources.GiveCash(50000);
                spentBefore = resources.Spent;
                buildingPlan = Babylon
                    ? new[]
                    {
                        "ba_well", "ba_well", "ba_storehouse", "ba_barracks", "ba_cavalry_yard", "ba_observatory",
                        "ba_armory", "ba_temple_nebo", "ba_siege_works", "ba_workshop", "ba_ziggurat", "ba_gate_tower",
                        "ba_wall", "ba_gate", "ba_gate_ns"
                    }
                    : Egypt
                    ? new[]
                    {
                        "eg_well", "eg_well", "eg_granary", "eg_levy_yard", "eg_chariot_yard", "eg_survey_house",
                        "eg_armory", "eg_house_magicians", "eg_monument_works", "eg_workshop", "eg_temple_ra",
                        "eg_guard_tower", "eg_wall", "eg_gate", "eg_gate_ns"
                    }
                    : new[]
                    {
                        "ju_well", "ju_well", "ju_granary", "ju_muster", "ju_stable", "ju_scribe_house",
                        "ju_armory", "ju_temple_court", "ju_siege_yard", "ju_repair_tent", "ju_tabernacle",
                        "ju_watchtower", "ju_wall", "ju_gate", "ju_gate_ns"
                    };
                expectedSpend = buildingPlan.Concat(TestUnits)
                    .Sum(id => Info(id).TraitInfo<ValuedInfo>().Cost);
                Focus(constructionCenter);
            });
            // Nothing happens before tick 100, or before setup has assigned the plan.
            if (tick < 100 || buildingPlan == null)
                return;
            if (tick == 100)
            {
                // At tick 100 these advanced items must be unbuildable. Orders to start them are
                // still issued, so tick 125 can confirm that the Infantry and Vehicle queues
                // rejected them.
                var locked = Babylon
                    ? new[] { "ba_royal_guard", "ba_siege_tower", "ba_imperial_caravan" }
                    : Egypt
                    ? new[] { "eg_pharaoh_guard", "eg_royal_sorcerer", "eg_royal_caravan" }
                    : new[] { "ju_mighty_man", "ju_agent", "ju_camp_wagon" };
                Check("advanced-queues-locked-without-prerequisites", locked.All(id => !Queue(id).CanBuild(Info(id))));
                foreach (var id in locked)
                    world.IssueOrder(Order.StartProduction(player.PlayerActor, id, 1));
            }
            if (tick == 125)
                Check("locked-production-orders-rejected", queues["Infantry"].AllQueued().Count() == 0 &&
                    queues["Vehicle"].AllQueued().Count() == 0);
            if (tick < 150)
                return;
            // Only one building is in flight at a time. Actor IDs are recorded before the order,
            // so the placed building is found later as an actor of that name whose ID was absent.
            if (pendingBuilding == null && buildingCursor < buildingPlan.Length)
            {
                var id = buildingPlan[buildingCursor];
                if (Queue(id).CanBuild(Info(id)))
                {
                    pendingBuilding = id;
                    pendingBuildingBaseline = world.Actors.Select(a => a.ActorID).ToArray();
                    world.IssueOrder(Order.StartProduction(player.PlayerActor, id, 1));
                }
            }
            if (pendingBuilding != null)
            {
                var safeBuilding = world.Actors.FirstOrDefault(a =>
                    a.Owner == player && a.Info.Name == pendingBuilding && !pendingBuildingBaseline.Contains(a.ActorID));
                if (safeBuilding != null)
                {
                    constructed.Add(safeBuilding);
                    buildingCursor++;
                    pendingBuilding = null;
                }
                else if (tick >= nextPlace && Queue(pendingBuilding).AllQueued().Any(i => i.Item == pendingBuilding && i.Done))
                {
                    var actor = Info(pendingBuilding);
                    var building = actor.TraitInfo<BuildingInfo>();
                    foreach (var cell in world.Map.FindTilesInCircle(constructionCenter, 16))
                    {
                        if (BuildingUtils.CanPlaceBuilding(world, cell, actor, building, null) &&
                            building.IsCloseEnoughToBase(world, player, actor, cell))
                        {
                            nextPlace = tick + 10;
                            world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor, Target.FromCell(world, cell), false)
                            {
                                TargetString = pendingBuilding,
                                ExtraData = player.PlayerActor.ActorID
                            });
                            break;
                        }
                    }
                }
            }

            // Each queue type has at most one unit pending. The next unit is the first test unit
            // not yet queued that belongs to this queue and can be built, and its producer is an
            // owned actor whose Production produces the matching type.
            foreach (var queueType in new[] { "Infantry", "Vehicle" })
            {
                PendingUnit pending;
                var queue = queues[queueType];
                if (!pendingUnits.TryGetValue(queueType, out pending))
                {
                    var type = TestUnits.FirstOrDefault(id => !unitsQueued.Contains(id) && Queue(id) == queue && queue.CanBuild(Info(id)));
                    if (type == null)
                        continue;
                    var productionType = Info(type).TraitInfo<BuildableInfo>().BuildAtProductionType ?? queueType;
                    var producer = world.Actors.FirstOrDefault(a => a.Owner == player &&
                        a.TraitsImplementing<Production>().Any(p => p.Info.Produces.Contains(productionType)));
                    if (producer == null)
                        continue;
                    pending = new PendingUnit { Type = type, Producer = producer, Barriers = Array.Empty<Actor>() };
                    pendingUnits[queueType] = pending;
                    unitsQueued.Add(type);
                    // Walls go on every distinct exit cell that serves this production type,
                    // including exits that list no types. The start-production order is issued in
                    // the same frame-end task, after the walls exist.
                    var state = pending;
                    world.AddFrameEndTask(_ =>
                    {
                        state.Barriers = producer.Info.TraitInfos<ExitInfo>()
                            .Where(e => e.ProductionTypes.Count == 0 || e.ProductionTypes.Contains(productionType))
                            .Select(e => producer.Location + e.ExitCell)
                            .Distinct()
                            .Select(cell => Spawn(WallType, cell))
                            .ToArray();
                        world.IssueOrder(Order.StartProduction(player.PlayerActor, type, 1));
                    });
                }
                // BlockedAt is the first tick the finished item is seen. 75 ticks later, no birth
                // of that type may exist yet, and the walls are then removed.
                if (pending.BlockedAt == 0 && queue.AllQueued().Any(i => i.Item == pending.Type && i.Done))
                    pending.BlockedAt = tick;
                if (pending.BlockedAt > 0 && pending.ReleasedAt == 0 && tick >= pending.BlockedAt + 75)
                {
                    pending.ReleasedAt = tick;
                    Check(pending.Type + "-blocked-exit-held", !player.PlayerActor.Trait<CovenantBirthTelemetry>().Births
                        .Any(b => b.Unit.Info.Name == pending.Type));
                    foreach (var barrier in pending.Barriers)
                        barrier.Dispose();
                }
                // A birth passes only if the exit was blocked and then released, the birth came
                // from the chosen producer, and it happened on one of that producer's exit cells.
                // The unit is then moved toward a cell four rows down and the queue slot is freed.
                var birth = player.PlayerActor.Trait<CovenantBirthTelemetry>().Births
                    .FirstOrDefault(b => b.Unit.Info.Name == pending.Type);
                if (birth != null)
                {
                    births[pending.Type] = birth;
                    blockedExitResults[pending.Type] = pending.BlockedAt > 0 && pending.ReleasedAt > 0 &&
                        pending.Producer == birth.Producer &&
                        pending.Producer.Info.TraitInfos<ExitInfo>().Any(e => birth.Cell == pending.Producer.Location + e.ExitCell);
                    world.IssueOrder(new Order("Stop", birth.Unit, false));
                    Move(birth.Unit, birth.Unit.Trait<Mobile>().NearestMoveableCell(birth.Unit.Location + new CVec(0, 4)));
                    pendingUnits.Remove(queueType);
                }
            }

            // Reports once, after every building is placed, every test unit is born and tick 2000
            // has passed. The count checks compare against fixed totals of fifteen and sixteen.
            if (!productionReported && buildingCursor == buildingPlan.Length && births.Count == TestUnits.Length && tick > 2000)
            {
                productionReported = true;
                Check("all-fifteen-building-placements", constructed.Count == buildingPlan.Length);
                Check("all-sixteen-native-productions", births.Count == 16);
                Check("all-sixteen-blocked-exits-recover", blockedExitResults.Count == 16 && blockedExitResults.Values.All(p => p));
                // The spend since the baseline must equal the summed catalogue cost exactly.
                Check("exact-native-production-spend", player.PlayerActor.Trait<PlayerResources>().Spent - spentBefore == expectedSpend);
                var allowed = TestUnits.Concat(TestBuildings).ToHashSet();
                // Every item in any queue must be a listed test unit or test building.
                Check("no-donor-production-palette", queues.Values.SelectMany(q => q.AllItems()).All(a => allowed.Contains(a.Name)));
                events.Add(new
                {
                    expectedSpend,
                    spent = player.PlayerActor.Trait<PlayerResources>().Spent - spentBefore,
                    placedCells = constructed.Select(a => new { a.Info.Name, cell = a.Location.ToString() }).ToArray(),
                    births = births.ToDictionary(p => p.Key, p => new
                    {
                        unit = p.Value.Unit.ActorID,
                        producer = p.Value.Producer.Info.Name,
                        exitCell = p.Value.Cell.ToString(),
                        blockedExitReleased = blockedExitResults[p.Key]
                    })
                });
                Finish();
            }
            // If the run has not reported by tick 12500, it fails with a snapshot of its progress.
            if (tick == 12500)
            {
                Check("complete-production-within-budget", false);
                events.Add(new { buildingCursor, pendingBuilding, producedUnits = births.Keys, queued = unitsQueued });
                Finish();
            }
        }

        /// <summary>
        /// Spawns every test unit in a grid of four columns, 5 cells apart; index 5 lands at offset
        /// (5,5), for example. At tick 200 it checks that a point above each unit's rendered center
        /// lies inside that unit's mouseover bounds, and it finishes at tick 250.
        /// </summary>
        private void Selection()
        {
            At(50, () =>
            {
                var origin = Arena(30, 30, new CPos(20, 25), false) + new CVec(3, 3);
                var ids = (Egypt || Babylon)
                    ? TestUnits
                    : CovenantRoster.Units.Concat(new[] { "ju_ark_procession" }).ToArray();
                for (var index = 0; index < ids.Length; index++)
                {
                    var actor = Spawn(ids[index], origin + new CVec((index % 4) * 5, (index / 4) * 5));
                    movers.Add(actor);
                    world.IssueOrder(new Order("Stop", actor, false));
                }
                Focus(origin + new CVec(8, 10));
            });
            if (tick == 200)
            {
                foreach (var actor in movers)
                {
                    // The screen-pixel lift is 24 for non-foot locomotors in Egypt and Babylon.
                    // For the Judah roster it is 24 for cargo carriers and the named vehicles, and
                    // 18 for every other unit.
                    var visualHeight = (Egypt || Babylon)
                        ? actor.Info.TraitInfo<MobileInfo>().Locomotor == "foot" ? 18 : 24
                        : actor.Info.HasTraitInfo<CargoInfo>() ||
                          (actor.Info.Name is "ju_scout_rider" or "ju_sling_engine" or "ju_grain_cart" or "ju_camp_wagon" or "ju_ark_procession") ? 24 : 18;
                    var point = renderer.ScreenPxPosition(actor.CenterPosition) + new int2(0, -visualHeight);
                    Check(actor.Info.Name + "-visible-body-is-selectable", actor.Trait<IMouseBounds>().MouseoverBounds(actor, renderer).Contains(point));
                }
                events.Add(new
                {
                    hitTestModel = "Native mouse hit polygons at rendered body-center hotspots, not simulated physical mouse clicks",
                    hotspots = movers.Select(a => new { a.Info.Name, loc = a.Location.ToString() }).ToArray()
                });
            }
            if (tick == 250)
                Finish();
        }
    }
}
