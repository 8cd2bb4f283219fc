/*
 * Drives a scripted scenario against the native squad manager and records the counts that decide
 * whether it passes. The constructor removes every mobile actor, spawns nine held-fire spearmen
 * for the player and one enemy attacker, and pushes the manager's rush and attack-force timers far
 * out through reflection. Tick must be called with each game tick, but only ticks 100, 105, 110,
 * 111, 112 and 150 do anything. Each of those stages fills fields that Passed compares to fixed
 * expected values and that Report exposes.
 */
namespace ZenlaTec.Mods.Covenant.Traits;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using global::ZenlaTec;
using global::ZenlaTec.Mods.Common.Traits;
using global::ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using global::ZenlaTec.Primitives;
using global::ZenlaTec.Traits;

internal sealed class CovenantSquadOwnershipProbe
{
    /// <summary>
    /// Reflection flags for reaching the squad manager's private instance fields and methods below.
    /// </summary>
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    readonly World world;
    readonly Player player;
    readonly Actor attacker;
    readonly SquadManagerBotModule module;
    int assaultBefore, protectionAfter, overlapAfter;
    readonly List<Actor> fresh = new();
    /// <summary>
    /// The three fresh counters start at -1, so a stage that never ran cannot match the expected
    /// values in Passed.
    /// </summary>
    int freshActiveBeforeDiscovery = -1;
    int freshWaitingAfterDiscovery = -1;
    int freshDefendersAfterDiscovery = -1;

    public CovenantSquadOwnershipProbe(World world, Player player, Player enemy)
    {
        this.world = world; this.player = player;
        // Removes mobile actors of every owner, so only the units spawned below take part in the
        // squad counts.
        foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).ToArray())
            actor.Dispose();
        // Fills a 3 by 3 block of cells from (13,33) to (15,35), giving the nine units that Passed
        // expects in assault and then in protection.
        for (int y = 0; y < 3; y++)
            for (int x = 0; x < 3; x++)
                Create(player, new CPos(13 + x, 33 + y));
        attacker = Create(enemy, new CPos(19, 34));
        player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
        // Single throws unless exactly one enabled squad manager exists on the player actor.
        module = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
            .Single(m => !m.IsTraitDisabled);
        // Hold native interval work while this state machine transitions.
        typeof(SquadManagerBotModule).GetField("rushTicks", Private).SetValue(module, 1000000);
        typeof(SquadManagerBotModule).GetField("minAttackForceDelayTicks", Private).SetValue(module, 1000000);
    }

    Actor Create(Player owner, CPos cell)
    {
        // HoldFire keeps the spawned spearmen from engaging, so the enemy unit serves only as the
        // attack source in NotifyDefense.
        var auto = world.Map.Rules.Actors["ju_spearman"].TraitInfo<AutoTargetInfo>();
        return world.CreateActor("ju_spearman", new TypeDictionary
        {
            new OwnerInit(owner), new LocationInit(cell),
            new StanceInit(auto, UnitStance.HoldFire)
        });
    }

    public void Tick(int tick)
    {
        var bot = player.PlayerActor.Trait<ModularBot>();
        if (tick == 100)
        {
            // Forms an assault squad at once, and the defense response should then move the same
            // nine units into protection. overlapAfter counts actor IDs that appear in more than
            // one squad and is expected to be 0.
            typeof(SquadManagerBotModule).GetMethod("CreateAttackForce", Private).Invoke(module, new object[] { bot });
            assaultBefore = module.Squads.Where(s => s.Type == SquadType.Assault).Sum(s => s.Units.Count);
            NotifyDefense(bot);
            protectionAfter = module.Squads.Where(s => s.Type == SquadType.Protection).Sum(s => s.Units.Count);
            overlapAfter = module.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID)
                .Count(g => g.Count() > 1);
        }

        // Freeze grouping for this explicit liveness fixture. This isolates
        // the defense/discovery ownership invariant from the autonomous timer.
        if (tick == 105)
        {
            typeof(SquadManagerBotModule).GetField("assignRolesTicks", Private).SetValue(module, 1000000);
        }

        // Consume the nine-unit transfer before its separate management period.
        // Remove only that native cohort. This fixture proves ownership/no overlap.
        if (tick == 110)
        {
            foreach (var actor in world.Actors.Where(a => a.Owner == player && a.Info.HasTraitInfo<MobileInfo>()).ToArray())
                actor.Dispose();
        }

        // Add a second uncommitted cohort before native discovery. The old
        // defense group must stop taking unrelated vacancies during this brief
        // transition; those units must remain owned by native squad management.
        if (tick == 111)
        {
            // Six new units are placed in a 3 by 2 block on the same cells and kept in fresh, so
            // the later counts look only at them.
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 3; x++)
                    fresh.Add(Create(player, new CPos(13 + x, 33 + y)));
        }
        if (tick == 112)
        {
            NotifyDefense(bot);
            // Counts how many fresh units the defense response has already put into the manager's
            // private activeUnits set, before any discovery scan; 6 is expected.
            var active = (HashSet<Actor>)typeof(SquadManagerBotModule).GetField("activeUnits", Private).GetValue(module);
            freshActiveBeforeDiscovery = fresh.Count(active.Contains);
        }

        if (tick == 150)
        {
            // Runs discovery by hand. None of the fresh units should appear in the list of units
            // waiting at the base, and all six should be in protection squads.
            typeof(SquadManagerBotModule).GetMethod("FindNewUnits", Private).Invoke(module, new object[] { bot });
            var waiting = (List<Actor>)typeof(SquadManagerBotModule).GetField("unitsHangingAroundTheBase", Private).GetValue(module);
            freshWaitingAfterDiscovery = waiting.Count(fresh.Contains);
            freshDefendersAfterDiscovery = module.Squads.Where(s => s.Type == SquadType.Protection).SelectMany(s => s.Units).Count(fresh.Contains);
        }
    }

    /// <summary>
    /// First throws if the player owns no ju_granary. The granary is reported as the victim of a
    /// 1-damage hit from the enemy attacker.
    /// </summary>
    void NotifyDefense(ModularBot bot)
    {
        // Real defense owns every unit currently training near the garrison.
        var granary = world.Actors.First(a => a.Owner == player && a.Info.Name == "ju_granary");
        ((IBotRespondToAttack)module).RespondToAttack(bot, granary, new AttackInfo { Attacker = attacker, Damage = new Damage(1) });
    }

    /// <summary>
    /// True only when every recorded count equals its expected value; a stage that did not run
    /// leaves -1 and fails.
    /// </summary>
    public bool Passed =>
        assaultBefore == 9 && protectionAfter == 9 && overlapAfter == 0 &&
        freshActiveBeforeDiscovery == 6 && freshWaitingAfterDiscovery == 0 && freshDefendersAfterDiscovery == 6;
    public object Report => new { assaultBefore, protectionAfter, overlapAfter, freshActiveBeforeDiscovery, freshWaitingAfterDiscovery, freshDefendersAfterDiscovery, note =
        "Nine real units transfer from native assault to defense. Six replacements are then recruited into native defense before their first native discovery scan; discovery must not also enqueue them for assault. Automatic group/discovery timers held only for this controlled native transition. No scripted damage or custom pathfinding." };
}
