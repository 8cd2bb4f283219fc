/*
 * Declares an opt-in trait info whose Create returns a new CovenantEgyptFixture for each actor,
 * taking nothing from the initializer.
 */
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Graphics;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
    [Desc("Opt-in Egyptian opening economy, production, movement and combat acceptance fixture.")]
    public class CovenantEgyptFixtureInfo : TraitInfo
    {
        public override object Create(ActorInitializer init) { return new CovenantEgyptFixture(); }
    }

}
