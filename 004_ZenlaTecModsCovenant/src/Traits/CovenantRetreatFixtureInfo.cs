using ZenlaTec.Traits;
namespace ZenlaTec.Mods.Covenant.Traits { public class CovenantRetreatFixtureInfo : TraitInfo<CovenantRetreatFixture> { } }
