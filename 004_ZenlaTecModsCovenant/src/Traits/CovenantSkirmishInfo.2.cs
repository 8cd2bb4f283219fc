/*
 * Builds the CovenantSkirmish trait for an actor from this info.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    [Desc("Judah skirmish camera and opt-in native match observations.")]
    public class CovenantSkirmishInfo : TraitInfo
    {
        public override object Create(ActorInitializer init)
        {
            // Each call returns a new instance, and the initializer goes unused.
            return new CovenantSkirmish();
        }
    }
}
