/*
 * Trait info that creates a CovenantEconomyCalibration for its actor.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	public class CovenantEconomyCalibrationInfo : ZenlaTec.Traits.TraitInfo<CovenantEconomyCalibration> { }
}
