/*
 * Creates covenant wagon cargo from the CargoInfo settings. The attribute describes it as cargo
 * that ejects infantry into distinct free subcells when the wagon is destroyed.
 */
using System.Linq;
using ZenlaTec.Activities;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Activities;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	[Desc("Native cargo with distinct available infantry subcells when ejecting from a destroyed wagon.")]
	public sealed class CovenantWagonCargoInfo : CargoInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantWagonCargo(init, this); }
	}
}
