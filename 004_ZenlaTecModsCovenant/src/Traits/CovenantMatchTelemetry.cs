/*
 * Collects per-player combat telemetry for opt-in playtest runs. Each damage notification is
 * credited to the attacking player's telemetry instance, not to the instance that received the
 * notification. The instance adds up hostile and building damage, damage per target type and the
 * last tick each attacker hit something. Report returns an anonymous snapshot of these totals,
 * along with the sampled movement, squad and water counters held by this partial class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits;

[TraitLocation(SystemActors.Player)][Desc("Passive opt-in full-match movement and native damage observations, including destroyed actors.")]
public class CovenantMatchTelemetryInfo : TraitInfo<CovenantMatchTelemetry> { }

public sealed partial class CovenantMatchTelemetry : INotifyDamage
{
	/// <summary>
	/// Per-actor movement sample that Report exports as travel, type and stationary counters.
	/// </summary>
	private sealed class Track { public WPos Start, Last; public long Travel; public int SinceActive, MaximumStationary, LastObserved; public string Type; }
	/// <summary>
	/// Read from the environment once per instance. The value must be exactly "skirmish-match" or
	/// begin with "commander-siege-", and a missing variable counts as disabled.
	/// </summary>
	readonly bool enabled = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "skirmish-match" || (Environment.GetEnvironmentVariable("COVENANT_PLAYTEST")?.StartsWith("commander-siege-", StringComparison.Ordinal) ?? false);
	readonly Dictionary<uint, Track> tracks = new();
	readonly Dictionary<uint, int> combat = new();
	readonly Dictionary<string, long> damageByTarget = new();
	readonly Dictionary<uint, long> buildingDamageByAttacker = new();
	readonly HashSet<uint> damagedTargets = new();
	int firstDamageTick, lastDamageTick, damageEvents, smallVehicleSamples, maximumSquadSpread;
	long hostileDamage, buildingDamage;
	int waterSamples, shortageSamples, currentShortageSamples, maximumShortageSamples, maximumWaterDemand;
	void INotifyDamage.Damaged(Actor self, AttackInfo e)
	{
		// Ignores non-positive damage, damage with no attacker, and damage between players who are
		// not enemies. The enabled flag tested here belongs to the receiving instance.
		if (!enabled || e.Damage.Value <= 0 || e.Attacker == null || e.Attacker.Owner.RelationshipWith(self.Owner) != PlayerRelationship.Enemy)
			return;
		// If the attacker's owner has no telemetry trait, the event is dropped entirely.
		if (e.Attacker.Owner.PlayerActor.TraitOrDefault<CovenantMatchTelemetry>() is not { } telemetry)
			return;
		telemetry.hostileDamage += e.Damage.Value;
		if (self.Info.HasTraitInfo<BuildingInfo>())
		{
			telemetry.buildingDamage += e.Damage.Value;
			// Adds to the running total per attacker. For example, hits of 40 and 60 on buildings
			// from actor 12 leave an entry of 12 → 100.
			telemetry.buildingDamageByAttacker[e.Attacker.ActorID] = telemetry.buildingDamageByAttacker.GetValueOrDefault(e.Attacker.ActorID) + e.Damage.Value;
		}
		telemetry.damageEvents++;
		telemetry.damagedTargets.Add(self.ActorID);
		// Keyed by actor type name, so all actors of one type share one total. Entries remain
		// after the targets die.
		telemetry.damageByTarget[self.Info.Name] = telemetry.damageByTarget.GetValueOrDefault(self.Info.Name) + e.Damage.Value;
		// Overwritten on each hit, so the value is the latest tick this attacker dealt enemy
		// damage.
		telemetry.combat[e.Attacker.ActorID] = self.World.WorldTick;
		// Zero marks "no damage yet". Damage on tick 0 would therefore be treated as if nothing
		// had been recorded and would be replaced by the next hit's tick.
		if (telemetry.firstDamageTick == 0)
			telemetry.firstDamageTick = self.World.WorldTick;
		telemetry.lastDamageTick = self.World.WorldTick;
	}
	public long BuildingDamageBy(Actor actor) => buildingDamageByAttacker.GetValueOrDefault(actor.ActorID);
	/// <summary>
	/// Both dictionaries are copied, so later damage does not change a report that was already
	/// taken. waterPerSecond is a fixed 25 in the output.
	/// </summary>
	public object Report => new { firstDamageTick, lastDamageTick, damageEvents, hostileDamage, buildingDamage, damagedTargets = damagedTargets.Count, damageByTarget = new Dictionary<string, long>(damageByTarget), buildingDamageByAttacker = new Dictionary<uint, long>(buildingDamageByAttacker), smallVehicleSamples, maximumSquadSpread, water = new { samples = waterSamples, shortageSamples, maximumConcurrentShortageSamples = maximumShortageSamples, maximumDemand = maximumWaterDemand, waterPerSecond = 25, note = "One-second samples while player remains undefeated; shortage lengths are sampled, not exact." }, tracks = tracks.Select(p => new { p.Key, p.Value.Type, p.Value.Travel, p.Value.SinceActive, p.Value.MaximumStationary }).ToArray(), note = "Passive 25-tick assigned-squad position samples and native hostile damage events retained after deaths. Travel is sampled, not exact. Stationary intervals and spread are investigation signals, not blanket failure gates; no retreat/flee-state inference. Damage includes overkill, excludes care and friendly fire." };
}
