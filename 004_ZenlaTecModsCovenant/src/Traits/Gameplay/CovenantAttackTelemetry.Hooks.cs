using System;
using System.Collections.Generic;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public partial class CovenantAttackTelemetry
	{
		/// <summary>
		/// Records only in a playtest (COVENANT_PLAYTEST set): shots always, the preparation and
		/// fire-authorization audit for the observer, learning and faction labs, casualties for
		/// the learning and faction labs.
		/// </summary>
		public CovenantAttackTelemetry()
		{
			var mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			enabled = !string.IsNullOrEmpty(mode);
			auditCasualties = mode == "balance-learning" || mode?.StartsWith("faction-", StringComparison.Ordinal) == true;
			auditAuthorization = auditCasualties || mode == "axeman-observer-qualification";
			Shots = new();
			Preparations = new();
			FireAuthorizations = new();
			pending = new();
		}

		Shot Observe(Actor self, in Target target, Armament armament)
		{
			var offset = target.CenterPosition - self.CenterPosition;
			var distance = (int)Math.Sqrt(offset.HorizontalLengthSquared);
			var range = armament?.Info.WeaponInfo?.Range.Length ?? 0;
			return new Shot(self.World.WorldTick, target.Type == TargetType.Actor ? target.Actor.ActorID : null, distance, range, distance <= range, FacingError(self, offset))
			{
				PrimaryOwner = target.Type == TargetType.Actor ? target.Actor.Owner : null,
				TargetLocation = self.World.Map.CellContaining(target.CenterPosition)
			};
		}

		/// <summary>
		/// How far (in WAngle units, 1024 a turn) the attacker's facing is from the direction to
		/// its target; 0 for an attacker without a facing or on its target's position.
		/// </summary>
		static int FacingError(Actor self, WVec offset)
		{
			if (self.TraitOrDefault<IFacing>() is not { } facing || (offset.X == 0 && offset.Y == 0))
				return 0;
			var error = new WAngle(facing.Facing.Angle - offset.Yaw.Angle).Angle;
			return Math.Min(error, 1024 - error);
		}

		/// <summary>Also kept for each shot: the owner of the actor aimed at, and the cell aimed at.</summary>
		public partial record Shot
		{
			// A player holds its actors, which hold it: reports leave it out.
			[System.Text.Json.Serialization.JsonIgnore]
			public Player PrimaryOwner { get; init; }
			public CPos TargetLocation { get; init; }
		}

		void INotifyAttack.PreparingAttack(Actor self, in Target target, Armament armament, Barrel barrel)
		{
			if (!auditAuthorization)
				return;
			Preparations.Add(Observe(self, target, armament));
			if (!pending.TryGetValue((armament, barrel), out var queue))
				pending[(armament, barrel)] = queue = new Queue<int>();
			queue.Enqueue(Preparations.Count - 1);
		}

		/// <summary>Each shot is matched with the oldest preparation of the same armament and barrel.</summary>
		void INotifyAttack.Attacking(Actor self, in Target target, Armament armament, Barrel barrel)
		{
			if (!enabled)
				return;
			var shot = Observe(self, target, armament);
			Shots.Add(shot);
			if (!auditAuthorization)
				return;
			var preparation = pending.TryGetValue((armament, barrel), out var queue) && queue.Count > 0 ? queue.Dequeue() : -1;
			var prepared = preparation >= 0 ? Preparations[preparation] : null;
			FireAuthorizations.Add(new FireAuthorization(Shots.Count - 1, preparation, shot.Tick,
				prepared == null ? 0 : shot.Tick - prepared.Tick, prepared != null && prepared.Target == shot.Target));
		}
	}
}
