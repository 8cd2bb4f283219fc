using ZenlaTec.Mods.Common.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public partial class CovenantEgyptSummonPower
	{
		/// <summary>
		/// Starts the summon countdown on a visible cell inside the map while no summon is pending;
		/// any other order leaves the charge untouched.
		/// </summary>
		public override void Activate(Actor self, Order order, SupportPowerManager manager)
		{
			var cell = self.World.Map.CellContaining(order.Target.CenterPosition);
			if (countdown >= 0 || !CanTarget(cell))
				return;

			base.Activate(self, order, manager);
			castingOwner = self.Owner;
			target = cell;
			countdown = summon.WarningTicks;
		}

		partial class EgyptTarget
		{
			public EgyptTarget(string order, SupportPowerManager manager, CovenantEgyptSummonPower power)
				: base(order, manager, power.summon, MouseButton.Left)
			{
				this.power = power;
			}
		}
	}
}
