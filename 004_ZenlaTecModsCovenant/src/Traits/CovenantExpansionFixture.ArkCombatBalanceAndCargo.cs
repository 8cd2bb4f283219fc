/*
 * Runs three tick-scripted fixture scenarios off one shared tick counter: the Ark support power, a
 * repeated combat-balance trial, and passengers ejected from a destroyed transport. Each scenario
 * method is keyed on the current tick. It places actors or issues native orders at fixed ticks,
 * records named results through Check and structured data through events, and ends with Finish.
 * Fields such as sanctuary, procession, strikeAt and canceledAt carry state between ticks, so
 * later steps rely on earlier ones having run. The helpers at the end pick faction actor names
 * from the mode string and read liveness and health.
 */
#nullable enable
using System;
using System.Linq;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Widgets;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		void Ark()
		{
			At(50, () =>
			{
				Building("ju_well", new(7, 30)); Building("ju_temple_court", new(8, 39));
				Building("ju_armory", new(15, 39)); Building("ju_muster", new(15, 30));
				sanctuary = Building("ju_tabernacle", new(8, 48)); sanctuaryCell = sanctuary.Location;
				retainedElite = Spawn("ju_mighty_man", new(25, 44), null, health: 100);
				// strikeCell is the cell holding the watchtower's center, and every control unit
				// and wall below is placed relative to it so they all share the strike area.
				var target = Arena(12, 10, new(35, 43)); arkTarget = Building("ju_watchtower", target + new CVec(4, 3), enemy); strikeCell = world.Map.CellContaining(arkTarget.CenterPosition);
				arkTroop = Spawn("ju_shield_guard", strikeCell + new CVec(2, 0), enemy, health: 100);
				friendlyControl = Spawn("ju_spearman", strikeCell + new CVec(0, 2), null, health: 100);
				neutralControl = Spawn("ju_spearman", strikeCell + new CVec(1, 2), world.Players.Single(p => p.InternalName == "Neutral"), health: 100);
				hostileWall = Spawn("ju_wall", strikeCell + new CVec(-2, 1), enemy, health: 100);
				friendlyWall = Spawn("ju_wall", strikeCell + new CVec(2, 1), null, health: 100);
				neutralWall = Spawn("ju_wall", strikeCell + new CVec(3, 1), world.Players.Single(p => p.InternalName == "Neutral"), health: 100);
				Focus(strikeCell);
			});
			if (tick == 200)
			{
				Check("ark-three-native-support-powers", Powers.Powers.Count == 3);
				// A remaining time between 7300 and 7500 shows the power is still charging
				// normally with developer fast charge off.
				Check("ark-not-free-or-fast-charged", !Powers.Powers[Jericho].Ready
					&& Powers.Powers[Jericho].RemainingTicks is > 7300 and < 7500 && !player.PlayerActor.Trait<DeveloperMode>().FastCharge);
				Check("deployed-tabernacle-unlocks-elites", InfantryQueue.CanBuild(Info("ju_mighty_man")) && InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));
				// The power is fired while uncharged and should be refused; tick 250 confirms this
				// by finding no warning.
				UseArk(strikeCell);
			}
			if (tick == 250) Check("uncharged-ark-order-rejected", WarningCount == 0);

			if (tick == 800)
			{
				// This snapshot lets tick 1100 bound the charge across packing: it may drop by
				// under 150 ticks but must never be reset upward.
				chargeBeforePack = Powers.Powers[Jericho].RemainingTicks;
				world.IssueOrder(new Order("DeployTransform", sanctuary, false));
			}
			if (tick == 1100)
			{
				procession = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_ark_procession");
				Check("ark-native-packing", Alive(procession) && !Alive(sanctuary));
				parkedCharge = Powers.Powers[Jericho].RemainingTicks;
				Check("packing-preserves-earned-charge", parkedCharge <= chargeBeforePack && parkedCharge > chargeBeforePack - 150);
				Check("packed-ark-locks-new-elites", !InfantryQueue.CanBuild(Info("ju_mighty_man")) && !InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));
				// A frozen packed icon still counts against the native one-Sanctuary cap until the Ark unpacks.
				Check("packed-ark-blocks-second-sanctuary", !player.PlayerActor.TraitsImplementing<ProductionQueue>()
					.Single(q => q.Info.Type == "Building").CanBuild(Info("ju_tabernacle")));
				// The Ark is fired again while packed; tick 1450 expects no warning and an
				// unchanged timer, so this order must be refused.
				Move(retainedElite!, retainedElite!.Location + new CVec(2, 0)); UseArk(strikeCell);
				// The procession steps one cell east and is moved back at tick 1300, so it unpacks
				// on its original spot, which tick 1750 compares with sanctuaryCell.
				processionOrigin = procession!.Location; Move(procession!, processionOrigin + new CVec(1, 0));
			}
			if (tick == 1250) Check("levite-bearers-accept-native-relocation", Alive(procession) && procession!.Location == processionOrigin + new CVec(1, 0));
			if (tick == 1300) Move(procession!, processionOrigin);
			if (tick == 1450)
			{
				Check("packed-ark-pauses-native-timer", Powers.Powers[Jericho].RemainingTicks == parkedCharge
					&& !Powers.Powers[Jericho].Active && WarningCount == 0);
				Check("existing-elite-remains-active", Alive(retainedElite) && retainedElite!.IsIdle);
				Check("levite-bearers-return-with-ark", Alive(procession) && procession!.Location == processionOrigin);
				world.IssueOrder(new Order("DeployTransform", procession, false));
			}
			if (tick == 1750)
			{
				// Unpacking produces a new tabernacle actor, so the reference is looked up again
				// instead of reusing the removed one.
				sanctuary = world.Actors.FirstOrDefault(a => a.Owner == player && a.Info.Name == "ju_tabernacle");
				Check("ark-native-unpacking", Alive(sanctuary) && !Alive(procession) && sanctuary!.Location == sanctuaryCell);
				Check("unpacking-restores-elite-tech", InfantryQueue.CanBuild(Info("ju_mighty_man")) && InfantryQueue.CanBuild(Info("ju_benjaminite_bowman")));
				// The charge must resume after unpacking: 300 ticks later the remaining time has
				// dropped below parkedCharge, but by less than 350.
				Check("unpacking-preserves-earned-charge", Powers.Powers[Jericho].RemainingTicks < parkedCharge
					&& Powers.Powers[Jericho].RemainingTicks > parkedCharge - 350);
				// Ends at once if any check has failed, rather than waiting thousands of ticks for
				// a full recharge.
				if (checks.Values.Any(p => !p)) { Finish(null); return; }
			}
			// strikeAt becomes nonzero inside this block, so it runs only once.
			if (tick > 1750 && strikeAt == 0 && Powers.Powers[Jericho].Ready)
			{
				// Becoming ready no earlier than tick 8000 shows that packing and unpacking did
				// not shorten the charge.
				Check("full-native-five-minute-charge", tick >= 8000);
				var spawn = sanctuary!.TraitsImplementing<SpawnActorPower>().Single(p => p.Info.OrderName == Jericho);
				// The existing spawn check restricts an Ark to visible ground.
				Check("ark-rejects-unseen-target", !spawn.Validate(world, (SpawnActorPowerInfo)spawn.Info, new(65, 8)));
				Check("ark-accepts-visible-target", spawn.Validate(world, (SpawnActorPowerInfo)spawn.Info, strikeCell));
				// Health is captured immediately before the strike so it can be compared at +120
				// and +140.
				strikeAt = tick; targetBeforeStrike = Hp(arkTarget); troopBeforeStrike = Hp(arkTroop); friendlyBeforeStrike = Hp(friendlyControl); neutralBeforeStrike = Hp(neutralControl);
				UseArk(strikeCell);
			}
			if (strikeAt > 0 && tick == strikeAt + 10)
				Check("visible-native-warning-and-recharge", WarningCount == 1 && Powers.Powers[Jericho].RemainingTicks > 7470);
			// At +120 nothing is damaged and the warning is still up; by +140 damage has landed
			// and the warning is gone, so the impact falls between these ticks.
			if (strikeAt > 0 && tick == strikeAt + 120)
				Check("five-second-warning-before-damage",
					Hp(arkTarget) == targetBeforeStrike && Hp(arkTroop) == troopBeforeStrike && WarningCount == 1);
			if (strikeAt > 0 && tick == strikeAt + 140)
			{
				// Hp returns 0 for a destroyed actor, so this passes whether the tower is badly
				// damaged or gone; for example, a tower starting at 50000 must end below 30000.
				Check("ark-heavy-enemy-fortification-damage",
					Hp(arkTarget) < targetBeforeStrike - 20000 && WarningCount == 0);
				// 40 is the slowed modifier that the damaged enemy troop must carry, against the
				// unmodified 100 on the friendly spearman.
				Check("ark-disrupts-enemy-troops", Alive(arkTroop) && Hp(arkTroop) < troopBeforeStrike && SpeedModifier(arkTroop!) == 40);
				Check("ark-spares-allied-and-neutral-units", Hp(friendlyControl) == friendlyBeforeStrike && Hp(neutralControl) == neutralBeforeStrike && SpeedModifier(friendlyControl!) == 100);
				Check("ark-collapses-hostile-stone-wall",
					!Alive(hostileWall));
				Check("ark-spares-allied-and-neutral-fortifications",
					Hp(friendlyWall) == 30000 && Hp(neutralWall) == 30000);
			}
			if (strikeAt > 0 && tick == strikeAt + 300)
			{
				Check("ark-troop-disruption-expires", Alive(arkTroop) && SpeedModifier(arkTroop!) == 100);
				// The old tower is disposed and a fresh one is placed at strikeCell in a frame-end
				// task, so the swap happens after the current tick's work. This gives the
				// cancellation phase an undamaged target.
				world.AddFrameEndTask(_ =>
				{
					if (Alive(arkTarget))
						arkTarget!.Dispose();
					arkTarget = Building("ju_watchtower", strikeCell, enemy);
				});
			}
			// Waits more than 500 ticks past the first strike and for a full recharge; setting
			// canceledAt makes this run once.
			if (strikeAt > 0 && tick > strikeAt + 500 && canceledAt == 0 && Powers.Powers[Jericho].Ready)
			{
				canceledAt = tick; targetBeforeStrike = Hp(arkTarget);
				UseArk(strikeCell);
			}
			if (canceledAt > 0 && tick == canceledAt + 20)
			{
				// A gap of at least 7500 ticks since the first strike proves a full charge cycle.
				// The damage, twice the sanctuary's current health, destroys it during the warning
				// window, before the impact would land.
				Check("ark-recharged-without-cheats", canceledAt - strikeAt >= 7500 && WarningCount == 1);
				sanctuary!.InflictDamage(enemy.PlayerActor, new(Hp(sanctuary) * 2));
			}
			if (canceledAt > 0 && tick == canceledAt + 175)
			{
				Check("destroyed-sanctuary-cancels-incoming-strike",
					!Alive(sanctuary) && WarningCount == 0 && Hp(arkTarget) == targetBeforeStrike);
				// Passes whether the power is removed along with its source or kept disabled, idle
				// and reset to 7500.
				Check("destroyed-ark-disables-and-resets",
					!Powers.Powers.TryGetValue(Jericho, out var disabled) || (disabled.Disabled && !disabled.Ready && !disabled.Active && disabled.RemainingTicks == 7500));
				events.Add(new { strikeAt, canceledAt, chargeBeforePack, parkedCharge });
				Finish(null);
			}
			// Records a failure if the scenario has not finished by tick 18000.
			if (tick == 18000) { Check("ark-fixture-completes", false); Finish(null); }
		}

		void CombatBalance()
		{
			// Rounds last 1400 ticks from tick 50; round is the index and at is the offset inside
			// it. For tick 1500: round = 1450 / 1400 = 1 and at = 1500 - 1450 = 50.
			var round = (tick - 50) / 1400;
			var at = tick - (50 + round * 1400);
			if (tick < 50)
				return;
			At(50 + round * 1400, () => PrepareCombatBalance(round));
			// Records each siege unit's arrival once, as ticks after offset 40, when its center
			// reaches the center of its goal cell.
			if (at >= 40 && at < 400)
				foreach (var siege in balanceSiege.Where(s => s.Arrival == 0 && Hp(s.Unit) > 0 && s.Unit.CenterPosition == world.Map.CenterOfCell(s.Goal)))
					siege.Arrival = at - 40;
			// A fight ends on the first tick its mighty man dies or all of its opponents are dead;
			// EndTick stores the round offset.
			foreach (var fight in balanceFights.Where(f => f.EndTick == 0 && (!Alive(f.Mighty) || f.Opponents.All(o => !Alive(o)))))
				fight.EndTick = at;
			// Both sides are attacking from this geometry, so normalizing their unit velocity to zero reaches
			// the native mutual-attack steady state without changing targeting, facing or firing.
			At(450 + round * 1400, () => { if (Alive(balanceMighty)) Move(balanceMighty!, balanceMighty!.Location); });
			if (at == 600)
			{
				// Offsets 600 to 900 form the recorded 300-tick window; damage is the health at
				// the start minus the health at the end.
				foreach (var siege in balanceSiege) siege.WindowHp = Hp(siege.Target);
				balanceWoodHp = Hp(balanceWood!);
			}
			if (at == 900)
			{
				foreach (var siege in balanceSiege) siege.Damage = siege.WindowHp - Hp(siege.Target);
				balanceWoodDamage = balanceWoodHp - Hp(balanceWood!);
			}
			if (at is 200 or 650 or 1300)
			{
				// The screenshot at offset 200 frames the duel row; the later ones frame the siege
				// targets.
				Focus(at == 200 ? new(45, 11) : new(35, 57));
				Game.RunAfterTick(Game.TakeScreenshot);
			}
			if (at == 1350)
			{
				var best = balanceFights.Single(f => f.Name == "shield"); var worst = balanceFights.Single(f => f.Name == "archers");
				var prefix = $"round-{round + 1}-";
				Check(prefix + "elite-beats-basic-melee", Alive(best.Mighty) && best.Opponents.All(o => !Alive(o)));
				Check(prefix + "equal-cost-archers-counter-elite", !Alive(worst.Mighty) && worst.Opponents.Any(Alive));
				// The wood camp must still have health left at the end of the window, so a
				// destroyed target cannot cap the mighty man's figure. Each siege unit must beat
				// that figure by more than 20000.
				Check(prefix + "wood-window-not-health-capped", balanceWoodHp > balanceWoodDamage && balanceSiege.All(s => s.Damage > balanceWoodDamage + 20000));
				// This is an integer form of a 60 percent ceiling: if the first siege unit deals
				// 50000, the mighty man may deal at most 30000 to wood.
				Check(prefix + "siege-outperforms-mighty-against-wood", balanceWoodDamage > 0 && balanceSiege[0].Damage > 0 && balanceWoodDamage * 100 <= balanceSiege[0].Damage * 60);
				Check(prefix + "mighty-stats-contained", Info("ju_mighty_man").TraitInfo<HealthInfo>().HP <= 20000 && Info("ju_mighty_man").TraitInfo<MobileInfo>().Speed <= 60);
				// Keep the long approach and bounded recorded window a balance assertion rather than merely
				// proof that combat eventually started.
				for (var i = 0; i < balanceSiege.Count; i++)
				{
					var s = balanceSiege[i];
					// The weapon is looked up by the lowercased name taken from the unit's
					// armament.
					var weapon = world.Map.Rules.Weapons[s.Unit.Info.TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
					var shots = s.Unit.Trait<CovenantAttackTelemetry>().Shots;
					// Skip(1).Zip(shots) pairs each shot with the one before it, giving the gaps
					// between consecutive shots. Five shots give four gaps, and each must equal
					// the weapon's ReloadDelay.
					var intervals = shots.Skip(1).Zip(shots).Select(p => p.First.Tick - p.Second.Tick).ToArray();
					Check(prefix + s.Unit.Info.Name + "-march", s.Arrival > 0 && s.Arrival < 360 && s.Unit.Info.TraitInfo<MobileInfo>().Speed >= BalanceMinimumSpeed[i]);
					Check(prefix + s.Unit.Info.Name + "-sustained-fire", Alive(s.Unit) && s.Damage > 0 && shots.Count >= 5
						&& shots.All(shot => shot.PrimaryOwner == s.Target.Owner && shot.TargetLocation == s.Target.Location)
						&& intervals.Length >= 4 && intervals.All(n => n == weapon.ReloadDelay) && weapon.ReloadDelay <= BalanceMaximumReload[i]);
				}
				// The direction labels follow the round index, matching the approach vectors
				// (0,10), (7,7) and (-7,7) chosen in PrepareCombatBalance.
				balanceRounds.Add(new { round = round + 1, mightyWall = round == 0 ? "south" : round == 1 ? "southeast" : "southwest", recordedTicks = 300, wood = balanceWoodDamage,
					fights = balanceFights.Select(f => new { f.Name, f.EndTick, mightyHp = Hp(f.Mighty), opponentsHp = f.Opponents.Select(Hp).ToArray(), shots = f.Trace.Shots.ToArray() }).ToArray(),
					siege = balanceSiege.Select(s => new { type = s.Unit.Info.Name, speed = s.Unit.Info.TraitInfo<MobileInfo>().Speed, health = s.Unit.Info.TraitInfo<HealthInfo>().HP,
						arrival = s.Arrival, damage = s.Damage, shots = s.Unit.Trait<CovenantAttackTelemetry>().Shots.ToArray() }).ToArray() });
				// The third round, index 2, ends the fixture.
				if (round == 2)
					Finish(null);
			}
		}
		/// <summary>
		/// Clears the map and rebuilds every duel and siege lane from full health, so no round
		/// inherits the state of the one before.
		/// </summary>
		void PrepareCombatBalance(int round)
		{
			Clear();
			balanceFights.Clear();
			balanceSiege.Clear();
			var shield = new[] { "ju_shield_guard", "eg_pharaoh_guard", "ba_royal_guard", "ju_archer" };
			for (var i = 0; i < shield.Length; i++)
			{
				// The four duels sit on row 10, 17 columns apart, at x = 5, 22, 39 and 56.
				var origin = new CPos(5 + i * 17, 10);
				var mighty = Spawn("ju_mighty_man", origin, null, health: 100);
				var count = i == 3 ? 5 : 1;
				// Index 3 places five archers 5 columns away on rows -2 to +2 around the mighty
				// man; every other duel has one opponent 2 columns away.
				var targets = Enumerable.Range(0, count).Select(n => Spawn(shield[i], origin + new CVec(i == 3 ? 5 : 2, n - count / 2), enemy, health: 100)).ToArray();
				balanceFights.Add(new() { Name = new[] { "shield", "pharaoh", "royal", "archers" }[i], Mighty = mighty, Opponents = targets, Trace = mighty.Trait<CovenantAttackTelemetry>() });
			}
			// The same long siegecraft targets face different approach lanes each round, so reverse walking,
			// turning, setup and travel time do not privilege one direction or current facing.
			for (var i = 0; i < BalanceSiegeTypes.Length; i++)
			{
				var unitStart = new CPos(10 + i * 13, 42);
				// For example, in round 1 unit 0 starts at (10,42), its goal is (17,49), and its
				// camp target stands at (17,61).
				var approach = round == 0 ? new CVec(0, 10) : round == 1 ? new CVec(7, 7) : new CVec(-7, 7);
				var goal = unitStart + approach;
				var actor = Spawn(BalanceSiegeTypes[i], unitStart, null, health: 100);
				// The target is set on row 61 below the goal column, leaving a gap the unit must
				// cover from its goal: 9 rows in round 0 and 12 in rounds 1 and 2.
				var structure = Building("ju_royal_camp", new(goal.X, 61), enemy);
				balanceSiege.Add(new() { Unit = actor, Target = structure, Goal = goal });
			}
			balanceWood = Building("ju_royal_camp", new(63, 61), enemy);
			// Spawned beside the wood camp at (63,61), so the mighty man's wood damage needs no
			// long approach.
			balanceMighty = Spawn("ju_mighty_man", new(64, 60), null, health: 100);
			Focus(new(30, 11));
			events.Add(new { tick, round = round + 1, preset = "Full-health units, native orders only; no scripted damage, healing, speed or reload overrides.", mightyHealth = balanceMighty.Trait<Health>().MaxHP, mightySpeed = balanceMighty.Info.TraitInfo<MobileInfo>().Speed, siege = balanceSiege.Select(s => new { type = s.Unit.Info.Name, start = s.Unit.Location.ToString(), goal = s.Goal.ToString(), target = s.Target.Location.ToString() }).ToArray() });
		}
		/// <summary>
		/// Loads four infantry into a wagon, walls in its cell, destroys it, checks where the
		/// passengers land, then removes the walls and tests that the passengers obey move orders.
		/// </summary>
		void CargoEjection()
		{
			At(50, () =>
			{
				supportOrigin = Arena(12, 12, new(28, 43));
				transport = Spawn(ActorType("ju_covered_wagon", "eg_supply_wagon"), supportOrigin + new CVec(5, 5), null, health: 100);
				wreckCell = transport.Location;
				var dirs = new[] { new CVec(-2, 0), new CVec(0, -2), new CVec(2, 0), new CVec(0, 2) };
				// Passengers stand two cells west, north, east and south of the wagon; even
				// indices are spearmen and odd ones are archers.
				passengers = dirs.Select((d, i) => Spawn(i % 2 == 0 ? ActorType("ju_spearman", "eg_spearman") : ActorType("ju_archer", "eg_archer"), wreckCell + d, null, health: 100)).ToArray();
				foreach (var p in passengers) Order("EnterTransport", p, transport);
				Focus(wreckCell);
			});
			At(400, () =>
			{
				Check("four-passengers-loaded-before-destruction", transport!.Trait<Cargo>().PassengerCount == 4);
				events.Add(new { phase = "before-destruction", passengers = passengers!.Select(a => new { id = a.ActorID, inWorld = a.IsInWorld, dead = a.IsDead, subCell = a.Trait<Mobile>().ToSubCell.ToString() }).ToArray() });
				// Walls fill every neighbouring direction, so ejected passengers can only stay in
				// the wreck cell.
				unloadBlockers = CVec.Directions.Select(d => Spawn(WallType, wreckCell + d, null, health: 100)).ToArray();
				// Damage of twice the current health destroys the loaded wagon outright.
				transport.InflictDamage(enemy.PlayerActor, new(Hp(transport) * 2));
			});
			if (tick == 500)
			{
				events.Add(new { phase = "after-destruction", passengers = passengers!.Select(a => new { id = a.ActorID, inWorld = a.IsInWorld, dead = a.IsDead, location = a.Location.ToString() }).ToArray() });
				Check("four-passengers-survive-ejection", !Alive(transport) && passengers!.All(Alive));
				Check("ejection-respects-surrounding-stone-walls", passengers!.Where(Alive).All(a => a.Location == wreckCell));
				// All four passengers share wreckCell but must hold four different subcells.
				Check("ejected-infantry-use-distinct-native-subcells", passengers!.Where(Alive).Select(a => a.Trait<Mobile>().ToSubCell).Distinct().Count() == 4);
			}
			// Each surviving passenger is sent to its own cell on row supportOrigin + 9, two
			// columns apart.
			At(550, () => { foreach (var b in unloadBlockers!) b.Dispose(); for (var i = 0; i < passengers!.Length; i++) if (Alive(passengers[i])) Move(passengers[i], supportOrigin + new CVec(2 + i * 2, 9)); });
			if (tick == 800)
			{
				// LengthSquared of 1 or less accepts the exact cell or an orthogonal neighbour,
				// but not a diagonal one, whose value is 2.
				Check("ejected-passengers-accept-native-orders", passengers!.Select((a, i) => Alive(a) && (a.Location - (supportOrigin + new CVec(2 + i * 2, 9))).LengthSquared <= 1).All(p => p));
				Finish(null);
			}
		}
		/// <summary>
		/// A null mode makes both Egypt and Babylon false, which selects the Judah rosters.
		/// </summary>
		bool Egypt => mode?.StartsWith("egypt-", StringComparison.Ordinal) == true;
		bool Babylon => mode?.StartsWith("babylon-", StringComparison.Ordinal) == true;
		string[] TestUnits => Babylon ? CovenantBabylonRoster.Units : Egypt ? CovenantEgyptRoster.Units : CovenantRoster.Units;
		string[] TestBuildings => Babylon ? CovenantBabylonRoster.Buildings : Egypt ? CovenantEgyptRoster.Buildings : CovenantRoster.Buildings;
		/// <summary>
		/// In Babylon mode, Judah names go through an explicit table, and unlisted names throw. In
		/// Egypt mode the egypt argument is returned; otherwise the Judah name is used.
		/// </summary>
		string ActorType(string judah, string egypt) => Babylon ? judah switch
		{
			"ju_royal_camp" => "ba_citadel", "ju_covered_wagon" => "ba_supply_wagon", "ju_wall" => "ba_wall", "ju_spearman" => "ba_spearman",
			"ju_archer" => "ba_bowman", "ju_gate" => "ba_gate", "ju_gate_ns" => "ba_gate_ns", _ => throw new InvalidOperationException("No Babylon fixture mapping for " + judah)
		} : Egypt ? egypt : judah;
		string WallType => ActorType("ju_wall", "eg_wall");
		static bool Alive(Actor? a) => a != null && a.IsInWorld && !a.IsDead;
		/// <summary>
		/// A missing or dead actor reads 0, so a destroyed target counts as losing all of its
		/// health in the damage comparisons.
		/// </summary>
		static int Hp(Actor? a) => Alive(a) ? a!.Trait<Health>().HP : 0;
	}
}
