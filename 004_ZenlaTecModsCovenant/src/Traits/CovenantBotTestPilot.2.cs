/*
 * Lets a test switch on the native bot for a player by granting one of several configured
 * conditions and then activating the player's ModularBot. Activation comes either from direct
 * calls that choose full, squad, building-only or production-only mode, or from a matching network
 * order that grants the full-bot condition.
 */
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[TraitLocation(SystemActors.Player)]
	[Desc("Opt-in test pilot using the native bot; never activates during ordinary play.")]
	public class CovenantBotTestPilotInfo : TraitInfo
	{
		[GrantedConditionReference]
		public readonly string FullBotCondition = "enable-judah-ai";
		[GrantedConditionReference]
		public readonly string SquadCondition = "enable-judah-squad-test";
		[GrantedConditionReference]
		public readonly string BuilderCondition;
		[GrantedConditionReference]
		public readonly string ProductionCondition;

		public override object Create(ActorInitializer init)
		{
			return new CovenantBotTestPilot(init.Self, this);
		}
	}

	public class CovenantBotTestPilot : IResolveOrder
	{
		readonly Actor self;
		readonly CovenantBotTestPilotInfo info;
		/// <summary>
		/// Set by the first matching order, so repeated orders grant the condition at most once.
		/// </summary>
		bool networkPilotGranted;

		public CovenantBotTestPilot(Actor self, CovenantBotTestPilotInfo info)
		{
			this.self = self;
			this.info = info;
		}

		public void Activate(bool squadsOnly)
		{
			self.GrantCondition(squadsOnly ? info.SquadCondition : info.FullBotCondition);
			self.Trait<ModularBot>().Activate(self.Owner);
		}

		void IResolveOrder.ResolveOrder(Actor actor, Order order)
		{
			// Only this exact order string aimed at this actor is acted on; anything else returns
			// before touching state.
			if (order.OrderString != "CovenantNativeTestPilot" ||
				order.Subject != self || networkPilotGranted)
				return;

			networkPilotGranted = true;
			self.GrantCondition(info.FullBotCondition);
			// Every client grants the condition so world state stays in step, but only the local
			// owner outside a replay starts the bot.
			if (!self.World.IsReplay && self.Owner == self.World.LocalPlayer)
				self.Trait<ModularBot>().Activate(self.Owner);
		}

		public void ActivateBuildingOnly()
		{
			self.GrantCondition(info.BuilderCondition);
			self.Trait<ModularBot>().Activate(self.Owner);
		}

		public void ActivateProductionOnly()
		{
			// Production-only mode also grants the builder condition.
			self.GrantCondition(info.BuilderCondition);
			self.GrantCondition(info.ProductionCondition);
			self.Trait<ModularBot>().Activate(self.Owner);
		}
	}
}
