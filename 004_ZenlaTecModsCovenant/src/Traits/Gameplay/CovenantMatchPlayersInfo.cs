/*
 * Registers CovenantMatchPlayers as a world-actor trait; the info adds no fields.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[TraitLocation(SystemActors.World)]
	[Desc("Creates the players of the hidden fixed match-test maps, optionally with the west slot as a native bot.")]
	public class CovenantMatchPlayersInfo : TraitInfo<CovenantMatchPlayers> { }
}
