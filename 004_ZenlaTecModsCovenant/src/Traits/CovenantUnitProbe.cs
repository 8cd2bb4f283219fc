/*
 * Runs a scripted in-game check chosen by the mode string. At tick 25 it clears the map; at tick
 * 50 it spawns the fixtures for the mode and gives their orders; on later ticks the mode's handler
 * latches what it observes into flags and per-actor sets. Passed reads those observations through
 * one property per mode, and Report bundles them with snapshots of every mobile actor taken each
 * 100 ticks from tick 100. Tick must run every tick, because every trigger tests for an exact tick
 * value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using ZenlaTec.Mods.Common.Orders;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Widgets;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	internal sealed partial class CovenantUnitProbe
	{
		readonly World world;
		readonly Player player;
		readonly Player enemy;
		readonly string mode;
		readonly List<object> samples = new();
		readonly List<Actor> movers = new();
		/// <summary>
		/// Each mover gets an entry in this and the next four dictionaries during Setup.
		/// MovementPassed needs 8 directions, a facing error of at most 128, and exactly one
		/// resting position and one resting facing per mover.
		/// </summary>
		readonly Dictionary<Actor, WPos> previous = new();
		readonly Dictionary<Actor, HashSet<int>> directions = new();
		readonly Dictionary<Actor, HashSet<WPos>> resting = new();
		readonly Dictionary<Actor, HashSet<int>> restingFacings = new();
		readonly Dictionary<Actor, int> facingErrors = new();
		/// <summary>
		/// Offsets of eight circuit cells from each mover's lane; the last one, (0, 0), brings the
		/// mover back to its start cell.
		/// </summary>
		readonly CPos[] circuit = { new(0, -3), new(-3, -6), new(-6, -6), new(-9, -3), new(-9, 0), new(-6, 3), new(-3, 3), new(0, 0) };
		CPos circuitOrigin, cancelGoal, riderGoal;
		int activeMover, stage = -1, completedStages, repairSpendStart;
		bool cancelIssued, cancelArrived, splashObserved, closeShot, riderMoveIssued, riderMovedAfterCombat;
		bool captureRejectedDuringMake, cancelRejectedDuringMake, captureEnabledAfterMake, cancelEnabledAfterMake;
		Actor priest, woundedA, woundedB, enemyControl, cartControl, captureTarget, captureEnvoy, repairTarget, repairEnvoy, cancelTarget, cancelEnvoy;
		Actor rider, riderTarget, siege, siegeTarget, splashTarget, friendly, structure, closeTarget, repairRider, repairSiege, tent;
		public CovenantUnitProbe(World world, Player player, string mode)
		{
			this.world = world; this.player = player; this.mode = mode;
			// Single throws unless exactly one player has this internal name.
			enemy = world.Players.Single(p => p.InternalName == "Egypt");
		}
		/// <summary>
		/// Gone is false for null, so an actor that was never spawned counts as neither alive nor
		/// gone; Hp and Full also treat null as dead.
		/// </summary>
		static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;
		static bool Gone(Actor a) => a != null && !Alive(a);
		static int Hp(Actor a) => Alive(a) ? a.Trait<Health>().HP : 0;
		static bool Full(Actor a) => Alive(a) && Hp(a) == a.Trait<Health>().MaxHP;
		static CovenantAttackTelemetry Trace(Actor a) => a.Trait<CovenantAttackTelemetry>();
		/// <summary>
		/// A hold-fire stance is added only for types with AutoTargetInfo. Mobile actors are then
		/// moved to the nearest moveable cell, because the requested cell may be blocked.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner = null, int health = 100, bool holdFire = true)
		{
			var init = new TypeDictionary { new OwnerInit(owner ?? player), new LocationInit(cell), new HealthInit(health) };
			if (holdFire && world.Map.Rules.Actors[type].HasTraitInfo<AutoTargetInfo>())
				init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			var mobile = actor.TraitOrDefault<Mobile>();
			if (mobile != null)
				actor.Trait<IPositionable>().SetPosition(actor, mobile.NearestMoveableCell(cell), SubCell.Any);
			return actor;
		}
		/// <summary>
		/// Takes the first cell within radius 10, in FindTilesInCircle order, where the building
		/// can legally be placed, and throws if there is none.
		/// </summary>
		Actor Building(string type, CPos center, Player owner, int health = 100)
		{
			var info = world.Map.Rules.Actors[type];
			foreach (var cell in world.Map.FindTilesInCircle(center, 10))
				if (BuildingUtils.CanPlaceBuilding(world, cell, info, info.TraitInfo<BuildingInfo>(), null))
					return Spawn(type, cell, owner, health);
			throw new InvalidOperationException("No legal fixture building site near " + center);
		}
		void Order(string order, Actor actor, Actor target) => world.IssueOrder(new Order(order, actor, Target.FromActor(target), false));
		void Move(Actor actor, CPos goal) => world.IssueOrder(new Order("Move", actor, Target.FromCell(world, goal), false));
		public void Tick(int tick)
		{
			// Operator precedence keeps ju_granary buildings, and in judah-repair also the
			// ju_repair_tent that Setup later finds with Single. Mobile actors and wheat fields
			// are always removed. ToArray takes a snapshot first because actors are disposed while
			// the list is walked.
			if (tick == 25)
				world.AddFrameEndTask(w =>
				{
					foreach (var actor in w.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>() || a.Info.Name == "wheat_field" || a.Info.HasTraitInfo<BuildingInfo>() && a.Info.Name != "ju_granary" && (mode != "judah-repair" || a.Info.Name != "ju_repair_tent")).ToArray())
						actor.Dispose();
					var resources = w.WorldActor.Trait<IResourceLayer>();
					foreach (var cell in w.Map.AllCells)
						resources.ClearResources(cell);
				});
			// Setup runs at the end of a frame, after the tick-25 clearing has finished.
			if (tick == 50)
				world.AddFrameEndTask(_ => Setup());
			if (mode == "judah-movement") TickMovement(tick);
			if (mode == "judah-support") TickSupport(tick);
			if (mode == "judah-combat") TickCombat(tick);
			if (tick % 100 == 0 && tick >= 100)
				samples.Add(new { tick, actors = world.Actors.Where(a => a.Info.HasTraitInfo<MobileInfo>()).Select(a => new { a.Info.Name, a.ActorID, a.Owner.InternalName, Location = a.Location.ToString(), Hp = Hp(a), Facing = a.Trait<IFacing>().Facing.Angle, Activity = a.CurrentActivity?.GetType().Name }).ToArray() });
			if (tick is 150 or 350 or 650 or 1050 or 1450 || mode == "judah-movement" && tick == 2400 || mode == "judah-combat" && (tick == 2050 || tick == 2450))
				Game.RunAfterTick(Game.TakeScreenshot);
		}
		void Setup()
		{
			if (mode == "judah-movement")
			{
				// MovementPassed needs exactly four movers here.
				foreach (var unit in CovenantRoster.NewUnits) movers.Add(Spawn(unit, new CPos(35, 50)));
				// The last mover's Mobile serves as the probe for whether cells can be entered.
				var probe = movers[^1].Trait<Mobile>();
				var found = false;
				// Each candidate needs a clear rectangle from x -10..7 and y -6..4 (checked as
				// -7..4). Lanes sit 0..6 cells apart and circuit offsets span x -9..0 and y -6..3.
				// So every goal falls within x -9..6, leaving a one-cell margin.
				foreach (var candidate in world.Map.FindTilesInCircle(new CPos(35, 50), 30))
				{
					var clear = true;
					for (var y = -7; y <= 4 && clear; y++) for (var x = -10; x <= 7 && clear; x++)
						clear &= world.Map.Contains(candidate + new CVec(x, y)) && probe.CanEnterCell(candidate + new CVec(x, y), null, BlockedByActor.All);
					if (clear) { circuitOrigin = candidate; found = true; break; }
				}
				if (!found) throw new InvalidOperationException("No clear fixture circuit");
				// Movers stand two cells apart along x, the same spacing Goal uses, so each one
				// runs its own copy of the circuit.
				for (var i = 0; i < movers.Count; i++)
				{
					var actor = movers[i];
					actor.Trait<IPositionable>().SetPosition(actor, circuitOrigin + new CVec(i * 2, 0), SubCell.Any);
					previous[actor] = actor.CenterPosition;
					directions[actor] = new(); resting[actor] = new(); restingFacings[actor] = new(); facingErrors[actor] = 0;
				}
			}
			if (mode == "judah-support")
			{
				// The priest is spawned without hold fire so it can pick targets on its own;
				// SupportPassed then requires that it shot only at the two wounded spearmen.
				priest = Spawn("ju_healer", new CPos(8, 37), null, 100, false);
				woundedA = Spawn("ju_spearman", new CPos(10, 37), null, 30);
				woundedB = Spawn("ju_spearman", new CPos(10, 39), null, 45);
				enemyControl = Spawn("ju_spearman", new CPos(12, 36), enemy, 40);
				cartControl = Spawn("ju_grain_cart", new CPos(8, 39), null, 75);
				world.IssueOrder(new Order("Stop", cartControl, false));
				captureTarget = Building("ju_scribe_house", new CPos(13, 34), enemy);
				// Each envoy starts one column right of and five rows past its target's location.
				// The capture order given here is checked at tick 60 and given again at tick 75.
				captureEnvoy = Spawn("ju_envoy", captureTarget.Location + new CVec(1, 5));
				repairTarget = Building("ju_scribe_house", new CPos(3, 33), player, 25);
				repairEnvoy = Spawn("ju_envoy", repairTarget.Location + new CVec(1, 5));
				Order("CaptureActor", captureEnvoy, captureTarget);
				Order("InstantRepair", repairEnvoy, repairTarget);
			}
			if (mode == "judah-combat")
			{
				rider = Spawn("ju_scout_rider", new CPos(40, 50), null, 100, false);
				var riderMobile = rider.Trait<Mobile>();
				// Looks within 7 cells of the point four columns ahead for a cell at least 3 cells
				// away (squared length 9), enterable, and reachable when actors are ignored. First
				// throws if no cell qualifies.
				var forward = world.Map.FindTilesInCircle(rider.Location + new CVec(4, 0), 7)
					.Where(c => (c - rider.Location).LengthSquared >= 9 && riderMobile.CanEnterCell(c) && riderMobile.PathFinder.FindPathToTargetCell(rider, new[] { rider.Location }, c, BlockedByActor.None).Count > 0).First();
				riderTarget = Spawn("ju_spearman", forward, enemy, 25);
				Order("Attack", rider, riderTarget);
				siege = Spawn("ju_sling_engine", new CPos(8, 37), null, 100, false);
				siegeTarget = Spawn("ju_spearman", new CPos(13, 37), enemy, 60);
				splashTarget = Spawn("ju_spearman", new CPos(13, 38), enemy, 100);
				friendly = Spawn("ju_spearman", new CPos(14, 37));
				structure = Building("ju_muster", new CPos(13, 33), enemy, 10);
				Order("Attack", siege, siegeTarget);
			}
			if (mode == "judah-repair")
			{
				// This succeeds only because the tick-25 clearing spared the tent in this mode.
				tent = world.Actors.Single(a => a.Info.Name == "ju_repair_tent");
				// Baseline for the spend check; RepairPassed needs exactly 55 spent after it.
				repairSpendStart = player.PlayerActor.Trait<PlayerResources>().Spent;
				repairRider = Spawn("ju_scout_rider", new CPos(14, 36), null, 75);
				repairSiege = Spawn("ju_sling_engine", new CPos(12, 36), null, 75);
				Order("Repair", repairRider, tent);
				Order("Repair", repairSiege, tent);
			}
		}
		/// <summary>
		/// Example: Goal(1, 0) = circuitOrigin + (2 + 0, -3).
		/// </summary>
		CPos Goal(int index, int s) => circuitOrigin + new CVec(index * 2 + circuit[s].X, circuit[s].Y);
		void TickSupport(int tick)
		{
			// Counts as rejected only if the building is still disabled, still enemy-owned, and
			// the envoy's capture telemetry is inactive.
			if (tick == 60) captureRejectedDuringMake = captureTarget.Trait<Capturable>().IsTraitDisabled && captureTarget.Owner == enemy && !captureEnvoy.Trait<CovenantCaptureTelemetry>().Active;
			if (tick == 75)
			{
				captureEnabledAfterMake = !captureTarget.Trait<Capturable>().IsTraitDisabled;
				Order("CaptureActor", captureEnvoy, captureTarget);
			}
			// A second scribe house repeats the reject-then-enable check at ticks 660 and 675, ten
			// ticks later.
			if (tick == 650)
				world.AddFrameEndTask(_ =>
				{
					cancelTarget = Building("ju_scribe_house", new CPos(20, 36), enemy);
					cancelEnvoy = Spawn("ju_envoy", cancelTarget.Location + new CVec(1, 5));
					Order("CaptureActor", cancelEnvoy, cancelTarget);
				});
			if (tick == 660) cancelRejectedDuringMake = cancelTarget.Trait<Capturable>().IsTraitDisabled && cancelTarget.Owner == enemy && !cancelEnvoy.Trait<CovenantCaptureTelemetry>().Active;
			if (tick == 675)
			{
				cancelEnabledAfterMake = !cancelTarget.Trait<Capturable>().IsTraitDisabled;
				Order("CaptureActor", cancelEnvoy, cancelTarget);
			}
			// Alive returns false before the tick-650 spawn. cancelIssued makes the move order
			// happen once, on the first tick that shows capture progress.
			if (Alive(cancelEnvoy) && !cancelIssued && cancelEnvoy.Trait<CovenantCaptureTelemetry>().Progress > 0)
			{
				cancelIssued = true;
				var mobile = cancelEnvoy.Trait<Mobile>();
				// The new cell is at least 3 cells away within radius 6 and reachable around
				// stationary actors, so the envoy leaves the building it was capturing.
				cancelGoal = world.Map.FindTilesInCircle(cancelEnvoy.Location, 6).Where(c => (c - cancelEnvoy.Location).LengthSquared >= 9 && mobile.CanEnterCell(c) && mobile.PathFinder.FindPathToTargetCell(cancelEnvoy, new[] { cancelEnvoy.Location }, c, BlockedByActor.Stationary).Count > 0).First();
				Move(cancelEnvoy, cancelGoal);
			}
			// Latched with |=, so arrival stays recorded after the envoy moves on.
			cancelArrived |= cancelIssued && Alive(cancelEnvoy) && cancelEnvoy.Location == cancelGoal && cancelEnvoy.IsIdle;
		}
		void TickCombat(int tick)
		{
			// Latched when the splash target has lost health while the siege trace holds no shot
			// aimed at it.
			if (Alive(splashTarget) && Hp(splashTarget) < 6000 && Alive(siege) && !Trace(siege).Shots.Any(s => s.Target == splashTarget.ActorID)) splashObserved = true;
			if (Gone(riderTarget) && !riderMoveIssued)
			{
				riderMoveIssued = true;
				// Aims three rows further in y from the rider's position once its target is gone;
				// riderMoveIssued stops this goal from being chosen again.
				riderGoal = rider.Trait<IMove>().NearestMoveableCell(rider.Location + new CVec(0, 3));
				Move(rider, riderGoal);
			}
			riderMovedAfterCombat |= riderMoveIssued && Alive(rider) && rider.IsIdle && rider.Location == riderGoal;
			// Spawns an enemy one cell from the siege engine; closeShot latches once the trace
			// shows a shot at it.
			if (tick == 1900 && Alive(siege))
				world.AddFrameEndTask(_ =>
				{
					closeTarget = Spawn("ju_spearman", siege.Location + new CVec(0, 1), enemy, 20);
					Order("Attack", siege, closeTarget);
				});
			closeShot |= closeTarget != null && Alive(siege) && Trace(siege).Shots.Any(s => s.Target == closeTarget.ActorID);
		}

		/// <summary>
		/// Needs exactly 32 completed stages as well as the per-mover counts listed above.
		/// </summary>
		bool MovementPassed {
			get
			{
				return movers.Count == 4 && completedStages == 32 && movers.All(a => Alive(a) && directions[a].Count == 8 && facingErrors[a] <= 128 && resting[a].Count == 1 && restingFacings[a].Count == 1);
			}
		}
		bool SupportPassed {
			get
			{
				// The control values are fixed HP amounts, not the HealthInit arguments passed at
				// spawn.
				return Full(woundedA) && Full(woundedB) && Full(priest) && Hp(enemyControl) == 2400 && Hp(cartControl) == 30000
					&& captureRejectedDuringMake && cancelRejectedDuringMake && captureEnabledAfterMake && cancelEnabledAfterMake
					&& Alive(captureTarget) && captureTarget.Owner == player && Gone(captureEnvoy)
					&& Full(repairTarget) && Gone(repairEnvoy) && cancelIssued && cancelArrived && cancelTarget.Owner == enemy && !cancelEnvoy.Trait<CovenantCaptureTelemetry>().Active
					&& Trace(priest).Shots.Count > 0 && Trace(priest).Shots.All(s => s.Target == woundedA.ActorID || s.Target == woundedB.ActorID);
			}
		}
		bool CombatPassed {
			get
			{
				// Shots at the structure are left out of the minimum-distance and facing checks;
				// every other siege shot must keep both.
				return Gone(riderTarget) && Alive(rider) && riderMovedAfterCombat && Gone(siegeTarget) && Gone(structure)
					&& splashObserved && Full(friendly) && Alive(siege) && closeShot && Trace(rider).Shots.Count > 0
					&& Trace(rider).Shots.All(s => s.InRange && s.MaximumRange == 3584 && s.FacingError <= 64)
					&& Trace(siege).Shots.Count > 0 && Trace(siege).Shots.All(s => s.InRange && s.MaximumRange == 8192)
					&& Trace(siege).Shots.Where(s => s.Target != structure.ActorID).All(s => s.Distance >= 2048 && s.FacingError <= 64);
			}
		}
		bool RepairPassed {
			get
			{
				return ClearOfTent(repairRider) && ClearOfTent(repairSiege) && player.PlayerActor.Trait<PlayerResources>().Spent - repairSpendStart == 55;
			}
		}
		/// <summary>
		/// Counts a unit as cleared only when it is at full health, idle, able to stay in its cell,
		/// and not sharing that cell with the tent.
		/// </summary>
		bool ClearOfTent(Actor a) => Full(a) && a.IsIdle && a.Trait<Mobile>().CanStayInCell(a.Location) && !world.ActorMap.GetActorsAt(a.Location).Contains(tent);
		/// <summary>
		/// An unknown mode never passes.
		/// </summary>
		public bool Passed => mode switch { "judah-movement" => MovementPassed, "judah-support" => SupportPassed, "judah-combat" => CombatPassed, "judah-repair" => RepairPassed, _ => false };
		public CPos FocusCell => mode == "judah-movement" ? circuitOrigin + new CVec(-2, -1) : new CPos(26, 37);
		/// <summary>
		/// Fields for the other modes stay null-tolerant: Hp, Full and Gone accept null, and the
		/// actor and target references are checked before use.
		/// </summary>
		public object Report => new {
			mode,
			completedStages,
			circuitOrigin = circuitOrigin.ToString(),
			movers = movers.Select(a => new { a.Info.Name, directions = directions[a].OrderBy(v => v), facingError = facingErrors[a], restingPositions = resting[a].Count, restingFacings = restingFacings[a].Count, hp = Hp(a) }).ToArray(),
			supportPriestWounded = Full(woundedA), supportRiderWounded = Full(woundedB),
			supportEnemyControlHp = Hp(enemyControl), supportCartControlHp = Hp(cartControl),
			supportCaptureCompleted = captureTarget != null && captureTarget.Owner == player && Gone(captureEnvoy),
			supportMakeRejectedDuringCapture = captureRejectedDuringMake, supportCancelRejectedDuringCapture = cancelRejectedDuringMake,
			supportCaptureEnabledAfterMake = captureEnabledAfterMake, supportCancelEnabledAfterMake = cancelEnabledAfterMake,
			supportRepairCompleted = Full(repairTarget) && Gone(repairEnvoy), supportCancelIssued = cancelIssued, supportCancelArrived = cancelArrived,
			supportCancelStillEnemy = cancelTarget != null && cancelTarget.Owner == enemy && !cancelEnvoy.Trait<CovenantCaptureTelemetry>().Active,
			priestShots = priest == null ? null : Trace(priest).Shots, combatTargetGone = Gone(riderTarget), combatRiderMovedAfter = riderMovedAfterCombat,
			combatSiegeTargetGone = Gone(siegeTarget), combatStructureGone = Gone(structure), combatStructureHp = Hp(structure), combatStructureTile = structure?.Location.ToString(),
			combatSplashObserved = splashObserved, combatFriendlyAtFull = Full(friendly), combatCloseShot = closeShot,
			combatRiderShots = rider == null ? null : Trace(rider).Shots, combatSiegeShots = siege == null ? null : Trace(siege).Shots,
			repairRiderCleared = repairRider != null && ClearOfTent(repairRider), repairEngineCleared = repairSiege != null && ClearOfTent(repairSiege),
			repairFinalResourceSpend = mode == "judah-repair" ? player.PlayerActor.Trait<PlayerResources>().Spent - repairSpendStart : 0,
			samples
		};
	}
}
