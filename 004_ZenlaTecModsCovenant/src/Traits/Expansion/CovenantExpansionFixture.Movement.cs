using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// The movement and art stages that the mode switch names: the test units walk eight two-cell
	// legs, one per Compass direction, and are sampled every tick.
	public sealed partial class CovenantExpansionFixture
	{
		const int FirstLeg = 100, LegTicks = 150;

		void Movement()
		{
			At(50, SetUpMovement);
			WalkLegs();
			var rest = FirstLeg + Compass.Length * LegTicks;
			if (tick > rest && tick <= rest + 50)
				foreach (var unit in movers.Where(Alive))
				{
					restPositions[unit].Add(unit.CenterPosition);
					restFacings[unit].Add(unit.Trait<Mobile>().Facing.Angle);
				}

			if (tick == rest + 50)
			{
				Check("all-units-eight-native-directions", movers.Count == TestUnits.Length && movers.All(Alive) && directions.Values.All(d => d.Count == 8));
				Check("all-legs-arrive-at-their-cells", arrivedLegs == legs && legs == Compass.Length);
				Check("facing-follows-travel", movers.All(a => facingErrors[a] == 0));
				Check("no-idle-jitter", movers.All(a => restPositions[a].Count == 1 && restFacings[a].Count == 1));
				events.Add(new { legs, arrivedLegs, units = movers.Select(FacingResult).ToArray() });
				Finish();
			}
		}

		void BabylonArt()
		{
			At(50, SetUpArt);
			WalkLegs();
			var end = FirstLeg + Compass.Length * LegTicks;
			At(end, Reload);
			At(end + 50, () =>
			{
				Check("damaged-buildings-survive", artBuildings.Where(a => a.Info.HasTraitInfo<WithDeathAnimationInfo>()).All(Alive));
				HealReload();
			});
			At(end + 100, () =>
			{
				Check("destroyed-buildings-removed", artBuildings.Take(3).All(a => !Alive(a)));
				UnitReload();
			});
			At(end + 150, () =>
			{
				Check("destroyed-units-removed", movers.Take(4).All(a => !Alive(a)) && movers.Skip(4).All(Alive));
				events.Add(new { units = movers.Where(Alive).Select(ScreenPosition).ToArray(), buildings = artBuildings.Where(Alive).Select(ScreenPosition).ToArray() });
				Finish();
			});
			if (tick == end + 10 || tick == end + 60 || tick == end + 110)
				Game.RunAfterTick(Game.TakeScreenshot);
		}

		/// <summary>
		/// From FirstLeg, every LegTicks ticks, each mover is sent two cells in the next Compass
		/// direction; a leg counts as arrived when every mover stands on its cell at the end of it.
		/// Each step a mover takes adds its Compass sector, and a facing that differs from the step's
		/// is an error.
		/// </summary>
		void WalkLegs()
		{
			if (tick < FirstLeg || movers.Count == 0)
				return;
			var leg = (tick - FirstLeg) / LegTicks;
			if ((tick - FirstLeg) % LegTicks == 0 && leg < Compass.Length)
			{
				if (leg > 0 && movers.All(a => Alive(a) && a.Location == destinations[a]))
					arrivedLegs++;
				movementOffset = Compass[leg] * 2;
				foreach (var unit in movers.Where(Alive))
				{
					destinations[unit] = unit.Location + movementOffset;
					Move(unit, destinations[unit]);
				}

				legs++;
			}
			else if (tick == FirstLeg + Compass.Length * LegTicks && movers.All(a => Alive(a) && a.Location == destinations[a]))
				arrivedLegs++;

			foreach (var unit in movers.Where(Alive))
			{
				var step = unit.CenterPosition - previous[unit];
				previous[unit] = unit.CenterPosition;
				if (step.X == 0 && step.Y == 0)
					continue;
				var sector = System.Array.IndexOf(Compass, new CVec(System.Math.Sign(step.X), System.Math.Sign(step.Y)));
				directions[unit].Add(sector);
				if (!facingErrors.ContainsKey(unit))
					continue;
				var error = System.Math.Abs(unit.Trait<Mobile>().Facing.Angle - sector * 128);
				error = System.Math.Min(error, 1024 - error);
				facingStreaks[unit] = error > 0 ? facingStreaks[unit] + 1 : 0;
				if (error > 0)
					facingErrors[unit]++;
				largestFacingErrors[unit] = System.Math.Max(largestFacingErrors[unit], error);
				largestFacingStreaks[unit] = System.Math.Max(largestFacingStreaks[unit], facingStreaks[unit]);
			}
		}
	}
}
