using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// The world-actor infos that create the faction combat and learning lab fixtures; each
	// fixture reads its own mode from the environment.
	public class CovenantFactionCombatFixtureInfo : TraitInfo<CovenantFactionCombatFixture> { }

	public class CovenantLearningFixtureInfo : TraitInfo<CovenantLearningFixture> { }
}
