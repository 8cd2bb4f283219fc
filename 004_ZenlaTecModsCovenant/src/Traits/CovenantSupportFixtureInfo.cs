/*
 * Trait info for CovenantSupportFixture that declares no settings.
 */
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public class CovenantSupportFixtureInfo : TraitInfo<CovenantSupportFixture> { }
}
