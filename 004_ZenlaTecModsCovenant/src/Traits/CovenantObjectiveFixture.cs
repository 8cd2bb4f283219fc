/*
 * Runs a scripted playtest on the "Commander Objective Lab" map when COVENANT_PLAYTEST is
 * "commander-objective-" followed by judah, egypt or babylon. At tick 25 it spawns an army,
 * structures, a visible objective, a nearer decoy, a hidden citadel and vision carts, then builds
 * an assault squad aimed at the decoy through reflection into SquadManagerBotModule. Each later
 * tick it tracks whether the squad's target becomes the objective, damage dealt, army advance and
 * shared squad membership, and samples state. At tick 2000 it fills the remaining checks, and
 * Finish writes JSON to COVENANT_TEST_OUTPUT and exits; any exception ends the run with its text
 * as the error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    public class CovenantObjectiveFixtureInfo : TraitInfo<CovenantObjectiveFixture> { }
    public sealed class CovenantObjectiveFixture : IWorldLoaded, ITick
    {
        /// <summary>
        /// Binding flags for reaching the private instance fields and method of
        /// SquadManagerBotModule.
        /// </summary>
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        World world;
        WorldRenderer renderer;
        Player player;
        Player enemy;
        SquadManagerBotModule manager;
        Squad squad;
        Actor objective;
        Actor decoy;
        Actor hidden;
        Health objectiveHealth;
        string mode;
        string faction;
        /// <summary>
        /// The fixture's own counter, incremented only while active, not world.WorldTick.
        /// </summary>
        int tick;
        int overlaps;
        int initialHP;
        int lowestHP;
        /// <summary>
        /// Both stay 0 until their event happens, and 0 means it never happened.
        /// </summary>
        int selectedTick;
        int damagedTick;
        /// <summary>
        /// Highest number of living army units standing at column 28 or beyond during any single
        /// tick.
        /// </summary>
        int maximumAdvanced;
        bool active;
        bool finished;
        bool hiddenChosen;
        readonly List<Actor> army = new();
        readonly Dictionary<string, bool> checks = new();
        readonly List<object> samples = new();

        Actor Spawn(string type, CPos cell, Player owner)
        {
            return world.CreateActor(type, new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) });
        }

        void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
        {
            // A missing variable becomes "", which fails the prefix check below.
            mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
            if (w.Type != WorldType.Regular || w.Map.Title != "Commander Objective Lab" ||
                !mode.StartsWith("commander-objective-", StringComparison.Ordinal))
            {
                return;
            }
            // "commander-objective-egypt" splits to "egypt" at index 2; a longer suffix such as
            // "-egypt-x" still yields "egypt".
            faction = mode.Split('-')[2];
            if (faction is not ("judah" or "egypt" or "babylon")) return;
            world = w;
            renderer = wr;
            active = true;
            // Case-insensitive, so "egypt" matches a player named "Egypt"; Single throws unless
            // exactly one player matches.
            player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
            // Egypt plays against Babylon, and both judah and babylon play against Egypt.
            enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
            w.RenderPlayer = player;
            player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(suppressSelfDefense: true);
            Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(30, 23))));
            Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
        }

        void ITick.Tick(Actor self)
        {
            if (!active || finished) return;
            tick++;
            // Any exception from the scripted tick ends the run as failed, with the exception text
            // as the error.
            try { Tick(); }
            catch (Exception ex) { Finish(ex.ToString()); }
        }

        void Tick()
        {
            if (tick == 25)
            {
                // Setup runs as a frame-end task, and `squad` stays null until then, so the
                // tracking code below is skipped on earlier ticks.
                world.AddFrameEndTask(_ =>
                {
                    manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
                    // These three private timers are set to 1000000, far beyond the 2000-tick run.
                    foreach (var field in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
                        typeof(SquadManagerBotModule).GetField(field, Private).SetValue(manager, 1000000);
                    var prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
                    for (var i = 0; i < 10; i++)
                        army.Add(Spawn(prefix + "_spearman", new CPos(8 + i % 3, 20 + i / 3), player));
                    Spawn(faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel", new CPos(5, 8), player);
                    objective = Spawn("eg_monument_works", new CPos(44, 20), enemy);
                    decoy = Spawn("eg_well", new CPos(25, 42), enemy);
                    hidden = Spawn("ba_citadel", new CPos(15, 65), enemy);
                    var cart = faction == "judah" ? "ju_grain_cart" : faction == "egypt" ? "eg_servant_cart" : "ba_tribute_cart";
                    Spawn(cart, new CPos(41, 20), player);
                    Spawn(cart, new CPos(25, 38), player);
                    objectiveHealth = objective.Trait<Health>();
                    initialHP = lowestHP = objectiveHealth.HP;
                    // The squad starts aimed at the decoy with a zero offset, so any later switch
                    // to the objective must come from the bot's own target selection.
                    squad = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Assault, (decoy, WVec.Zero));
                    manager.Squads.Add(squad);
                    typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(manager, new object[] { squad, army });
                    typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
                });
            }
            if (squad == null) return;

            var target = CovenantObjectiveBotModule.CurrentTarget(world, squad);
            if (target == objective && selectedTick == 0) selectedTick = tick;
            // Latches true once the module's last selection is ever the hidden citadel.
            hiddenChosen |= player.PlayerActor.Trait<CovenantObjectiveBotModule>().LastSelectedActorId == hidden.ActorID;
            lowestHP = Math.Min(lowestHP, objectiveHealth.HP);
            // The army starts at columns 8–10, so column 28 is about twenty cells forward; the
            // final check needs six of the ten there at once.
            maximumAdvanced = Math.Max(maximumAdvanced, army.Count(a => a.IsInWorld && !a.IsDead && a.Location.X >= 28));
            if (lowestHP < initialHP && damagedTick == 0) damagedTick = tick;
            // Largest count, over all ticks, of actors listed in more than one squad at the same
            // time.
            overlaps = Math.Max(overlaps, manager.Squads.SelectMany(s => s.Units)
                .GroupBy(a => a.ActorID).Count(g => g.Count() > 1));

            if (tick == 150)
            {
                // A one-time visibility snapshot; these two checks are written only here.
                checks["objective-is-actually-visible"] = objective.CanBeViewedByPlayer(player);
                // Be precise: this lab legitimately uses fog without map exploration.
                checks["unseen-higher-value-target-stays-hidden"] = player.Shroud.FogEnabled &&
                    !player.Shroud.ExploreMapEnabled && !hidden.CanBeViewedByPlayer(player);
            }
            // Every 50 ticks records the target, lowest HP, squad size and per-unit position and
            // idle state.
            if (tick % 50 == 0)
                samples.Add(new { tick, target = target?.ActorID, hp = lowestHP, squad = squad.Units.Count,
                    live = manager.Squads.Contains(squad),
                    units = army.Where(a => a.IsInWorld && !a.IsDead).Select(a => new { a.ActorID, cell = a.Location.ToString(), a.IsIdle }).ToArray() });
            if (tick is 200 or 1000 or 1975) Game.RunAfterTick(Game.TakeScreenshot);
            if (tick != 2000) return;

            var commander = player.PlayerActor.Trait<CovenantObjectiveBotModule>();
            // The objective must be selected by tick 250.
            checks["native-squad-selects-visible-production-objective"] = selectedTick > 0 && selectedTick <= 250;
            checks["no-selection-of-unseen-higher-value-objective"] = !hiddenChosen;
            // Requires damage of at least a quarter, e.g. initialHP 2000 passes only if lowestHP
            // is at most 1500.
            checks["actual-native-objective-damage"] = damagedTick > 0 && initialHP - lowestHP >= initialHP / 4;
            checks["army-actually-advances-twenty-cells"] = maximumAdvanced >= 6;
            checks["exclusive-native-ownership"] = overlaps == 0;
            // At most 17 decisions, and between 1 and 3 objective selections.
            checks["bounded-commander-decisions"] = commander.Decisions <= 17 && commander.ObjectivesSelected is > 0 and <= 3;
            checks["normal-native-timestep"] = world.Timestep == 40;
            Finish();
        }

        void Finish(string error = null)
        {
            // Guards against a second call writing the output again.
            if (finished) return;
            finished = true;
            // Two checks come from tick 150 and seven from tick 2000, so Count == 9 means both
            // stages ran; any error fails regardless of checks.
            var passed = error == null && checks.Count == 9 && checks.Values.All(v => v);
            File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), System.Text.Json.JsonSerializer.Serialize(new
            {
                mode, faction, passed, error, tick, map = world.Map.Title, timestep = world.Timestep, checks, selectedTick, damagedTick,
                initialHP, lowestHP, maximumAdvanced, overlappingSquadMemberships = overlaps, samples,
                boundary = "Prepared ten-spear native assault initially targets a more nearby low-value well. Two excluded carts provide legitimate vision; a hidden higher-value citadel tests the new planner's vision filter, not the upstream squad's fallback fog behavior. Fixture sets only initial membership/target/recruitment timing, never movement, attacks, damage, cash or stats. Not paid recruitment, hostile-fire survival, reinforcement, save/reload or full-game strength."
            }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
            Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
            // Exits after a delay of 2000 so the result line and output file are written first.
            Game.RunAfterDelay(2000, Game.Exit);
        }
    }
}
