/*
 * Runs a scripted siege check in which a player's sling engine attacks an enemy watchtower that
 * the enemy keeps repairing. Tick schedules Prepare at tick 25 as a frame-end task. After that it
 * records when the tower dies, whether a repair was ever active, and orders repairs while the
 * tower is damaged. Passed and Report read that state together with the engine's shot telemetry.
 */
using System;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed class CovenantSiegeBalanceProbe
	{
		readonly World world;
		readonly Player player, enemy;
		Actor siege, tower;
		int initialHp;
		int deathTick;
		int repairSpendStart;
		bool repairObserved;
		public CPos? FocusCell { get; private set; }
		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		public CovenantSiegeBalanceProbe(World world, Player player)
		{
			this.world = world;
			this.player = player;
			enemy = world.Players.Single(p => p.InternalName == "Egypt");
		}
		void Prepare()
		{
			// Disposes every actor that has health, so only the two actors created below take
			// part; ToArray snapshots the list before disposal changes it.
			foreach (var a in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>()).ToArray())
				a.Dispose();
			var info = world.Map.Rules.Actors["ju_watchtower"];
			var cell = world.Map.FindTilesInCircle(new CPos(21, 36), 12)
				.First(c => BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>(), null));
			tower = world.CreateActor("ju_watchtower", new TypeDictionary
			{
				new OwnerInit(enemy),
				new LocationInit(cell),
				new ZenlaTec.Mods.Common.Traits.HealthInit(100),
			});
			initialHp = tower.Trait<Health>().HP;
			// Damage is measured against initialHp, so the tower must start at MaxHP.
			if (initialHp != tower.Trait<Health>().MaxHP)
				throw new InvalidOperationException("Siege test target must start at full health.");
			siege = world.CreateActor("ju_sling_engine", new TypeDictionary
			{
				new OwnerInit(player),
				new LocationInit(new CPos(8, 37)),
			});
			var mobile = siege.Trait<Mobile>();
			var target = Target.FromActor(tower);
			// Takes an enterable cell between 7 and 8 cells from the tower, nearest to 7 west and
			// 1 south of it, so the engine fires close to the 8192 range checked in Passed.
			var position = world.Map.FindTilesInCircle(cell, 12)
				.Where(c => mobile.CanEnterCell(c, null, BlockedByActor.All) &&
					target.IsInRange(world.Map.CenterOfCell(c), WDist.FromCells(8)) &&
					!target.IsInRange(world.Map.CenterOfCell(c), WDist.FromCells(7)))
				.OrderBy(c => (c - (cell + new CVec(-7, 1))).LengthSquared)
				.First();
			siege.Trait<IPositionable>().SetPosition(siege, position);
			FocusCell = cell + new CVec(-3, 2);
			// Baseline so RepairSpent counts only spending after setup.
			repairSpendStart = enemy.PlayerActor.Trait<PlayerResources>().Spent;
			world.IssueOrder(new Order("Attack", siege, target, false));
		}
		public void Tick(int tick)
		{
			if (tick == 25)
				world.AddFrameEndTask(_ => Prepare());
			// Nothing is tracked until Prepare has created the tower.
			if (tower == null)
				return;
			if (!Alive(tower))
			{
				// Keeps the first tick the tower was seen dead.
				if (deathTick == 0)
					deathTick = tick;
				return;
			}
			var repair = tower.Trait<RepairableBuilding>();
			repairObserved |= repair.RepairActive;
			// Every 25 ticks, reissues a repair if the tower is damaged and no repair is active.
			if (tick % 25 == 0 && tower.Trait<Health>().HP < initialHp && !repair.RepairActive)
				world.IssueOrder(new Order("RepairBuilding", enemy.PlayerActor, Target.FromActor(tower), false));
		}
		int RepairSpent { get { return enemy.PlayerActor.Trait<PlayerResources>().Spent - repairSpendStart; } }
		CovenantAttackTelemetry Trace { get { return siege.Trait<CovenantAttackTelemetry>(); } }
		public bool Passed
		{
			get
			{
				// Requires the tower dead, the engine alive, a repair seen and paid for, and at
				// least five shots, each at the tower, in range and with maximum range 8192.
				return tower != null && !Alive(tower) && Alive(siege) && repairObserved && RepairSpent > 0 &&
					Trace.Shots.Count >= 5 && Trace.Shots.All(s =>
						s.Target == tower.ActorID && s.InRange && s.MaximumRange == 8192);
			}
		}
		public object Report { get { return new { initialHp, finalHp = Alive(tower) ? tower.Trait<Health>().HP : 0,
			deathTick, repairObserved, repairSpend = RepairSpent, siegeAlive = Alive(siege),
			shots = siege == null ? null : Trace.Shots }; } }
	}

	public class CovenantSiegeCloseoutFixtureInfo : TraitInfo<CovenantSiegeCloseoutFixture> {}
}
