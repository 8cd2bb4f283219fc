using System;
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed partial class CovenantUnitProbe
	{
		/// <summary>
		/// The movers run the eight-leg circuit one after another: each leg's goal is ordered once the mover stands idle
		/// on the last one. Every tick records each moving mover's step direction (its octant, 0 = north, counting
		/// counter-clockwise, as facings do) and how far its facing is from it; a mover that has finished its circuit
		/// records where and how it rests.
		/// </summary>
		void TickMovement(int tick)
		{
			if (movers.Count == 0)
				return;
			foreach (var (actor, index) in movers.Select((a, i) => (a, i)))
			{
				if (!Alive(actor))
					continue;
				var delta = actor.CenterPosition - previous[actor];
				previous[actor] = actor.CenterPosition;
				if (delta.X != 0 || delta.Y != 0)
				{
					var octant = Array.IndexOf(Mobile.Directions, new CVec(Math.Sign(delta.X), Math.Sign(delta.Y)));
					directions[actor].Add(octant);
					var error = Math.Abs(actor.Trait<IFacing>().Facing.Angle - octant * 128) % 1024;
					facingErrors[actor] = Math.Max(facingErrors[actor], Math.Min(error, 1024 - error));
				}
				else if (index < activeMover && actor.IsIdle)
				{
					resting[actor].Add(actor.CenterPosition);
					restingFacings[actor].Add(actor.Trait<IFacing>().Facing.Angle);
				}
			}

			if (activeMover >= movers.Count)
				return;
			var mover = movers[activeMover];
			if (stage >= 0 && (!mover.IsIdle || mover.Location != Goal(activeMover, stage)))
				return;
			if (stage >= 0)
				completedStages++;
			if (++stage == circuit.Length)
			{
				stage = -1;
				activeMover++;
				return;
			}

			Move(mover, Goal(activeMover, stage));
		}
	}
}
