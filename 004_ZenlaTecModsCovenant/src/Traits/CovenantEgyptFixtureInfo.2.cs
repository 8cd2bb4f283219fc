/*
 * Declares an opt-in fixture trait whose Create method builds a fresh CovenantEgyptFixture for
 * each actor that carries it.
 */
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in Egyptian opening economy, production, movement and combat acceptance fixture.")]
public class CovenantEgyptFixtureInfo : TraitInfo
{
    public override object Create(ActorInitializer init) { return new CovenantEgyptFixture(); }
}
