/*
 * Records, for one actor, when it was killed or crushed, by whom, and how much damage it took from
 * allied versus enemy attackers. Recording happens only when casualty auditing is on. The info
 * class creates one instance per actor. The notification methods fill the public fields, which
 * other code reads afterwards.
 */
using System.Collections.Generic;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Opt-in ranged-test observations. Does not change targeting, damage or orders.")]
	public class CovenantAttackTelemetryInfo : TraitInfo
	{
		/// <summary>
		/// The initializer is ignored, so every actor gets a fresh instance.
		/// </summary>
		public override object Create(ActorInitializer init) { return new CovenantAttackTelemetry(); }
	}

	public partial class CovenantAttackTelemetry : INotifyAttack, INotifyKilled, INotifyCrushed, INotifyDamage
	{
		public partial record Shot(int Tick, uint? Target, int Distance, int MaximumRange, bool InRange, int FacingError);
		public record FireAuthorization(int ShotIndex, int PreparationIndex, int LaunchTick, int FireDelay, bool Matched);
		readonly bool enabled;
		public readonly List<Shot> Shots;
		readonly bool auditAuthorization;
		readonly bool auditCasualties;
		public int? KilledAt;
		public int? CrushedAt;
		public uint? Killer;
		public uint? Crusher;
		public string KillerRelationship;
		public long FriendlyDamage;
		public long HostileDamage;

		public readonly List<Shot> Preparations;
		public readonly List<FireAuthorization> FireAuthorizations;
		readonly Dictionary<(Armament, Barrel), Queue<int>> pending;

		void INotifyKilled.Killed(Actor self, AttackInfo attack)
		{
			if (!auditCasualties)
				return;
			KilledAt = self.World.WorldTick;
			Killer = attack.Attacker?.ActorID;
			// With no attacker, both Killer and KillerRelationship stay null.
			KillerRelationship = attack.Attacker?.Owner.RelationshipWith(self.Owner).ToString();
		}

		void INotifyDamage.Damaged(Actor self, AttackInfo attack)
		{
			// Damage of zero or less, or damage with no attacker, leaves both totals unchanged.
			if (!auditCasualties || attack.Attacker == null || attack.Damage.Value <= 0)
				return;
			var relationship = attack.Attacker.Owner.RelationshipWith(self.Owner);
			// Neutral or other relationships add to neither total; for example, 30 damage from an
			// ally raises FriendlyDamage by 30.
			if (relationship == PlayerRelationship.Ally)
				FriendlyDamage += attack.Damage.Value;
			else if (relationship == PlayerRelationship.Enemy)
				HostileDamage += attack.Damage.Value;
		}

		/// <summary>
		/// Only a completed crush is recorded, so the warning does nothing.
		/// </summary>
		void INotifyCrushed.WarnCrush(Actor self, Actor crusher, ZenlaTec.Primitives.BitSet<CrushClass> classes) { }
		void INotifyCrushed.OnCrush(Actor self, Actor crusher, ZenlaTec.Primitives.BitSet<CrushClass> classes)
		{
			if (!auditCasualties)
				return;
			CrushedAt = self.World.WorldTick;
			Crusher = crusher.ActorID;
		}
	}
}
