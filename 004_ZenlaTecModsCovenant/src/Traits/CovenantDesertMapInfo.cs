/*
 * Info type with no settings that attaches CovenantDesertMap to its actor.
 */
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Center the local player's camera on their native multiplayer home position.")]
	public class CovenantDesertMapInfo : TraitInfo<CovenantDesertMap>
	{
	}
}
