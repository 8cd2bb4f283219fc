/*
 * Lets a bot player recover from a water deficit by cancelling building production that does not
 * supply water. It acts every 25 ticks, and only while ExcessPower is below zero and one enabled
 * BaseBuilderBotModule exists. For each Building queue, it cancels the front item when that item
 * is unfinished and not a water type, and some buildable positive-water structure is affordable
 * with cash plus that item's refund.
 */
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[TraitLocation(SystemActors.Player)]
	[Desc("Lets the native base builder replace lost water supply before finishing nonessential construction.")]
	public sealed class CovenantWaterRecoveryBotModuleInfo : ConditionalTraitInfo, Requires<PowerManagerInfo>
	{
		public override object Create(ActorInitializer init) { return new CovenantWaterRecoveryBotModule(init.Self, this); }
	}

	public sealed class CovenantWaterRecoveryBotModule : ConditionalTrait<CovenantWaterRecoveryBotModuleInfo>, IBotTick
	{
		readonly Actor self;
		readonly PowerManager water;
		readonly PlayerResources resources;
		public int EmergencyCancellations { get; private set; }

		public CovenantWaterRecoveryBotModule(Actor self, CovenantWaterRecoveryBotModuleInfo info)
			: base(info)
		{
			this.self = self;
			water = self.Trait<PowerManager>();
			resources = self.Trait<PlayerResources>();
		}

		void IBotTick.BotTick(IBot bot)
		{
			if (self.World.WorldTick % 25 != 0 || water.ExcessPower >= 0)
				return;
			// SingleOrDefault throws if more than one builder is enabled.
			var builder = self.TraitsImplementing<BaseBuilderBotModule>().SingleOrDefault(b => !b.IsTraitDisabled);
			if (builder == null)
				return;
			foreach (var queue in self.TraitsImplementing<ProductionQueue>().Where(q => q.Info.Type == "Building"))
			{
				var current = queue.AllQueued().FirstOrDefault();
				if (current == null || current.Done || builder.Info.PowerTypes.Contains(current.Item))
					continue;
				// A refinery is kept in production while the owner has no living refinery.
				if (builder.Info.RefineryTypes.Contains(current.Item) && !self.World.Actors.Any(a => a.Owner == self.Owner
					&& !a.IsDead && builder.Info.RefineryTypes.Contains(a.Info.Name)))
					continue;
				var powers = queue.BuildableItems().Where(a => builder.Info.PowerTypes.Contains(a.Name)
					&& a.TraitInfos<PowerInfo>().Where(p => p.EnabledByDefault).Sum(p => p.Amount) > 0).ToArray();
				// Refund is the amount already paid. With TotalCost 500 and RemainingCost 200, 300
				// returns. At 400 cash, a water building costing up to 700 qualifies.
				var refund = current.TotalCost - current.RemainingCost;
				if (powers.Any(a => queue.GetProductionCost(a) <= resources.GetCashAndResources() + refund))
				{
					// Each cancellation is queued as an order and counted in
					// EmergencyCancellations.
					bot.QueueOrder(Order.CancelProduction(queue.Actor, current.Item, 1));
					EmergencyCancellations++;
				}
			}
		}
	}
}
