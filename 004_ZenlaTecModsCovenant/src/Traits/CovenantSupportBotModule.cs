/*
 * Bot module that sends support units not held by any native squad to guard members of the
 * player's assault, protection or rush squads, or to guard a home building when no such squad has
 * an eligible member. Every Interval bot ticks it rebuilds the squad groups and drops assignments
 * for supports that are no longer eligible. It then keeps each anchor that is still valid and
 * otherwise picks a new target, issuing Guard or Stop orders through the bot. The
 * support-to-anchor ID map, the tick countdown and the order count are written to saved games and
 * restored from them.
 */
namespace ZenlaTec.Mods.Covenant.Traits;

using System;
using System.Collections.Generic;
using System.Linq;
using global::ZenlaTec;
using global::ZenlaTec.Mods.Common.Traits;
using global::ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using global::ZenlaTec.Traits;

/// <summary>Assigns excluded field specialists to native ground squads using native Guard orders.</summary>
[TraitLocation(SystemActors.Player)]
[Desc("Assigns excluded field specialists to native ground squads using native Guard orders.")]
public class CovenantSupportBotModuleInfo : ConditionalTraitInfo, Requires<SquadManagerBotModuleInfo>
{
    /// <summary>
    /// Actor names treated as support specialists; these units are sent to guard and are left out
    /// of the guard targets.
    /// </summary>
    [ActorReference] [FieldLoader.Require] public readonly HashSet<string> SupportTypes = new();
    /// <summary>
    /// Actor names used as fallback anchors when no forward squad has an eligible member.
    /// </summary>
    [ActorReference] [FieldLoader.Require] public readonly HashSet<string> HomeTypes = new();
    /// <summary>
    /// Bot ticks between decisions; values below 1 are treated as 1.
    /// </summary>
    public readonly int Interval = 25;
    public override object Create(ActorInitializer init) { return new CovenantSupportBotModule(init.Self, this); }
}

public sealed class CovenantSupportBotModule : ConditionalTrait<CovenantSupportBotModuleInfo>, IBotTick, IGameSaveTraitData
{
    readonly World world;
    readonly Player player;
    /// <summary>
    /// Maps a support's ActorID to the ActorID it was last ordered to guard.
    /// </summary>
    readonly Dictionary<uint, uint> assignments = new();
    /// <summary>
    /// Countdown to the next decision. It starts at 0, so the first BotTick decrements it to -1 and
    /// runs a decision at once.
    /// </summary>
    int ticks;
    public IReadOnlyDictionary<uint, uint> Assignments => assignments;
    public int DecisionTicksRemaining => ticks;
    public int OrdersIssued { get; private set; }
    public CovenantSupportBotModule(Actor self, CovenantSupportBotModuleInfo info) : base(info) { world = self.World; player = self.Owner; }
    static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;

    void IBotTick.BotTick(IBot bot)
    {
        if (--ticks > 0) return;
        ticks = Math.Max(1, Info.Interval);
        var squads = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>()
            .Where(m => !m.IsTraitDisabled).SelectMany(m => m.Squads).ToArray();
        // Native defense already owns its garrison. Protect that zero-delta
        // ownership rule and never ask a support specialist to go stand there.
        var assignedByNative = Exts.ToHashSet(squads.SelectMany(s => s.Units));
        // One array per assault, protection or rush squad, holding its alive, player-owned,
        // guardable non-support units in ActorID order; squads left empty are dropped.
        Actor[][] groups = squads.Where(s => s.Type is SquadType.Assault or SquadType.Protection or SquadType.Rush)
            .Select(s => s.Units.Where(a => Alive(a) && a.Owner == player &&
                a.Info.HasTraitInfo<GuardableInfo>() && !Info.SupportTypes.Contains(a.Info.Name)).OrderBy(a => a.ActorID).ToArray())
            .Where(s => s.Length > 0).ToArray();
        var forwardMembers = Exts.ToHashSet(groups.SelectMany(s => s));
        var supports = world.Actors.Where(a => Alive(a) && a.Owner == player &&
            Info.SupportTypes.Contains(a.Info.Name) && a.Info.HasTraitInfo<GuardInfo>() &&
            !assignedByNative.Contains(a)).OrderBy(a => a.ActorID).ToArray();
        // Forgets assignments whose support died, changed owner or was taken into a native squad.
        foreach (uint id in assignments.Keys.Where(id => !supports.Any(a => a.ActorID == id)).ToArray()) assignments.Remove(id);
        var home = world.Actors.Where(a => Alive(a) && a.Owner == player &&
            Info.HomeTypes.Contains(a.Info.Name) && a.Info.HasTraitInfo<GuardableInfo>()).ToArray();
        foreach (var support in supports)
        {
            // When there is no entry, anchorId is left at 0.
            assignments.TryGetValue(support.ActorID, out var anchorId);
            var anchor = world.GetActorById(anchorId);
            // An anchor is kept while it stays in a forward group, or while it is a home building
            // and no forward group exists. The Guard order is reissued only once the support has
            // gone idle.
            if (Alive(anchor) && anchor.Owner == player &&
                (forwardMembers.Contains(anchor) || (forwardMembers.Count == 0 && home.Contains(anchor))))
            {
                if (support.IsIdle) Guard(bot, support, anchor);
                continue;
            }

            Actor target = null;
            if (groups.Length > 0)
            {
                // Picks the group with the fewest current assignments, then the one with the
                // nearest centroid, then the lowest first ActorID. Guard updates assignments
                // inside this loop, so supports spread out: if groups A and B both have no
                // assignments, the first support goes to the nearer group and the next support
                // then prefers the other one.
                var pool = groups.OrderBy(s => assignments.Values.Count(id => s.Any(a => a.ActorID == id))).ThenBy(s =>
                {
                    var c = s.Select(a => a.CenterPosition).Average();
                    return (long)(c - support.CenterPosition).LengthSquared;
                }).ThenBy(s => s[0].ActorID).First();
                // Gun units are free/fast and own the threat. Support buildings remain rear anchors.
                var combat = pool.Where(a => (a.Info.TraitInfoOrDefault<BuildableInfo>()?.Queue.Contains("Infantry") ?? false)).ToArray();
                var center = pool.Select(a => a.CenterPosition).Average();
                // Targets the unit nearest the group's centroid, preferring units whose build
                // queue includes Infantry when the group has any; ActorID breaks ties.
                target = (combat.Length > 0 ? combat : pool).OrderBy(a => (long)(a.CenterPosition - center).LengthSquared)
                    .ThenBy(a => a.ActorID).First();
            }
            else
            {
                // With no forward groups, the home building nearest the support is chosen; the
                // target is null if the player has none.
                target = home.OrderBy(a => (long)(a.CenterPosition - support.CenterPosition).LengthSquared)
                    .ThenBy(a => a.ActorID).FirstOrDefault();
            }
            if (target != null)
                Guard(bot, support, target);
            else if (assignments.Remove(support.ActorID))
            {
                // Stop is sent only when an earlier assignment was removed, so a support with no
                // target and no previous assignment gets no order.
                bot.QueueOrder(new Order("Stop", support, false));
                OrdersIssued++;
            }
        }
    }

    void Guard(IBot bot, Actor support, Actor target)
    {
        // Records the anchor after queuing the order, so later ticks keep it and later supports
        // count it when balancing groups.
        bot.QueueOrder(new Order("Guard", support, Target.FromActor(target), false));
        assignments[support.ActorID] = target.ActorID;
        OrdersIssued++;
    }

    List<MiniYamlNode> IGameSaveTraitData.IssueTraitData(Actor self)
    {
        // A disabled module writes no save data.
        if (IsTraitDisabled) return null;
        // Assignments are written sorted by support ID.
        return new List<MiniYamlNode> { new("Ticks", FieldSaver.FormatValue(ticks)), new("OrdersIssued", FieldSaver.FormatValue(OrdersIssued)),
            new("Assignments", new MiniYaml("", assignments.OrderBy(kv => kv.Key).Select(kv => new MiniYamlNode(FieldSaver.FormatValue(kv.Key), FieldSaver.FormatValue(kv.Value))).ToList())) };
    }
    void IGameSaveTraitData.ResolveTraitData(Actor self, MiniYaml data)
    {
        // Saved state is ignored during replays.
        if (world.IsReplay) return;
        var t = data.NodeWithKeyOrDefault("Ticks"); if (t != null) ticks = FieldLoader.GetValue<int>("Ticks", t.Value.Value);
        var o = data.NodeWithKeyOrDefault("OrdersIssued"); if (o != null) OrdersIssued = FieldLoader.GetValue<int>("OrdersIssued", o.Value.Value);
        // The map is cleared before loading so no earlier assignment survives; missing Ticks or
        // OrdersIssued nodes leave those values unchanged.
        assignments.Clear(); var n = data.NodeWithKeyOrDefault("Assignments");
        if (n != null) foreach (var node in n.Value.Nodes) assignments[FieldLoader.GetValue<uint>("Support", node.Key)] = FieldLoader.GetValue<uint>("Anchor", node.Value.Value);
    }
}

/// <summary>Exact native-bot validation fixture.</summary>
public class CovenantSupportFixtureInfo : TraitInfo<CovenantSupportFixture> { }
