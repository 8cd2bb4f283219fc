/*
 * Empties a killed carrier of all its passengers, one at a time, until none remain. Each passenger
 * is either killed by the same attacker or, when ejection applies, placed in a free subcell of the
 * carrier's cell at the end of the frame.
 */
using System.Linq;
using ZenlaTec.Mods.Common;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantWagonCargo : Cargo, INotifyKilled
	{
		public CovenantWagonCargo(ActorInitializer init, CovenantWagonCargoInfo info)
			: base(init, info) { }

		void INotifyKilled.Killed(Actor self, AttackInfo attack)
		{
			// Ejection needs EjectOnDeath and ground level. An empty UnloadTerrainTypes list
			// allows any terrain; otherwise the cell's terrain type must be listed.
			var eject = Info.EjectOnDeath && self.IsAtGroundLevel()
				&& (Info.UnloadTerrainTypes.Count == 0
					|| Info.UnloadTerrainTypes.Contains(self.World.Map.GetTerrainInfo(self.Location).Type));

			while (Passengers.Any())
			{
				var passenger = Unload(self);
				if (!eject)
				{
					passenger.Kill(attack.Attacker);
					continue;
				}

				// Placement waits for frame end, so the passenger may have died by then and is
				// checked first.
				self.World.AddFrameEndTask(world =>
				{
					if (passenger.IsDead)
						return;

					var mobile = passenger.Trait<Mobile>();
					var subCell = mobile.GetAvailableSubCell(self.Location, SubCell.Any, self);
					// If the cell has no free subcell, the passenger is killed instead of being
					// stacked.
					if (subCell == SubCell.Invalid)
					{
						passenger.Kill(attack.Attacker);
						return;
					}

					mobile.SetPosition(passenger, self.Location, subCell);
					world.Add(passenger);
					foreach (var notify in passenger.TraitsImplementing<INotifyBlockingMove>())
						notify.OnNotifyBlockingMove(passenger, passenger);
					passenger.Trait<Passenger>().OnEjectedFromKilledCargo(passenger);
				});
			}
		}
	}
}
