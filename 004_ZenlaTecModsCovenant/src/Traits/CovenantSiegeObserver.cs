/*
 * Watches a fixed set of siege actor types during a match, counting each attack preparation and
 * launch callback per actor and per owner at that moment, and every 25 ticks sampling whether
 * visible enemy buildings are weapon-compatible, near or within range. Create only builds it when
 * environment variables ask for it; the constructor subscribes to world add and remove events and
 * registers the actors already present, attaching this object as an attack notifier on each
 * armament. PreparingAttack queues a Preparation keyed by armament and barrel, and Attacking
 * dequeues the oldest one to check the delay against FireDelay. Tick must run once per world tick
 * until Close detaches everything; Report then serializes the collected data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantSiegeObserver : INotifyAttack
	{
		/// <summary>
		/// Aggregate counters for one actor under one owner; unlike the event and contact lists
		/// they are never capped. States counts samples by the composite key
		/// team|activity|state|objective.
		/// </summary>
		sealed class Totals
		{
			public long Preparations, LaunchCallbacks, InvalidLaunchTargets;
			public long StructurePreparations, StructureLaunches;
			public long MobilePreparations, MobileLaunches, OtherPreparations, OtherLaunches;
			public long PreparationRangeFailures, UnmatchedLaunches, OwnershipChangedDuringDelay;
			public long Samples, NoVisible, Incompatible, Far, Near, InRange;
			public readonly Dictionary<string, long> States = new();
		}

		/// <summary>
		/// Per-actor record. FirstRemovalAt and LastSampleAt stay -1 until that happens. Events and
		/// Contacts are bounded by EventLimit and ContactLimit, with overflow counters taking the
		/// excess.
		/// </summary>
		sealed class Track
		{
			public Actor Actor;
			public Armament[] Armaments;
			public int RegisteredAt, FirstRemovalAt = -1, LastSampleAt = -1;
			public bool Initial;
			public string LastOwner;
			public int ObservedOwnerChanges, EventOverflow, ContactOverflow;
			public string LastContactKey;
			public readonly Dictionary<string, Totals> Owners = new();
			public readonly List<object> Events = new(), Contacts = new();
		}

		/// <summary>
		/// Only the first 64 events and 128 contacts per track are kept. PendingLimit caps queued
		/// preparations summed over all armaments.
		/// </summary>
		const int EventLimit = 64;
		const int ContactLimit = 128;
		const int PendingLimit = 4096;
		readonly World world;
		/// <summary>
		/// The same one-element array is passed when attaching and when detaching notifiers.
		/// </summary>
		readonly INotifyAttack[] notifications;
		readonly Dictionary<uint, Track> tracks = new();
		/// <summary>
		/// FIFO queues of preparations not yet consumed by a launch, one per (armament, barrel)
		/// pair; pendingCount holds their total.
		/// </summary>
		readonly Dictionary<(Armament, Barrel), Queue<Preparation>> pending = new();
		readonly List<string> failures = new();
		readonly int attachedAt;
		/// <summary>
		/// closedAt of -1 means still open; lastTick detects a second Tick call within one world
		/// tick.
		/// </summary>
		int lateRegistrations, closedAt = -1, lastTick = -1, sampledAt = -1, readditions, pendingCount;

		public static CovenantSiegeObserver Create(World world)
		{
			// A missing variable disables the observer by returning null. Any other value than
			// "1", or a mode outside the listed set, throws instead of running. Example: "1" with
			// COVENANT_PLAYTEST unset gives mode "" and throws.
			var env = Environment.GetEnvironmentVariable("COVENANT_SIEGE_OBSERVER");
			if (env == null)
				return null;
			var mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (env != "1" || (mode != "skirmish-match" && mode != "siege-observer-qualification" &&
				!new[] {"commander-siege-judah", "commander-siege-egypt", "commander-siege-babylon"}.Contains(mode)))
				throw new InvalidOperationException("Siege observer requires its explicit full-match or controlled qualification modes.");
			return new CovenantSiegeObserver(world);
		}

		CovenantSiegeObserver(World world)
		{
			this.world = world;
			attachedAt = world.WorldTick;
			notifications = new INotifyAttack[] { this };
			// Handlers are subscribed before the snapshot of existing actors is registered; if an
			// actor arrives through both paths, Register counts it as a readdition instead of
			// tracking it twice.
			world.ActorAdded += Added;
			world.ActorRemoved += Removed;
			foreach (var a in world.Actors.ToArray())
				Register(a, true);
		}

		static readonly HashSet<string> SiegeTypes = new HashSet<string> { "ju_sling_engine", "eg_stone_thrower", "ba_ram", "ba_siege_tower" };
		/// <summary>
		/// Failures are deduplicated by message, so the list shows which kinds occurred, not how
		/// often.
		/// </summary>
		void Fail(string message) { if (!failures.Contains(message)) failures.Add(message); }
		void Added(Actor actor) { Register(actor, false); }
		/// <summary>
		/// Only the first removal tick is stamped; the track is kept, so later callbacks and the
		/// report still find it.
		/// </summary>
		void Removed(Actor actor)
		{
			if (tracks.TryGetValue(actor.ActorID, out var t) && t.FirstRemovalAt < 0)
				t.FirstRemovalAt = world.WorldTick;
		}

		/// <summary>
		/// Only names in SiegeTypes are tracked. Armaments are captured once here and each gets the
		/// notifier.
		/// </summary>
		void Register(Actor actor, bool initial)
		{
			if (actor.Info == null || !SiegeTypes.Contains(actor.Info.Name))
				return;
			if (tracks.ContainsKey(actor.ActorID))
			{
				readditions++;
				return;
			}
			var track = new Track
			{
				Actor = actor,
				Armaments = actor.TraitsImplementing<Armament>().ToArray(),
				RegisteredAt = world.WorldTick,
				Initial = initial,
				LastOwner = actor.Owner.InternalName
			};
			tracks.Add(actor.ActorID, track);
			// The actor is still tracked; only a failure is recorded.
			if (track.Armaments.Length == 0)
				Fail("siege-without-armament");
			foreach (var arm in track.Armaments)
				arm.AddNotifyAttacks(actor, notifications);
		}

		/// <summary>
		/// Returns the totals bucket for the owner's name, creating it on first use, and counts an
		/// owner change whenever the name differs from the last one seen, so counters split by the
		/// owner at event time.
		/// </summary>
		Totals Owner(Track track, Player owner)
		{
			if (track.LastOwner != owner.InternalName)
			{
				track.ObservedOwnerChanges++;
				track.LastOwner = owner.InternalName;
			}
			if (!track.Owners.TryGetValue(owner.InternalName, out var totals))
				track.Owners[owner.InternalName] = totals = new Totals();
			return totals;
		}

		/// <summary>
		/// Non-actor targets and actors that are not enemies count as "other"; enemy actors are
		/// "structure" if their info has BuildingInfo, else "mobile".
		/// </summary>
		static string Kind(in Target target, Actor self)
		{
			if (target.Type == TargetType.Invalid)
				return "invalid";
			if (target.Type != TargetType.Actor || target.Actor.Owner.RelationshipWith(self.Owner) != PlayerRelationship.Enemy)
				return "other";
			return target.Actor.Info.HasTraitInfo<BuildingInfo>() ? "structure" : "mobile";
		}

		static uint? TargetId(in Target target) => target.Type == TargetType.Actor ? target.Actor.ActorID : null;
		/// <summary>
		/// In range means within MaxRange and, when MinRange is nonzero, not within MinRange.
		/// Invalid targets are never in range.
		/// </summary>
		static bool InRange(Actor self, in Target target, Armament armament) =>
			target.Type != TargetType.Invalid && target.IsInRange(self.CenterPosition, armament.MaxRange()) &&
			(armament.Weapon.MinRange == WDist.Zero || !target.IsInRange(self.CenterPosition, armament.Weapon.MinRange));

		void Event(Track track, object value)
		{
			if (track.Events.Count < EventLimit) track.Events.Add(value);
			else track.EventOverflow++;
		}

		void INotifyAttack.PreparingAttack(Actor self, in Target target, Armament armament, Barrel barrel)
		{
			// After Close, callbacks still delivered are ignored.
			if (closedAt >= 0)
				return;
			if (!tracks.TryGetValue(self.ActorID, out var track))
			{
				Fail("unregistered-preparation");
				return;
			}
			var totals = Owner(track, self.Owner);
			var kind = Kind(in target, self);
			totals.Preparations++;
			if (kind == "structure") totals.StructurePreparations++;
			else if (kind == "mobile") totals.MobilePreparations++;
			else totals.OtherPreparations++;
			// An out-of-range preparation is flagged but is still queued and logged.
			var inRange = InRange(self, in target, armament);
			if (!inRange)
			{
				totals.PreparationRangeFailures++;
				Fail("preparation-outside-native-range");
			}
			// Once the limit is reached the preparation is not queued, so a later launch on that
			// armament and barrel can come up unmatched.
			if (pendingCount >= PendingLimit)
				Fail("pending-overflow");
			else
			{
				if (!pending.TryGetValue((armament, barrel), out var queue))
					pending[(armament, barrel)] = queue = new Queue<Preparation>();
				queue.Enqueue(new Preparation(world.WorldTick, self.Owner.InternalName, TargetId(in target), kind));
				pendingCount++;
			}
			Event(track, new
			{
				tick = world.WorldTick,
				phase = "preparation",
				owner = self.Owner.InternalName,
				target = TargetId(in target),
				kind,
				inRange,
				armament = armament.Info.Name,
				delay = armament.Info.FireDelay
			});
		}

		void INotifyAttack.Attacking(Actor self, in Target target, Armament armament, Barrel barrel)
		{
			if (closedAt >= 0)
				return;
			if (!tracks.TryGetValue(self.ActorID, out var track))
			{
				Fail("unregistered-launch");
				return;
			}
			var totals = Owner(track, self.Owner);
			var kind = Kind(in target, self);
			totals.LaunchCallbacks++;
			if (kind == "structure") totals.StructureLaunches++;
			else if (kind == "mobile") totals.MobileLaunches++;
			else if (kind == "invalid") { totals.OtherLaunches++; totals.InvalidLaunchTargets++; }
			else totals.OtherLaunches++;
			Preparation prepared = null;
			// Any dequeued preparation is consumed even when the match check below fails.
			if (pending.TryGetValue((armament, barrel), out var pendingQueue) && pendingQueue.Count > 0)
			{
				prepared = pendingQueue.Dequeue();
				pendingCount--;
			}
			// Matched means the preparation happened between max(0, FireDelay-1) and FireDelay
			// ticks earlier. Example: FireDelay 3, prepared at tick 100: launches at 102 or 103
			// match, 101 does not. With FireDelay 0 only the same tick matches.
			var elapsed = prepared == null ? -1 : world.WorldTick - prepared.Tick;
			var matched = prepared != null &&
				elapsed >= Math.Max(0, armament.Info.FireDelay - 1) && elapsed <= armament.Info.FireDelay;
			if (!matched)
			{
				totals.UnmatchedLaunches++;
				Fail("launch-without-matching-preparation");
			}
			// Compares with the owner stored at preparation, catching a capture during the fire
			// delay.
			if (prepared != null && prepared.Owner != self.Owner.InternalName)
				totals.OwnershipChangedDuringDelay++;
			Event(track, new
			{
				tick = world.WorldTick,
				phase = "launch-callback",
				owner = self.Owner.InternalName,
				target = TargetId(in target),
				kind,
				inRange = InRange(self, in target, armament),
				armament = armament.Info.Name,
				preparedTick = prepared?.Tick,
				preparedOwner = prepared?.Owner,
				matched
			});
		}
		/// <summary>
		/// Snapshot of a preparation taken when it was queued.
		/// </summary>
		record Preparation(int Tick, string Owner, uint? Target, string Kind);

		public void Tick()
		{
			if (closedAt >= 0)
				return;
			// A repeated tick is recorded as a failure and skipped entirely.
			if (lastTick == world.WorldTick)
			{
				Fail("duplicate-observer-tick");
				return;
			}
			lastTick = world.WorldTick;
			// Rescans every tick for siege actors that ActorAdded missed; any found are registered
			// late and make Healthy false.
			foreach (var actor in world.Actors.Where(a => a.Info != null && SiegeTypes.Contains(a.Info.Name)))
				if (!tracks.ContainsKey(actor.ActorID))
				{
					lateRegistrations++;
					Fail("late-registration");
					Register(actor, false);
				}
			// Sampling runs every 25 ticks, matching sampleInterval in the report.
			if (world.WorldTick % 25 != 0)
				return;
			sampledAt = world.WorldTick;
			// Candidates are all live in-world buildings of any owner; each siege actor filters
			// them below.
			var targets = world.Actors.Where(a => a.IsInWorld && !a.IsDead && a.Info.HasTraitInfo<BuildingInfo>()).ToArray();
			// Maps each player to the valid squads of its enabled squad manager modules, used to
			// find which squads hold a siege actor.
			var squads = world.Players.ToDictionary(
				p => p,
				p => p.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Where(m => !m.IsTraitDisabled).SelectMany(m => m.Squads).Where(s => s.IsValid).ToArray());
			foreach (var track in tracks.Values.Where(t => t.Actor.IsInWorld && !t.Actor.IsDead))
			{
				var actor = track.Actor;
				var totals = Owner(track, actor.Owner);
				totals.Samples++;
				track.LastSampleAt = world.WorldTick;
				// Filters narrow from visible enemy buildings to those any enabled attack can
				// target; near (within 12 cells, compared squared) and inRange are each taken from
				// compatible independently.
				var visible = targets.Where(a => a.Owner.RelationshipWith(actor.Owner) == PlayerRelationship.Enemy && a.CanBeViewedByPlayer(actor.Owner)).ToArray();
				var attacks = actor.TraitsImplementing<AttackBase>().Where(Exts.IsTraitEnabled).ToArray();
				var compatible = visible.Where(a => attacks.Any(ab => ab.HasAnyValidWeapons(Target.FromActor(a), false, false))).ToArray();
				var near = compatible.Where(a => (a.CenterPosition - actor.CenterPosition).HorizontalLengthSquared <= WDist.FromCells(12).LengthSquared).ToArray();
				// A building counts when an enabled armament finds it a valid target and it lies
				// within that armament's range band.
				var inRange = compatible.Where(a =>
				{
					var t = Target.FromActor(a);
					return track.Armaments.Any(arm => !arm.IsTraitDisabled && arm.Weapon.IsValidAgainst(t, world, actor) && InRange(actor, in t, arm));
				}).ToArray();
				// The first matching state wins, in this order. Example: a compatible building in
				// range but 14 cells away gives in-native-range even though near is empty.
				var state = visible.Length == 0 ? "no-visible-structure" : compatible.Length == 0 ? "visible-incompatible" : inRange.Length > 0 ? "in-native-range" : near.Length > 0 ? "compatible-within-12" : "compatible-far";
				if (state == "no-visible-structure") totals.NoVisible++;
				else if (state == "visible-incompatible") totals.Incompatible++;
				else if (state == "compatible-far") totals.Far++;
				else if (state == "compatible-within-12") totals.Near++;
				else totals.InRange++;
				var assigned = squads[actor.Owner].Where(s => s.Units.Contains(actor)).ToArray();
				var assignedTargets = assigned.Select(Current).ToArray();
				// Squad types are sorted so the key does not depend on squad order.
				var team = assigned.Length == 0 ? "unassigned" : string.Join("+", assigned.Select(s => s.Type.ToString()).OrderBy(s => s));
				// Objective is "structure" if any assigned squad's current target is a building.
				var objective = assignedTargets.Any(a => a?.Info.HasTraitInfo<BuildingInfo>() == true) ? "structure" : assignedTargets.Any(a => a != null) ? "mobile-or-other" : "none";
				var current = actor.CurrentActivity?.GetType().Name ?? "idle";
				var stateKey = team + "|" + current + "|" + state + "|" + objective;
				totals.States[stateKey] = totals.States.GetValueOrDefault(stateKey) + 1;
				// A contact is recorded when the state key changes and also every 250 ticks, that
				// is every tenth sample. LastContactKey updates even when the record is dropped
				// for overflow.
				if (track.LastContactKey != stateKey || world.WorldTick % 250 == 0)
				{
					track.LastContactKey = stateKey;
					if (track.Contacts.Count >= ContactLimit) track.ContactOverflow++;
					else
					{
						// The example is the nearest actor by cell distance squared from the most
						// specific nonempty set, with ID as tiebreak; it is null when nothing is
						// visible.
						var example = (inRange.Length > 0 ? inRange : near.Length > 0 ? near : compatible.Length > 0 ? compatible : visible).OrderBy(a => (a.Location - actor.Location).LengthSquared).ThenBy(a => a.ActorID).FirstOrDefault();
						track.Contacts.Add(new
						{
							tick = world.WorldTick,
							owner = actor.Owner.InternalName,
							location = actor.Location.ToString(),
							activity = current,
							team,
							state,
							visible = visible.Length,
							compatible = compatible.Length,
							near = near.Length,
							inRange = inRange.Length,
							assigned = assignedTargets.Select(a => a == null ? null : new { id = a.ActorID, type = a.Info.Name, live = a.IsInWorld && !a.IsDead, visible = a.CanBeViewedByPlayer(actor.Owner) }).ToArray(),
							exampleTarget = example == null ? null : new
							{
								id = example.ActorID,
								type = example.Info.Name,
								location = example.Location.ToString(),
								hp = example.TraitOrDefault<Health>()?.HP,
								objective = example.Info.TraitInfoOrDefault<MustBeDestroyedInfo>()?.RequiredForShortGame,
								armaments = track.Armaments.Select(arm =>
								{
									// Armament status is read at sample time for the example
									// target only.
									var disabled = arm.IsTraitDisabled; var paused = arm.IsTraitPaused; var reloading = arm.IsReloading;
									var valid = arm.Weapon.IsValidAgainst(Target.FromActor(example), world, actor);
									return new
									{
										armament = arm.Info.Name,
										disabled,
										paused,
										reloading,
										validTarget = valid,
										minRange = arm.Weapon.MinRange.Length,
										maxRange = arm.MaxRange().Length,
										inRange = InRange(actor, Target.FromActor(example), arm)
									};
								}).ToArray()
							}
						});
					}
				}
			}
		}

		/// <summary>
		/// Idempotent. Removes handlers and notifiers from every tracked armament; queued
		/// preparations stay counted in the report.
		/// </summary>
		public void Close()
		{
			if (closedAt >= 0)
				return;
			closedAt = world.WorldTick;
			world.ActorAdded -= Added;
			world.ActorRemoved -= Removed;
			foreach (var track in tracks.Values)
				foreach (var armament in track.Armaments)
					armament.RemoveNotifyAttacks(notifications);
		}

		/// <summary>
		/// False after any recorded failure or late registration.
		/// </summary>
		public bool Healthy => failures.Count == 0 && lateRegistrations == 0;
		public bool Tracks(Actor actor) => tracks.ContainsKey(actor.ActorID);
		/// <summary>
		/// Launch callbacks minus those with invalid targets, summed over all owners; untracked
		/// actors give 0.
		/// </summary>
		public long ValidLaunches(Actor actor) => tracks.TryGetValue(actor.ActorID, out var t) ? t.Owners.Values.Sum(o => o.LaunchCallbacks - o.InvalidLaunchTargets) : 0;
		public long StructureLaunches(Actor actor) => tracks.TryGetValue(actor.ActorID, out var t) ? t.Owners.Values.Sum(o => o.StructureLaunches) : 0;
		public long InRangeSamples(Actor actor) => tracks.TryGetValue(actor.ActorID, out var t) ? t.Owners.Values.Sum(o => o.InRange) : 0;
		/// <summary>
		/// States is copied into a new dictionary for the report.
		/// </summary>
		static object ReportTotals(Totals t) => new { t.Preparations, t.LaunchCallbacks, t.InvalidLaunchTargets, t.StructurePreparations, t.StructureLaunches, t.MobilePreparations, t.MobileLaunches, t.OtherPreparations, t.OtherLaunches, t.PreparationRangeFailures, t.UnmatchedLaunches, t.OwnershipChangedDuringDelay, t.Samples, states = new { t.NoVisible, t.Incompatible, t.Far, t.Near, t.InRange }, stateDetails = new Dictionary<string, long>(t.States) };

		/// <summary>
		/// Delegates to the objective module for a squad's current target; it may be null, which
		/// the callers handle.
		/// </summary>
		Actor Current(Squad s) => CovenantObjectiveBotModule.CurrentTarget(world, s);

		/// <summary>
		/// Built fresh on each read; currentLive reflects the actor now, while currentOwner is the
		/// owner last seen at an event or sample.
		/// </summary>
		public object Report => new
		{
			schema = 1, complete = true, attachedAt, closedAt, observedThrough = lastTick, sampledAt, lateRegistrations,
			readditions, pendingPreparations = pendingCount, failures = failures.ToArray(), eventLimit = EventLimit, contactLimit = ContactLimit, sampleInterval = 25,
			tracks = tracks.Values.Select(t => new
			{
				id = t.Actor.ActorID, type = t.Actor.Info.Name, registeredAt = t.RegisteredAt, initial = t.Initial,
				armaments = t.Armaments.Length, firstRemovalAt = t.FirstRemovalAt, lastSampleAt = t.LastSampleAt,
				currentLive = t.Actor.IsInWorld && !t.Actor.IsDead, currentOwner = t.LastOwner,
				ownerChanges = t.ObservedOwnerChanges, owners = t.Owners.ToDictionary(kv => kv.Key, kv => (object)ReportTotals(kv.Value)),
				eventOverflow = t.EventOverflow, contactOverflow = t.ContactOverflow, events = t.Events.ToArray(), contacts = t.Contacts.ToArray()
			}).ToArray(),
			claim = "Four declared siege types only. Exact native preparation/launch-callback counts while attached; callbacks are not impacts or guaranteed hits. Current owner at event/sample, including neutral and captured actors. Initial actors attach at WorldLoaded; new actors via ActorAdded after Created. Removal is not necessarily death. Remaining delayed preparations are retained, not fabricated launches. One-second visible/enabled-compatible geometry and squad samples are not ready-shot, path, facing, reload or continuous visibility certification. Sample/event records are bounded first records with explicit overflow; aggregate counters are not capped. Closure occurs in the driver's world-trait tick before delayed exit, not a full final-tick barrier."
		};
	}
}
