/*
 * Royal Decree production speed-up: a CovenantDecreeProducer remembers its owner when enabled and
 * forgets it on capture, and the decree queue cuts build time to 80 percent when the producer it
 * resolves is authorized for the queue's owner.
 */
using System;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Marks the single producer temporarily authorized by Royal Decree.")]
	public class CovenantDecreeProducerInfo : ConditionalTraitInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantDecreeProducer(this); }
	}

	public class CovenantDecreeProducer : ConditionalTrait<CovenantDecreeProducerInfo>, INotifyOwnerChanged
	{
		[Sync]
		Player authorizedOwner;

		public CovenantDecreeProducer(CovenantDecreeProducerInfo info)
			: base(info) { }

		protected override void TraitEnabled(Actor self)
		{
			// Authorization is tied to whoever owns the actor at the moment the trait becomes
			// enabled.
			authorizedOwner = self.Owner;
		}

		void INotifyOwnerChanged.OnOwnerChanged(Actor self, Player oldOwner, Player newOwner)
		{
			// A captured producer stays unauthorized until the trait is enabled again under its
			// new owner.
			authorizedOwner = null;
		}

		public bool AuthorizedFor(Player owner) { return !IsTraitDisabled && authorizedOwner == owner; }
	}

	[TraitLocation(SystemActors.Player)]
	public class CovenantDecreeProductionQueueInfo : ClassicProductionQueueInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantDecreeProductionQueue(init, this); }
	}

	public class CovenantDecreeProductionQueue : ClassicProductionQueue
	{
		readonly Actor self;

		public CovenantDecreeProductionQueue(ActorInitializer init, CovenantDecreeProductionQueueInfo info)
			: base(init, info)
		{
			self = init.Self;
		}

		public override int GetBuildTime(ActorInfo unit, BuildableInfo buildable)
		{
			var normal = base.GetBuildTime(unit, buildable);
			var type = buildable.BuildAtProductionType ?? Info.Type;
			// Picks the owner's enabled, unpaused producer for this type, preferring a primary
			// building and then the highest ActorID.
			var selected = self.World.ActorsWithTrait<Production>().Where(p => p.Actor.Owner == self.Owner && !p.Trait.IsTraitDisabled && !p.Trait.IsTraitPaused && p.Trait.Info.Produces.Contains(type))
				.OrderByDescending(p => p.Actor.TraitsImplementing<PrimaryBuilding>().Any(b => b.IsPrimary))
				.ThenByDescending(p => p.Actor.ActorID)
				.FirstOrDefault().Actor;
			// Integer math: a normal time of 333 becomes 266.
			return selected != null && selected.TraitsImplementing<CovenantDecreeProducer>().Any(p => p.AuthorizedFor(self.Owner)) ? normal * 80 / 100 : normal;
		}
	}
}
