/*
 * Rewrites map-authored Judah starting actors into Egypt or Babylon equivalents before the engine
 * creates them, and suppresses actors tied to a start slot that no playable player holds. The
 * engine consults PreventMapSpawn for each map actor, and the optional slot init names the player
 * that actor belongs to.
 */
#nullable enable

namespace ZenlaTec.Mods.Covenant.Traits
{
	using System.Collections.Generic;
	using System.Linq;
	using ZenlaTec.Mods.Common.Traits;
	using ZenlaTec.Traits;

	public sealed class CovenantStartSlotInit : ValueActorInit<string>, ISingleInstanceInit
	{
		public CovenantStartSlotInit(string value) : base(value)
		{
		}
	}

	[Desc("Resolves skirmish map starting templates before native map-actor creation.")]
	public class CovenantFactionStartsInfo : TraitInfo<CovenantFactionStarts>
	{
	}

	public sealed class CovenantFactionStarts : IPreventMapSpawn
	{
		static readonly Dictionary<string, string> EgyptStarts = new()
		{
			["ju_royal_camp"] = "eg_palace",
			["ju_granary"] = "eg_granary",
			["ju_spearman"] = "eg_spearman",
			["ju_slinger"] = "eg_archer",
			["ju_grain_cart"] = "eg_servant_cart",
		};

		static readonly Dictionary<string, string> BabylonStarts = new()
		{
			["ju_royal_camp"] = "ba_citadel",
			["ju_granary"] = "ba_storehouse",
			["ju_spearman"] = "ba_spearman",
			["ju_slinger"] = "ba_bowman",
			["ju_grain_cart"] = "ba_tribute_cart",
		};

		bool IPreventMapSpawn.PreventMapSpawn(World world, ActorReference actor)
		{
			// Returning true suppresses the actor; an actor without a slot init always passes this
			// test.
			var slot = actor.GetOrDefault<CovenantStartSlotInit>()?.Value;
			if (slot != null && !world.Players.Any(p => p.InternalName == slot && p.Playable))
				return true;
			var owner = world.Players.Single(p => p.InternalName == actor.Get<OwnerInit>().InternalName);
			// Only the owner's faction decides the swap. Unmapped types and other factions keep
			// their authored type, and returning false lets native creation use the possibly
			// rewritten type.
			if (owner.Faction.InternalName == "egypt" && EgyptStarts.TryGetValue(actor.Type, out var egypt))
				actor.Type = egypt;
			else if (owner.Faction.InternalName == "babylon" && BabylonStarts.TryGetValue(actor.Type, out var babylon))
				actor.Type = babylon;
			return false;
		}
	}
}
