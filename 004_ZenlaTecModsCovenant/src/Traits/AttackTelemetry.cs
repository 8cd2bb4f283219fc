/*
 * Attaches to actors a trait that listens for attack notifications through INotifyAttack and
 * exposes a public list of shot records. Its preparing-attack callback has an empty body here.
 */
using System.Collections.Generic;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[Desc("Opt-in ranged-test observations. Does not change targeting, damage or orders.")]
public class CovenantAttackTelemetryInfo : TraitInfo
{
	public override object Create(ActorInitializer init) { return new CovenantAttackTelemetry(); }
}

public partial class CovenantAttackTelemetry : INotifyAttack
{
	readonly bool enabled;
	public readonly List<Shot> Shots = [];

	void INotifyAttack.PreparingAttack(Actor self, in Target target, Armament armament, Barrel barrel) { }
	/// <summary>
	/// Each shot pairs a tick and an optional target id with a distance, a maximum range, an
	/// in-range flag and a facing error.
	/// </summary>
	public record Shot(
		int Tick,
		uint? Target,
		int Distance,
		int MaximumRange,
		bool InRange,
		int FacingError);
}
