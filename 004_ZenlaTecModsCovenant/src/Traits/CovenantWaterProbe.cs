/*
 * Holds the state and helpers of a scripted water-supply probe for one player against one enemy.
 * It spawns and orders actors, places wells, records production remaining times, and collects tick
 * stamps and flags. Passed combines these into one verdict, and Report exposes them. The
 * constructor needs exactly one Building, Infantry and Vehicle queue, plus exactly one repair tent
 * and one watchtower owned by the player; otherwise Single throws. Measure fills the remaining
 * table in matching Start/End pairs that Rate later compares.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	sealed partial class CovenantWaterProbe
	{
		readonly World world;
		readonly Player player;
		readonly PowerManager water, enemyWater;
		readonly ProductionQueue buildings, infantry, vehicles;
		readonly Actor tent, tower;
		readonly List<object> samples = new List<object>();
		/// <summary>
		/// Keys are prefix plus "Start" or "End". Each array holds the remaining time of the first
		/// infantry item, then the first vehicle item, with -1 for an empty queue.
		/// </summary>
		readonly Dictionary<string, int[]> remaining = new Dictionary<string, int[]>();
		Actor well, cart;
		/// <summary>
		/// Scans every world actor on each read, so the count reflects wells destroyed or captured
		/// since the last read.
		/// </summary>
		int WellCount => world.Actors.Count(a => a.Owner == player && a.Info.Name == "ju_well" && !a.IsDead);
		static bool Alive(Actor actor) => actor != null && actor.IsInWorld && !actor.IsDead;
		bool Normal => water.PowerState == PowerState.Normal;
		int placements;
		int nextPlacement;
		int firstCompleted;
		int secondCompleted;
		int captureTick, recaptureTick;
		int aiStart, aiBuiltTick, aiRebuiltTick;
		int firstRepairHp, secondRepairHp;
		bool initialShortage, repairWaited, supplyHeldDuringMake, firstRecovery, repaired, destroyedShortage;
		bool secondRepairWaited, secondRepairResumed;
		bool captureAccounting, recaptureAccounting, aiWasShort;
		bool uiChecked;
		readonly HashSet<uint> destroyedAiWells = new HashSet<uint>();
		readonly Player enemy;

		public CovenantWaterProbe(World world, Player player, Player enemy)
		{
			this.world = world;
			this.player = player;
			this.enemy = enemy;
			water = player.PlayerActor.Trait<PowerManager>();
			enemyWater = enemy.PlayerActor.Trait<PowerManager>();
			var queues = player.PlayerActor.TraitsImplementing<ProductionQueue>().ToArray();
			buildings = queues.Single(q => q.Info.Type == "Building");
			infantry = queues.Single(q => q.Info.Type == "Infantry");
			vehicles = queues.Single(q => q.Info.Type == "Vehicle");
			tent = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_repair_tent");
			tower = world.Actors.Single(a => a.Owner == player && a.Info.Name == "ju_watchtower");
		}

		/// <summary>
		/// Health goes through HealthInit, with 100 as the default. Mobile actors are moved to the
		/// nearest moveable cell, and any AutoTarget is set to HoldFire so spawned units do not
		/// start fights on their own.
		/// </summary>
		Actor Spawn(string type, Player owner, CPos near, int health = 100)
		{
			var actor = world.CreateActor(type, new TypeDictionary
			{
				new OwnerInit(owner),
				new LocationInit(near),
				new HealthInit(health),
			});
			var mobile = actor.TraitOrDefault<Mobile>();
			if (mobile != null)
				mobile.SetPosition(actor, mobile.NearestMoveableCell(near));

			var autoTarget = actor.TraitOrDefault<AutoTarget>();
			if (autoTarget != null)
				autoTarget.SetStance(actor, UnitStance.HoldFire);
			return actor;
		}

		void RepairCart()
		{
			world.IssueOrder(new Order("Repair", cart, Target.FromActor(tent), false));
		}

		void StartUnits()
		{
			world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_spearman", 1));
			world.IssueOrder(Order.StartProduction(player.PlayerActor, "ju_scout_rider", 1));
		}

		void Measure(string key) =>
			remaining[key] = new[]
			{
				infantry.AllQueued().FirstOrDefault()?.RemainingTime ?? -1,
				vehicles.AllQueued().FirstOrDefault()?.RemainingTime ?? -1,
			};

		/// <summary>
		/// True only when both entries exist and, for both queues, both times are positive and
		/// start minus end equals delta. For example, start {300, 500} and end {280, 480} with
		/// delta 20 pass. Any -1 fails.
		/// </summary>
		bool Rate(string prefix, int delta) =>
			remaining.TryGetValue(prefix + "Start", out var start)
			&& remaining.TryGetValue(prefix + "End", out var end)
			&& start.Zip(end).All(p => p.First > 0 && p.Second > 0 && p.First - p.Second == delta);

		/// <summary>
		/// Places at most two wells, at least 20 ticks apart, and only once a finished well sits in
		/// the building queue. A placement at tick 100 allows the next from tick 120. It takes the
		/// first placeable cell within radius 5 of (5,28) that is close enough to the base; First
		/// throws if none qualifies.
		/// </summary>
		void PlaceWell(int tick)
		{
			if (placements >= 2 || tick < nextPlacement
				|| !buildings.AllQueued().Any(i => i.Item == "ju_well" && i.Done))
				return;

			var info = world.Map.Rules.Actors["ju_well"];
			var building = info.TraitInfo<BuildingInfo>();
			var cell = world.Map.FindTilesInCircle(new CPos(5, 28), 5)
				.First(c => BuildingUtils.CanPlaceBuilding(world, c, info, building, null)
					&& building.IsCloseEnoughToBase(world, player, info, c));
			world.IssueOrder(new Order("PlaceBuilding", player.PlayerActor,
				Target.FromCell(world, cell), false) { TargetString = "ju_well", ExtraData = player.PlayerActor.ActorID });
			nextPlacement = tick + 20;
		}

		/// <summary>
		/// Only shots recorded strictly between ticks 650 and 740 count.
		/// </summary>
		bool TowerFired => tower.Trait<CovenantAttackTelemetry>().Shots.Any(s => s.Tick > 650 && s.Tick < 740);

		/// <summary>
		/// All windows are exclusive: firstCompleted must be 181 to 499, and secondCompleted must
		/// be 741 to 989. The bot must build after it starts and rebuild after its first build.
		/// </summary>
		public bool Passed => initialShortage && firstCompleted > 180 && firstCompleted < 500
			&& secondCompleted > 740 && secondCompleted < 990 && Rate("slow", 20) && Rate("normal", 40)
			&& repairWaited && supplyHeldDuringMake && firstRecovery && repaired && destroyedShortage && TowerFired
			&& secondRepairWaited && secondRepairResumed
			&& captureAccounting && recaptureAccounting && aiWasShort && aiBuiltTick > aiStart && aiRebuiltTick > aiBuiltTick
			&& uiChecked;

		public object Report => new
		{
			InitialShortage = initialShortage, remaining,
			SlowScalingExact = Rate("slow", 20), NormalScalingExact = Rate("normal", 40),
			UnderfundedRepairWaited = repairWaited,
			UnderfundedProductionHeld = supplyHeldDuringMake,
			FirstRecoveryNormal = firstRecovery, Repaired = repaired,
			FirstRepairCompleted = firstCompleted,
			DestroyedFarAtNormal = destroyedShortage, TowerFired,
			SecondUnderfundedRepairWaited = secondRepairWaited, SecondResumeProven = secondRepairResumed,
			SecondRepairCompleted = secondCompleted,
			CaptureTick = captureTick, CaptureAccounting = captureAccounting,
			RecaptureTick = recaptureTick, RecaptureAccounting = recaptureAccounting,
			AiStart = aiStart, AiStartedInShortage = aiWasShort, AiBuiltTick = aiBuiltTick, AiRebuiltTick = aiRebuiltTick,
			AiQueueRouting = uiChecked, samples,
			Boundary = "Native orders and native bot in a funded small fixture. Scripted setup and destruction are not full-match balance validation.",
		};

		/// <summary>
		/// Disposes every mobile actor and every well, whatever the owner, then grants 10000 cash.
		/// ToArray snapshots the set so disposal does not change the sequence being read.
		/// </summary>
		void ResetFixture(World w)
		{
			foreach (var actor in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>() || a.Info.Name == "ju_well").ToArray())
				actor.Dispose();

			player.PlayerActor.Trait<PlayerResources>().GiveCash(10000);
		}

		void SpawnDamagedCart(World w)
		{
			// Health 75 instead of the default 100 leaves the cart damaged, so the repair order
			// issued next has work to do.
			cart = Spawn("ju_grain_cart", player, new CPos(14, 36), 75);
			RepairCart();
		}

		bool IsOwnWell(Actor a) => a.Owner == player && a.Info.Name == "ju_well" && !a.IsDead;

		void ClearUnitsExceptCart(World w)
		{
			foreach (var actor in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>() && a != cart).ToArray())
				actor.Dispose();
		}

		void SpawnEnemySpearman(World w)
		{
			Spawn("ju_spearman", enemy, new CPos(22, 30));
		}

		void EnemyCaptureWell(World w)
		{
			// The envoy appears two cells left and two cells down from the well, so well must
			// already be set.
			var envoy = Spawn("ju_envoy", enemy, well.Location + new CVec(-2, 2));
			world.IssueOrder(new Order("CaptureActor", envoy, Target.FromActor(well), false));
		}

		void PlayerRecaptureWell(World w)
		{
			var envoy = Spawn("ju_envoy", player, well.Location + new CVec(-2, 2));
			world.IssueOrder(new Order("CaptureActor", envoy, Target.FromActor(well), false));
		}

		/// <summary>
		/// Counts as supplying only if the well is owned, alive and its Power trait is enabled.
		/// IsStandingWell ignores the Power trait.
		/// </summary>
		bool IsSupplyingWell(Actor a) => a.Owner == player && a.Info.Name == "ju_well" && !a.IsDead
			&& !a.Trait<Power>().IsTraitDisabled;

		bool IsStandingWell(Actor a) => a.Owner == player && a.Info.Name == "ju_well" && !a.IsDead;

		/// <summary>
		/// Same as IsSupplyingWell, but also excludes wells whose IDs were recorded in
		/// destroyedAiWells.
		/// </summary>
		bool IsRemainingSupplyingWell(Actor a) => a.Owner == player && a.Info.Name == "ju_well" && !a.IsDead
			&& !a.Trait<Power>().IsTraitDisabled && !destroyedAiWells.Contains(a.ActorID);
	}
}
