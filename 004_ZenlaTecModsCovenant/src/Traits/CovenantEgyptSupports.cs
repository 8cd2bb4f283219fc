/*
 * Groups several Covenant traits. A phantom disposes of itself once any enemy actor with an
 * enabled DetectCloaked trait has it within range. A telemetry trait records units produced for
 * its owner, but only when COVENANT_PLAYTEST holds one of the listed values. The Eye of Ra power
 * charges on its own and grants a condition while active. It revokes that condition on disabling,
 * removal, death, sale, disposal or owner change. Its instance follows the first qualifying temple
 * and restarts the charge whenever that temple changes.
 */
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Effects;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Network;
using ZenlaTec.Orders;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Nonblocking phantoms vanish when an enemy native scout detector reaches them.")]
	public class CovenantEgyptPhantomInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) => new CovenantEgyptPhantom();
	}

	public class CovenantEgyptPhantom : ITick
	{
		void ITick.Tick(Actor self)
		{
			// Squared horizontal distance is compared with squared range, so no square root is
			// needed. For example, an enemy detector at offset (3,4) with range 5 gives 25 ≤ 25
			// and removes the phantom. Every world actor is scanned on every tick.
			foreach (var a in self.World.Actors.Where(a =>
				a.IsInWorld && !a.IsDead && self.Owner.RelationshipWith(a.Owner) == PlayerRelationship.Enemy &&
				a.TraitsImplementing<DetectCloaked>().Any(t => !t.IsTraitDisabled && (a.CenterPosition - self.CenterPosition).HorizontalLengthSquared <= t.Info.Range.LengthSquared)))
			{
				// One detector is enough, and self is gone after disposal, so the loop stops here.
				self.Dispose();
				break;
			}
		}
	}

	[Desc("Opt-in expanded Judah acceptance fixtures; never controls ordinary gameplay.")]
	public class CovenantExpansionFixtureInfo : TraitInfo
	{
		public override object Create(ActorInitializer init)
		{
			return new CovenantExpansionFixture();
		}
	}

	[Desc("Opt-in native production birth records, not a producer or queue controller.")]
	public class CovenantBirthTelemetryInfo : TraitInfo
	{
		public override object Create(ActorInitializer init)
		{
			return new CovenantBirthTelemetry();
		}
	}

	public sealed class CovenantBirthTelemetry : INotifyOtherProduction
	{
		/// <summary>
		/// The variable is read once, when the instance is constructed, so changing it later has no
		/// effect on this instance.
		/// </summary>
		readonly bool enabled =
			System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "judah-expansion-production" ||
			System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "egypt-production" ||
			System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "babylon-production" ||
			System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") == "babylon-powers" ||
			System.Environment.GetEnvironmentVariable("COVENANT_PLAYTEST")?.StartsWith("commander-production-", System.StringComparison.Ordinal) == true;

		public readonly List<Birth> Births = new();

		public record Birth(Actor Unit, Actor Producer, string ProductionType, CPos Cell);

		public void UnitProducedByOther(Actor self, Actor producer, Actor produced, string productionType, TypeDictionary init)
		{
			// Only units produced for this trait's owner are kept, and the cell is the unit's
			// location at notification time.
			if (enabled && produced.Owner == self.Owner)
				Births.Add(new Birth(produced, producer, productionType, produced.Location));
		}
	}

	[Desc("Automatically charges a single living temple's native map reveal; capture never transfers a charged Eye.")]
	public sealed class CovenantEyeOfRaPowerInfo : SupportPowerInfo, Requires<RevealsMapInfo>
	{
		/// <summary>
		/// The actor holds this condition only while the Eye is active.
		/// </summary>
		[GrantedConditionReference] public readonly string Condition = "egypt-eye-active";
		public override object Create(ActorInitializer init) => new CovenantEyeOfRaPower(init.Self, this);
	}

	public sealed class CovenantEyeOfRaPower : SupportPower, INotifyRemovedFromWorld, INotifyKilled, INotifySold, INotifyActorDisposing, INotifyOwnerChanged, ISync
	{
		readonly CovenantEyeOfRaPowerInfo eye;
		[Sync] bool active;

		public bool EyeActive => active;
		int token = Actor.InvalidConditionToken;

		public CovenantEyeOfRaPower(Actor self, CovenantEyeOfRaPowerInfo info) : base(self, info) => eye = info;

		public override SupportPowerInstance CreateInstance(string key, SupportPowerManager manager)
		{
			return new EyeInstance(key, eye, manager);
		}

		public override void SelectTarget(Actor self, string order, SupportPowerManager manager)
		{
			// Completion is automatic.
		}

		public override void Activate(Actor self, Order order, SupportPowerManager manager)
		{
			// This prevents a second grant of the condition and blocks activation by a removed,
			// dead, disabled or paused temple.
			if (active || !self.IsInWorld || self.IsDead || IsTraitDisabled || IsTraitPaused)
				return;

			base.Activate(self, order, manager);
			active = true;
			token = self.GrantCondition(eye.Condition);
			PlayLaunchSounds();
		}

		void Deactivate()
		{
			active = false;
			// The return of RevokeCondition is stored, so repeated calls from the notifications
			// below revoke only once.
			if (token != Actor.InvalidConditionToken)
				token = Self.RevokeCondition(token);
		}

		/// <summary>
		/// Every loss of the temple routes through the same Deactivate, which is safe to call
		/// again.
		/// </summary>
		protected override void TraitDisabled(Actor self) => Deactivate();
		void INotifyRemovedFromWorld.RemovedFromWorld(Actor self) => Deactivate();
		void INotifyOwnerChanged.OnOwnerChanged(Actor self, Player oldOwner, Player newOwner) => Deactivate();
		void INotifyKilled.Killed(Actor self, AttackInfo attack) => Deactivate();
		void INotifyActorDisposing.Disposing(Actor self) => Deactivate();
		void INotifySold.Selling(Actor self) { Deactivate(); }
		void INotifySold.Sold(Actor self) { Deactivate(); }

		sealed class EyeInstance : SupportPowerInstance
		{
			CovenantEyeOfRaPower provider;

			public EyeInstance(string key, SupportPowerInfo info, SupportPowerManager manager) : base(key, info, manager) { }

			/// <summary>
			/// A provider qualifies only while it is alive, in the world, enabled, unpaused, owned
			/// by the manager's player, and that player has not lost.
			/// </summary>
			bool Available(CovenantEyeOfRaPower p) => p.Self.IsInWorld && !p.Self.IsDead && !p.IsTraitDisabled && !p.IsTraitPaused && p.Self.Owner == Manager.Self.Owner && p.Self.Owner.WinState != WinState.Lost;

			public override void Tick()
			{
				// The first qualifying temple becomes provider. On any change, the old provider is
				// deactivated and the timer restarts, so a captured temple never carries a charge
				// to its new owner.
				var next = Instances.OfType<CovenantEyeOfRaPower>().FirstOrDefault(Available);
				if (provider != next)
				{
					provider?.Deactivate();
					provider = next;
					ResetTimer();
				}

				// While the Eye is active, the timer is held at zero and base.Tick is skipped.
				if (provider?.EyeActive == true)
				{
					remainingSubTicks = 0;
					return;
				}

				base.Tick();
				// A full charge fires at once, with no player input.
				if (Ready)
					Activate(new Order(Key, Manager.Self, false));
				// This repeats the hold-at-zero after the activation just made.
				if (provider?.EyeActive == true)
					remainingSubTicks = 0;
			}

			public override void Activate(Order order)
			{
				// These checks repeat because Activate can be reached outside Tick; the order
				// targets the provider's actor.
				if (!Ready || provider is null || !Available(provider) || provider.EyeActive)
					return;
				base.Activate(new Order(Key, Manager.Self, ZenlaTec.Traits.Target.FromActor(provider.Self), false));
			}

			/// <summary>
			/// Targeting does nothing because the power never asks the player for a target.
			/// </summary>
			public override void Target() { }
			/// <summary>
			/// These texts appear only while the Eye is active; otherwise null is returned.
			/// </summary>
			public override string IconOverlayTextOverride() => provider?.EyeActive == true ? FluentProvider.GetMessage("covenant-eg-eye-active") : null;
			public override string TooltipTimeTextOverride() => provider?.EyeActive == true ? FluentProvider.GetMessage("covenant-eg-eye-active-description") : null;
		}
	}

	[Desc("Opt-in native save/reload checks for charging and active Eye of Ra, with map-authored actors.")]
	public sealed class CovenantEyeOfRaSaveFixtureInfo : TraitInfo<CovenantEyeOfRaSaveFixture> { }
}
