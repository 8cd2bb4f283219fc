/*
 * Shortens build times for a player whose chosen producer carries an enabled, authorized decree
 * marker. The marker authorizes whoever owns the actor when the trait is enabled. Any owner change
 * removes that authorization until the trait is enabled again. For each request the queue picks
 * one producer actor and applies 80 percent of the build time only when that actor is authorized
 * for the queue's owner.
 */
using System.Linq;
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
		[Sync] Player authorizedOwner;
		public CovenantDecreeProducer(CovenantDecreeProducerInfo info) : base(info) { }
		protected override void TraitEnabled(Actor self) { authorizedOwner = self.Owner; }
		void INotifyOwnerChanged.OnOwnerChanged(Actor self, Player oldOwner, Player newOwner) { authorizedOwner = null; }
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

		public CovenantDecreeProductionQueue(ActorInitializer init, CovenantDecreeProductionQueueInfo info) : base(init, info)
		{
			self = init.Self;
		}

		public override int GetBuildTime(ActorInfo unit, BuildableInfo buildable)
		{
			var time = base.GetBuildTime(unit, buildable);
			var type = buildable.BuildAtProductionType ?? Info.Type;
			// Candidates are the owner's enabled, unpaused producers of this type; a primary
			// building wins, then the highest ActorID.
			var primary = self.World.ActorsWithTrait<Production>()
				.Where(p => p.Actor.Owner == self.Owner && !p.Trait.IsTraitDisabled
					&& !p.Trait.IsTraitPaused && p.Trait.Info.Produces.Contains(type))
				.OrderByDescending(p => p.Actor.TraitsImplementing<PrimaryBuilding>().Any(b => b.IsPrimary))
				.ThenByDescending(p => p.Actor.ActorID)
				.FirstOrDefault().Actor;
			// Example: a base time of 1000 becomes 800, and 7 becomes 5 after integer division;
			// when primary is null, the base time stands.
			return primary != null && primary.TraitsImplementing<CovenantDecreeProducer>()
				.Any(p => p.AuthorizedFor(self.Owner)) ? time * 80 / 100 : time;
		}
	}
}
