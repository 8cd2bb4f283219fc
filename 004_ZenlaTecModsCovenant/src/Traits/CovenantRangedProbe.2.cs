/*
 * Stages and scores a ranged duel. The constructor finds the Egypt player and the caller's single
 * watchtower. Tick must be called with the current tick: at 25 it removes mobile actors other than
 * grain carts, at 50 it spawns a slinger and hold-fire spearmen and issues two attack orders, at
 * 650 it sends an intruder on a move order, and on each call after that it records whether the
 * intruder has arrived. Passed and Report judge the result from attack telemetry, health and
 * positions. CovenantRecruitmentFixtureInfo creates a CovenantRecruitmentFixture.
 */
using System;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Support;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    // Focused native duel: the tower keeps 6144c against the slinger's 4608c, both keep
    // their attack orders, and a moving intruder keeps its move order under tower fire.
    sealed class CovenantRangedProbe
    {
        readonly World world;
        readonly Player player, enemy;
        readonly Actor tower;
        readonly CPos towerStart;
        Actor slinger, slingFirst, slingSecond, towerFirst, towerSecond, slingOutside, towerOutside, intruder;
        CPos slingerStart;
        CPos intruderGoal;
        bool intruderArrived;

        public CovenantRangedProbe(World world, Player player)
        {
            this.world = world;
            this.player = player;
            enemy = world.Players.Single(p => p.InternalName == "Egypt");
            // Single throws unless the player owns exactly one ju_watchtower.
            tower = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_watchtower");
            towerStart = tower.Location;
        }

        Actor Spawn(string type, Player owner, CPos cell, bool holdFire, int health = 100)
        {
            // The health argument goes into HealthInit and defaults to 100; targets here get 35,
            // 25 or the default.
            var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new HealthInit(health) };
            if (holdFire)
                init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));

            var actor = world.CreateActor(type, init);
            // The actor is moved to the nearest moveable cell, in case the requested cell cannot
            // hold it.
            var resting = actor.Trait<IMove>().NearestMoveableCell(cell);
            actor.Trait<IPositionable>().SetPosition(actor, resting);
            return actor;
        }

        public void Tick(int tick)
        {
            if (tick == 25)
                world.AddFrameEndTask(w =>
                {
                    // ToArray takes a snapshot first, so disposing actors does not change the
                    // collection being enumerated.
                    foreach (var actor in w.Actors
                        .Where(a => a.Info.HasTraitInfo<MobileInfo>() && a.Info.Name != "ju_grain_cart")
                        .ToArray())
                        actor.Dispose();
                });

            if (tick == 50)
                world.AddFrameEndTask(w =>
                {
                    slinger = Spawn("ju_slinger", player, new CPos(8, 37), false);
                    slingerStart = slinger.Location;
                    slingFirst = Spawn("ju_spearman", enemy, new CPos(12, 37), true, 35);
                    slingSecond = Spawn("ju_spearman", enemy, new CPos(12, 38), true, 35);
                    slingOutside = Spawn("ju_spearman", enemy, new CPos(14, 41), true);
                    towerFirst = Spawn("ju_spearman", enemy, new CPos(23, 29), true, 25);
                    towerSecond = Spawn("ju_spearman", enemy, new CPos(24, 31), true, 25);
                    towerOutside = Spawn("ju_spearman", enemy, new CPos(30, 29), true);

                    // Only the first target of each shooter is ordered; the second must be picked
                    // by native retargeting, which NativeRetarget checks.
                    w.IssueOrder(new Order("Attack", slinger, Target.FromActor(slingFirst), false));
                    w.IssueOrder(new Order("Attack", tower, Target.FromActor(towerFirst), false));
                });

            if (tick == 650)
                world.AddFrameEndTask(w =>
                {
                    intruder = Spawn("ju_spearman", enemy, new CPos(23, 33), false);
                    // The goal is snapped to a moveable cell so that the arrival test can be met.
                    intruderGoal = intruder.Trait<IMove>().NearestMoveableCell(new CPos(27, 33));
                    w.IssueOrder(new Order("Move", intruder, Target.FromCell(w, intruderGoal), false));
                });

            // Arrival needs a squared cell distance of at most 1: an offset of (1,0) gives 1 and
            // counts, (1,1) gives 2 and does not. Once set, the flag stays true.
            if (Alive(intruder) && (intruder.Location - intruderGoal).LengthSquared <= 1)
                intruderArrived = true;
        }

        static bool Alive(Actor actor) { return actor != null && actor.IsInWorld && !actor.IsDead; }
        /// <summary>
        /// Null is not defeated, so a target that was never spawned fails the checks.
        /// </summary>
        static bool Defeated(Actor actor) { return actor != null && !Alive(actor); }
        static bool Unharmed(Actor actor) { return Alive(actor) && actor.Trait<Health>().HP == actor.Trait<Health>().MaxHP; }

        /// <summary>
        /// Null until the slinger is spawned at tick 50.
        /// </summary>
        CovenantAttackTelemetry SlingTrace { get { return slinger == null ? null : slinger.Trait<CovenantAttackTelemetry>(); } }
        CovenantAttackTelemetry TowerTrace { get { return tower.Trait<CovenantAttackTelemetry>(); } }

        bool RangeRespected
        {
            get
            {
                // Both shooters must have fired at least once, every shot must be in range, and
                // each shot must report the shooter's own maximum range.
                return SlingTrace != null && SlingTrace.Shots.Count > 0
                    && TowerTrace.Shots.Count > 0
                    && SlingTrace.Shots.Concat(TowerTrace.Shots).All(s => s.InRange)
                    && SlingTrace.Shots.All(s => s.MaximumRange == 4608)
                    && TowerTrace.Shots.All(s => s.MaximumRange == 6144);
            }
        }

        // The slinger must stay in its cell; every shot keeps a minimum distance
        // and a bounded facing error.
        bool SlingerStoodOff
        {
            get
            {
                // The slinger must be alive in its spawn cell, with every shot from beyond 1536
                // and a facing error of at most 64.
                return Alive(slinger) && slinger.Location == slingerStart
                    && SlingTrace.Shots.All(s => s.Distance > 1536 && s.FacingError <= 64);
            }
        }
        bool NativeRetarget
        {
            get { return Defeated(slingFirst) && Defeated(slingSecond) && Defeated(towerFirst) && Defeated(towerSecond); }
        }
        bool MoveOrderSurvivedFire
        {
            get
            {
                // The intruder must have reached its goal, been hit but survived, and been fired
                // on by the tower, while the tower stays unharmed.
                return intruderArrived && Alive(intruder) && !Unharmed(intruder)
                    && Unharmed(tower)
                    && TowerTrace.Shots.Any(s => s.Target == intruder.ActorID);
            }
        }

        public bool Passed
        {
            get { return RangeRespected && SlingerStoodOff && NativeRetarget && MoveOrderSurvivedFire && tower.Location == towerStart && Unharmed(slingOutside) && Unharmed(towerOutside); }
        }

        public object Report
        {
            get
            {
                // Each check is reported separately. intruderHealth is 0 when the intruder is dead
                // or was never spawned, and slingerShots is null before the slinger exists.
                return new
                {
                    rangeRespected = RangeRespected,
                    slingerStoodOff = SlingerStoodOff,
                    nativeRetarget = NativeRetarget,
                    moveOrderSurvivedFire = MoveOrderSurvivedFire,
                    intruderArrived,
                    intruderHealth = Alive(intruder) ? intruder.Trait<Health>().HP : 0,
                    intruderGoal = intruderGoal.ToString(),
                    towerStayed = tower.Location == towerStart,
                    towerHealth = Unharmed(tower),
                    outsideSlingerUnharmed = Unharmed(slingOutside),
                    outsideTowerUnharmed = Unharmed(towerOutside),
                    slingerShots = SlingTrace?.Shots,
                    towerShots = TowerTrace.Shots
                };
            }
        }
    }

    // Proof-only, opt-in native faction recruitment fixture.
    [Desc("Opt-in native faction production at opening, middle and late technology, including controlled losses.")]
    public class CovenantRecruitmentFixtureInfo : TraitInfo
    {
        /// <summary>
        /// init is not used; each call returns a new fixture.
        /// </summary>
        public override object Create(ActorInitializer init) { return new CovenantRecruitmentFixture(); }
    }
}
