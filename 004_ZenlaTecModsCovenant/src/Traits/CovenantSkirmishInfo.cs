/*
 * Trait info that creates a CovenantSkirmish behaviour for its actor.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Judah skirmish camera and opt-in native match observations.")]
	public class CovenantSkirmishInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantSkirmish(); }
	}
}
