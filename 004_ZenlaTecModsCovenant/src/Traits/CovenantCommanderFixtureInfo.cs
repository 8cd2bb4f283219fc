/*
 * Declares a trait info for opt-in commander reproduction fixtures; it creates a
 * CovenantCommanderFixture instance for each actor that carries it.
 */
using ZenlaTec;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    [Desc("Opt-in native commander correctness reproductions, never active in ordinary play.")]
    public class CovenantCommanderFixtureInfo : TraitInfo
    {
        public override object Create(ActorInitializer init) { return new CovenantCommanderFixture(); }
    }
}
