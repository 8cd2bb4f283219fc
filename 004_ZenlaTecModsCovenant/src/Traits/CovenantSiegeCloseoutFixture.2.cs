/*
 * Runs a scripted siege closeout playtest on one lab map when an environment variable selects it,
 * then writes a JSON verdict and exits. WorldLoaded checks the map and mode, picks the faction and
 * enemy player, and arms the fixture. At tick 25 a frame-end task spawns the army, enemy buildings
 * and threats, and hands all ten fighters to one native assault squad. Each later tick records
 * first-event ticks, squad overlap and periodic samples. At tick 3000 the named checks are scored
 * and Finish writes the report once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	/// Ten unmodified confirmed fighters assault two unarmed remaining structures with their
	/// own two native siege actors while six HoldFire blockers (or three firing archers, in the
	/// live closeout) are nearby.  A second scenario adds native hostile reinforcement waves during siege.
	/// The same squad keeps its escorts and siege machines; AI rally, attack, target and fire
	/// behaviour remain native.  The match is deliberately short and not a full-map
	/// soak: deterministic shape and membership from the fixed fixture plus native tactical
	/// ticks and native weapon/range/target/path simulation; terrain/pathfinding are native,
	/// and only the neutral wall-pocket blocker is an explicit map-shape fixture variant.
	public sealed class CovenantSiegeCloseoutFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Reflection flags for reaching the squad manager's and squad's non-public fields and
		/// methods.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world;
		WorldRenderer renderer;
		Player player, enemy;
		SquadManagerBotModule manager;
		CovenantObjectiveBotModule planner;
		CovenantMatchTelemetry damage;
		readonly List<Actor> escorts = new List<Actor>();
		readonly List<Actor> siege = new List<Actor>();
		readonly List<Actor> threats = new List<Actor>();
		readonly List<Actor> buildings = new List<Actor>();
		readonly Dictionary<Actor, Health> health = new Dictionary<Actor, Health>();
		readonly Dictionary<Actor, CovenantAttackTelemetry> shots = new Dictionary<Actor, CovenantAttackTelemetry>();
		readonly Dictionary<Actor, long> previousSiegeDamage = new Dictionary<Actor, long>();
		/// <summary>
		/// Per siege actor, whether its AI focus priority and siege auto-target traits were enabled
		/// when probed at tick 50.
		/// </summary>
		readonly Dictionary<Actor, (bool Priority, bool Approach)> roleProbes = new Dictionary<Actor, (bool Priority, bool Approach)>();
		readonly Dictionary<string, bool> checks = new Dictionary<string, bool>();
		readonly List<object> samples = new List<object>();
		Actor nonAIArtillery;
		string mode, faction;
		/// <summary>
		/// Each "At" or "Goal" field holds the first tick an event was seen; 0 means it has not
		/// happened yet.
		/// </summary>
		int tick, firstStructureGoal, firstBuildingDamage, siegePressureAt, clearedAt,
			maximumOverlap, initialBuildingHP, siegeAtClear, escortsAtClear;
		bool active, finished, choke, live, selectedDuringArmedContact;

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		static bool AIArtilleryPriority(Actor a)
		{
			return a.TraitsImplementing<AutoTargetPriority>()
				.Any(t => !t.IsTraitDisabled && t.Info.RequiresCondition?.Expression == "ai-siege-focus" && t.Info.Priority == 2);
		}
		static bool AIArtilleryApproach(Actor a)
		{
			return a.TraitsImplementing<CovenantSiegeAutoTarget>().Any(t => !t.IsTraitDisabled);
		}
		CovenantAttackTelemetry.Shot[] Shots(Actor a)
		{
			return shots.TryGetValue(a, out var t) ? t.Shots.ToArray() : Array.Empty<CovenantAttackTelemetry.Shot>();
		}
		static string State(Squad squad)
		{
			// Reads the squad's non-public state machine and returns the type name of its current
			// state, or null when no state is set.
			var fsm = typeof(Squad).GetField("FuzzyStateMachine", Private).GetValue(squad);
			return fsm.GetType().GetField("currentState", Private).GetValue(fsm)?.GetType().Name;
		}
		Actor Spawn(string type, CPos cell, Player owner, bool hold = false)
		{
			var init = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) };
			// HoldFire needs the AutoTarget info, so a type without it throws here; other
			// player-owned units start in their AI initial stance, and the rest keep the default.
			if (hold)
				init.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			else if (owner == player)
			{
				var auto = world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>();
				if (auto != null)
					init.Add(new StanceInit(auto, auto.InitialStanceAI));
			}
			var a = world.CreateActor(type, init);
			// Health and attack telemetry are cached per actor so the checks and samples can read
			// them without further trait lookups.
			var hp = a.TraitOrDefault<Health>();
			if (hp != null)
				health[a] = hp;
			var telemetry = a.TraitOrDefault<CovenantAttackTelemetry>();
			if (telemetry != null)
				shots[a] = telemetry;
			return a;
		}
		void Frame(Action action)
		{
			// Runs the action as a world frame-end task instead of inside the current tick; any
			// exception ends the run as failed and reports its text.
			world.AddFrameEndTask(_ =>
			{
				try { action(); }
				catch (Exception e) { Finish(e.ToString()); }
			});
		}
		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			// Only a regular world on the named lab map with a mode such as
			// "commander-siege-judah-live" activates the fixture; otherwise every tick returns
			// early.
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" ||
				!mode.StartsWith("commander-siege-", StringComparison.Ordinal))
				return;
			// For "commander-siege-judah-live", splitting on '-' gives "judah" at index 2.
			faction = mode.Split('-')[2];
			if (faction != "judah" && faction != "egypt" && faction != "babylon") return;
			world = w;
			renderer = wr;
			active = true;
			choke = mode.EndsWith("-choke", StringComparison.Ordinal);
			live = mode.EndsWith("-live", StringComparison.Ordinal);
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt fights Babylon; Judah and Babylon both fight Egypt.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate();
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(32, 36))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}
		void AddThreats(int count, bool hold, bool nearArmy = false)
		{
			var cells = new[] {
				new CPos(30, 26), new CPos(35, 27), new CPos(36, 31), new CPos(34, 36),
				new CPos(33, 39), new CPos(38, 34) };
			// Reinforcements spawn near the living army's average cell, offset four cells east, in
			// free cells within a radius of three.
			if (nearArmy)
			{
				var living = escorts.Concat(siege).Where(Alive).ToArray();
				if (living.Length == 0)
					return;
				var localCentre = world.Map.CellContaining(living.Select(a => a.CenterPosition).Average());
				cells = world.Map.FindTilesInCircle(localCentre + new CVec(4, 0), 3)
					.Where(c => !world.ActorMap.GetActorsAt(c).Any())
					.Take(count)
					.ToArray();
			}
			for (var i = 0; i < count; i++)
				threats.Add(Spawn(hold ? "ju_shield_guard" : "ju_archer", cells[i], enemy, hold));
		}
		void ITick.Tick(Actor self)
		{
			// The tick counter advances only while the fixture is armed and unfinished.
			if (!active || finished)
				return;
			tick++;
			try { Tick(); }
			catch (Exception e) { Finish(e.ToString()); }
		}
		void Tick()
		{
			if (tick == 25)
				Frame(() =>
				{
					manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
					planner = player.PlayerActor.Trait<CovenantObjectiveBotModule>();
					damage = player.PlayerActor.Trait<CovenantMatchTelemetry>();
					// Setting these private manager fields to 1,000,000 places them far beyond the
					// 3000-tick run.
					foreach (var n in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
						typeof(SquadManagerBotModule).GetField(n, Private).SetValue(manager, 1000000);
					var prefix = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
					var crossbow = faction == "babylon" ? "ba_bowman" : prefix + "_archer";
					for (var i = 0; i < 8; i++)
						escorts.Add(Spawn(i < 4 ? prefix + "_spearman" : crossbow, new CPos(26 + i % 3, 32 + i / 3), player));
					var artillery = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_ram";
					siege.Add(Spawn(artillery, new CPos(29, 32), player));
					// Babylon fields a ram and a siege tower; the other factions field two copies
					// of their artillery piece.
					siege.Add(Spawn(faction == "babylon" ? "ba_siege_tower" : artillery, new CPos(30, 33), player));
					var defender = faction == "egypt" ? "ba" : "eg";
					buildings.Add(Spawn(defender + "_well", new CPos(27, 41), enemy));
					buildings.Add(Spawn(defender + "_workshop", new CPos(40, 43), enemy));
					initialBuildingHP = buildings.Sum(a => health[a].HP);
					// The normal run places six HoldFire shield guards; the live run places three
					// archers that fire.
					AddThreats(live ? 3 : 6, !live);
					// Ownership control: a native sling engine without an AI owner keeps
					// the ordinary non-routed target preference.
					nonAIArtillery = Spawn("ju_sling_engine",
						new CPos(4, 60), world.Players.Single(p => p.InternalName == "Neutral"));
					// The squad starts aimed at the first threat. Its members are assigned through
					// the manager's private method, and attackForceTicks is then set to 1.
					var squad = new Squad(player.PlayerActor.Trait<ModularBot>(),
						manager, SquadType.Assault, (threats[0], WVec.Zero));
					manager.Squads.Add(squad);
					typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private)
						.Invoke(manager, new object[] { squad, escorts.Concat(siege).ToArray() });
					typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
					if (choke)
					{
						var neutral = world.Players.Single(p => p.InternalName == "Neutral");
						for (var x = 1; x <= 70; x++)
							if (x is not 28 and not 29)
								Spawn("ju_wall", new CPos(x, 37), neutral);
					}
				});
			// The spawn task runs at frame end, so manager is still null during tick 25 and
			// observation starts at tick 26.
			if (manager == null) return;
			if (tick == 50)
				foreach (var a in siege.Concat(new[] { nonAIArtillery }).Where(Alive))
					roleProbes[a] = (AIArtilleryPriority(a), AIArtilleryApproach(a));
			// In the live mode, two-archer waves arrive at ticks 500 and 1000 unless the buildings
			// are already cleared.
			if (live && clearedAt == 0 && tick is 500 or 1000)
				Frame(() => AddThreats(2, false, true));
			if (firstStructureGoal == 0)
				foreach (var s in manager.Squads.Where(s => s.IsValid))
				{
					var target = CovenantObjectiveBotModule.CurrentTarget(world, s);
					if (Alive(target) && buildings.Contains(target))
					{
						firstStructureGoal = tick;
						// Squared horizontal distances are compared, so "nearby" means a living
						// threat within seven cells of the selected building.
						selectedDuringArmedContact = threats.Any(a => Alive(a) && (a.CenterPosition - target.CenterPosition).HorizontalLengthSquared
							< WDist.FromCells(7).LengthSquared);
						break;
					}
				}
			var buildingHP = buildings.Sum(a => health[a].HP);
			if (firstBuildingDamage == 0 && buildingHP < initialBuildingHP)
				firstBuildingDamage = tick;
			if (clearedAt == 0 && buildingHP == 0)
			{
				clearedAt = tick;
				siegeAtClear = siege.Count(Alive);
				escortsAtClear = escorts.Count(Alive);
			}
			foreach (var a in siege)
			{
				var damageNow = damage.BuildingDamageBy(a);
				// Pressure is recorded the first time a living siege actor's cumulative building
				// damage rises since the previous tick while a living threat is within seven
				// cells.
				if (siegePressureAt == 0 && damageNow > previousSiegeDamage.GetValueOrDefault(a) && Alive(a) &&
					threats.Any(t => Alive(t) && (a.CenterPosition - t.CenterPosition).HorizontalLengthSquared < WDist.FromCells(7).LengthSquared))
					siegePressureAt = tick;
				previousSiegeDamage[a] = damageNow;
			}
			// Counts actor IDs listed more than once across all squads' units; any such actor
			// raises the running maximum above zero.
			maximumOverlap = Math.Max(maximumOverlap,
				manager.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			if (tick % 25 == 0)
			{
				// Every 25 ticks a snapshot is appended to samples and also overwrites
				// progress.json in the output file's directory.
				var sample = new
				{
					tick, buildingHP, planner.ObjectivesSelected, planner.LastSelectedActorId, siegePressureAt,
					threats = threats.Where(Alive).Select(a => new { a.ActorID, a.Info.Name, Location = a.Location.ToString(), hp = health[a].HP }).ToArray(),
					squads = manager.Squads.Where(s => s.IsValid).Select(s => new
					{
						Type = s.Type.ToString(), state = State(s), target = CovenantObjectiveBotModule.CurrentTarget(world, s)?.ActorID,
						units = s.Units.Select(a => a.ActorID).ToArray()
					}).ToArray(),
					armyAfterSiege = escorts.Concat(siege).Where(Alive).Select(a => new
					{
						a.ActorID, a.Info.Name, position = a.Location.ToString(), activity = a.CurrentActivity?.GetType().Name
					}).ToArray()
				};
				samples.Add(sample);
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT")),
					"progress.json"), JsonSerializer.Serialize(sample));
			}
			if (tick is 175 or 1500 or 2975)
				Game.RunAfterTick(Game.TakeScreenshot);
			// All checks are scored once at tick 3000, which is 120 seconds at the 40 ms timestep
			// checked below.
			if (tick != 3000) return;
			var buildingIds = buildings.Select(a => a.ActorID).ToHashSet();
			var threatIds = threats.Select(a => a.ActorID).ToHashSet();
			checks["all-combat-observers-present"] = escorts.Concat(siege).Concat(threats).All(shots.ContainsKey);
			checks["ai-artillery-focus-matches-unit-role"] = siege.All(a =>
				roleProbes.TryGetValue(a, out var p) && p.Priority == (a.Info.Name is "ju_sling_engine" or "eg_stone_thrower") && p.Approach == p.Priority);
			checks["non-ai-owner-keeps-default-target-priority"] = roleProbes.TryGetValue(nonAIArtillery, out var neutralProbe) && !neutralProbe.Priority && !neutralProbe.Approach;
			// The squad was created at tick 25, so this bound is 250 ticks × 40 ms = 10 seconds.
			checks["visible-structure-objective-selected-within-ten-seconds"] = firstStructureGoal > 25 && firstStructureGoal <= 250;
			checks["structure-selected-during-nearby-armed-contact"] = selectedDuringArmedContact;
			checks["both-leftover-structures-destroyed-by-native-combat"] = clearedAt > firstBuildingDamage && buildings.All(a => health[a].HP == 0);
			checks["siege-actually-fires-at-a-structure"] = siege.Any(a => Shots(a).Any(s => s.Target is {} t && buildingIds.Contains(t) && s.InRange));
			checks["all-siege-shots-respect-native-range"] = siege.All(a => Shots(a).All(s => s.InRange));
			checks["siege-damages-structure-during-armed-contact"] = siegePressureAt > 0;
			// At least two escorts must log an in-range shot at a threat ID.
			checks["escorts-actually-fight-hostile-infantry"] = escorts.Count(a => Shots(a).Any(s => s.Target is {} t && threatIds.Contains(t) && s.InRange)) >= 2;
			checks["siege-and-screen-survive-closeout"] = clearedAt > 0 && siegeAtClear > 0 && escortsAtClear >= 2;
			checks["exclusive-native-squad-ownership"] = maximumOverlap == 0;
			checks["normal-native-timestep"] = world.Timestep == 40;
			if (live) checks["actual-hostile-fire-observed"] = threats.Any(a => Shots(a).Length > 0);
			Finish();
		}
		void Finish(string error = null)
		{
			// Only the first call writes a report, whether it comes from the tick-3000 scoring or
			// from an exception.
			if (finished) return;
			finished = true;
			var passed = error == null && checks.Count == (live ? 14 : 13) && checks.Values.All(v => v);
			File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(new
			{
				mode, faction, choke, live, passed, error, tick, world.Map.Title, world.Timestep, checks,
				firstStructureGoal, selectedDuringArmedContact, firstBuildingDamage, siegePressureAt,
				clearedAt, siegeAtClear, escortsAtClear, maximumOverlap,
				buildings = buildings.Select(a => new { a.ActorID, a.Info.Name, hp = health[a].HP }).ToArray(),
				roleProbes = roleProbes.Select(kv => new { kv.Key.ActorID, kv.Key.Info.Name, priority = kv.Value.Priority, approach = kv.Value.Approach }).ToArray(),
				siege = siege.Select(a => new { a.ActorID, a.Info.Name, shots = Shots(a) }).ToArray(),
				samples,
				scope = "Controlled ten-fighter native assault with two siege actors against two unarmed remaining structures and six HoldFire shield guards, or three firing archers plus two controlled two-archer reinforcement waves. Initial membership/target and recruitment timing are seeded; native tactical cadence, objective decisions, weapons, range, damage, movement, collision and pathfinding remain unchanged. Optional neutral two-cell choke. No paid production, full conquest outcome, human difficulty or complete match claim."
			}, new JsonSerializerOptions { WriteIndented = true }));
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			// Leaves a short delay before exiting after the verdict has been written to the
			// console and the output file.
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
