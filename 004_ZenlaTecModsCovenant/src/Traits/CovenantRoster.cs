/*
 * Holds fixed lists of Judah actor type names, grouped by role and by generation, for other code
 * to read.
 */
namespace ZenlaTec.Mods.Covenant.Traits;

static class CovenantRoster
{
    /// <summary>
    /// These four are also the last four entries of LegacyUnits.
    /// </summary>
    public static readonly string[] NewUnits = ["ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine"];
    public static readonly string[] NewBuildings = ["ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard"];
    /// <summary>
    /// The first seven entries of Units, in the same order.
    /// </summary>
    public static readonly string[] LegacyUnits =
    [
        "ju_spearman", "ju_slinger", "ju_grain_cart", "ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine"
    ];
    public static readonly string[] Units =
    [
        "ju_spearman", "ju_slinger", "ju_grain_cart", "ju_scout_rider", "ju_envoy", "ju_priest", "ju_sling_engine",
        "ju_archer", "ju_shield_guard", "ju_ambusher", "ju_agent", "ju_healer", "ju_covered_wagon", "ju_camp_wagon",
        "ju_benjaminite_bowman", "ju_mighty_man"
    ];
    /// <summary>
    /// A subset of Units with no carts, wagons, riders, envoys, agents, priests, healers or
    /// engines.
    /// </summary>
    public static readonly string[] FightingInfantry =
        ["ju_spearman", "ju_slinger", "ju_archer", "ju_shield_guard", "ju_ambusher", "ju_benjaminite_bowman", "ju_mighty_man"];
    public static readonly string[] Buildings =
    [
        "ju_royal_camp", "ju_granary", "ju_well", "ju_muster", "ju_watchtower", "ju_repair_tent",
        "ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard", "ju_armory", "ju_tabernacle",
        "ju_wall", "ju_gate", "ju_gate_ns"
    ];
    /// <summary>
    /// Buildings without ju_wall and the two gates, in a different order.
    /// </summary>
    public static readonly string[] StateBuildings =
        ["ju_granary", "ju_well", "ju_muster", "ju_watchtower", "ju_stable", "ju_scribe_house", "ju_temple_court", "ju_siege_yard", "ju_repair_tent", "ju_royal_camp", "ju_armory", "ju_tabernacle"];
}
