/*
 * Runs a wall-enclosure test in stages that share cornerWalkers and wallBreach.
 * PrepareBarracksWall checks the enclosure, its corner frames, and that units spawned inside have
 * no path out, then orders them out anyway. PrepareResources confirms all eight stayed inside and
 * destroys one segment. PrepareMapGrid checks that a path now exists through the gap, so the
 * stages must run in this order.
 */
using System.Linq;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.Render;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		void PrepareBarracksWall()
		{
			var walls = world.Actors.Where(a => a.IsInWorld && a.Info.Name == WallType).ToArray();
			// A closed square ring with side wallSpan holds 4 * wallSpan segments, so a span of 8
			// gives 32.
			Check("paid-line-build-closed-enclosure", wallCorner == 4 && walls.Length == 4 * wallSpan);
			events.Add(new
			{
				sourceSpan = wallSpan,
				cornerBits = wallCorner,
				walls = walls.Select(a => new { id = a.ActorID, cell = a.Location.ToString() }).ToArray()
			});
			// These frames match wallCorners by index, so each corner segment must show the frame
			// at the same position.
			int[] expected = { 6, 12, 9, 3 };
			Check(
				"all-four-native-wall-corner-masks",
				wallCorners.Select((c, i) =>
				{
					var m = walls.SingleOrDefault(a => a.Location == wallOrigin + c);
					return m != null && m.TraitsImplementing<WithSpriteBody>().Single().DefaultAnimation.CurrentFrame == expected[i];
				}).All(ok => ok));
			// Units spawned inside each corner must find no native path out of the enclosure.
			for (var i = 0; i < 4; i++)
			{
				var outside = wallCorners[i];
				// Points diagonally inward, away from the corner: an X or Y of 0 gives +1,
				// otherwise -1, so corner (0,0) gives (1,1).
				var across = new CVec(outside.X == 0 ? 1 : -1, outside.Y == 0 ? 1 : -1);
				for (var j = 0; j < 2; j++)
				{
					var p = Spawn(j == 0 ? ActorType("ju_spearman", "eg_spearman") : ActorType("ju_covered_wagon", "eg_supply_wagon"), wallOrigin + outside + across * (j + 1), enemy, 100, true);
					// The target is one diagonal step outside the corner, beyond the ring.
					var target = wallOrigin + outside - across;
					cornerWalkers.Add(p);
					Check(
						$"corner-{i}-{j}-no-native-path",
						p.Trait<Mobile>().PathFinder.FindPathToTargetCell(
							 p,
							 new[] { p.Location },
							 target,
							 BlockedByActor.Stationary).Count
							== 0);
					// Ordering the move anyway lets PrepareResources confirm the unit did not slip
					// through.
					Move(p, target);
				}
			}
			// This segment sits on the top edge; if it is absent the value is null, which the ?.
			// in PrepareResources tolerates.
			wallBreach = walls.SingleOrDefault(a => a.Location == wallOrigin + new CVec(4, 0));
			Game.RunAfterTick(Game.TakeScreenshot);
		}

		void PrepareResources()
		{
			// The count of 8 is 4 corners times 2 units, and the strict bounds place each unit
			// within the ring.
			Check(
				"infantry-and-wagons-cannot-sneak-through-corners",
				cornerWalkers.Count == 8
					&& cornerWalkers.All(a =>
						Alive(a)
						&& a.Location.X > wallOrigin.X
						&& a.Location.X < wallOrigin.X + wallSpan
						&& a.Location.Y > wallOrigin.Y
						&& a.Location.Y < wallOrigin.Y + wallSpan));

			// Damage of twice MaxHP is meant to destroy the segment outright.
			wallBreach?.InflictDamage(player.PlayerActor, new Damage(wallBreach.Trait<Health>().MaxHP * 2));
		}

		void PrepareMapGrid()
		{
			// The cell (4,-1) lies just outside the breached segment.
			Check(
				"destroyed-wall-opens-native-path",
				!Alive(wallBreach)
					&& cornerWalkers.Count == 8
					&& cornerWalkers.All(a => a.Trait<Mobile>().PathFinder.FindPathToTargetCell(
						a,
						new[] { a.Location },
						wallOrigin + new CVec(4, -1),
						BlockedByActor.Stationary).Count > 0));

			foreach (var p in cornerWalkers)
				Move(p, wallOrigin + new CVec(4, -1));
		}

		bool DisplacedBelowWall(Actor a) => a.Location.Y < wallOrigin.Y;

		sealed class BalanceFight
		{
			public string Name;
			public Actor Mighty;
			public Actor[] Opponents;
			public CovenantAttackTelemetry Trace;
			public int EndTick;
		}

		sealed class BalanceSiege
		{
			public Actor Unit;
			public Actor Target;
			public CPos Goal;
			public int Arrival;
			public int WindowHp, Damage;
		}

		sealed class PendingUnit
		{
			public string Type;
			public Actor Producer;
			public Actor[] Barriers;
			public int BlockedAt;
			public int ReleasedAt;
		}
	}

	[Desc("Opt-in Babylonian opening economy, production, movement and combat acceptance fixture.")]
	public class CovenantBabylonFixtureInfo : TraitInfo
	{
		public override object Create(ActorInitializer init) { return new CovenantBabylonFixture(); }
	}
}
