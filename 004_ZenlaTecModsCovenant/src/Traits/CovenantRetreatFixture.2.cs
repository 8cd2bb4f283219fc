/*
 * Runs a scripted retreat playtest, but only on the "Commander Correctness Lab" map when the
 * COVENANT_PLAYTEST mode names a commander-retreat faction. It spawns six wounded spearmen against
 * eighteen HoldFire enemies, then watches the bot's squad manager without steering it. The test
 * moves through stages, each stamped with the tick it happened on: a squad holding the originals
 * enters the flee state, all six reach home, three reinforcements spawn, one offensive squad
 * gathers all nine, and the enemies are cut to three. After that it tracks enemy HP loss and how
 * far the army advances. At tick 3000 it writes named boolean checks, events and samples as JSON,
 * then exits.
 */
namespace ZenlaTec.Mods.Covenant.Traits;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

public sealed class CovenantRetreatFixture : IWorldLoaded, ITick
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
    /// <summary>
    /// Null, removed and dead actors all count as not alive, so every survival and count check can
    /// safely be given disposed enemies or missing actors.
    /// </summary>
    static bool Alive(Actor a) => a is not null && a.IsInWorld && !a.IsDead;

    World world;
    WorldRenderer renderer;
    Player player, enemy;
    SquadManagerBotModule manager;
    Actor home, enemyCamp;
    string mode, faction, prefix;
    /// <summary>
    /// active is set only when WorldLoaded accepts the mode. adding and reducing latch, so the
    /// reinforcement and reduction frame tasks are each queued once.
    /// </summary>
    bool active, finished, choke, adding, reducing;
    /// <summary>
    /// Stage stamps stay zero until their stage happens. Tick() runs only after tick++, so any real
    /// stamp is at least 1, and the final ordering checks can treat zero as "never".
    /// </summary>
    int tick, fledAt, homeAt, reinforcedAt, combinedAt, reducedAt, damageAt;
    int initialEnemyHP, lowestEnemyHP, maximumAdvanced, maximumCrossed, maximumOverlap;
    readonly List<Actor> originals = [], reinforcements = [], enemies = [], retained = [];
    /// <summary>
    /// Filled by Spawn, so the HP of the retained enemies can be summed each tick without looking
    /// the trait up again.
    /// </summary>
    readonly Dictionary<Actor, Health> health = [];
    /// <summary>
    /// The X of each army member's centre at reduction time, used as the baseline for the advance
    /// measurement.
    /// </summary>
    readonly Dictionary<Actor, int> starts = [];
    readonly Dictionary<string, bool> checks = [];
    readonly List<object> samples = [], events = [];

    Actor Spawn(string type, CPos cell, Player owner, bool holdFire = false, int percentHealth = 100)
    {
        var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell), new HealthInit(percentHealth) };
        if (holdFire)
            init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
        var actor = world.CreateActor(type, init);
        if (actor.TraitOrDefault<Health>() is { } item)
            health[actor] = item;
        return actor;
    }

    void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
    {
        mode = System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
        // Returning here leaves active false, so Tick does nothing for other maps, world types or
        // modes.
        if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" || !mode.StartsWith("commander-retreat-", System.StringComparison.Ordinal))
            return;
        // For "commander-retreat-judah-choke", Split('-') gives "judah" at index 2.
        faction = mode.Split('-')[2];
        if (faction is not ("judah" or "egypt" or "babylon"))
            return;
        world = w; renderer = wr; active = true;
        choke = mode.EndsWith("-choke", System.StringComparison.Ordinal);
        prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
        player = w.Players.Single(p => p.InternalName.Equals(faction, System.StringComparison.OrdinalIgnoreCase));
        // Babylon is the opponent for Egypt, and Egypt is the opponent for the other two factions.
        enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
        player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
        // Centres the view after the tick on cell (25, 20), next to where the original spearmen
        // spawn.
        Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new(25, 20))));
        System.Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
    }

    /// <summary>
    /// Runs spawns and disposals at frame end instead of mid-tick. An exception there ends the run
    /// through Finish with the error text.
    /// </summary>
    void Frame(System.Action action) => world.AddFrameEndTask(_ =>
    {
        try { action(); }
        catch (System.Exception e) { Finish(e.ToString()); }
    });
    /// <summary>
    /// Reads the squad's private FuzzyStateMachine and its currentState field by reflection, only
    /// observing them. It returns the state's type name, or null when there is no state.
    /// </summary>
    static string State(Squad squad)
    {
        var machine = typeof(Squad).GetField("FuzzyStateMachine", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(squad);
        return machine.GetType().GetField("currentState", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(machine)?.GetType().Name;
    }
    /// <summary>
    /// Invokes CanAttack on the static Default instance of AttackOrFleeFuzzy, to record that fuzzy
    /// verdict for a given pair of forces.
    /// </summary>
    static bool CanAttack(IReadOnlyCollection<Actor> own, IReadOnlyCollection<Actor> foes)
    {
        var type = typeof(Squad).Assembly.GetType("ZenlaTec.Mods.Common.Traits.BotModules.Squads.AttackOrFleeFuzzy", true);
        var value = type.GetField("Default", BindingFlags.Public | BindingFlags.Static).GetValue(null);
        return (bool)type.GetMethod("CanAttack", BindingFlags.Instance | BindingFlags.Public).Invoke(value, [own, foes]);
    }

    void ITick.Tick(Actor self)
    {
        if (!active || finished)
            return;
        tick++;
        // Any exception in the test logic finishes the run as failed instead of propagating into
        // the engine tick.
        try { Tick(); }
        catch (System.Exception error) { Finish(error.ToString()); }
    }

    void Tick()
    {
        // Setup runs once. i % 3 picks the column and i / 3 the row, so the six originals fill
        // cells 24–26 × 19–20 and the eighteen enemies fill 40–42 × 17–22.
        if (tick == 25)
            Frame(() =>
            {
                manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
                home = Spawn(faction == "judah" ? "ju_royal_camp" : faction == "egypt" ? "eg_palace" : "ba_citadel", new(7, 18), player);
                for (var i = 0; i < 6; i++)
                    originals.Add(Spawn(prefix + "_spearman", new(24 + i % 3, 19 + i / 3), player, percentHealth: 25));
                enemyCamp = Spawn("ju_royal_camp", new(47, 18), enemy);
                for (var i = 0; i < 18; i++)
                    enemies.Add(Spawn("ju_spearman", new(40 + i % 3, 17 + i / 3), enemy, holdFire: true));
                // The setup expects the fuzzy evaluation to reject attacking with
                // 25-percent-health originals against eighteen enemies.
                checks["native-fuzzy-wounded-force-outmatched"] = !CanAttack(originals, enemies);
                if (choke)
                {
                    var neutral = world.Players.Single(p => p.InternalName == "Neutral");
                    // A neutral wall at x = 31 spans y 1..70 except rows 19 and 20, which leaves a
                    // two-cell gap.
                    for (var y = 1; y <= 70; y++)
                        if (y is not (19 or 20))
                            Spawn("ju_wall", new(31, y), neutral);
                }
            });
        // manager stays null until the setup frame task has run, so no stage is observed before
        // then.
        if (manager is null)
            return;
        var live = manager.Squads.Where(s => s.IsValid).ToArray();
        // Counts actor IDs that appear in more than one live squad and keeps the highest count
        // seen.
        maximumOverlap = System.Math.Max(maximumOverlap, live.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
        if (fledAt == 0 && live.Any(s => s.Units.Any(originals.Contains) && State(s) == "GroundUnitsFleeState"))
        {
            fledAt = tick; events.Add(new { tick, name = "native-flee" });
        }
        // Requires every original to be alive and within 6 cells of home. A single death blocks
        // this stage and every stage after it.
        if (fledAt > 0 && !adding && originals.All(a => Alive(a) && world.Map.DistanceBetween(a.Location, home.Location) <= 6))
        {
            adding = true; homeAt = tick; events.Add(new { tick, name = "survivors-at-home" });
            Frame(() =>
            {
                for (var i = 0; i < 2; i++)
                    reinforcements.Add(Spawn(prefix + "_spearman", new(12, 19 + i * 2), player));
                var engine = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_ram";
                reinforcements.Add(Spawn(engine, new(12, 23), player));
                reinforcedAt = tick; events.Add(new { tick, name = "controlled-reinforcements" });
            });
        }
        var army = originals.Concat(reinforcements).ToArray();
        // One rush or assault squad must contain all nine fighters at once; the nine spread across
        // several squads does not count.
        if (reinforcedAt > 0 && !reducing && live.Any(s => s.Type is SquadType.Rush or SquadType.Assault && army.All(s.Units.Contains)))
        {
            reducing = true; combinedAt = tick; events.Add(new { tick, name = "native-combined-nine" });
            Frame(() =>
            {
                // The first three living enemies are kept and every other living enemy is
                // disposed.
                retained.AddRange(enemies.Where(Alive).Take(3));
                foreach (var actor in enemies.Where(a => Alive(a) && !retained.Contains(a)))
                    actor.Dispose();
                reducedAt = tick; initialEnemyHP = lowestEnemyHP = retained.Sum(a => health[a].HP);
                foreach (var actor in army) starts[actor] = actor.CenterPosition.X;
                // The reinforced nine should now be judged able to attack the three remaining
                // enemies.
                checks["native-fuzzy-reinforced-force-can-attack"] = retained.Count == 3 && CanAttack(army, retained);
                events.Add(new { tick, name = "controlled-threat-reduction", actors = retained.Select(a => a.ActorID).ToArray() });
            });
        }
        if (reducedAt > 0)
        {
            // Only the minimum of the retained enemies' summed HP is kept, so healing after a hit
            // never hides the earlier damage.
            lowestEnemyHP = System.Math.Min(lowestEnemyHP, retained.Sum(a => health[a].HP));
            if (lowestEnemyHP < initialEnemyHP && damageAt == 0)
            {
                damageAt = tick; events.Add(new { tick, name = "native-counterattack-damage" });
            }
            var offensive = live.Where(s => s.Type is SquadType.Rush or SquadType.Assault).SelectMany(s => s.Units).ToHashSet();
            // Counts living army members that belong to an offensive squad and are at least 12 *
            // 1024 units east of their reduction-time X.
            maximumAdvanced = System.Math.Max(maximumAdvanced, army.Count(a => Alive(a) && offensive.Contains(a) && a.CenterPosition.X - starts[a] >= 12 * 1024));
            // Cells beyond x = 31 lie east of the wall column, so this counts fighters that got
            // past it.
            maximumCrossed = System.Math.Max(maximumCrossed, army.Count(a => Alive(a) && offensive.Contains(a) && a.Location.X > 31));
        }
        // Every 25 ticks a snapshot is recorded of the squads with their states, the living army
        // and the lowest enemy HP.
        if (tick % 25 == 0)
            samples.Add(new
            {
                tick,
                squads = live.Select(s => new { type = s.Type.ToString(), state = State(s), units = s.Units.Select(a => a.ActorID).ToArray() }).ToArray(),
                army = army.Where(Alive).Select(a => new { id = a.ActorID, actor = a.Info.Name, cell = a.Location.ToString(), idle = a.IsIdle }).ToArray(),
                lowestEnemyHP
            });
        if (tick is 300 or 1500 or 2975)
            Game.RunAfterTick(Game.TakeScreenshot);
        if (tick == 3000)
        {
            checks["native-flee-state-observed"] = fledAt > 0;
            // Because fledAt is set before homeAt can be, a zero here makes the check false.
            checks["six-survivors-return-within-six-cells-of-home"] = homeAt > fledAt;
            checks["three-controlled-reinforcements-only-after-return"] = reinforcedAt >= homeAt && homeAt > 0 && reinforcements.Count == 3;
            checks["native-recruits-survivors-and-reinforcements-together"] = combinedAt > reinforcedAt;
            checks["threat-reduced-only-after-native-recruitment"] = reducedAt >= combinedAt && combinedAt > 0;
            checks["all-nine-fighters-survive"] = army.Length == 9 && army.All(Alive);
            checks["eight-fighters-counterattack-twelve-cells-in-native-squads"] = maximumAdvanced >= 8;
            // With initial HP 300, 300 / 4 = 75, so the lowest HP must drop to 225 or less. Damage
            // must also be first seen after the reduction.
            checks["actual-native-counterattack-damage"] = damageAt > reducedAt && initialEnemyHP > 0 && initialEnemyHP - lowestEnemyHP >= initialEnemyHP / 4;
            checks["exclusive-native-squad-ownership"] = maximumOverlap == 0;
            checks["normal-native-timestep"] = world.Timestep == 40;
            if (choke) checks["eight-fighters-cross-two-cell-choke"] = maximumCrossed >= 8;
            Finish();
        }
    }

    void Finish(string error = null)
    {
        if (finished)
            return;
        finished = true;
        // There are twelve checks, one more with choke. Any check left unwritten, for example when
        // a stage never ran, makes the count fall short and fails the run.
        var passed = error is null && checks.Count == 12 + (choke ? 1 : 0) && checks.Values.All(v => v);
        try
        {
            // The output path comes from COVENANT_TEST_OUTPUT. A failed write flips the result to
            // failed.
            System.IO.File.WriteAllText(System.Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(new
            {
                mode, faction, choke, passed, error, tick, map = world.Map.Title, timestep = world.Timestep, checks,
                fledAt, homeAt, reinforcedAt, combinedAt, reducedAt, damageAt, initialEnemyHP, lowestEnemyHP, maximumAdvanced, maximumCrossed, maximumOverlap,
                events, samples,
                timeline = "Controlled native six-fighter withdrawal at 25 percent initial health against eighteen HoldFire spearmen. Three full-health mixed-speed reinforcements are spawned only after physical home return; threats reduce to three only after native recruitment combines all nine. Native timers, recruitment, state changes, movement, pathfinding, weapons and damage are not overridden; no post-spawn healing. Read-only FSM reflection and native fuzzy evaluation observe decisions. Optional neutral two-cell choke. Not paid recruitment, hostile-fire retreat survival, general army merging, save/reload or full-game strength."
            }, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (System.Exception e) { passed = false; System.Console.WriteLine(e.ToString()); }
        System.Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
        // Exits 2000 after printing the result.
        Game.RunAfterDelay(2000, Game.Exit);
    }
}
