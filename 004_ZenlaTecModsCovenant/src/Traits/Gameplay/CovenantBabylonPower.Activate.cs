using System;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public partial class CovenantBabylonPower
	{
		/// <summary>
		/// Starts the warning countdown on a cell the power can hit; any other cell leaves the
		/// charge untouched. Legions records its originals (by ActorID, up to Count) at cast time.
		/// </summary>
		public override void Activate(Actor self, Order order, SupportPowerManager manager)
		{
			var cell = self.World.Map.CellContaining(order.Target.CenterPosition);
			if (!CanTarget(cell))
				return;

			base.Activate(self, order, manager);
			castingOwner = self.Owner;
			target = cell;
			pendingOriginals = info.Kind == BabylonPowerKind.Legions
				? Targets(cell).Take(info.Count).Select(a => a.ActorID).ToArray() : Array.Empty<uint>();
			countdown = info.WarningTicks;
			if (info.WarningActor != null)
				warning = self.World.CreateActor(info.WarningActor, new TypeDictionary { new OwnerInit(self.Owner), new LocationInit(cell) });
		}

		sealed partial class BabylonTarget
		{
			public BabylonTarget(string order, SupportPowerManager manager, CovenantBabylonPower power)
				: base(order, manager, power.info, MouseButton.Left)
			{
				this.power = power;
			}
		}
	}
}
