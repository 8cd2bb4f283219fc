/*
 * Trait info without settings whose Create gives each actor that has it a new
 * CovenantRamTargetFixture.
 */
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in native ram-led target evaluation, escorts, siege and escort-loss acceptance.")]
public class CovenantRamTargetFixtureInfo : TraitInfo
{
    public override object Create(ActorInitializer init) => new CovenantRamTargetFixture();
}
