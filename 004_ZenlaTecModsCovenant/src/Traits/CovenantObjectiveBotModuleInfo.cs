/*
 * Defines the settings for a conditional player-level bot module that requires the squad manager.
 * It holds the check interval, search radius, fallback structure priority, siege actor types and
 * per-type priorities, and Create builds a CovenantObjectiveBotModule from them.
 */
using System.Collections.Generic;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[TraitLocation(SystemActors.Player)]
[Desc("Coarse visible-objective selection; native squads retain all tactical orders and retreat decisions.")]
public class CovenantObjectiveBotModuleInfo : ConditionalTraitInfo, Requires<SquadManagerBotModuleInfo>
{
	public readonly int Interval = 125, SearchRadius = 48, FallbackStructurePriority = 5;
	[ActorReference]
	public readonly HashSet<string> SiegeTypes = [];
	public readonly Dictionary<string, int> Priorities = new();
	public override object Create(ActorInitializer init) => new CovenantObjectiveBotModule(init.Self, this);
}
