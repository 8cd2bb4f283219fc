/*
 * Lists the Egyptian faction's unit, building and combat actor names and declares the settings for
 * a summoning support power; the fixture's palette check accepts only names found in Units or
 * Buildings.
 */
namespace ZenlaTec.Mods.Covenant.Traits
{
	static class CovenantEgyptRoster
	{
		public static readonly string[] Units = new[]
		{
			"eg_servant_cart", "eg_spearman", "eg_archer", "eg_axeman",
			"eg_desert_skirmisher", "eg_light_chariot", "eg_war_chariot",
			"eg_engineer", "eg_physician", "eg_magician_priest", "eg_royal_sorcerer",
			"eg_stone_thrower", "eg_supply_wagon", "eg_royal_caravan",
			"eg_pharaoh_guard", "eg_royal_chariot_archer"
		};

		public static readonly string[] Buildings = new[]
		{
			"eg_palace", "eg_granary", "eg_well", "eg_levy_yard", "eg_guard_tower",
			"eg_armory", "eg_chariot_yard", "eg_workshop", "eg_survey_house",
			"eg_house_magicians", "eg_monument_works", "eg_temple_ra", "eg_wall",
			"eg_gate", "eg_gate_ns"
		};

		/// <summary>
		/// A subset of Units that leaves out the cart, engineer, physician, magician priest, supply
		/// wagon and royal caravan.
		/// </summary>
		public static readonly string[] Combat = new[]
		{
			"eg_spearman", "eg_archer", "eg_axeman", "eg_desert_skirmisher",
			"eg_light_chariot", "eg_war_chariot", "eg_royal_sorcerer",
			"eg_stone_thrower", "eg_pharaoh_guard", "eg_royal_chariot_archer"
		};
	}

	/// <summary>
	/// Support power settings that name the summoned actor type through an actor reference and
	/// create the matching power on the owning actor.
	/// </summary>
	[Desc("Bounded Egyptian summons with an exact casting source, visible-cell targeting and native unit behavior.")]
	public class CovenantEgyptSummonPowerInfo : ZenlaTec.Mods.Common.Traits.SupportPowerInfo
	{
		[ZenlaTec.Traits.ActorReference]
		public readonly string Actor;

		/// <summary>
		/// Count defaults to 5 and Radius to 2; WarningTicks is 0 unless set in rules.
		/// </summary>
		public readonly int Count = 5, Radius = 2, WarningTicks;

		public override object Create(ZenlaTec.ActorInitializer init) { return new CovenantEgyptSummonPower(init.Self, this); }
	}
}
