/*
 * Trait info whose Create builds a CovenantRecruitmentFixture with no arguments; the Desc text
 * describes its scenarios.
 */
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in native faction production at opening, middle and late technology, including controlled losses.")]
public class CovenantRecruitmentFixtureInfo : TraitInfo
{
	public override object Create(ActorInitializer init) { return new CovenantRecruitmentFixture(); }
}
