/*
 * Lists the Egyptian faction's actor names: producible units, buildings, and the subset of units
 * treated as combat units. The fixture's palette check takes Units plus Buildings as the allowed
 * production set.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	internal static class CovenantEgyptRoster
	{
		public static readonly string[] Units =
		{
			"eg_servant_cart", "eg_spearman", "eg_archer", "eg_axeman", "eg_desert_skirmisher",
			"eg_light_chariot", "eg_war_chariot", "eg_engineer", "eg_physician", "eg_magician_priest",
			"eg_royal_sorcerer", "eg_stone_thrower", "eg_supply_wagon", "eg_royal_caravan",
			"eg_pharaoh_guard", "eg_royal_chariot_archer"
		};

		public static readonly string[] Buildings =
		{
			"eg_palace", "eg_granary", "eg_well", "eg_levy_yard", "eg_guard_tower", "eg_armory",
			"eg_chariot_yard", "eg_workshop", "eg_survey_house", "eg_house_magicians",
			"eg_monument_works", "eg_temple_ra", "eg_wall", "eg_gate", "eg_gate_ns"
		};

		/// <summary>
		/// Leaves out of Units the servant cart, engineer, physician, magician priest, supply wagon
		/// and royal caravan.
		/// </summary>
		public static readonly string[] Combat =
		{
			"eg_spearman", "eg_archer", "eg_axeman", "eg_desert_skirmisher", "eg_light_chariot",
			"eg_war_chariot", "eg_royal_sorcerer", "eg_stone_thrower", "eg_pharaoh_guard",
			"eg_royal_chariot_archer"
		};
	}
}
