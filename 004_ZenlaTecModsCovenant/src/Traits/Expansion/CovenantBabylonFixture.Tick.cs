/*
 * Advances the babylon-core fixture tick by tick. Set-up steps are scheduled through At up to tick
 * 60, followed by per-tick observation, staging, walking legs, directed fights and the report.
 * Shared fields carry state between ticks, while movementStart and fightsAt mark which phase a
 * tick is in.
 */
using System.Linq;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	// The babylon-core schedule: starting state, locked and restored prerequisites, paid
	// production and placement, staging, eight two-cell legs, rest, directed fights, report.
	public sealed partial class CovenantBabylonFixture
	{
		const int LegTicks = 100;
		int fightsAt;

		void Tick()
		{
			At(10, CheckStartingState);
			At(20, OrderLockedProduction);
			At(45, CheckLockedOrdersRejected);
			At(50, RestoreBarracks);
			At(60, StartPaidProduction);
			// Nothing is observed before paid production starts at tick 60.
			if (tick <= 60)
				return;
			ObserveCarts();
			PlaceBuildings();
			// A produced mobile actor counts as exited once no building stands on its cell.
			foreach (var a in Produced.Where(a => a.Info.HasTraitInfo<MobileInfo>() && !world.ActorMap.GetActorsAt(a.Location).Any(b => b.Info.HasTraitInfo<BuildingInfo>())))
				exited.Add(a.ActorID);
			// The empty movers check limits staging to a single call, made once one of each of the
			// three unit types exists.
			if (movers.Count == 0 && new[] { "ba_spearman", "ba_bowman", "ba_tribute_cart" }.All(t => Produced.Any(a => a.Info.Name == t)))
				StageMovers();
			foreach (var a in movers.Where(a => IsStaged(a) || IsCartStaged(a)))
				if (stagedStops.Add(a))
					world.IssueOrder(new Order("Stop", a, false));
			// movementStart works as a once-only latch. The spend check expects the sum of the six
			// items' Valued costs since spentAtStart.
			if (movementStart == 0 && movers.Count == 3 && movers.All(IsStaged) && placed.Count == 3)
			{
				movementStart = tick;
				var rules = world.Map.Rules.Actors;
				Check("paid-production-spend", economy.Spent - spentAtStart == new[] { "ba_spearman", "ba_bowman", "ba_tribute_cart", "ba_well", "ba_barracks", "ba_storehouse" }.Sum(t => rules[t].TraitInfo<ValuedInfo>().Cost));
				Check("paid-buildings-placed", placed.SetEquals(new[] { "ba_well", "ba_barracks", "ba_storehouse" }));
				Check("produced-units-exit", movers.All(HasExited));
			}

			if (movementStart > 0)
				Walk();
			if (fightsAt > 0 && tick == fightsAt + 250)
			{
				// Zip pairs non-cart movers with targets in order and drops any surplus. A fight
				// passes when its target lost HP and the mover recorded a shot.
				foreach (var (actor, target) in movers.Where(a => a.Info.Name != "ba_tribute_cart").Zip(targets))
					Check(actor.Info.Name + "-directed-fight", target.Trait<Health>().HP < target.Trait<Health>().MaxHP && attackTelemetry.TryGetValue(actor, out var t) && t.Shots.Count > 0);
				Check("harvest-deliveries", originalCarts.All(HasDeliveredEnough));
				Finish();
			}

			if (tick % 250 == 0)
				WriteProgress();
			if (tick == 6000)
				Finish("babylon-core did not complete within 6000 ticks");
		}

		/// <summary>A cart's load that drops beside its storehouse is a delivery the storehouse accepted.</summary>
		void ObserveCarts()
		{
			foreach (var cart in originalCarts.Where(Alive))
			{
				var now = cart.Trait<IStoresResources>().ContentsSum;
				// A drop in load within LengthSquared 9 of a storehouse counts as a delivery:
				// offset (2,2) gives 8 and counts, (3,1) gives 10 and does not.
				if (now < cargo[cart] && world.Actors.Any(a => IsStorehouse(a) && (a.Location - cart.Location).LengthSquared <= 9))
				{
					delivered[cart] += cargo[cart] - now;
					accepted++;
				}

				cargo[cart] = now;
			}
		}

		void Walk()
		{
			var step = tick - movementStart;
			// With 100-tick legs, step 250 falls in leg 2, fifty ticks after that leg's goals were
			// set.
			var leg = step / LegTicks;
			if (step == 0)
				foreach (var a in movers)
					previous[a] = a.CenterPosition;
			if (step % LegTicks == 0 && leg < Compass.Length)
			{
				if (leg > 0)
					ObserveArrival();
				movementOffset = Compass[leg] * 2;
				foreach (var a in movers.Where(Alive))
				{
					goals[a] = a.Location + movementOffset;
					Move(a, goals[a]);
				}
			}

			if (step == Compass.Length * LegTicks)
				FinishMovement();
			if (step < Compass.Length * LegTicks)
				foreach (var a in movers.Where(Alive))
				{
					var d = a.CenterPosition - previous[a];
					previous[a] = a.CenterPosition;
					if (d.X == 0 && d.Y == 0)
						continue;
					// The sign of this tick's displacement picks the Compass sector, and the
					// facing must equal sector times 128.
					var sector = System.Array.IndexOf(Compass, new CVec(System.Math.Sign(d.X), System.Math.Sign(d.Y)));
					directions[a].Add(sector);
					if (a.Trait<Mobile>().Facing.Angle != sector * 128)
						movementFacingErrors++;
				}
			else if (step > Compass.Length * LegTicks + 10 && step <= Compass.Length * LegTicks + 60)
				foreach (var a in movers.Where(Alive))
				{
					restingPositions[a].Add(a.CenterPosition);
					restingFacings[a].Add(a.Trait<Mobile>().Facing.Angle);
				}

			if (step == Compass.Length * LegTicks + 60)
			{
				StartFights();
				fightsAt = tick;
				Game.RunAfterDelay(100, CenterOnFights);
			}
		}
	}
}
