using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// Direct-connect and multiplayer slots keep their original OwnerInit, so
	// native setup and tutorial scripts can distinguish a Judah start from
	// generic Egypt or Babylon slot 0. Skirmish map-actor creation is the only
	// trait participant allowed to retain an editor icon while preventing the
	// actor before slot-positional name/faction/color assignment.
	public sealed class CovenantStartSlotInit : ValueActorInit<string>, ISingleInstanceInit
	{
		public CovenantStartSlotInit(string value)
			: base(value)
		{
		}
	}

	[Desc("Resolves skirmish map starting templates before native map-actor creation.")]
	public class CovenantFactionStartsInfo : TraitInfo<CovenantFactionStarts>
	{
	}

	public sealed class CovenantFactionStarts : IPreventMapSpawn
	{
		static readonly Dictionary<string, string> EgyptStarts = new Dictionary<string, string>
		{
			{ "ju_royal_camp", "eg_palace" },
			{ "ju_granary", "eg_granary" },
			{ "ju_spearman", "eg_spearman" },
			{ "ju_slinger", "eg_archer" },
			{ "ju_grain_cart", "eg_servant_cart" }
		};

		static readonly Dictionary<string, string> BabylonStarts = new Dictionary<string, string>
		{
			{ "ju_royal_camp", "ba_citadel" },
			{ "ju_granary", "ba_storehouse" },
			{ "ju_spearman", "ba_spearman" },
			{ "ju_slinger", "ba_bowman" },
			{ "ju_grain_cart", "ba_tribute_cart" }
		};

		MapPlayers mapPlayers;

		bool IPreventMapSpawn.PreventMapSpawn(World world, ActorReference actor)
		{
			// Only actors tagged with a start slot are reassigned; all others keep their owner and
			// only get the faction type swap below.
			var slot = actor.GetOrDefault<CovenantStartSlotInit>()?.Value;
			if (slot != null)
			{
				// Built once from the map's player definitions, then reused for every later actor.
				if (mapPlayers == null)
					mapPlayers = new MapPlayers(world.Map.PlayerDefinitions);

				var home = mapPlayers.Players[slot].HomeLocation;
				var owner = world.Players.SingleOrDefault(p => p.Playable && p.HomeLocation == home);
				// A slot whose home location no playable player holds is not spawned at all.
				if (owner == null)
					return true;

				// Ownership follows the home location rather than the slot name.
				actor.Remove(actor.Get<OwnerInit>());
				actor.Add(new OwnerInit(owner));
			}

			// Single throws unless exactly one player has the owner's internal name.
			var player = world.Players.Single(p => p.InternalName == actor.Get<OwnerInit>().InternalName);
			// Types absent from a table, and every type for other factions, stay unchanged.
			if (player.Faction.InternalName == "egypt" && EgyptStarts.TryGetValue(actor.Type, out var egyptType))
				actor.Type = egyptType;
			else if (player.Faction.InternalName == "babylon" && BabylonStarts.TryGetValue(actor.Type, out var babylonType))
				actor.Type = babylonType;

			return false;
		}
	}
}
