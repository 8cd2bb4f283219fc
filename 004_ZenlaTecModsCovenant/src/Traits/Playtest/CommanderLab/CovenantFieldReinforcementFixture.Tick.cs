/*
 * Each tick, it first waits for the front to start moving before the recruits come in. It then
 * tracks the most units on one cell, the longest pause out of weapon range, the first tick past
 * column 46 and the target's lowest HP. It samples every 50 ticks. The checks are written once the
 * target has been hurt for SettleTicks, or once AttackTimeout has passed since reinforcement.
 */
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantFieldReinforcementFixture
	{
		// Stages: seed the field squad; once the native march has the squad moving, add the
		// recruits; then watch the march, collisions and the target's HP until the target is hit
		// or the time runs out.
		const int MarchTimeout = 300, AttackTimeout = 1500, SettleTicks = 100, SampleInterval = 50;

		void Tick()
		{
			if (tick == 1)
			{
				Frame(SeedFieldSquad);
				return;
			}

			// Until seeding sets fieldSquad, the ticks do nothing.
			if (fieldSquad == null)
				return;

			if (!reinforcing)
			{
				if (front.Any(a => Alive(a) && !a.IsIdle))
				{
					reinforcing = true;
					Frame(Reinforce);
				}
				else if (tick > MarchTimeout)
					Finish("The native field squad never started its march.");

				return;
			}

			// Measuring waits until reinforcedAt is set.
			if (reinforcedAt == 0)
				return;

			var units = front.Concat(recruits).Where(Alive).ToArray();
			// The (int?) cast makes Max return null when no unit is alive, and ?? turns that into
			// 0.
			maximumOverlap = System.Math.Max(maximumOverlap, units.GroupBy(a => a.Location).Max(g => (int?)g.Count()) ?? 0);
			foreach (var actor in front.Where(Alive))
			{
				var moved = actor.CenterPosition != last[actor];
				last[actor] = actor.CenterPosition;
				// Moving or being in range resets the count; otherwise it grows by one per tick,
				// and the check allows at most 75.
				stationary[actor] = moved || InRange(actor) ? 0 : stationary.GetValueOrDefault(actor) + 1;
				longestPause = System.Math.Max(longestPause, stationary[actor]);
				if (crossedAt == 0 && actor.Location.X > 46)
					crossedAt = tick;
			}

			var hp = Alive(target) ? targetHealth.HP : 0;
			lowestHP = System.Math.Min(lowestHP, hp);
			if (damageAt == 0 && hp < initialHP)
				damageAt = tick;

			if ((tick - reinforcedAt) % SampleInterval == 0)
				samples.Add(new { tick, units = units.Select(Sample).ToArray() });

			// This keeps running until the target has been hurt for SettleTicks or AttackTimeout
			// runs out. For example, first damage at reinforcedAt+400 ends the test at +500.
			if ((damageAt == 0 || tick - damageAt < SettleTicks) && tick - reinforcedAt < AttackTimeout)
				return;

			checks["field-squad-advances-six-cells-after-recruitment"] = front.Where(Alive).All(Advanced);
			checks["native-weapons-damage-the-target"] = lowestHP < initialHP;
			checks["target-damaged-within-sixty-seconds-of-recruitment"] = damageAt > 0 && damageAt - reinforcedAt <= AttackTimeout;
			checks["field-squad-keeps-its-members"] = front.Where(Alive).All(fieldSquad.Units.Contains);
			checks["front-never-stalls-out-of-range-over-three-seconds"] = longestPause <= 75;
			checks["no-cell-holds-more-than-five-units"] = maximumOverlap <= 5;
			if (choke)
				checks["field-squad-crosses-the-choke-gap"] = crossedAt > 0;

			Finish();
		}

		bool InRange(Actor actor)
		{
			var attack = actor.TraitsImplementing<AttackBase>().FirstOrDefault();
			// A unit without an attack, or facing a dead target, counts as in range, so its pause
			// never grows.
			if (attack == null || !Alive(target))
				return true;

			// The weapon reach is widened by 724, and the long keeps range*range from overflowing
			// int.
			var range = attack.GetMaximumRangeVersusTarget(Target.FromActor(target)).Length + 724L;
			return (target.CenterPosition - actor.CenterPosition).HorizontalLengthSquared <= range * range;
		}
	}
}
