/*
 * Runs scripted playtest scenarios for the Covenant mod: a three-round combat balance test, a
 * cargo-ejection test, and the helpers they share. Scenario methods compare the shared tick
 * counter with fixed values, either inline or through At, which defers an action to the end of
 * that frame. Check stores each result in the shared checks dictionary and rewrites progress.json
 * beside the path in COVENANT_TEST_OUTPUT. WorldLoaded reads COVENANT_PLAYTEST and leaves mode
 * null for unknown modes. When mode is set, it picks the player and enemy, and mode then selects
 * the rosters and actor names.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed partial class CovenantExpansionFixture : IWorldLoaded, ITick
	{
		void CombatBalance()
		{
			// Rounds are 1400 ticks long and start at tick 50. For example, tick 1500 gives round
			// 1450/1400 = 1 and step 50. Before tick 50 the division truncates toward zero, so
			// round is 0 and step is negative, which is why the method returns below.
			var round = (tick - 50) / 1400;
			var step = tick - (50 + round * 1400);
			if (tick < 50)
				return;
			var prefix = "round-" + (round + 1) + "-";
			// Setup runs at step 0 of each round and the hold action at step 40.
			At(50 + round * 1400, () => PrepareCombatBalance(round));
			At(90 + round * 1400, HoldCombatBalance);
			// Arrival is recorded only once per unit, as ticks after step 40, and only while step
			// is between 40 and 399.
			if (step >= 40 && step < 400)
				foreach (var siege in balanceSiege.Where(s => s.Arrival <= 0 && Alive(s.Unit) && s.Unit.Location == s.Goal))
					siege.Arrival = step - 40;
			// A fight's EndTick is the first step at which the mighty unit or any of its opponents
			// is no longer alive.
			foreach (var fight in balanceFights.Where(f => f.EndTick <= 0))
				if (!Alive(fight.Mighty) || !fight.Opponents.All(Alive))
					fight.EndTick = step;
			// At step 400, every opponent still standing takes 100 more damage than its current
			// HP, credited to balanceMighty, so every fight ends.
			At(450 + round * 1400, () =>
			{
				foreach (var opponent in balanceFights.SelectMany(f => f.Opponents))
					opponent.InflictDamage(balanceMighty, new Damage(opponent.Trait<Health>().HP + 100));
			});
			// HP is sampled at steps 600 and 900, so the damage figures cover the 300-tick window
			// reported as woodWindow.
			if (step == 600)
			{
				foreach (var siege in balanceSiege)
					siege.WindowHp = Hp(siege.Target);
				balanceWoodHp = Hp(balanceWood);
			}
			if (step == 900)
			{
				foreach (var siege in balanceSiege)
					siege.Damage = siege.WindowHp - Hp(siege.Target);
				balanceWoodDamage = balanceWoodHp - Hp(balanceWood);
			}
			// Step 200 frames the fight row and the later steps frame the siege area. The
			// screenshot is deferred until after the tick.
			if (step is 200 or 650 or 1300)
			{
				Focus(step == 200 ? new CPos(45, 11) : new CPos(35, 57));
				Game.RunAfterTick(() => Game.TakeScreenshot());
			}
			if (step == 1350)
			{
				var elite = balanceFights.Single(f => f.Name == "shield");
				var counter = balanceFights.Single(f => f.Name == "archers");
				Check(prefix + "elite-beats-basic-melee", Alive(elite.Mighty) && !elite.Opponents.Any(Alive));
				Check(prefix + "equal-cost-archers-counter-elite", !Alive(counter.Mighty) && counter.Opponents.Any(Alive));
				Check(prefix + "wood-window-not-health-capped", balanceWoodHp > balanceWoodDamage && balanceSiege.All(s => s.Damage > balanceWoodDamage));
				// This keeps integer math: wood damage may be at most 60% of the first siege
				// unit's damage. For example, 1000 siege damage allows at most 600 wood damage.
				Check(prefix + "siege-outperforms-mighty-against-wood", balanceWoodDamage > 0 && balanceSiege[0].Damage > 0 && balanceWoodDamage * 100 <= balanceSiege[0].Damage * 60);
				Check(prefix + "mighty-stats-contained", Info("ju_mighty_man").TraitInfo<HealthInfo>().HP <= 20000 && Info("ju_mighty_man").TraitInfo<MobileInfo>().Speed <= 60);
				for (var i = 0; i < balanceSiege.Count; i++)
				{
					var siege = balanceSiege[i];
					var weapon = world.Map.Rules.Weapons[siege.Unit.Info.TraitInfo<ArmamentInfo>().Weapon.ToLowerInvariant()];
					var timestamps = siege.Unit.Trait<CovenantAttackTelemetry>().Shots;
					// This pairs each shot with the one before it, so five shots give four
					// intervals.
					var intervals = timestamps.Skip(1).Zip(timestamps, (a, b) => a.Tick - b.Tick).ToArray();
					// Arrival must fall strictly inside the 360-tick window counted from step 40.
					// Minimum speed and maximum reload are indexed in the same order as
					// BalanceSiegeTypes.
					Check(prefix + siege.Unit.Info.Name + "-march", siege.Arrival > 0 && siege.Arrival < 360 && siege.Unit.Info.TraitInfo<MobileInfo>().Speed >= BalanceMinimumSpeed[i]);
					Check(prefix + siege.Unit.Info.Name + "-sustained-fire", Alive(siege.Unit) && siege.Damage > 0 && timestamps.Count >= 5 && timestamps.All(s => s.LineOfSight) && intervals.Length >= 4 && intervals.All(v => v >= 75) && weapon.ReloadDelay <= BalanceMaximumReload[i]);
				}
				// The side labels follow the stage offsets chosen in PrepareCombatBalance:
				// straight south, then (+7,+7), then (-7,+7).
				balanceRounds.Add(new
				{
					round = round + 1,
					side = round == 0 ? "south" : round == 1 ? "southeast" : "southwest",
					woodWindow = 300,
					woodDamage = balanceWoodDamage,
					fights = balanceFights.Select(f => new { enemy = f.Name, endTick = f.EndTick, mightyHp = Hp(f.Mighty), opponentHp = f.Opponents.Select(Hp).ToArray(), shots = f.Trace.Shots.ToArray() }).ToArray(),
					siege = balanceSiege.Select(s => new { type = s.Unit.Info.Name, arrival = s.Arrival, windowHp = s.WindowHp, damage = s.Damage, hp = Hp(s.Unit), shots = s.Unit.Trait<CovenantAttackTelemetry>().Shots.ToArray() }).ToArray()
				});
				// After the third round's report, the run is finished.
				if (round == 2)
					Finish(null);
			}
		}

		void PrepareCombatBalance(int round)
		{
			// This wipes the previous round's actors and resources so each round starts from full
			// health.
			Clear();
			balanceFights.Clear();
			balanceSiege.Clear();
			string[] opponents = { "ju_shield_guard", "eg_pharaoh_guard", "ba_royal_guard", "ju_archer" };
			for (var i = 0; i < opponents.Length; i++)
			{
				// Fight lanes sit 17 cells apart on row 10. Single opponents stand 2 cells east of
				// the mighty unit. The five archers stand 5 cells east, on rows offset -2 to +2 (n
				// - count/2).
				var origin = new CPos(5 + i * 17, 10);
				// hold is false for both sides here, so no HoldFire stance is set and the duel can
				// start on its own.
				var mighty = Spawn("ju_mighty_man", origin, null, 100, false);
				var count = i == 3 ? 5 : 1;
				var enemyActors = Enumerable.Range(0, count).Select(n => Spawn(opponents[i], origin + new CVec(i == 3 ? 5 : 2, n - count / 2), enemy, 100, false)).ToArray();
				balanceFights.Add(new BalanceFight { Name = new[] { "shield", "pharaoh", "royal", "archers" }[i], Mighty = mighty, Opponents = enemyActors, Trace = mighty.Trait<CovenantAttackTelemetry>() });
			}
			for (var i = 0; i < BalanceSiegeTypes.Length; i++)
			{
				var cell = new CPos(10 + i * 13, 42);
				// The round decides where each siege unit marches: 10 cells south, or 7 south and
				// 7 east or west.
				var stage = round switch { 0 => cell + new CVec(0, 10), 1 => cell + new CVec(7, 7), _ => cell + new CVec(-7, 7) };
				var unit = Spawn(BalanceSiegeTypes[i], cell, null, 100, true);
				// Each siege target is placed near row 61 below its stage cell, so a unit that
				// reaches its goal must fire across that gap.
				var target = Building("ju_royal_camp", new CPos(stage.X, 61), enemy);
				balanceSiege.Add(new BalanceSiege { Unit = unit, Target = target, Goal = stage });
			}
			balanceWood = Building("ju_royal_camp", new CPos(63, 61), enemy);
			// This separate mighty unit spawns with HoldFire. It serves as the damage source for
			// the step-400 cleanup.
			balanceMighty = Spawn("ju_mighty_man", new CPos(64, 60), null, 100, true);
			Focus(new CPos(30, 11));
			events.Add(new { tick, round = round + 1, note = "Full-health units, native orders only; no scripted damage, healing, speed or reload overrides.", mightyHp = balanceMighty.Trait<Health>().MaxHP, mightySpeed = balanceMighty.Info.TraitInfo<MobileInfo>().Speed, siege = balanceSiege.Select(s => new { type = s.Unit.Info.Name, start = s.Unit.Location.ToString(), goal = s.Goal.ToString(), target = s.Target.Location.ToString() }).ToArray() });
		}

		void CargoEjection()
		{
			At(50, () =>
			{
				supportOrigin = Arena(12, 12, new CPos(28, 43));
				transport = Spawn(ActorType("ju_covered_wagon", "eg_supply_wagon"), supportOrigin + new CVec(5, 5), null, 100);
				wreckCell = transport.Location;
				CVec[] offsets = { new(-2, 0), new(0, -2), new(2, 0), new(0, 2) };
				// Four passengers stand at the cardinal offsets around the wagon, alternating
				// spearman and archer types.
				passengers = offsets.Select((d, i) => Spawn(i % 2 == 0 ? ActorType("ju_spearman", "eg_spearman") : ActorType("ju_archer", "eg_archer"), wreckCell + d)).ToArray();
				foreach (var actor in passengers)
					Order("EnterTransport", actor, transport);
				Focus(wreckCell);
			});
			At(400, () =>
			{
				Check("four-passengers-loaded-before-destruction", transport.Trait<Cargo>().PassengerCount == 4);
				events.Add(new { check = "before-destruction", passengers = passengers.Select(a => new { a.ActorID, a.IsInWorld, a.IsDead, subcell = a.Trait<Mobile>().ToSubCell.ToString() }).ToArray() });
				// Walls in every direction around the wreck cell leave no neighbouring cell to
				// eject into. The wagon then takes twice its HP so it is destroyed with the
				// passengers aboard.
				unloadBlockers = CVec.Directions.Select(d => Spawn(WallType, wreckCell + d)).ToArray();
				transport.InflictDamage(enemy.PlayerActor, new Damage(Hp(transport) * 2));
			});
			if (tick == 500)
			{
				events.Add(new { check = "after-destruction", passengers = passengers.Select(a => new { a.ActorID, a.IsInWorld, a.IsDead, location = a.Location.ToString() }).ToArray() });
				Check("four-passengers-survive-ejection", !Alive(transport) && passengers.All(Alive));
				// With the neighbours walled off, every survivor is expected in the wreck cell
				// itself, and the next check expects four different subcells.
				Check("ejection-respects-surrounding-stone-walls", passengers.Where(Alive).All(a => a.Location == wreckCell));
				Check("ejected-infantry-use-distinct-native-subcells", passengers.Where(Alive).Select(a => a.Trait<Mobile>().ToSubCell).Distinct().Count() == 4);
			}
			At(550, () =>
			{
				// The walls are removed first so the move orders can path. Each passenger gets its
				// own target, 2 cells apart along arena row 9.
				foreach (var actor in unloadBlockers)
					actor.Dispose();
				for (var i = 0; i < passengers.Length; i++)
					if (Alive(passengers[i]))
						Move(passengers[i], supportOrigin + new CVec(2 + i * 2, 9));
			});
			if (tick == 800)
			{
				// LengthSquared of at most 1 accepts the exact cell or an orthogonal neighbour,
				// but not a diagonal one.
				Check("ejected-passengers-accept-native-orders", passengers.Select((a, i) => Alive(a) && (a.Location - (supportOrigin + new CVec(2 + i * 2, 9))).LengthSquared <= 1).All(p => p));
				Finish(null);
			}
		}

		bool Egypt => mode?.StartsWith("egypt-", StringComparison.Ordinal) == true;
		bool Babylon => mode?.StartsWith("babylon-", StringComparison.Ordinal) == true;
		string[] TestUnits => Babylon ? CovenantBabylonRoster.Units : Egypt ? CovenantEgyptRoster.Units : CovenantRoster.Units;
		string[] TestBuildings => Babylon ? CovenantBabylonRoster.Buildings : Egypt ? CovenantEgyptRoster.Buildings : CovenantRoster.Buildings;
		/// <summary>
		/// Egypt modes return the second argument. Babylon modes map the Judah name and throw for
		/// any name without a mapping.
		/// </summary>
		string ActorType(string judah, string egypt) => Babylon ? judah switch { "ju_royal_camp" => "ba_citadel", "ju_covered_wagon" => "ba_supply_wagon", "ju_wall" => "ba_wall", "ju_spearman" => "ba_spearman", "ju_archer" => "ba_bowman", "ju_gate" => "ba_gate", "ju_gate_ns" => "ba_gate_ns", _ => throw new InvalidOperationException("No Babylon fixture mapping for " + judah) } : Egypt ? egypt : judah;
		string WallType => ActorType("ju_wall", "eg_wall");
		static bool Alive(Actor a) => a != null && a.IsInWorld && !a.IsDead;
		/// <summary>
		/// Dead or missing actors count as 0 HP, so a target destroyed inside the window adds its
		/// whole remaining HP to the damage.
		/// </summary>
		static int Hp(Actor a) => Alive(a) ? a.Trait<Health>().HP : 0;

		/// <summary>
		/// A repeated name overwrites its earlier result. The progress file is rewritten on every
		/// call with all results so far.
		/// </summary>
		void Check(string name, bool passed)
		{
			checks[name] = passed;
			events.Add(new { tick, name, passed });
			var output = Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT");
			var directory = Path.GetDirectoryName(output);
			Directory.CreateDirectory(directory);
			File.WriteAllText(Path.Combine(directory, "progress.json"), JsonSerializer.Serialize(new { mode, tick, checks }, new JsonSerializerOptions { WriteIndented = true }));
			if (!passed)
				Console.WriteLine("COVENANT_EXPANSION_CHECK_FAILED " + name);
		}

		/// <summary>
		/// The action fires only on the exact tick. It runs at frame end, and any exception ends
		/// the run with the exception text.
		/// </summary>
		void At(int when, Action action)
		{
			if (tick != when)
				return;
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception ex) { Finish(ex.ToString()); }
			});
		}

		void Order(string name, Actor actor, Actor target) => world.IssueOrder(new Order(name, actor, Target.FromActor(target), false, null, null));
		void Move(Actor actor, CPos cell) => world.IssueOrder(new Order("Move", actor, Target.FromCell(world, cell, SubCell.Any), false, null, null));
		void Focus(CPos cell) => Game.RunAfterTick(() => renderer.Viewport.Center(world.Map.CenterOfCell(cell)));
		ActorInfo Info(string type) => world.Map.Rules.Actors[type];

		/// <summary>
		/// With hold set, auto-targeting actors start in HoldFire. Mobile actors are moved to the
		/// nearest cell they can occupy, since the requested cell may be blocked.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner = null, int health = 100, bool hold = true)
		{
			var init = new TypeDictionary { new OwnerInit(owner ?? player), new LocationInit(cell), new HealthInit(health) };
			if (hold && Info(type).HasTraitInfo<AutoTargetInfo>())
				init.Add(new StanceInit(Info(type).TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			var actor = world.CreateActor(type, init);
			var mobile = actor.TraitOrDefault<Mobile>();
			if (mobile != null)
				actor.Trait<IPositionable>().SetPosition(actor, mobile.NearestMoveableCell(cell));
			return actor;
		}

		/// <summary>
		/// This takes the first placeable cell within 12 cells, in FindTilesInCircle order, and
		/// throws if none exists.
		/// </summary>
		Actor Building(string type, CPos near, Player owner = null)
		{
			var info = Info(type);
			var cell = world.Map.FindTilesInCircle(near, 12).First(c => BuildingUtils.CanPlaceBuilding(world, c, info, info.TraitInfo<BuildingInfo>(), null));
			return Spawn(type, cell, owner);
		}

		void Clear()
		{
			// The list is copied before disposing so the actor collection is not changed while it
			// is being enumerated.
			foreach (var actor in world.Actors.Where(a => a.Info.HasTraitInfo<HealthInfo>() || a.Info.Name == "wheat_field").ToArray())
				actor.Dispose();
			var resources = world.WorldActor.Trait<IResourceLayer>();
			foreach (var cell in world.Map.AllCells)
				resources.ClearResources(cell);
		}

		/// <summary>
		/// This returns the first origin within 30 cells whose width-by-height block, extending in
		/// +x and +y, lies on the map and is fully enterable by the wagon type. With fortifications
		/// set, each cell must also allow a wall.
		/// </summary>
		CPos Arena(int width, int height, CPos near, bool fortifications = false)
		{
			var mover = Info(ActorType("ju_covered_wagon", "eg_supply_wagon")).TraitInfo<MobileInfo>();
			foreach (var origin in world.Map.FindTilesInCircle(near, 30))
			{
				var clear = true;
				for (var y = 0; y < height && clear; y++)
					for (var x = 0; x < width && clear; x++)
					{
						var cell = origin + new CVec(x, y);
						clear = world.Map.Contains(cell) && mover.CanEnterCell(world, null, cell, SubCell.FullCell, null, BlockedByActor.All) &&
							(!fortifications || BuildingUtils.CanPlaceBuilding(world, cell, Info(WallType), Info(WallType).TraitInfo<BuildingInfo>(), null));
					}
				if (clear)
					return origin;
			}
			throw new InvalidOperationException("No clear native fixture arena " + width + "x" + height);
		}

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST");
			if (w.Type != WorldType.Regular || (mode?.StartsWith("judah-expansion-", StringComparison.Ordinal) != true &&
				mode != "babylon-production" && mode != "babylon-movement" && mode != "babylon-gates" && mode != "babylon-units" && mode != "babylon-cargo" && mode != "babylon-audio" && mode != "babylon-selection" && mode != "babylon-powers" && mode != "babylon-art" &&
				mode != "egypt-production" && mode != "egypt-movement" && mode != "egypt-gates" && mode != "egypt-units" && mode != "egypt-audio" && mode != "egypt-cargo" && mode != "egypt-foley" && mode != "egypt-powers" && mode != "egypt-selection"))
			{
				// A null mode turns off the mode-based rosters and names.
				mode = null;
				return;
			}
			world = w;
			renderer = wr;
			// Babylon and Egypt modes play against Judah, and Judah modes play against Egypt.
			player = w.Players.Single(p => p.InternalName == (Babylon ? "Babylon" : Egypt ? "Egypt" : "Judah"));
			enemy = w.Players.Single(p => p.InternalName == (Babylon || Egypt ? "Judah" : "Egypt"));
			// Both audio modes store their probe in the same field, with opposite flags.
			if (mode == "egypt-audio")
				egyptAudio = new CovenantAudioProbe(w, player, true, false);
			if (mode == "babylon-audio")
				egyptAudio = new CovenantAudioProbe(w, player, false, true);
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}
	}
}
