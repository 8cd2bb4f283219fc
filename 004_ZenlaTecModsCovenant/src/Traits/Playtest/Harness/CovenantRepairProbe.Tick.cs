using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed partial class CovenantRepairProbe
	{
		int drained;

		/// <summary>
		/// Tick 25 sets up a well and clears the units; tick 50 empties the treasury and sends a damaged cart to the
		/// tent, which must wait there unpaid until tick 200 gives the money back. The repair then runs to full health
		/// (its spending is the repair cost) and the cart goes back to harvesting. A second damaged cart, sent at tick
		/// 600, is ordered away at tick 610 and must arrive still damaged.
		/// </summary>
		public void Tick(int tick)
		{
			if (tick == 25)
				world.AddFrameEndTask(PrepareWell);
			if (tick == 50)
			{
				waterAvailable = player.PlayerActor.Trait<PowerManager>().ExcessPower >= 0;
				drained = economy.GetCashAndResources();
				economy.TakeCash(drained);
				spentAtStart = economy.Spent;
				world.AddFrameEndTask(SpawnRepairCart);
			}

			if (cart == null)
				return;
			var health = cart.Trait<Health>();
			if (tick < 200)
				reachedBayWithoutFunds |= cart.Trait<Mobile>().CanEnterTargetNow(cart, Target.FromActor(tent));
			if (tick == 200)
			{
				noFundsWait = reachedBayWithoutFunds && health.HP < health.MaxHP && economy.Spent == spentAtStart;
				economy.GiveCash(drained);
			}

			if (fullTick == 0 && tick > 200 && health.HP == health.MaxHP)
			{
				fullTick = tick;
				repairCost = economy.Spent - spentAtStart;
			}

			departed |= fullTick > 0 && !cart.Trait<Mobile>().CanEnterTargetNow(cart, Target.FromActor(tent));
			if (tick == 600)
				world.AddFrameEndTask(SpawnInterruptedCart);
			if (tick == 610 && interrupted != null)
			{
				world.IssueOrder(new Order("Move", interrupted, Target.FromCell(world, interruptGoal), false));
				interruptIssued = true;
			}

			if (interruptIssued && !interruptArrived && interrupted.Location == interruptGoal)
			{
				interruptArrived = true;
				interruptHpAtArrival = interrupted.Trait<Health>().HP;
				interruptStayedDamaged = interruptHpAtArrival < interrupted.Trait<Health>().MaxHP;
			}

			if (tick % 100 == 0)
				samples.Add(new { tick, cell = cart.Location.ToString(), hp = health.HP, spent = economy.Spent - spentAtStart, held = cart.Trait<IStoresResources>().ContentsSum });
		}
	}
}
