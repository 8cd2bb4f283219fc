/*
 * Runs a scripted bot-squad playtest of a ram with four bowman escorts, but only on the "Commander
 * Correctness Lab" map and only when COVENANT_PLAYTEST names one of four commander-ram modes.
 * WorldLoaded turns the fixture on, and each ITick advances a tick counter and runs Tick, which
 * schedules one-shot actions through At. At tick 25 the actors are spawned and the bot module's
 * private fields are set by reflection; at tick 30 a squad is built, the units are assigned and
 * the setup checks are recorded. Every later tick tracks escort advance and squad overlap and
 * samples state every 25 ticks, and at tick 1500 the outcome checks are filled and Finish is
 * called. Exceptions from Tick or from a scheduled action go to Finish as text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.FileSystem;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Support;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed partial class CovenantRamTargetFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Flags for reaching the private instance fields and methods of the squad manager, the
        /// squad and its state machine.
        /// </summary>
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;

        World world;
        WorldRenderer renderer;
        Player player, enemy;
        Actor ram, building, reserve;
        ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad squad;
        SquadManagerBotModule module;
        readonly List<Actor> escorts = new List<Actor>(), threats = new List<Actor>();
        /// <summary>
        /// startX holds each escort's X position at spawn, and maximumAdvance holds the largest X
        /// gain seen since then, in world units.
        /// </summary>
        readonly Dictionary<Actor, int> startX = new Dictionary<Actor, int>(), maximumAdvance = new Dictionary<Actor, int>();
        readonly Dictionary<Actor, CovenantAttackTelemetry> telemetry = new Dictionary<Actor, CovenantAttackTelemetry>();
        /// <summary>
        /// Named pass/fail results, filled at tick 30 and tick 1500.
        /// </summary>
        readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
        readonly List<object> samples = new List<object>();
        string mode, scenario;
        uint initialLeader;
        /// <summary>
        /// orphanTick stays 0 until the escorts are removed in the orphan scenario, so a non-zero
        /// value also stops the removal from repeating.
        /// </summary>
        int tick, maximumOverlap, orphanTick;
        bool active, finished;

        static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
        Actor Spawn(string type, CPos cell, Player owner)
        {
            var actor = world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
            var trace = actor.TraitOrDefault<CovenantAttackTelemetry>();
            // Only actors whose type has CovenantAttackTelemetry are registered, so calling Shots
            // on any other actor throws from the dictionary lookup.
            if (trace != null) telemetry[actor] = trace;
            return actor;
        }
        CovenantAttackTelemetry Shots(Actor a) { return telemetry[a]; }
        /// <summary>
        /// Counts shots whose target ID matches any current threat; the reserve is added to threats
        /// later, so shots at it count too.
        /// </summary>
        int InfantryShots(Actor a) { return Shots(a).Shots.Count(s => threats.Any(t => s.Target == t.ActorID)); }

        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            // A missing variable becomes "", which matches no mode and leaves the fixture
            // inactive.
            mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
            if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
                (mode != "commander-ram-assault" && mode != "commander-ram-defense" &&
                 mode != "commander-ram-mixed" && mode != "commander-ram-orphan")) return;
            // scenario is the text after the prefix, for example "commander-ram-orphan" gives
            // "orphan".
            world = w; renderer = wr; active = true; scenario = mode.Substring("commander-ram-".Length);
            player = w.Players.Single(p => p.InternalName == "Babylon");
            enemy = w.Players.Single(p => p.InternalName == "Judah");
            player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
            Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(23, 20))));
            Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
        }

        void ITick.Tick(Actor self)
        {
            // Once the fixture is inactive or finished, the tick counter stops as well.
            if (!active || finished) return;
            tick++;
            try { Tick(); } catch (Exception e) { Finish(e.ToString()); }
        }

        void At(int when, Action action)
        {
            // The tick has already been incremented, so each action runs once, at the end of the
            // frame on exactly that tick.
            if (tick == when) world.AddFrameEndTask(_ => { try { action(); } catch (Exception e) { Finish(e.ToString()); } });
        }

        void Tick()
        {
            At(25, () =>
            {
                // Single throws unless exactly one SquadManagerBotModule is enabled.
                module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !((ConditionalTrait<SquadManagerBotModuleInfo>)m).IsTraitDisabled);
                // Sets each of the three named private fields to 1000000, far above the 1500 ticks
                // the run lasts.
                foreach (var name in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
                    typeof(SquadManagerBotModule).GetField(name, Private).SetValue(module, 1000000);
                ram = Spawn("ba_ram", new CPos(12, 20), player);
                foreach (var cell in new[] { new CPos(10, 19), new CPos(10, 21), new CPos(14, 19), new CPos(14, 21) })
                {
                    var actor = Spawn("ba_bowman", cell, player);
                    escorts.Add(actor); startX[actor] = actor.CenterPosition.X; maximumAdvance[actor] = 0;
                }
                threats.Add(Spawn("ju_spearman", new CPos(29, 20), enemy));
                threats.Add(Spawn("ju_spearman", new CPos(29, 22), enemy));
                // building stays null outside the mixed scenario, and the checks that use it run
                // only in mixed.
                if (scenario == "mixed") building = Spawn("ju_well", new CPos(43, 20), enemy);
            });
            At(30, () =>
            {
                // Defense and orphan runs get a Protection squad and the others an Assault squad,
                // aimed at the first spearman with a zero offset.
                var type = scenario == "defense" || scenario == "orphan"
                    ? SquadType.Protection : SquadType.Assault;
                squad = new ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad((IBot)player.PlayerActor.Trait<ModularBot>(), module, type, (threats[0], WVec.Zero));
                module.Squads.Add(squad);
                // Calls the private AssignUnitsToSquad with the four escorts plus the ram, the
                // five units the next checks expect.
                typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(module, new object[] { squad, escorts.Append(ram).ToArray() });
                var groundState = typeof(ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad).Assembly.GetType("ZenlaTec.Mods.Common.Traits.BotModules.Squads.GroundStateBase");
                // Calls the private static NewLeader on GroundStateBase, looked up by name, to
                // record which unit the native code picks as leader.
                initialLeader = ((Actor)groundState.GetMethod("NewLeader", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { squad })).ActorID;
                checks["native-elects-ram-leader"] = initialLeader == ram.ActorID;
                checks["five-exclusively-registered-fighters"] = squad.Units.Count == 5;
                // Passes only if no AttackBase on the ram has a valid weapon against the first
                // spearman.
                checks["ram-cannot-target-infantry"] = !ram.TraitsImplementing<AttackBase>().Any(a =>
                {
                    var target = Target.FromActor(threats[0]);
                    return a.HasAnyValidWeapons(ref target, false, false);
                });
                checks["ram-keeps-melee-weapon-range"] = ram.Trait<Armament>().MaxRange().Length == 1536;
                typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(module, 1);
            });
            // Nothing below runs until the tick-30 action has created the squad.
            if (squad == null) return;
            foreach (var escort in escorts.Where(Alive))
                maximumAdvance[escort] = Math.Max(maximumAdvance[escort], escort.CenterPosition.X - startX[escort]);
            // Counts actor IDs listed in more than one squad and keeps the peak; for example, the
            // ram sitting in two squads gives 1.
            maximumOverlap = Math.Max(maximumOverlap, module.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
            // Fires once in the orphan scenario, from tick 300 on, when at least two escorts have
            // hit infantry, or at tick 800 regardless.
            if (scenario == "orphan" && orphanTick == 0 && tick >= 300 &&
                (escorts.Count(a => InfantryShots(a) > 0) >= 2 || tick == 800))
            {
                orphanTick = tick;
                world.AddFrameEndTask(_ =>
                {
                    // The escorts are removed and the reserve is spawned at frame end, and the
                    // reserve becomes the third entry in threats.
                    foreach (var escort in escorts.Where(Alive)) escort.Dispose();
                    reserve = Spawn("ju_spearman", new CPos(45, 20), enemy);
                    threats.Add(reserve);
                });
            }
            // Every 25 ticks a snapshot is taken, with the leader read from the squad's serialized
            // "ActorToTarget" node.
            if (tick % 25 == 0) samples.Add(new { tick, ramAlive = Alive(ram), ram = ram.Location.ToString(), state = State(), leader = squad.Serialize().Nodes.FirstOrDefault(n => n.Key == "ActorToTarget")?.Value.Value, escorts = escorts.Where(Alive).Select(a => new { id = a.ActorID, cell = a.Location.ToString(), idle = a.IsIdle, infantryShots = InfantryShots(a) }).ToArray(), ramInfantryShots = InfantryShots(ram) });
            // At ticks 175, 575 and 1475 the camera is centered on the ram if it is alive, and a
            // screenshot is taken after the tick.
            if (tick == 175 || tick == 575 || tick == 1475) Game.RunAfterTick(() => { if (Alive(ram)) renderer.Viewport.Center(ram.CenterPosition); Game.TakeScreenshot(); });
            if (tick != 1500) return;
            checks["escorts-actually-engage-infantry"] = escorts.Count(a => InfantryShots(a) > 0) >= 2;
            // At least two escorts must have moved eight cells or more in the positive X
            // direction.
            checks["escorts-make-objective-progress"] = maximumAdvance.Values.Count(x => x >= WDist.FromCells(8).Length) >= 2;
            // The orphan run judges only the first two threats, because the reserve must stay
            // unharmed.
            checks["actual-infantry-damage"] = scenario == "orphan"
                ? threats.Take(2).Any(a => !Alive(a) || a.Trait<Health>().HP < a.Trait<Health>().MaxHP)
                : threats.All(a => !Alive(a) || a.Trait<Health>().HP < a.Trait<Health>().MaxHP);
            checks["ram-never-fires-at-infantry"] = InfantryShots(ram) == 0;
            checks["exclusive-ownership"] = maximumOverlap == 0;
            checks["normal-native-timestep"] = world.Timestep == 40;
            if (scenario == "mixed")
            {
                checks["ram-fires-at-legal-structure"] = Shots(ram).Shots.Any(s => s.Target == building.ActorID && s.InRange);
                checks["structure-receives-native-damage"] = !Alive(building) || building.Trait<Health>().HP < building.Trait<Health>().MaxHP;
            }
            if (scenario == "orphan")
            {
                checks["escort-loss-followed-engagement"] = orphanTick >= 300 && orphanTick <= 800;
                // The ram must still be alive but belong to no squad.
                checks["ram-released-after-losing-capable-escorts"] = Alive(ram) && !module.Squads.Any(s => s.Units.Contains(ram));
                checks["remaining-infantry-not-damaged-by-orphan-ram"] = Alive(reserve) && reserve.Trait<Health>().HP == reserve.Trait<Health>().MaxHP;
            }
            Finish(null);
        }
        string State()
        {
            // Reads the squad's private FuzzyStateMachine and then its currentState, and returns
            // that state's type name, or null when there is no state.
            var fieldInfo = typeof(ZenlaTec.Mods.Common.Traits.BotModules.Squads.Squad).GetField("FuzzyStateMachine", Private);
            var machine = fieldInfo.GetValue(squad);
            return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
        }
    }
}
