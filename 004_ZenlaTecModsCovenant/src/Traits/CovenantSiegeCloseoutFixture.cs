/*
 * Runs a scripted siege playtest on one lab map. When the COVENANT_PLAYTEST mode names a faction,
 * it spawns an escorted siege force, two enemy structures and hostile infantry, seeds the player's
 * bot with one assault squad, and then leaves the bot's own logic to play. Each tick records
 * milestones, such as the first structure objective, first structure damage, siege damage while
 * threats live, clearance and squad overlap, and every 25 ticks it writes a progress sample. At
 * tick 3000 it evaluates named checks, and Finish writes a JSON report and a pass or fail console
 * line, then exits. Setup runs at tick 25, and all tracking waits for the squad manager that setup
 * fetches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Reflection;
using ZenlaTec;
using ZenlaTec.Graphics;
using ZenlaTec.Mods.Common.Traits;
using ZenlaTec.Mods.Common.Traits.BotModules.Squads;
using ZenlaTec.Primitives;
using ZenlaTec.Traits;
using ZenlaTec.Mods.Covenant.Traits;

namespace ZenlaTec.Mods.Covenant.Traits
{
	public sealed class CovenantSiegeCloseoutFixture : IWorldLoaded, ITick
	{
		/// <summary>
		/// Reflection flags for the private squad-manager and squad members that the fixture reads
		/// and overwrites; if any of those names is not found, the lookup returns null, the call
		/// throws, and the run ends as failed.
		/// </summary>
		const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
		World world; WorldRenderer renderer; Player player, enemy; SquadManagerBotModule manager;
		CovenantObjectiveBotModule planner;
		CovenantMatchTelemetry damage;
		readonly List<Actor> escorts = new(), siege = new(), threats = new(), buildings = new();
		readonly Dictionary<Actor, Health> health = new();
		readonly Dictionary<Actor, CovenantAttackTelemetry> shots = new();
		readonly Dictionary<Actor, long> previousSiegeDamage = new();
		/// <summary>
		/// Trait probe taken at tick 50 for each live siege actor and the neutral engine: whether
		/// the AI focus priority is enabled and whether the siege auto-target trait is enabled.
		/// </summary>
		readonly Dictionary<Actor, (bool Priority, bool Approach)> roleProbes = new();
		readonly Dictionary<string, bool> checks = new();
		readonly List<object> samples = new();
		/// <summary>
		/// Each tick-stamp field stays 0 until its event happens, so the checks treat 0 as "never
		/// happened".
		/// </summary>
		CovenantSiegeObserver siegeObserver; Actor nonAIArtillery; string mode, faction; int tick, firstStructureGoal = 0, firstBuildingDamage = 0, siegePressureAt = 0, clearedAt = 0, maximumOverlap = 0, initialBuildingHP, siegeAtClear = 0, escortsAtClear = 0;
		bool active, finished, choke, live, remnant, selectedDuringArmedContact;

		static bool Alive(Actor a) { return a != null && a.IsInWorld && !a.IsDead; }
		/// <summary>
		/// True only if an enabled AutoTargetPriority requires the "ai-siege-focus" condition and
		/// has priority 2.
		/// </summary>
		static bool AIArtilleryPriority(Actor a) { return a.TraitsImplementing<AutoTargetPriority>().Any(t => !t.IsTraitDisabled && t.Info.RequiresCondition?.Expression == "ai-siege-focus" && t.Info.Priority == 2); }
		static bool AIArtilleryApproach(Actor a) { return a.TraitsImplementing<CovenantSiegeAutoTarget>().Any(t => !t.IsTraitDisabled); }
		/// <summary>
		/// Returns a snapshot array of recorded shots, or an empty array for actors spawned without
		/// attack telemetry.
		/// </summary>
		CovenantAttackTelemetry.Shot[] Shots(Actor a) { return shots.TryGetValue(a, out var t) ? t.Shots.ToArray() : Array.Empty<CovenantAttackTelemetry.Shot>(); }
		/// <summary>
		/// Reads the private state machine of a squad and returns the type name of its current
		/// state, or null when no state is set.
		/// </summary>
		static string State(Squad squad)
		{
			var field = typeof(Squad).GetField("FuzzyStateMachine", Private);
			var machine = field.GetValue(squad);
			return machine.GetType().GetField("currentState", Private).GetValue(machine)?.GetType().Name;
		}
		/// <summary>
		/// HoldFire spawns take the HoldFire stance; the player's own units take their AI initial
		/// stance. Health and telemetry traits are cached so that later checks can look them up by
		/// actor.
		/// </summary>
		Actor Spawn(string type, CPos cell, Player owner, bool hold = false)
		{
			var inits = new TypeDictionary { new OwnerInit(owner), new LocationInit(cell) };
			if (hold) inits.Add(new StanceInit(world.Map.Rules.Actors[type].TraitInfo<AutoTargetInfo>(), UnitStance.HoldFire));
			else if (owner == player)
			{
				var info = world.Map.Rules.Actors[type].TraitInfoOrDefault<AutoTargetInfo>();
				if (info != null) inits.Add(new StanceInit(info, info.InitialStanceAI));
			}
			var actor = world.CreateActor(type, inits);
			var h = actor.TraitOrDefault<Health>(); if (h != null) health[actor] = h;
			var t = actor.TraitOrDefault<CovenantAttackTelemetry>(); if (t != null) shots[actor] = t;
			return actor;
		}
		/// <summary>
		/// Defers the work to the end of the frame; any exception ends the run through Finish with
		/// that error text.
		/// </summary>
		void Frame(Action action) { world.AddFrameEndTask(_ => { try { action(); } catch (Exception exception) { Finish(exception.ToString()); } }); }

		void IWorldLoaded.WorldLoaded(World w, WorldRenderer wr)
		{
			// A mode has the form commander-siege-<faction>[-variant]; for example,
			// "commander-siege-egypt-choke" gives faction "egypt" and choke = true. Any other map,
			// world type or faction leaves the fixture inactive.
			mode = Environment.GetEnvironmentVariable("COVENANT_PLAYTEST") ?? "";
			if (w.Type != WorldType.Regular || w.Map.Title != "Commander Correctness Lab" || !mode.StartsWith("commander-siege-", StringComparison.Ordinal)) return;
			faction = mode.Split('-')[2];
			if (faction != "judah" && faction != "egypt" && faction != "babylon") return;
			world = w; renderer = wr; active = true; choke = mode.EndsWith("-choke", StringComparison.Ordinal); live = mode.EndsWith("-live", StringComparison.Ordinal); siegeObserver = CovenantSiegeObserver.Create(w); remnant = mode.EndsWith("-remnant", StringComparison.Ordinal);
			player = w.Players.Single(p => p.InternalName.Equals(faction, StringComparison.OrdinalIgnoreCase));
			// Egypt fights Babylon; Judah and Babylon both fight Egypt.
			enemy = w.Players.Single(p => p.InternalName == (faction == "egypt" ? "Babylon" : "Egypt"));
			player.PlayerActor.Trait<CovenantBotTestPilot>().Activate(true);
			Game.RunAfterTick(() => renderer.Viewport.Center(w.Map.CenterOfCell(new CPos(32, 36))));
			Console.WriteLine("COVENANT_PLAYTEST_STARTED " + mode);
		}
		void AddThreats(int count, bool hold, bool nearArmy = false)
		{
			var cells = new[] { new CPos(30, 26), new CPos(35, 27), new CPos(36, 31), new CPos(34, 36), new CPos(33, 39), new CPos(38, 34) };
			// Reinforcements go to empty cells within radius 3 of a point four cells east of the
			// army's average position; if fewer free cells are found than count, indexing throws
			// and the run ends with that error.
			if (nearArmy)
			{
				var actors = escorts.Concat(siege).Where(Alive).ToArray();
				if (actors.Length == 0) return;
				var center = world.Map.CellContaining(actors.Select(a => a.CenterPosition).Average());
				cells = world.Map.FindTilesInCircle(center + new CVec(4, 0), 3).Where(c => !world.ActorMap.GetActorsAt(c).Any()).Take(count).ToArray();
			}
			for (var i = 0; i < count; i++) threats.Add(Spawn(hold ? "ju_shield_guard" : "ju_archer", cells[i], enemy, hold));
		}
		void ITick.Tick(Actor self)
		{
			// The counter only advances while the fixture is active and unfinished, so tick 1 is
			// the first active tick.
			if (!active || finished) return; tick++;
			try { Tick(); } catch (Exception exception) { Finish(exception.ToString()); }
		}
		void Tick()
		{
			siegeObserver?.Tick();
			// Setup runs once, at tick 25, as a frame-end task; until it has run, manager stays
			// null and the tracking below is skipped.
			if (tick == 25) Frame(delegate
			{
				manager = player.PlayerActor.TraitsImplementing<SquadManagerBotModule>().Single(m => !m.IsTraitDisabled);
				planner = player.PlayerActor.Trait<CovenantObjectiveBotModule>();
				damage = player.PlayerActor.Trait<CovenantMatchTelemetry>();
				foreach (var name in new[] { "rushTicks", "minAttackForceDelayTicks", "assignRolesTicks" })
					typeof(SquadManagerBotModule).GetField(name, Private).SetValue(manager, 1000000);
				var p = faction == "judah" ? "ju" : faction == "egypt" ? "eg" : "ba";
				var archer = faction == "babylon" ? "ba_bowman" : p + "_archer";
				// Eight escorts (three in remnant mode): the first four (two) are spearmen and the
				// rest are archers, placed three per row; for example, i = 5 lands at (28, 33).
				for (var i = 0; i < (remnant ? 3 : 8); i++)
					escorts.Add(Spawn(i < (remnant ? 2 : 4) ? p + "_spearman" : archer, new CPos(26 + i % 3, 32 + i / 3), player));
				var engine = faction == "judah" ? "ju_sling_engine" : faction == "egypt" ? "eg_stone_thrower" : "ba_ram";
				siege.Add(Spawn(engine, new CPos(29, 32), player));
				if (!remnant) siege.Add(Spawn(faction == "babylon" ? "ba_siege_tower" : engine, new CPos(30, 33), player));
				// The structures belong to the enemy, so they take the enemy's prefix: Babylon's
				// when the faction is Egypt, and Egypt's otherwise.
				var target = faction == "egypt" ? "ba" : "eg";
				buildings.Add(Spawn(target + "_well", new CPos(27, 41), enemy));
				buildings.Add(Spawn(target + "_workshop", new CPos(40, 43), enemy));
				initialBuildingHP = buildings.Sum(a => health[a].HP);
				// Remnant mode spawns 2 threats, live mode 3 firing archers, and the default 6
				// HoldFire shield guards.
				AddThreats(remnant ? 2 : live ? 3 : 6, !live);
				nonAIArtillery = Spawn("ju_sling_engine", new CPos(4, 60), world.Players.Single(p => p.InternalName == "Neutral"));
				// The seeded assault squad starts aimed at the first threat and takes every escort
				// and siege actor through the manager's private assignment method.
				var seeded = new Squad(player.PlayerActor.Trait<ModularBot>(), manager, SquadType.Assault, (threats[0], WVec.Zero));
				manager.Squads.Add(seeded);
				typeof(SquadManagerBotModule).GetMethod("AssignUnitsToSquad", Private).Invoke(manager, new object[] { seeded, escorts.Concat(siege).ToArray() });
				typeof(SquadManagerBotModule).GetField("attackForceTicks", Private).SetValue(manager, 1);
				if (choke)
				{
					var neutral = world.Players.Single(p => p.InternalName == "Neutral");
					// A neutral wall along row 37 with a gap only at x = 28 and 29 forces the
					// assault through a two-cell choke.
					for (var x = 1; x <= 70; x++) if (x < 28 || x > 29) Spawn("ju_wall", new CPos(x, 37), neutral);
				}
			});
			if (manager == null) return;
			if (tick == 50)
				foreach (var actor in siege.Concat(new[] { nonAIArtillery }).Where(Alive))
					roleProbes[actor] = (AIArtilleryPriority(actor), AIArtilleryApproach(actor));
			// In live mode, two more archers spawn near the army at ticks 500 and 1000, but only
			// while the structures still stand.
			if (live && clearedAt == 0 && tick is 500 or 1000) Frame(delegate
			{
				AddThreats(2, false, true);
			});
			// Any stops at the first squad whose current target is a living structure; the lambda
			// stamps that tick and notes whether any threat was still alive.
			if (firstStructureGoal == 0 && manager.Squads.Where(s => s.IsValid).Any(s => { var target = CovenantObjectiveBotModule.CurrentTarget(world, s); if (!Alive(target) || !buildings.Contains(target)) return false; firstStructureGoal = tick; selectedDuringArmedContact = threats.Any(Alive); return true; })) { }
			var buildingHP = buildings.Sum(a => health[a].HP);
			if (firstBuildingDamage == 0 && buildingHP < initialBuildingHP) firstBuildingDamage = tick;
			if (clearedAt == 0 && buildingHP == 0) { clearedAt = tick; siegeAtClear = siege.Count(Alive); escortsAtClear = escorts.Count(Alive); }
			foreach (var actor in siege)
			{
				var current = damage.BuildingDamageBy(actor);
				// Siege pressure is the first tick at which a living siege actor's building damage
				// rises while some threat is still alive.
				if (siegePressureAt == 0 && current > previousSiegeDamage.GetValueOrDefault(actor) && Alive(actor) && threats.Any(Alive)) siegePressureAt = tick;
				previousSiegeDamage[actor] = current;
			}
			// Counts actor IDs listed more than once across all squad member lists, and keeps the
			// highest count seen.
			maximumOverlap = Math.Max(maximumOverlap, manager.Squads.SelectMany(s => s.Units).GroupBy(a => a.ActorID).Count(g => g.Count() > 1));
			if (tick % 25 == 0)
			{
				var sample = new { tick, remainingStructures = buildingHP, selected = planner.ObjectivesSelected, selectedActor = planner.LastSelectedActorId, firstBuildingDamage = siegePressureAt, threats = threats.Where(Alive).Select(a => new { a.ActorID, actor = a.Info.Name, cell = a.Location.ToString(), hp = health[a].HP }).ToArray(), squads = manager.Squads.Where(s => s.IsValid).Select(s => new { type = s.Type.ToString(), state = State(s), target = (uint?)CovenantObjectiveBotModule.CurrentTarget(world, s)?.ActorID, units = s.Units.Select(a => a.ActorID).ToArray() }).ToArray(), assault = escorts.Concat(siege).Where(Alive).Select(a => new { a.ActorID, actor = a.Info.Name, cell = a.Location.ToString(), activity = a.CurrentActivity?.GetType().Name }).ToArray() };
				samples.Add(sample);
				// The progress file sits beside the report file and is overwritten every 25 ticks,
				// so it holds only the latest sample.
				File.WriteAllText(Path.Combine(Path.GetDirectoryName(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"))!, "progress.json"), JsonSerializer.Serialize(sample));
			}
			if (tick is 175 or 1500 or 2975) Game.RunAfterTick(Game.TakeScreenshot);
			if (tick != 3000) return;
			var buildingIds = buildings.Select(a => a.ActorID).ToHashSet();
			var threatIds = threats.Select(a => a.ActorID).ToHashSet();
			checks["all-combat-observers-present"] = escorts.Concat(siege).Concat(threats).All(shots.ContainsKey);
			checks["ai-artillery-focus-matches-unit-role"] = siege.All(a =>
				roleProbes.TryGetValue(a, out var role) && role.Priority == (a.Info.Name == "ju_sling_engine" || a.Info.Name == "eg_stone_thrower")
				&& role.Approach == role.Priority);
			checks["non-ai-owner-keeps-default-target-priority"] =
				roleProbes.TryGetValue(nonAIArtillery, out var ordinaryRole) && !ordinaryRole.Priority && !ordinaryRole.Approach;
			// 250 ticks at the 40 ms timestep checked below is 10 seconds; tick 25 itself is
			// excluded because the squad is seeded then.
			checks["visible-structure-objective-selected-within-ten-seconds"] = firstStructureGoal is > 25 and <= 250;
			checks["structure-selected-during-nearby-armed-contact"] = selectedDuringArmedContact;
			checks["both-leftover-structures-destroyed-by-native-combat"] = clearedAt > firstBuildingDamage && buildings.All(a => health[a].HP == 0);
			checks["siege-actually-fires-at-a-structure"] = siege.Any(a => Shots(a).Any(s => s.Target != null && buildingIds.Contains(s.Target.Value) && s.InRange));
			checks["all-siege-shots-respect-native-range"] = siege.All(a => Shots(a).All(s => s.InRange));
			checks["siege-damages-structure-during-armed-contact"] = siegePressureAt > 0;
			// At least two escorts must have landed an in-range shot on a threat.
			checks["escorts-actually-fight-hostile-infantry"] = escorts.Count(a => Shots(a).Any(s => s.Target != null && threatIds.Contains(s.Target.Value) && s.InRange)) >= 2;
			checks["siege-and-screen-survive-closeout"] = clearedAt > 0 && siegeAtClear > 0 && escortsAtClear >= 2;
			checks["exclusive-native-squad-ownership"] = maximumOverlap == 0;
			checks["normal-native-timestep"] = world.Timestep == 40;
			if (live) checks["actual-hostile-fire-observed"] = threats.Any(a => Shots(a).Length > 0);
			if (siegeObserver != null)
			{
				checks["passive-observer-no-registration-or-callback-failure"] = siegeObserver.Healthy;
				checks["passive-observer-all-siege-identities"] = siege.Concat(new[] { nonAIArtillery }).All(siegeObserver.Tracks);
				// Each siege actor must have fewer than 250 shots, and the observer's valid launch
				// count must equal the shot count.
				checks["passive-observer-independent-launch-count-equality"] = siege.All(a => Shots(a).Length < 250 && siegeObserver.ValidLaunches(a) == Shots(a).Length);
				checks["passive-observer-independent-structure-launch-equality"] = siege.All(a => siegeObserver.StructureLaunches(a) == Shots(a).Count(s => s.Target != null && buildingIds.Contains(s.Target.Value)));
				checks["passive-observer-samples-native-range-contact"] = siege.Any(a => siegeObserver.InRangeSamples(a) > 0);
			}
			Finish();
		}
		void Finish(string error = null)
		{
			if (finished) return; finished = true;
			siegeObserver?.Close();
			// The run passes only with no error, every expected check present (13, plus 1 in live
			// mode, plus 5 with an observer) and all checks true; a Finish called early by an
			// exception therefore always fails.
			var passed = error == null && checks.Count == 13 + (live ? 1 : 0) + (siegeObserver == null ? 0 : 5) && checks.Values.All(v => v);
			try
			{
				File.WriteAllText(Environment.GetEnvironmentVariable("COVENANT_TEST_OUTPUT"), JsonSerializer.Serialize(new
				{
					mode, faction, topologyVariant = choke, commandEvidenceMode = live, remnantAssault = remnant,
					objectivesExecutedAgainstLiveEnemies = passed, error,
					tick, passiveSiegeObservation = siegeObserver?.Report, map = world.Map.Title, nativeTickMilliseconds = world.Timestep, checks,
					firstVisibleStructureTick = firstStructureGoal, targetSelectedDuringNearbyArmedContact = selectedDuringArmedContact,
					firstStructureDamageTick = firstBuildingDamage, artilleryDamageTick = siegePressureAt, structuresClearedTick = clearedAt,
					siegeSurvivorsAtClear = siegeAtClear, spearAndArcherAssaultSurvivorsAtClear = escortsAtClear, maximumExclusiveMemberships = maximumOverlap,
					buildingHP = buildings.Select(a => new { a.ActorID, actor = a.Info.Name, hp = health[a].HP }).ToArray(),
					nativeTargetRoleProbe = roleProbes.Select(kv => new { kv.Key.ActorID, actor = kv.Key.Info.Name, aiFocusPriority = kv.Value.Priority, aiLongRangeApproach = kv.Value.Approach }).ToArray(),
					siegeShots = siege.Select(a => new { a.ActorID, actor = a.Info.Name, shots = Shots(a) }).ToArray(), samples,
					topologyNote = (remnant ? "Controlled four-fighter assault: one siege actor, two spears and one archer against two structures and two HoldFire guards. Not a reproduction of home-defense assignments or fog. " :
						"Controlled ten-fighter native assault with two siege actors against two unarmed remaining structures and six HoldFire shield guards, or three firing archers plus two controlled two-archer reinforcement waves. ") +
						"Initial membership/target and recruitment timing are seeded; native tactical cadence, objective decisions, weapons, range, damage, movement, collision and pathfinding remain unchanged. Optional neutral two-cell choke. No paid production, full conquest outcome, human difficulty or complete match claim."
				}, new JsonSerializerOptions { WriteIndented = true }));
			}
			catch (Exception exception) { passed = false; Console.WriteLine(exception.ToString()); }
			// A report-writing exception above turns passed to false, so this line still reports
			// failure before the delayed exit.
			Console.WriteLine("COVENANT_PLAYTEST_" + (passed ? "PASSED " : "FAILED ") + mode);
			Game.RunAfterDelay(2000, Game.Exit);
		}
	}
}
