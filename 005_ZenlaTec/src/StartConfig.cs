/*
 * Mutable property bags for game start settings: StartConfig holds the whole request, HumanConfig
 * the local player, SlotConfig each remaining slot. Properties absent from the input keep their
 * initializers, so Transport starts as "local", Slots and Options start empty rather than null,
 * and Name, Faction and Kind have fallbacks.
 */
using System.Collections.Generic;

namespace ZenlaTec;

/// <summary>
/// Mirrors the beginGame JSON shape. One slot is local; the rest are
/// described by <see cref="Slots"/>.
/// </summary>
internal sealed class StartConfig
{
	public int SchemaVersion { get; set; }
	public string? MapUid { get; set; }
	public string? GameSpeed { get; set; }
	/// <summary>
	/// Nullable, so a missing seed stays distinguishable from zero.
	/// </summary>
	public int? RandomSeed { get; set; }
	public HumanConfig? Local { get; set; }
	public string Transport { get; set; } = "local";
	public List<SlotConfig> Slots { get; set; } = new List<SlotConfig>();
	public Dictionary<string, string> Options { get; set; } = new Dictionary<string, string>();
}

internal sealed class HumanConfig
{
	public string? Slot { get; set; }
	public string Name { get; set; } = "Commander";
	public string Faction { get; set; } = "Random";
	public string? Color { get; set; }
	public int Team { get; set; }
	public int Spawn { get; set; }
}

internal sealed class SlotConfig
{
	public string? Slot { get; set; }
	public string Kind { get; set; } = "open";
	public string? BotType { get; set; }
	public string Faction { get; set; } = "Random";
	public string? Color { get; set; }
	public int Team { get; set; }
	public int Spawn { get; set; }
}
