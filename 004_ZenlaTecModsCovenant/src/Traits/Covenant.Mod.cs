/*
 * Runs two Covenant traits. The first is a world-level playtest fixture. When an environment
 * variable selects a commander-cohesion mode on one lab map, it spawns a three-vehicle bot squad,
 * removes members at fixed ticks, and writes a pass/fail JSON report. The second is a conditional
 * building trait that plays a start sound when its condition turns on and a completion sound when
 * it turns off. The fixture's WorldLoaded must run first to set the world, the players and the
 * active flag. After that, Tick drives everything by tick number, with setup done in frame-end
 * tasks and any exception routed to Finish. The sound trait keeps started, finished and cancelled
 * flags, so each sound plays at most once per actor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Pathfinder;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public sealed class CovenantCommanderFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Binding flags for reflecting into private instance members of SquadManagerBotModule,
        /// Squad and the squad's state machine.
        /// </summary>
        const System.Reflection.BindingFlags Private = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
        readonly List<Actor> vehicles = new();
        /// <summary>
        /// Phase start positions keyed by actor, refilled by BeginPhase. EndPhase indexes this for
        /// every alive vehicle, so an alive vehicle missing here throws, and the tick wrapper turns
        /// that into a failed run.
        /// </summary>
        readonly Dictionary<Actor, WPos> starts = new();
        /// <summary>
        /// Named pass/fail results. Finish passes only with no error, at least five entries and all
        /// of them true.
        /// </summary>
        readonly Dictionary<string, bool> checks = new();
        readonly List<object> samples = new();
        readonly List<object> phases = new();
        World world;
        WorldRenderer renderer;
        Player player;
        Player enemy;
        SquadManagerBotModule module;
        Squad squad;
        string mode;
        string faction;
        int tick;
        int maximumOverlap;
        /// <summary>
        /// Longest run of consecutive ticks in which the summed X of the alive vehicles did not
        /// increase; noProgressTicks is the current run.
        /// </summary>
        int longestNoProgressTicks;
        int noProgressTicks;
        long previousForward;
        bool active;
        bool finished;
        bool mixedChoke;
        static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
        Actor Spawn(string type, CPos cell, Player owner)
        {
            return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
        }

        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
            if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
                !mode.StartsWith("commander-cohesion-", StringComparison.Ordinal))
                return;

            // For a mode such as "commander-cohesion-judah-mixed-choke", splitting on '-' gives
            // index 2 = "judah".
            faction = mode.Split('-')[2];
            if (faction is not ("judah" or "egypt" or "babylon")) return;
            world = w;
            renderer = wr;
            active = true;
            mixedChoke = mode.EndsWith("-mixed-choke", StringComparison.Ordinal);
            player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
            // The opponent is Babylon when playing Egypt, and Egypt otherwise. Single throws if
            // the map lacks exactly one such player.
            enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
            player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
            Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(13, 20))));
            Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
        }

        void ITick.Tick(Actor self)
        {
            if (!active || finished) return;
            tick++;
            // Any exception ends the run through Finish with the exception text, which makes it
            // fail and stops further ticks.
            try { Tick(); } catch (Exception ex) { Finish(ex.ToString()); }
        }

        void Tick()
        {
            if (tick == 25) world.AddFrameEndTask(_ =>
            {
                module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
                    .Single(m => !m.IsTraitDisabled);
                // Sets these private counters to 1000000, far beyond the 1000-tick run, so
                // recruitment timing stays fixed as the output caveat describes.
                foreach (var field in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
                    typeof(SquadManagerBotModule).GetField(field, Private).SetValue(module, 1000000);
                var heavy = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_siege_tower";
                var fast = faction == "judah" ? "ju_scout_rider" : faction == "egypt" ? "eg_light_chariot" : "ba_scout_rider";
                for (var i = 0; i < 3; i++)
                    vehicles.Add(Spawn(mixedChoke && i == 2 ? fast : heavy, new CPos(8, 19 + i), player));
                if (mixedChoke)
                {
                    var neutral = world.Players.Single(p => p.InternalName == "Neutral");
                    // Builds a neutral wall column at x = 30 for y = 1..70, leaving only y = 19
                    // and 20 open: a two-cell gap.
                    for (var y = 1; y <= 70; y++)
                        if (y is not (19 or 20))
                            Spawn("ju_wall", new CPos(30, y), neutral);
                }
            });
            if (tick == 30) world.AddFrameEndTask(_ =>
            {
                var target = Spawn("ba_official", new CPos(68, 20), enemy);
                squad = new Squad(player.PlayerActor.Trait<ModularBot>(), module, SquadType.Assault, (target, WVec.Zero));
                module.Squads.Add(squad);
                // Membership is set through the module's private AssignUnitsToSquad rather than
                // native recruitment. Setting attackForceTicks to 1 happens after the assignment.
                typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private)
                    .Invoke(module, new object[] { squad, vehicles });
                typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(module, 1);
                BeginPhase();
            });
            // The tick-30 task only runs at frame end, so squad is still null during tick 30
            // itself, and tracking starts at tick 31.
            if (squad == null) return;
            if (tick == 200)
            {
                // Timeline: three vehicles until 200, then vehicles[0] is removed; two until 600,
                // then vehicles[2] is removed; and vehicles[1] alone until 1000.
                EndPhase("three-vehicle-control", 3, 4);
                world.AddFrameEndTask(_ => vehicles[0].Dispose());
            }
            // Runs the tick after each removal, once the frame-end disposal has happened, so only
            // survivors get start positions and the stall counter restarts.
            if (tick is 201 or 601) BeginPhase();
            if (tick == 600)
            {
                EndPhase("two-survivors-advance", 2, 6);
                world.AddFrameEndTask(_ => vehicles[2].Dispose());
            }

            var alive = vehicles.Where(Alive).ToArray();
            var forward = alive.Sum(a => (long)a.CenterPosition.X);
            // Removal ticks are skipped, because dropping a vehicle lowers the summed X and would
            // count as a stall. previousForward is still updated, so the next comparison uses the
            // new sum.
            if (tick is not (200 or 201 or 600 or 601))
            {
                noProgressTicks = forward > previousForward ? 0 : noProgressTicks + 1;
                longestNoProgressTicks = Math.Max(longestNoProgressTicks, noProgressTicks);
            }
            previousForward = forward;
            // Squad state, membership and move orders remain native;
            // this diagnostic only observes real pool actors.
            var overlap = module.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1);
            maximumOverlap = Math.Max(maximumOverlap, overlap);
            if (tick % 25 == 0)
                samples.Add(new { tick, state = State(), fuzzyCount = squad.Units.Count,
                    vehicles = alive.Select(a => new { actorId = a.ActorID, actor = a.Info.Name, location = a.Location.ToString(),
                        x = a.CenterPosition.X, y = a.CenterPosition.Y, idle = a.IsIdle,
                        activity = a.CurrentActivity?.GetType().Name }).ToArray() });
            // Screenshots are taken 25 ticks before each phase ends, centred on the average
            // position of the vehicles alive at that tick.
            if (tick is 175 or 575 or 975)
                Game.RunAfterTick(() =>
                {
                    if (alive.Length > 0) renderer.Viewport.Center(
                        IEnumerableExtensions.Average(alive.Select(a => a.CenterPosition)));
                    Game.TakeScreenshot();
                });
            if (tick == 1000)
            {
                EndPhase("one-survivor-advances", 1, 6);
                checks["exclusive-native-squad-membership"] = maximumOverlap == 0;
                checks["normal-simulation-timestep"] = world.Timestep == 40;
                if (mixedChoke)
                    checks["survivor-crosses-two-cell-choke"] = alive.Length == 1 && alive[0].Location.X > 30;
                Finish();
            }
        }

        void BeginPhase()
        {
            starts.Clear();
            noProgressTicks = 0;
            foreach (var a in vehicles.Where(Alive)) starts[a] = a.CenterPosition;
        }

        void EndPhase(string name, int expectedCount, int cells)
        {
            // Required distance is measured in world units, at 1024 per cell. Only the first phase
            // scales it by the slowest vehicle speed relative to the ju_sling_engine speed. For
            // example, 4 cells with a slowest speed half the base gives 4 * 1024 * s / 2s = 2048;
            // the other phases need a flat 6 * 1024 = 6144.
            var baseSpeed = world.Map.Rules.Actors["ju_sling_engine"].TraitInfo<MobileInfo>().Speed;
            int SlowestProductionSpeed() =>
                vehicles.Min(a => a.Info.TraitInfo<MobileInfo>().Speed);
            var speed = SlowestProductionSpeed();
            var required = name == "three-vehicle-control" ? cells * 1024 * speed / baseSpeed : cells * 1024;
            var deltas = vehicles.Where(Alive)
                .Select(a => new { actorId = a.ActorID, actor = a.Info.Name,
                    forwardWorldUnits = a.CenterPosition.X - starts[a].X, inOriginalSquad = squad.Units.Contains(a) })
                .ToArray();
            // Fails if the alive count differs from expected, or if any survivor fell short of the
            // distance or left the squad.
            checks[name] = deltas.Length == expectedCount
                && deltas.All(p => p.forwardWorldUnits >= required && p.inOriginalSquad);
            phases.Add(new { name, tick, cells, requiredForwardWorldUnits = required, baseSpeed,
                speed, expectedCount, vehicles = deltas });
        }
        string State()
        {
            // Reads the squad's private FuzzyStateMachine, then that machine's private
            // currentState, returning the state's type name, or null when no state is set.
            var machine = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
            return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
        }

        void Finish(string error = null)
        {
            // Idempotent: finished is set before writing, so a later call, including one from the
            // exception handler, returns at once.
            if (finished) return;
            finished = true;
            var ok = error == null && checks.Count >= 5 && checks.Values.All(c => c);
            var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
            Directory.CreateDirectory(Path.GetDirectoryName(output));
            File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new
            {
                mode, ok, tick, error, world.Map.Title, world.Timestep, faction, mixedChoke, checks, phases,
                maximumOverlap, longestNoProgressTicks, samples,
                caveat = "Controlled native three-to-two-to-one vehicle squad; fixture spawns/removes " +
                    "actors and fixes recruitment timing/membership only. Native squad state, attack-move, " +
                    "collision, pathfinding and tactical cadence run normally. Flat eastward target; mixed-speed " +
                    "variant adds neutral walls with a two-cell opening. Not paid production, combat casualties, " +
                    "full-game strength or human input acceptance."
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("COVENANT_PLAYTEST_" + (ok ? "PASSED " : "FAILED ") + mode);
            // Exits the game after a delay, once the report and the PASSED/FAILED line are out.
            Game.RunAfterDelay(2000, Game.Exit);
        }
    }

    /// <summary>
    /// Declares the settings object and factory. Requires&lt;&gt; makes the actor also carry
    /// WithMakeAnimation; the two sound fields name the start and completion files.
    /// </summary>
    [Desc("One-shot Foley following the native building make condition; does not control construction.")]
    public class CovenantConstructionSoundsInfo : ConditionalTraitInfo, Requires<WithMakeAnimationInfo>
    {
        public override object Create(ActorInitializer init) { return new CovenantConstructionSounds(init, this); }
        public readonly string StartSound = "cc-build-handtools-v1.wav";
        public readonly string CompletedSound = "cc-build-finished-v1.wav";
    }

    public sealed class CovenantConstructionSounds : ConditionalTrait<CovenantConstructionSoundsInfo>,
        INotifyRemovedFromWorld, INotifySold, INotifyKilled, INotifyTransform
    {
        readonly bool skipMake;
        bool started;
        bool finished;
        bool cancelled;
        ISound construction;
        public int Starts { get; private set; }
        public int Completions { get; private set; }
        public bool StartPlaybackAccepted { get; private set; }
        public bool CompletionPlaybackAccepted { get; private set; }

        public CovenantConstructionSounds(ActorInitializer init, CovenantConstructionSoundsInfo info) : base(info)
        {
            // Actors created with SkipMakeAnimsInit never play either sound.
            skipMake = init.Contains<SkipMakeAnimsInit>(info);
        }

        protected override void TraitEnabled(Actor self)
        {
            // The flags allow a single start per actor, even if the condition toggles again.
            if (skipMake || started || finished || cancelled) return;
            started = true;
            Starts++;
            construction = Game.Sound.PlayToPlayer(SoundType.World, self.Owner, Info.StartSound, self.CenterPosition);
            // Records whether PlayToPlayer returned a sound handle, not whether anything was
            // heard.
            StartPlaybackAccepted = construction != null;
        }

        protected override void TraitDisabled(Actor self)
        {
            Stop();
            // The start sound is stopped on every disable. Completion plays only after a start,
            // only once, only if nothing cancelled it, and only while the actor is alive and in
            // the world.
            if (!started || finished || cancelled || self.IsDead || !self.IsInWorld) return;
            finished = true;
            Completions++;
            CompletionPlaybackAccepted = Game.Sound.PlayToPlayer(SoundType.World, self.Owner, Info.CompletedSound, self.CenterPosition) != null;
        }

        void Stop() { Game.Sound.StopSound(construction); construction = null; }
        /// <summary>
        /// Cancelling on removal, death, sale or transform blocks any later completion sound and
        /// stops the start sound.
        /// </summary>
        void Cancel() { cancelled = true; Stop(); }
        void INotifyRemovedFromWorld.RemovedFromWorld(Actor self) { Cancel(); }
        void INotifyKilled.Killed(Actor self, AttackInfo e) { Cancel(); }
        void INotifySold.Selling(Actor self) { Cancel(); }
        void INotifySold.Sold(Actor self) { Cancel(); }
        void INotifyTransform.BeforeTransform(Actor self) { Cancel(); }
        void INotifyTransform.OnTransform(Actor self) { }
        void INotifyTransform.AfterTransform(Actor toActor) { }
    }
}
