/*
 * Drives one building of a chosen actor type through its whole life: placement and build-up, half
 * damage, paid repair, sale and a forced death, with a flag recorded for each state. Tick and
 * LateTick take the current tick number and act at fixed ticks; Tick clears the map and spawns two
 * copies at tick 25, and LateTick reads what the sale produced and kills the second copy.
 * ShouldCapture and CaptureBounds give the ticks and screen rectangles for image captures, and
 * Passed and Report sum up the results. A separate trait records capture progress, but only when
 * an environment variable selects it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    sealed class CovenantBuildingStatesProbe
    {
        readonly World world;
        readonly Player player;
        readonly PlayerResources economy;
        readonly string actorType;
        /// <summary>
        /// Number of new player-owned actors that must appear after the sale, fixed per actor type
        /// in the constructor.
        /// </summary>
        readonly int expectedSaleSurvivors;
        public CPos? FocusCell { get; private set; }
        public int SaleTick { get; }
        public int EndTick => SaleTick + 400;
        /// <summary>
        /// The second copy is killed in LateTick at this tick.
        /// </summary>
        int DeathTick => SaleTick + 150;
        /// <summary>
        /// A new dictionary is built on each read, so Repaired and Ruin follow SaleTick; with
        /// SaleTick 2100 they are 2050 and 2270.
        /// </summary>
        public Dictionary<string, int> CaptureTicks => new()
        {
            ["Foundation"] = 28, ["Scaffold"] = 33, ["Complete"] = 50, ["Damaged"] = 110,
            ["Repaired"] = SaleTick - 50, ["Ruin"] = DeathTick + 20
        };

        public bool ShouldCapture(int tick)
        {
            // Also true 8 ticks after the sell order and 7 ticks after the kill, neither of which
            // is in CaptureTicks.
            return CaptureTicks.Values.Contains(tick) || tick == SaleTick + 8 || tick == DeathTick + 7;
        }

        static bool Alive(Actor actor) { return actor != null && actor.IsInWorld && !actor.IsDead; }
        /// <summary>
        /// Picks the first enabled sprite body; First throws if every body is disabled.
        /// </summary>
        static WithSpriteBody Body(Actor actor) { return actor.TraitsImplementing<WithSpriteBody>().First(body => !body.IsTraitDisabled); }

        readonly HashSet<int> makeFrames = new HashSet<int>();
        readonly HashSet<int> reverseFrames = new HashSet<int>();
        readonly List<object> samples = new List<object>();
        Rectangle? buildingBounds, destroyedBounds;
        Actor building, destroyed;
        bool intact, damaged, restored, repairPaid, sold, deathEffect;
        /// <summary>
        /// These start true and are only ANDed or overwritten, so a building with none of the
        /// traits passes, because All over an empty set is true.
        /// </summary>
        bool productionHeldDuringMake = true, productionEnabledAfterMake = true;
        bool attacksHeldDuringMake = true, attacksEnabledAfterMake = true;
        bool serviceHeldDuringMake = true, serviceEnabledAfterMake = true;
        int productionTraitCount, attackTraitCount, serviceTraitCount;
        int repairSpendStart, repairCompleteTick, effectsBeforeDeath;
        string[] saleSurvivors = Array.Empty<string>();
        uint[] beforeSale;

        public CovenantBuildingStatesProbe(World world, Player player, string actorType)
        {
            this.world = world;
            this.player = player;
            // A null type falls back to ju_granary, and the switch below throws for any type it
            // does not list.
            this.actorType = actorType ?? "ju_granary";

            expectedSaleSurvivors = this.actorType switch
            {
                "ju_well" => 0,
                "ju_granary" => 1,
                "ju_muster" or "ju_watchtower" or "ju_scribe_house" or "ju_armory" => 2,
                "ju_stable" => 3,
                "ju_siege_yard" or "ju_temple_court" or "ju_repair_tent" => 4,
                "ju_royal_camp" => 6,
                "ju_tabernacle" => 10,
                _ => throw new InvalidOperationException("Unknown Judah state actor: " + actorType)
            };

            economy = player.PlayerActor.Trait<PlayerResources>();
            var info = world.Map.Rules.Actors[this.actorType];
            var repairable = info.TraitInfo<RepairableBuildingInfo>();
            var health = info.TraitInfo<HealthInfo>();
            // The same 51% of HP that Tick inflicts at tick 100; long keeps HP * 51 from
            // overflowing.
            var missingHp = health.HP * 51L / 100L;
            // Repair per step, scaled by the first bonus percentage.
            var step = repairable.RepairStep * repairable.RepairBonuses[0] / 100;
            if (step <= 0)
                throw new InvalidOperationException("State fixture requires a positive native repair step.");
            // Ceiling division gives the number of steps, each lasting interval + 1 ticks;
            // missingHp 510 with step 20 gives 26 steps, and interval 24 makes that 650 ticks.
            var loweringTicks = (missingHp + step - 1) / step * (repairable.RepairInterval + 1);
            // Adds a 250-tick margin but never goes below 2100, so 650 + 250 = 900 becomes 2100;
            // checked throws if the estimate does not fit an int.
            SaleTick = Math.Max(2100, checked((int)loweringTicks + 250));
        }

        Actor Spawn(CPos near)
        {
            var info = world.Map.Rules.Actors[actorType];
            // Takes the first valid placement cell within radius 12; First throws if none is
            // found.
            var cell = world.Map.FindTilesInCircle(near, 12)
                .First(c => BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>(), null));
            return world.CreateActor(actorType, new TypeDictionary { new OwnerInit(player), new LocationInit(cell) });
        }

        public void Tick(int tick)
        {
            // Deferred to the end of the frame, after this tick's actor updates, because it
            // disposes and creates actors.
            if (tick == 25)
                world.AddFrameEndTask(_ =>
                {
                    // Removes every actor that has health. ToArray takes a snapshot first, so
                    // disposing does not change the sequence being walked.
                    foreach (var a in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>()).ToArray())
                        a.Dispose();
                    if (actorType == "ju_repair_tent")
                        world.CreateActor("ju_well", new TypeDictionary
                        {
                            new OwnerInit(player), new LocationInit(new CPos(6, 30))
                        });
                    building = Spawn(new CPos(12, 32));
                    // These counts are used only in Report.
                    productionTraitCount = building.TraitsImplementing<Production>().Count();
                    attackTraitCount = building.TraitsImplementing<AttackBase>().Count();
                    serviceTraitCount = building.TraitsImplementing<RepairsUnits>().Count();
                    destroyed = Spawn(new CPos(20, 32));
                    // Midpoint of the two copies, shifted two cells on each axis; copies at
                    // (12,32) and (20,32) give (18,34).
                    FocusCell = new CPos((building.Location.X + destroyed.Location.X) / 2 + 2,
                        (building.Location.Y + destroyed.Location.Y) / 2 + 2);
                });
            if (tick == 50)
                world.AddFrameEndTask(_ =>
                {
                    foreach (var cart in world.Actors.Where(e => e.Info.Name == "ju_grain_cart").ToArray())
                        cart.Dispose();
                });
            // Before the tick-25 task runs, building is null, so nothing below happens.
            if (!Alive(building))
                return;

            var body = Body(building).DefaultAnimation;
            var sequence = body.CurrentSequence.Name;
            // Each sampled tick of the build animation adds its frame and requires every
            // production, attack and service trait to be paused.
            if (tick < 100 && sequence == "make")
            {
                makeFrames.Add(body.CurrentFrame);
                productionHeldDuringMake &= building.TraitsImplementing<Production>().All(p => p.IsTraitPaused);
                attacksHeldDuringMake &= building.TraitsImplementing<AttackBase>().All(a => a.IsTraitPaused);
                serviceHeldDuringMake &= building.TraitsImplementing<RepairsUnits>().All(s => s.IsTraitPaused);
            }
            // By tick 75 the build must be finished, with every such trait neither paused nor
            // disabled.
            if (tick == 75)
            {
                productionEnabledAfterMake = building.TraitsImplementing<Production>()
                    .All(p => !p.IsTraitPaused && !p.IsTraitDisabled);
                attacksEnabledAfterMake = building.TraitsImplementing<AttackBase>()
                    .All(a => !a.IsTraitPaused && !a.IsTraitDisabled);
                serviceEnabledAfterMake = building.TraitsImplementing<RepairsUnits>()
                    .All(s => !s.IsTraitPaused && !s.IsTraitDisabled);
            }
            if (tick == 75)
                intact = sequence == "idle" && building.Trait<Health>().HP == building.Trait<Health>().MaxHP;
            // 51% damage drops HP below half, which tick 110 checks together with the damaged-idle
            // sequence; 1000 HP loses 510, leaving 490 < 500.
            if (tick == 100)
                building.InflictDamage(player.PlayerActor, new Damage(building.Trait<Health>().MaxHP * 51 / 100));
            if (tick == 110)
                damaged = sequence == "damaged-idle" && building.Trait<Health>().HP < building.Trait<Health>().MaxHP / 2;

            if (tick == 150)
            {
                // Spent is read before the order, so any later rise counts as paid repair.
                repairSpendStart = economy.Spent;
                world.IssueOrder(new Order("RepairBuilding", player.PlayerActor, Target.FromActor(building), false));
            }
            // The first tick after 150 at full HP sets the completion tick; the other two flags
            // are ORed, so once true they stay true.
            if (tick > 150 && building.Trait<Health>().HP == building.Trait<Health>().MaxHP)
            {
                restored |= sequence == "idle";
                repairPaid |= economy.Spent > repairSpendStart;
                if (repairCompleteTick == 0) repairCompleteTick = tick;
            }

            if (tick == SaleTick)
            {
                // Snapshot of actor IDs, so LateTick can tell which actors appeared after the
                // sale.
                beforeSale = world.Actors.Select(actor => actor.ActorID).ToArray();
                world.IssueOrder(new Order("Sell", building, false));
            }
            // Frames of the make sequence seen after the sell; Passed requires exactly 0, 1 and 2.
            if (tick > SaleTick && sequence == "make")
                reverseFrames.Add(body.CurrentFrame);

            // A sample every 100 ticks for the report.
            if (tick % 100 == 0)
                samples.Add(new { Tick = tick, Health = building.Trait<Health>().HP, Sequence = sequence, Frame = body.CurrentFrame });
        }

        public void LateTick(int tick)
        {
            // Read survivors after native exit services have actually spawned/ejected them.
            if (tick == SaleTick + 100 && beforeSale != null)
            {
                // Actors owned by the player that are not in the snapshot, read 100 ticks after
                // the sale.
                saleSurvivors = world.Actors.Where(actor => !beforeSale.Contains(actor.ActorID) && actor.Owner == player)
                    .Select(actor => actor.Info.Name).ToArray();
                // Requires the building to be gone, the exact expected count, and every new actor
                // to be ju_slinger.
                sold = building != null && !building.IsInWorld &&
                    saleSurvivors.Length == expectedSaleSurvivors && saleSurvivors.All(type => type == "ju_slinger");
            }
            if (tick == DeathTick && Alive(destroyed))
            {
                // The sprite effect count is taken before damage of twice max HP, so the next tick
                // can see whether a new effect appeared.
                effectsBeforeDeath = world.Effects.OfType<SpriteEffect>().Count();
                destroyed.InflictDamage(player.PlayerActor, new Damage(destroyed.Trait<Health>().MaxHP * 2));
            }
            if (tick == DeathTick + 1)
                deathEffect = !Alive(destroyed) && world.Effects.OfType<SpriteEffect>().Count() > effectsBeforeDeath;
        }

        object ViewBounds(WorldRenderer renderer, Rectangle bounds)
        {
            // Converts the world corners to viewport pixels; width and height are the differences
            // between the corners.
            var tl = renderer.Viewport.WorldToViewPx(new int2(bounds.Left, bounds.Top));
            var br = renderer.Viewport.WorldToViewPx(new int2(bounds.Right, bounds.Bottom));
            return new { X = tl.X, Y = tl.Y, W = br.X - tl.X, H = br.Y - tl.Y };
        }

        public object CaptureBounds(WorldRenderer renderer)
        {
            // Bounds are cached, so after an actor dies the last bounds it had are still reported.
            if (Alive(building))
                buildingBounds = Body(building).DefaultAnimation.ScreenBounds(renderer, building.CenterPosition, WVec.Zero);
            if (Alive(destroyed))
                destroyedBounds = Body(destroyed).DefaultAnimation.ScreenBounds(renderer, destroyed.CenterPosition, WVec.Zero);
            return new
            {
                Family = actorType,
                Building = buildingBounds is { } b ? ViewBounds(renderer, b) : (object)null,
                Destroyed = destroyedBounds is { } d ? ViewBounds(renderer, d) : (object)null
            };
        }

        /// <summary>
        /// Repair must finish after the order at tick 150 and before SaleTick - 50, the Repaired
        /// capture tick.
        /// </summary>
        public bool Passed => makeFrames.SetEquals(new[] { 0, 1, 2 }) && intact && damaged && restored
            && repairPaid && productionHeldDuringMake && productionEnabledAfterMake && attacksHeldDuringMake
            && attacksEnabledAfterMake && serviceHeldDuringMake && serviceEnabledAfterMake
            && repairCompleteTick > 150 && repairCompleteTick < SaleTick - 50
            && reverseFrames.SetEquals(new[] { 0, 1, 2 }) && sold && deathEffect;

        public object Report => new
        {
            Family = actorType,
            ProductionTraits = productionTraitCount,
            AttackTraits = attackTraitCount,
            ServiceTraits = serviceTraitCount,
            ProductionHeldDuringMake = productionHeldDuringMake,
            ProductionEnabledAfterMake = productionEnabledAfterMake,
            AttacksHeldDuringMake = attacksHeldDuringMake,
            AttacksEnabledAfterMake = attacksEnabledAfterMake,
            ServiceHeldDuringMake = serviceHeldDuringMake,
            ServiceEnabledAfterMake = serviceEnabledAfterMake,
            Intact = intact, Damaged = damaged, Restored = restored, RepairPaid = repairPaid,
            RepairCompleteTick = repairCompleteTick, SaleTick = SaleTick, EndTick = EndTick,
            CaptureTicks, Sold = sold, DeathEffect = deathEffect,
            Survivors = saleSurvivors, ExpectedSaleSurvivors = expectedSaleSurvivors,
            SettledFrames = makeFrames.OrderBy(frame => frame), ReverseFrames = reverseFrames.OrderBy(frame => frame),
            Samples = samples,
            Note = "Scripted health-threshold/death fixture, not a combat balance test. Death effect count can include inherited explosion effects; inspect native captures too."
        };
    }

    [Desc("Opt-in capture progress observations. Does not alter capture or issue orders.")]
    public class CovenantCaptureTelemetryInfo : TraitInfo
    {
        public override object Create(ActorInitializer init) { return new CovenantCaptureTelemetry(); }
    }

    public class CovenantCaptureTelemetry : ICaptureProgressWatcher
    {
        /// <summary>
        /// Read once at construction from COVENANT_PLAYTEST; only two values turn it on.
        /// </summary>
        readonly bool enabled;
        public bool Active { get; private set; }
        public int Progress { get; private set; }

        public CovenantCaptureTelemetry()
        {
            var playtest = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
            enabled = playtest == "judah-support" || playtest == "judah-actions";
        }

        void ICaptureProgressWatcher.Update(Actor self, Actor captor, Actor target, int progress, int total)
        {
            if (!enabled) return;
            // Active holds whether total was positive on the most recent update; Progress stores
            // the value as given.
            Active = total > 0;
            Progress = progress;
        }
    }
}
